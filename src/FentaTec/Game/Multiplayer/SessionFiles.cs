using System.Collections.Concurrent;
using System.Text.RegularExpressions;

using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// A file listing sent to joiners: which game files they must have before entering a slot.
/// </summary>
public sealed record SessionFileList(string Map, IReadOnlyList<SessionFile> Files)
{
    /// <summary>Sanity caps. They bound the memory a listing can make a joiner commit.</summary>
    public const int MaxFiles = 1024, MaxPathBytes = 160;
    /// <summary>
    /// These are 64 MiB per file and 256 MiB per listing.
    /// </summary>
    public const long MaxFileSize = 64L << 20, MaxTotalSize = 256L << 20;

    public long TotalSize => Files.Sum(f => f.Size);

    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Read does not consume this tag byte, so the caller must read it before calling Read.
        writer.WriteBits(22u, 8);
        writer.WriteString(Map, 64);
        writer.WriteVarUInt((uint)Files.Count);
        foreach (SessionFile f in Files)
        {
            writer.WriteString(f.Path, MaxPathBytes);
            // Build skips files above MaxFileSize (64 MiB), so a listed size fits in the uint.
            writer.WriteVarUInt((uint)f.Size);
            // Hashes go out as raw bytes with no length prefix; Read takes exactly 32 per entry.
            foreach (byte b in f.Hash) { writer.WriteBits(b, 8); }
        }
    }

    public static SessionFileList? Read(ref BitReader reader)
    {
        string map = reader.ReadString(64);
        uint count = reader.ReadVarUInt();
        // The count is checked before it is used as the list's capacity, so a listing can make the
        // joiner pre-allocate at most 1024 slots.
        if (reader.IsOverflowed || count > MaxFiles) { return null; }

        var files = new List<SessionFile>((int)count);
        // A listing ending in overflow is refused whole, never half-read.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string path = reader.ReadString(MaxPathBytes);
            long size = reader.ReadVarUInt();
            var hash = new byte[32];
            for (int k = 0; k < hash.Length; k++) { hash[k] = (byte)reader.ReadBits(8); }
            // Each entry is fully read before any check, and a path repeated under ordinal
            // comparison rejects the whole listing.
            if (reader.IsOverflowed || size > MaxFileSize || !GameplayFiles.IsSafePath(path)
                || !seen.Add(path))
            {
                return null;
            }
            files.Add(new SessionFile(path, size, hash));
        }
        // 1024 files at 64 MiB each could reach 64 GiB, so the per-file cap alone does not bound
        // the total.
        return files.Sum(f => f.Size) <= MaxTotalSize ? new SessionFileList(map, files) : null;
    }
}

/// <summary>
/// Which files on a host's disk belong to a multiplayer session.
/// </summary>
public static partial class GameplayFiles
{
    // Shared between missions.
    private static readonly string[] Igi1SharedFolders =
    [
        "ammo", "weapons", "humanplayer", "physicsobj", "magicobj", "material", "animtrigger",
        "common/anims", "common/ai", "missions/location0/common/models",
    ];

    private static readonly string[] Igi1SharedFiles =
    [
        "lod.qvm", "common/common.dat", "common/common.mtp",
        "missions/location0/common/location0.dat", "missions/location0/common/location0.mtp",
    ];

    // Folders inside a level that are never part of the gameplay listing.
    private static readonly string[] LevelLooks =
    [
        "textures/", "lightmaps/", "sounds/",
    ];

    // Extensions that are never gameplay files.
    private static readonly string[] NeverExtensions =
    [
        ".tex", ".qsc", ".bmp", ".tga", ".txt", ".log", ".bak", ".exe", ".dll", ".lnk",
    ];

