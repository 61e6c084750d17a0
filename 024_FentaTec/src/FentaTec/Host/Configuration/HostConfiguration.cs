using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Config;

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
}
