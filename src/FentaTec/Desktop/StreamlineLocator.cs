using FentaTec.Host.Configuration;
using FentaTec.Rendering.Streamline;

namespace FentaTec.Desktop;

/// <summary>
/// Decides whether the desktop client hands the streamline layer the SDK it ships, and where that SDK
/// is, from its one configuration surface.
/// </summary>
/// <remarks>
/// The layer is off unless an SDK directory is reachable: the streamline directory option or the
/// <c>FENTATEC_STREAMLINE_PATH</c> environment variable name it, and with neither the client looks next
/// to the executable and then in each ancestor, so a development checkout reaches the SDK
/// <c>third-party/streamline</c> without configuration. Nothing is loaded here, so the absent SDK falls
/// back to the plain behaviour rather than failing at start. The log directory is where the SDK writes
/// its log, kept rather than defaulted to the working directory a packaged client does not rely on.
/// </remarks>
internal static class StreamlineLocator
{
    /// <summary>The environment variable that names the SDK folder.</summary>
    public const string EnvironmentVariable = "FENTATEC_STREAMLINE_PATH";

    /// <summary>The SDK's folder inside a source checkout.</summary>
    public const string DevelopmentRelativeDirectory = "third-party/streamline";

    /// <summary>
    /// Bounds the ancestor search, so the executable's own folder and at most seven parents above
    /// it are tried.
    /// </summary>
    private const int MaximumDepth = 8;

    /// <summary>The streamline options for the host options, or <see langword="null"/> when there is no SDK to hand over.</summary>
    public static StreamlineOptions? Locate(HostOptions options) => Locate(
        options,
        environment: Environment.GetEnvironmentVariable,
        baseDirectory: AppContext.BaseDirectory,
        directoryExists: Directory.Exists,
        windows: OperatingSystem.IsWindows(),
        logDirectory: Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FentaTec",
            "streamline"));

    /// <summary>
    /// The testable core: every outside lookup comes in as a parameter, so a test needs no real
    /// file system, environment or platform.
    /// </summary>
    internal static StreamlineOptions? Locate(
        HostOptions options,
        Func<string, string?> environment,
        string baseDirectory,
        Func<string, bool> directoryExists,
        bool windows,
        string logDirectory)
    {
        // Only Windows has an SDK at all, so elsewhere there is nothing to hand over.
        if (!windows || options.NoStreamline)
        {
            return null;
        }

        // Precedence is the option first, then the environment variable, then the ancestor search;
        // a blank or whitespace value counts as unset and falls through.
        var folder = options.StreamlineDirectory;
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = environment(EnvironmentVariable);
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            var directory = new DirectoryInfo(baseDirectory);
            // Stops early at the file-system root, where Parent becomes null, even before the
            // depth limit.
            for (var depth = 0; directory is not null && depth < MaximumDepth; depth++, directory = directory.Parent)
            {
                var candidate = Path.Combine(directory.FullName, DevelopmentRelativeDirectory);
                if (directoryExists(candidate))
                {
                    folder = candidate;
                    break;
                }
            }
        }

        // Checked again because an explicitly named folder may not exist; a missing folder turns
        // the layer off rather than failing.
        if (string.IsNullOrWhiteSpace(folder) || !directoryExists(folder))
        {
            return null;
        }

        // Made absolute so a relative option or variable does not depend on the working directory
        // later.
        return new StreamlineOptions(
            Path.GetFullPath(folder),
            Development: options.StreamlineDevelopment,
            LogDirectory: logDirectory);
    }
}