    public static bool IsGameplay(string titleId, string path)
    {
        // Only the "igi1" title has gameplay rules; every path of any other title is refused.
        if (!string.Equals(titleId, "igi1", StringComparison.Ordinal) || string.IsNullOrEmpty(path))
        {
            return false;
        }
        string normalised = Normalize(path);
        // Extensions are tested first, so a ".txt" file inside a shared folder is still excluded.
        if (NeverExtensions.Any(e => normalised.EndsWith(e, StringComparison.Ordinal)))
        {
            return false;
        }
        if (Igi1SharedFiles.Contains(normalised, StringComparer.Ordinal)
            || Igi1SharedFolders.Any(f => normalised.StartsWith(f + "/", StringComparison.Ordinal)))
        {
            return true;
        }
        // Any level's files, except those in its textures, lightmaps and sounds folders.
        System.Text.RegularExpressions.Match level = LevelFolder().Match(normalised);
        // The excluded folders are matched after the level prefix, so
        // "missions/location0/level3/sounds/a.wav" is out but "missions/location0/level3/a.dat" is
        // in.
        return level.Success
            && !LevelLooks.Any(l => normalised[level.Length..].StartsWith(l, StringComparison.Ordinal));
    }

    /// <param name="map">The hosted mission's number.</param>
    public static SessionFileList Build(string map, ISessionFileSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var files = new List<SessionFile>();
        // NumberStyles.None refuses signs and whitespace, so "+3" or " 3" yields an empty listing.
        if (string.Equals(source.TitleId, "igi1", StringComparison.Ordinal)
            && int.TryParse(map, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int mission))
        {
            // The ordinal sorted set removes duplicates and fixes the order, so the same disk
            // always gives the same listing.
            var candidates = new SortedSet<string>(StringComparer.Ordinal);

            foreach (string folder in Igi1SharedFolders.Append($"missions/location0/level{mission}"))
            {
                // Source names are normalised here so the ordinal rules below see the game's own
                // spelling.
                candidates.UnionWith(source.ListFiles(folder).Select(Normalize));
            }
            // Shared files are added even when no folder listed them; ones that cannot be read are
            // dropped below.
            candidates.UnionWith(Igi1SharedFiles);

            foreach (string path in candidates.Where(p =>
                IsGameplay(source.TitleId, p) && IsSafePath(p) && BelongsTo(p, mission)))
            {
                byte[]? bytes = source.Read(path);
                // An unreadable or oversized file is left out rather than failing the whole
                // listing.
                if (bytes is null || bytes.LongLength > SessionFileList.MaxFileSize) { continue; }
                files.Add(new SessionFile(path, bytes.LongLength,
                    System.Security.Cryptography.SHA256.HashData(bytes)));
            }
        }
        return new SessionFileList(map, files);
    }

    /// <summary>
    /// Whether a path may be listed for the given mission.
    /// </summary>
    public static bool IsListable(string titleId, string map, string path)
    {
        return IsSafePath(path) && IsGameplay(titleId, path)
            && int.TryParse(map, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int mission)
            && BelongsTo(path, mission);
    }

    /// <summary>
    /// A path inside a level folder belongs only to that level's mission.
    /// </summary>
    private static bool BelongsTo(string path, int mission)
    {
        System.Text.RegularExpressions.Match level = LevelFolder().Match(path);
        // A path outside every level folder belongs to all missions.
        return level is null || !level.Success
            || level.Groups[1].Value == mission.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A level folder's prefix, capturing its number.</summary>
    [GeneratedRegex(@"^missions/location0/level(\d+)/")]
    private static partial Regex LevelFolder();

    /// <summary>The destination rule for names that come off the wire.</summary>
    public static bool IsSafePath(string path)
    {
        int length = path.Length;
        // Comparing with Normalize rejects any backslash, upper-case letter or leading slash.
        if (length is 0 or > SessionFileList.MaxPathBytes || path != Normalize(path) || path.StartsWith('/')
            || path.Contains(':', StringComparison.Ordinal)
            // A drive letter with no slash after it is still rooted, so "C:relative" cannot pass.
            || path.Split('/').Any(part => part.Length is 0 || part is "." or "..")
            || !path.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)
                || c is '/' or '.' or '-' or '_'))
        {
            return false;
        }
        return true;
    }

    /// <summary>The game's own way of writing a relative path.</summary>
    public static string Normalize(string path) =>
        path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
}
