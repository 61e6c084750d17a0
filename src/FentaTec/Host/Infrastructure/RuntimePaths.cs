/*
 * Finds a directory where runtime.log can be written. A directory named by IGI_RUNTIME_DIR takes
 * priority, and if it fails the call throws. Otherwise the FentaTec subfolder under roaming
 * application data, then local application data, then the temp folder is tried in that order. Each
 * directory is created and proven writable with a probe file that is written and then deleted, and
 * the first one that passes is used.
 */
namespace FentaTec.Host.Infrastructure;

public static class RuntimePaths
{
    internal const string RuntimeDirectoryEnvironmentVariable = "IGI_RUNTIME_DIR";
    internal const string LogFileName = "runtime.log";

    public static string GetLogPath()
    {
        string? explicitDirectory = Environment.GetEnvironmentVariable(RuntimeDirectoryEnvironmentVariable);
        string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A blank system folder becomes a null candidate, which the search below skips.
        return GetLogPath(
            explicitDirectory,
            [
                CombineProductDirectory(applicationData),
                CombineProductDirectory(localApplicationData),
                CombineProductDirectory(Path.GetTempPath()),
            ]);
    }

    internal static string GetLogPath(string? explicitDirectory, IEnumerable<string?> candidates)
    {
        if (!string.IsNullOrWhiteSpace(explicitDirectory))
        {
            try
            {
                return Path.Combine(EnsureWritableDirectory(explicitDirectory), LogFileName);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A failing explicit directory never falls back to the defaults; the cause is
                // rethrown wrapped in an IOException.
                throw new IOException(
                    $"The explicit {RuntimeDirectoryEnvironmentVariable} directory '{explicitDirectory}' is not writable.",
                    exception);
            }
        }

        List<Exception> failures = [];
        foreach (string? candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                return Path.Combine(EnsureWritableDirectory(candidate), LogFileName);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only the listed exception types move on to the next candidate; any other type
                // propagates at once.
                failures.Add(exception);
            }
        }

        // Reached when every candidate was blank or unwritable; the first failure, if any, becomes
        // the inner exception.
        throw new IOException(
            "No writable FentaTec runtime directory could be found.",
            failures.Count > 0 ? failures[0] : null);
    }

    private static string? CombineProductDirectory(string? parent) =>
        string.IsNullOrWhiteSpace(parent) ? null : Path.Combine(parent, "FentaTec");

    private static string EnsureWritableDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(fullPath);

        // A fresh GUID in the name keeps the probe from meeting an existing file, which CreateNew
        // would reject.
        string probePath = Path.Combine(fullPath, $".fentatec-write-test-{Guid.NewGuid():N}");
        try
        {
            using (FileStream probe = new(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                probe.WriteByte(0);
                probe.Flush(flushToDisk: true);
            }

            return fullPath;
        }
        finally
        {
            try
            {
                // Runs even when the write threw; delete errors are swallowed so they never
                // replace the probe's own outcome.
                File.Delete(probePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
