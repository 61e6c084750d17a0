namespace FentaTec.Engine.Vfs;

using System.Diagnostics.CodeAnalysis;
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Resources;
using FentaTec.Formats.Ilff;

/// <summary>The game's virtual file system: every asset is named through it.</summary>
/// <remarks>
/// <para>The scheme is <c>DEVICE:</c>‑rooted paths (§13.1), the devices being named pieces of the file system.
/// <c>LOCAL:</c> is the data directory and <c>CABDIR:</c> the optical disc; mounting adds <c>ISPY:</c>,
/// <c>JOINT:</c>, <c>COMPDATA:</c> and <c>TEMP:</c>, and from then on any <c>LOCAL:</c>‑relative path can
/// transparently be a <c>CABDIR:</c> one (§13.6) – absence is not an error.</para>
/// <para>The "partition" syntax <c>DEVICE:ARCHIVE.res\entry.tex</c> (§13.12) is obtained here through
/// <see cref="TryOpenRead"/>: when the device part names an archive the rest of the path is an entry inside
/// it, and we open that. The reverse (<c>COPYARCHIVE:</c>) extracts every entry of an archive into files.</para>
/// <para>Aliasing is the trick the whole game uses to be independent of where its data lives:
/// <c>MISSION:</c> points at the level being played, <c>COMPUTER:</c> at the mission‑computer resources,
/// <c>MENUSYS:</c> at whichever menu‑system archive is loaded, and so on. An alias may map to several
/// variants, tried in order until one resolves (§13.10).</para>
/// </remarks>
public sealed class VirtualFileSystem
{
    /// <summary>The alias a host rebinds to its drive picture (§12.1).</summary>
    public const string IntroScreenAlias = "INTROSCREEN:";

    /// <summary>The alias for the status‑screen resources.</summary>
    public const string StatusScreenAlias = "STATUSSCREEN:";

    /// <summary>The alias for the language resources.</summary>
    public const string LanguageAlias = "LANGUAGE:";

    /// <summary>The alias for the current level's resources.</summary>
    public const string MissionAlias = "MISSION:";

    /// <summary>The alias for the mission‑computer resources (§24).</summary>
    public const string ComputerAlias = "COMPUTER:";

    /// <summary>The alias for the menu system.</summary>
    public const string MenuSystemAlias = "MENUSYS:";

    private const string LogCategory = "Vfs";

    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<string, IFileDevice> _devices =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly List<AliasBinding> _aliases = [];

