using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Config;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Host.Configuration;

/// <summary>Reads the title's persisted console state (fentatec-config.qvm) through the engine's
/// VFS.</summary>
internal static partial class HostConfiguration
{
    /// <summary>The file the console state is kept in.</summary>
    public const string FileName = "fentatec-config.qvm";

    public static GameConfig Load(VirtualFileSystem fileSystem, IFentaTecLogger logger)
    {
        GameConfig config = Read(fileSystem, logger);
        // Migration runs after reading so a saved file is brought to the current controls before
        // any caller sees it.
        if (config.MigrateControls())
        {
            logger.Information("Config", "Profiles never rebound were moved to the current default controls.");
        }
        return config;
    }

    /// <summary>
    /// The console state this build saved beside the settings file, else the one the title's
    /// install holds (this build's own file, then the retail <c>config.qvm</c>), else the
    /// first-run state of a clean install.
    /// </summary>
    private static GameConfig Read(VirtualFileSystem fileSystem, IFentaTecLogger logger)
    {
        string saved = SettingsPaths.GetFilePath(FileName);
        if (File.Exists(saved) && TryLoad(() => File.ReadAllBytes(saved), saved, logger) is { } own)
        {
            return own;
        }

        foreach (string path in new[] { ConfigScript.FentaTecPath, ConfigScript.RetailPath })
        {
            if (fileSystem.Exists(path) && TryLoad(() => fileSystem.ReadAllBytes(path), path, logger) is { } installed)
            {
                return installed;
            }
        }

        logger.Information("Config", $"No {FileName} yet; starting from the default profile.");
        return GameConfig.CreateDefault();
    }

    /// <summary>
    /// A script that cannot be read, or that names no profile, counts as absent, so the next
    /// place is tried.
    /// </summary>
    private static GameConfig? TryLoad(Func<byte[]> read, string source, IFentaTecLogger logger)
    {
        try
        {
            GameConfig config = ConfigScript.Load(read(), logger, source);
            return config.Profiles.Count > 0 ? config : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or QvmFormatException)
        {
            logger.Warning("Config", $"{source} could not be read: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Compiles the profiles back into <see cref="FileName"/> where the settings file lives, through
    /// a sibling temporary file so a failed write never leaves a truncated one. Nothing is written
    /// without a configuration.
    /// </summary>
    public static void Save(GameConfig? config, IFentaTecLogger logger)
    {
        if (config is null)
        {
            return;
        }

        string path = SettingsPaths.GetFilePath(FileName);
        string temporary = path + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, ConfigScriptWriter.Write(config));
            // File.Replace needs an existing target, so the first save moves the file into place.
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning("Config", $"{path} could not be written: {exception.Message}");
        }
    }
}
