namespace FentaTec.Core.Titles;

/// <summary>
/// The places a game's files may already be, named so where <i>Find Games…</i> is looking can be
/// said out loud rather than through a folder picker. The search is guidance, never a fence: an
/// install anywhere else is picked by hand.
///
/// Where Steam's <c>libraryfolders.vdf</c> is readable the extra Steam libraries are searched too;
/// where it is not, the root's own library is still searched.
/// </summary>
public static partial class GameInstalls
{
    /// <summary>
    /// Whether <paramref name="folder"/> holds the signature file of <paramref name="title"/>. False when
    /// the title is null or the folder is blank.
    /// </summary>
    public static bool IsInstallation(GameTitle title, string folder)
    {
        return title is not null
            && !string.IsNullOrWhiteSpace(folder)
            && File.Exists(Path.Combine(folder.Trim().Trim('"'), title.SignatureFile));
    }

    /// <summary>
    /// The installations already on this machine, most expected result first, each either a folder
    /// holding the title itself or its <c>pc</c> folder below it, so handing one straight to the folder
    /// picker is correct. The paths are checked, not assumed.
    /// </summary>
    public static IReadOnlyList<string> Find(GameTitle title)
    {
        ArgumentNullException.ThrowIfNull(title);

        string? explicitPath = Environment.GetEnvironmentVariable(
            title == GameTitle.Igi2 ? "IGI2_GAME_PATH" : "IGI_GAME_PATH");

        // The environment path is tried before the fixed default locations, and store folders come
        // after both, so the most expected result comes first. A null or blank value is dropped
        // later by Installation.
        IEnumerable<string> fixedOnes = Candidates(title).Prepend(explicitPath);
        // Every child folder of each store library is a possible game folder, so each one is
        // listed and tried.
        IEnumerable<string> stores = StoreFolders().SelectMany(ChildrenOf);

        List<string> found = [];
        foreach (string folder in fixedOnes.Concat(stores))
        {
            // Each folder is tried as an installation itself and then through its pc subfolder. A
            // result found by more than one route is kept once; the comparison ignores case only
            // on Windows, where paths do too.
            if (Installation(title, folder) is string installation
                && !found.Contains(installation, OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
            {
                found.Add(installation);
            }
        }

        return found;
    }

    /// <summary>
    /// The libraries Steam's own <c>libraryfolders.vdf</c> lists, as the <c>path</c> entries of the file;
    /// exposed so a test can hold the documented shape of the file to its own parser without touching a
    /// real one.
    /// </summary>
    public static IReadOnlyList<string> SteamLibraries(string vdf)
    {
        ArgumentNullException.ThrowIfNull(vdf);
        List<string> libraries = [];
        foreach (System.Text.RegularExpressions.Match match in LibraryPath().Matches(vdf))
        {
            // The file escapes backslashes as a doubled backslash. For example, a path written as
            // C:\\\\Games in the file comes out as C:\\Games.
            libraries.Add(match.Groups[1].Value.Replace(@"\\", @"\", StringComparison.Ordinal));
        }

        return libraries;
    }

    private static string? Installation(GameTitle title, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        // Surrounding whitespace and quotes are trimmed, so a pasted path such as "C:\\IGI" still
        // matches.
        string trimmed = folder.Trim().Trim('"');
        if (IsInstallation(title, trimmed))
        {
            return trimmed;
        }

        string one = Path.Combine(trimmed, "pc");
        return IsInstallation(title, one) ? one : null;
    }

    private static IEnumerable<string> StoreFolders()
    {
        foreach (string root in SteamRoots())
        {
            string libraries = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            IReadOnlyList<string> listed = [root];
            try
            {
                if (File.Exists(libraries))
                {
                    // The Steam root itself always stays first, even when the file lists other
                    // libraries.
                    listed = [root, .. SteamLibraries(File.ReadAllText(libraries))];
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            foreach (string library in listed)
            {
                yield return Path.Combine(library, "steamapps", "common");
            }
        }

        foreach (string gog in GogRoots())
        {
            yield return gog;
        }
    }

    private static IEnumerable<string> SteamRoots()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            if (RegistryValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath") is string set)
            {
                // The registry value may use forward slashes, so they are normalised to
                // backslashes.
                yield return set.Replace('/', '\\');
            }

            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(home, "Library", "Application Support", "Steam");
        }
        else
        {
            // Where Steam itself lives on Linux: its native install locations and the flatpak's.
            yield return Path.Combine(home, ".steam", "steam");
            yield return Path.Combine(home, ".local", "share", "Steam");
            yield return Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam");
        }
    }

    private static IEnumerable<string> GogRoots()
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        yield return @"C:\GOG Games";
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GOG Galaxy", "Games");
        foreach (string one in GogRegistryFolders())
        {
            // Each registry entry names one game's own folder. Its parent is yielded so that the
            // parent's children are searched like any other store root. A trailing backslash is
            // dropped first; otherwise the parent would come out as the game folder itself.
            if (Path.GetDirectoryName(one.TrimEnd('\\')) is string parent)
            {
                yield return parent;
            }
        }
    }

    private static List<string> GogRegistryFolders()
    {
        List<string> folders = [];
        if (!OperatingSystem.IsWindows())
        {
            return folders;
        }

        try
        {
            using Microsoft.Win32.RegistryKey? root = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
            // If the key is missing, there is nothing to list and the result is empty.
            foreach (string name in root?.GetSubKeyNames() ?? [])
            {
                using Microsoft.Win32.RegistryKey? one = root!.OpenSubKey(name);
                // Only non-empty string values are taken as folders.
                if (one?.GetValue("path") is string folder && folder.Length > 0)
                {
                    folders.Add(folder);
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
        }

        return folders;
    }

    private static string? RegistryValue(Microsoft.Win32.RegistryKey hive, string key, string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using Microsoft.Win32.RegistryKey? found = hive.OpenSubKey(key);
            return found?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static IEnumerable<string> ChildrenOf(string folder)
    {
        try
        {
            // A missing or unreadable folder yields no children instead of throwing, so one bad
            // root does not stop the search.
            return Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// This captures the quoted value after each "path" key, matched without regard to case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\"path\"\\s+\"([^\"]+)\"",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex LibraryPath();

    /// <summary>
    /// Where each title's installation may live on this platform by default: its usual folder names
    /// under the common program and game folders, with or without the <c>pc</c> folder nested inside.
    /// </summary>
    public static IEnumerable<string> Candidates(GameTitle title)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] names = title == GameTitle.Igi2
            ? [Path.Combine("IGI 2 Covert Strike", "pc"), Path.Combine("I.G.I 2 Covert Strike", "pc"),
               Path.Combine("IGI2", "pc")]
            : ["GarnoVik", Path.Combine("GarnoVik", "pc"), Path.Combine("I'm Going In", "pc"), "IGI"];
        string[] roots = OperatingSystem.IsWindows()
            ? [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\Games",
               Path.Combine(home, "Games")]
            // Two layouts elsewhere: ~/Games, and a per-game folder under the home directory itself.
            : [Path.Combine(home, "Games"), home];
        // Special folders that do not exist on this system come back empty and are skipped.
        foreach (string root in roots.Where(r => !string.IsNullOrEmpty(r)))
        {
            foreach (string name in names)
            {
                yield return Path.Combine(root, name);
            }
        }
    }
}