    /// <summary>Creates an empty file system.</summary>
    /// <param name="logger">Where mount diagnostics go.</param>
    public VirtualFileSystem(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Gets the loose‑file override layer, or <see langword="null"/> when there is none (§20.3).</summary>
    /// <remarks>
    /// A loose file shadows the archive entry of the same path wherever a path resolves, so a modded image
    /// loads instead. An archive itself is never overridden whole.
    /// </remarks>
    public IFileOverlay? Overlay { get; set; }

    /// <summary>
    /// Files served in place of the LOCAL device's own while a session shares its files: a
    /// game-relative path, lower case with forward slashes, to the file on disk read instead.
    /// <see langword="null"/> serves every file from its device.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Pins { get; set; }

    /// <summary>The file pinned in place of a LOCAL candidate, when there is one on disk.</summary>
    private bool TryPinned(string candidate, [NotNullWhen(true)] out string? pinned)
    {
        pinned = null;
        const string local = "LOCAL:";
        if (Pins is not { Count: > 0 } pins || !candidate.StartsWith(local, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string key = candidate[local.Length..].Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        return pins.TryGetValue(key, out pinned) && File.Exists(pinned);
    }

    /// <summary>Tries to obtain a device by its label, with or without the trailing colon.</summary>
    public bool TryGetDevice(string name, [NotNullWhen(true)] out IFileDevice? device)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _devices.TryGetValue(name.TrimEnd(':'), out device);
    }

    /// <summary>Gets the labels of the mounted devices, in no particular order.</summary>
    public IReadOnlyCollection<string> DeviceNames => _devices.Keys;

    /// <summary>Gets the alias names currently bound (for example <c>MISSION:</c>), in binding order.</summary>
    public IReadOnlyList<string> AliasNames => _aliases.ConvertAll(static alias => alias.Name);

    /// <summary>Mounts a device under its own name, replacing one already so labelled (§13.12).</summary>
    public void RegisterDevice(IFileDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Indexer assignment rather than Add, so mounting a second device with the same label
        // replaces the first instead of throwing.
        _devices[device.Name] = device;
        _logger.Information(LogCategory, $"Registered device '{device.Name}:'.");
    }

    /// <summary>
    /// Binds an alias – one or more <c>;</c>‑separated paths tried in order – to the current data
    /// (§13.10): <c>MISSION:</c>, <c>COMPUTER:</c>, <c>MENUSYS:</c>, <c>STATUSSCREEN:</c> and the rest.
    /// </summary>
    public void SetAlias(string alias, string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alias);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        var name = ResourcePath.Normalize(alias);
        // Normalize may change the text but must leave a trailing colon; without it prefix
        // matching in ResolveCandidates would match partial path segments.
        if (name[^1] != ':')
        {
            throw new ArgumentException(
                $"An alias name ends with '{ResourcePath.NamespaceSeparator}', for example 'MISSION:'; got '{alias}'.",
                nameof(alias));
        }

        // Empty and blank variants are dropped, so "A:x;;B:y" binds two variants; a target that is
        // only separators is rejected below.
        var variants = ResourcePath.Normalize(target)
                                   .Split(ResourcePath.VariantSeparator,
                                          StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (variants.Length == 0)
        {
            throw new ArgumentException("An alias target names at least one path.", nameof(target));
        }

        // Every variant must belong to a mounted device, else the alias would be dead on arrival.
        foreach (var variant in variants)
        {
            // Checked before the old binding is removed, so a failed rebind leaves the previous
            // alias in place.
            var device = DeviceNameOf(variant);
            if (!_devices.ContainsKey(device))
            {
                throw new EngineFatalException("Device not present: " + device);
            }
        }

        // Removing first keeps at most one binding per name; the rebound alias moves to the end of
        // the binding order.
        RemoveAlias(name);
        _aliases.Add(new AliasBinding(name, variants));
        _logger.Information(LogCategory, $"Bound alias '{name}' to '{string.Join(ResourcePath.VariantSeparator, variants)}'.");
    }

    /// <summary>Removes an alias binding; a level clears <c>MISSION:</c> between runs this way.</summary>
    /// <returns><see langword="true" /> when an alias with that name was bound.</returns>
    public bool RemoveAlias(string alias)
    {
        ArgumentNullException.ThrowIfNull(alias);
        var name = ResourcePath.Normalize(alias);
        return _aliases.RemoveAll(binding => binding.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    /// <summary>Expands a name through the alias bindings into the ordered candidate paths to try.</summary>
    public IReadOnlyList<string> ResolveCandidates(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var normalized = ResourcePath.Normalize(name);
        // The first binding whose name prefixes the path wins, in binding order; no further alias
        // is expanded in the result, so aliases do not chain.
        foreach (var binding in _aliases)
        {
            if (normalized.StartsWith(binding.Name, StringComparison.OrdinalIgnoreCase))
            {
                // For example MISSION: bound to "LOCAL:a;CABDIR:a" turns "MISSION:x.tex" into
                // "LOCAL:ax.tex" then "CABDIR:ax.tex".
                var rest = normalized[binding.Name.Length..];
                var candidates = new string[binding.Variants.Count];
                for (var index = 0; index < candidates.Length; index++)
                {
                    candidates[index] = binding.Variants[index] + rest;
                }

                return candidates;
            }
        }

        // A name matching no alias is its own single candidate; it must still carry a mounted
        // device or RequireDevice throws.
        return [normalized];
    }

    /// <summary>Tries to find which candidate path holds the asset: a container, or a loose file (§13.6).</summary>
    public bool TryResolve(string name, [NotNullWhen(true)] out string? resolved)
    {
        foreach (var candidate in ResolveCandidates(name))
        {
            // An unknown device is fatal rather than a miss, so a bad name aborts the search
            // instead of falling through to later variants.
            var device = RequireDevice(candidate, out var devicePath);
            if (!TryPinned(candidate, out _) && !OverlaySupplies(candidate) && !device.Exists(devicePath))
            {
                // No override, and the device itself has nothing.
                if (Overlay?.HasFile(OverridePath.For(candidate)) != true)
                {
                    continue;
                }
            }

            resolved = candidate;
            return true;
        }

        resolved = null;
        return false;
    }

    /// <summary>Reports whether the name resolves to anything.</summary>
    public bool Exists(string name) => TryResolve(name, out _);

    /// <summary>
    /// Opens the asset with the given name, following the alias bindings and the archive partition syntax;
    /// the stream owns no resource (§13.12).
    /// </summary>
    public bool TryOpenRead(string name, [NotNullWhen(true)] out Stream? stream)
    {
        foreach (var candidate in ResolveCandidates(name))
        {
            var device = RequireDevice(candidate, out var devicePath);

            // A session's pinned file stands in for the game's own.
            if (TryPinned(candidate, out var pinned))
            {
                stream = File.OpenRead(pinned);
                return true;
            }

            // A loose file shadows the bytes the device would serve for the path (§20.3); an archive
            // itself is never overridden whole.
            var overlay = Overlay;
            // The overlay is consulted before the device so a loose file wins over the archive
            // entry; archive paths skip it so an archive is only ever overridden entry by entry.
            if (overlay is not null && !IsArchive(candidate) && overlay.TryRead(OverridePath.For(candidate), out var bytes))
            {
                // The bytes are copied into a read-only stream, so the caller may dispose it
                // without affecting the overlay.
                stream = new MemoryStream(bytes.ToArray(), writable: false);
                return true;
            }

            if (device.TryOpenRead(devicePath, out stream))
            {
                return true;
            }

            // Failing the device, the loose‑file layer may still hold the file.
            if (overlay is not null && overlay.TryReadFile(OverridePath.For(candidate), out bytes))
            {
                stream = new MemoryStream(bytes.ToArray(), writable: false);
                return true;
            }
        }

        stream = null;
        return false;
    }

    /// <summary>
    /// Reads every byte of an asset, for the many resources here that are small enough to hold in memory;
    /// archives are read through <see cref="ReadArchive"/> instead (§6.2).
    /// </summary>
    public byte[] ReadAllBytes(string name)
    {
        if (!TryOpenRead(name, out var stream))
        {
            throw new EngineFatalException("Couldn't load file: " + name);
        }

        using (stream)
        {
            return ReadToEnd(stream);
        }
    }

    /// <summary>
    /// Reads an <c>.RES</c> archive, handing each entry its body from the loose‑file layer where one
    /// shadows the original (§20.3) – an override is wanted resource by resource, not archive by archive,
    /// and the format layer stays neutral on where bodies come from.
    /// </summary>
    public IresArchive ReadArchive(string name)
    {
        // Resolving first fixes the exact candidate, so the overlay keys below are built from the
        // same path whose bytes were read.
        if (!TryResolve(name, out var resolved))
        {
            throw new EngineFatalException("Couldn't load file: " + name);
        }

        var archive = IresArchive.Read(ReadAllBytes(resolved));
        var overlay = Overlay;
        if (overlay is null)
        {
            return archive;
        }

        // Returning null for an entry keeps the archive's own body; only entries with a loose file
        // are replaced.
        return archive.WithBodies(entry => overlay.TryRead(OverridePath.For(resolved, entry.Name), out var body)
                                               ? body
                                               : default(ReadOnlyMemory<byte>?));
    }

    /// <summary>Reads a whole stream into a fresh array, taking the held length where a seek is possible.</summary>
    internal static byte[] ReadToEnd(Stream stream)
    {
        if (stream.CanSeek)
        {
            // Only the bytes from the current position on are read, not the whole stream.
            var content = new byte[stream.Length - stream.Position];
            stream.ReadExactly(content);
            return content;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>Lists the files under an asset name, prefixing each with its device (§13.12).</summary>
    public IReadOnlyList<string> EnumerateFiles(string name, string searchPattern)
    {
        var results = new List<string>();
        foreach (var candidate in ResolveCandidates(name))
        {
            var device = RequireDevice(candidate, out var devicePath);
            // Remembered so duplicate checks cover only this candidate's entries; the same name
            // found under two variants is listed twice.
            var first = results.Count;
            foreach (var found in device.EnumerateFiles(devicePath, searchPattern))
            {
                results.Add(device.Name + ResourcePath.NamespaceSeparator + found);
            }

            // Overlay entries are prefixed with this device's name, and only those the device did
            // not already list are added.
            AddLayerEntries(results, first, device, Overlay?.EnumerateFiles(devicePath, searchPattern));
        }

        return results;
    }

    /// <summary>Lists the subdirectories under an asset name (§13.12).</summary>
    public IReadOnlyList<string> EnumerateDirectories(string name)
    {
        var results = new List<string>();
        foreach (var candidate in ResolveCandidates(name))
        {
            var device = RequireDevice(candidate, out var devicePath);
            var first = results.Count;
            foreach (var found in device.EnumerateDirectories(devicePath))
            {
                results.Add(device.Name + ResourcePath.NamespaceSeparator + found);
            }

            AddLayerEntries(results, first, device, Overlay?.EnumerateDirectories(devicePath));
        }

        return results;
    }

    private static string DeviceNameOf(string path)
    {
        var separator = path.IndexOf(ResourcePath.NamespaceSeparator, StringComparison.Ordinal);
        // Zero is rejected as well as missing, so a path starting with a colon has no device and
        // is fatal.
        if (separator <= 0)
        {
            throw new EngineFatalException("Illegal device name in path: \"" + path + "\".");
        }

        return path[..separator];
    }

    private IFileDevice RequireDevice(string path, out string devicePath)
    {
        var deviceName = DeviceNameOf(path);
        if (!_devices.TryGetValue(deviceName, out var device))
        {
            throw new EngineFatalException("Device not present: " + deviceName);
        }

        // Skips the device name and the one-character separator; "LOCAL:a\b" gives "a\b".
        devicePath = path[(deviceName.Length + 1)..];
        return device;
    }

    /// <summary>Reports whether a resolved path names an <c>.res</c> archive itself.</summary>
    private static bool IsArchive(string candidate)
    {
        // Decided by extension alone, case-insensitive, without opening the file.
        return candidate.EndsWith(".res", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Appends the loose‑file entries not already listed, in layer order after the device's own.</summary>
    private static void AddLayerEntries(
        List<string> results, int first, IFileDevice device, IEnumerable<string>? layered)
    {
        if (layered is null)
        {
            return;
        }

        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = first; index < results.Count; index++)
        {
            present.Add(results[index]);
        }

        foreach (var entry in layered)
        {
            var full = device.Name + ResourcePath.NamespaceSeparator + entry;
            if (present.Add(full))
            {
                results.Add(full);
            }
        }
    }

    /// <summary>Reports whether the loose‑file layer carries the candidate name itself; archives never do.</summary>
    private bool OverlaySupplies(string candidate)
    {
        var overlay = Overlay;
        return overlay is not null && !IsArchive(candidate) && overlay.Supplies(OverridePath.For(candidate));
    }

    private sealed record AliasBinding(string Name, IReadOnlyList<string> Variants);
}
