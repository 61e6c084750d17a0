using System;
using System.Collections.Generic;
using System.IO;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sound;

namespace FentaTec.Engine.Audio;

/// <summary>
/// Every sound the VFS hands over — loose sound files and packed sound archives feeding one
/// table, resolved by name.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="MountDirectory"/> takes over per directory: the loose <c>.wav</c> and <c>.mp3</c>
/// sounds <em>and</em> any packed <c>.res</c> archive there, whose entries are added under their
/// entry names. Mount order decides a duplicate name — first mounted wins, later mounts add only
/// the names nobody claimed.
/// </para>
/// </remarks>
public sealed class SoundBank
{
    private const string LogCategory = "Audio";

    private readonly VirtualFileSystem _fileSystem;
    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<string, SoundEntry> _sounds = new(StringComparer.Ordinal);
    private readonly List<string> _mounted = [];

    /// <summary>Initializes a new <see cref="SoundBank"/> over <paramref name="fileSystem"/>.</summary>
    /// <param name="fileSystem">The engine's virtual file system.</param>
    /// <param name="logger">Diagnostic logger; <c>null</c> uses <see cref="NullLogger"/>.</param>
    public SoundBank(VirtualFileSystem fileSystem, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Gets the number of loaded sounds.</summary>
    public int Count
    {
        get { return _sounds.Count; }
    }

    /// <summary>Gets the loaded sounds' names — the canonical keys (<see cref="SoundName"/>).</summary>
    public IReadOnlyCollection<string> Names
    {
        get { return _sounds.Keys; }
    }

    /// <summary>Gets the VFS paths that were mounted, in mount order.</summary>
    public IReadOnlyList<string> Mounted
    {
        get { return _mounted; }
    }

    /// <summary>
    /// Looks a sound up by name, in any case.
    /// </summary>
    /// <param name="name">The sound name.</param>
    /// <param name="entry">On success, the sound; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> when a sound with that name is loaded; otherwise <c>false</c>.</returns>
    public bool TryGet(string name, out SoundEntry? entry)
    {
        entry = null;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Keys are stored upper-cased by SoundName, so the lookup upper-cases the name too for
        // case-insensitive matching against an ordinal dictionary.
        return _sounds.TryGetValue(name.ToUpperInvariant(), out entry);
    }

    /// <summary>
    /// Mounts every sound in <paramref name="directory"/> — its loose <c>.wav</c> and <c>.mp3</c>
    /// files *and* any packed <c>.res</c> archive held there.
    /// </summary>
    /// <param name="directory">The VFS path.</param>
    /// <returns>The number of sounds this directory newly contributed.</returns>
    public int MountDirectory(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        int added = 0;
        try
        {
            // Loose files are added before the archives in the same directory, so a loose sound
            // beats a packed one of the same name.
            foreach (string pattern in new[] { "*.wav", "*.mp3" })
            {
                foreach (string path in _fileSystem.EnumerateFiles(directory, pattern))
                {
                    added += AddFile(path) ? 1 : 0;
                }
            }

            foreach (string archive in _fileSystem.EnumerateFiles(directory, "*.res"))
            {
                added += MountArchive(archive);
            }
        }
        catch (EngineFatalException ex)
        {
            _logger.Warning(LogCategory, $"Sound directory '{directory}' did not resolve: {ex.Message}");
            return added;
        }

        _mounted.Add(directory);
        _logger.Debug(LogCategory, $"Mounted '{directory}': {added} sound(s).");
        return added;
    }

    /// <summary>
    /// Mounts one packed <c>.res</c> sound archive by reading it through the VFS and adding every
    /// entry under its entry name.
    /// </summary>
    /// <param name="path">The VFS path of the archive; no-op when nothing resolves there.</param>
    /// <returns>The number of sounds this archive newly contributed.</returns>
    public int MountArchive(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        IresArchive archive;
        try
        {
            if (!_fileSystem.Exists(path))
            {
                // A missing archive is not recorded as mounted.
                return 0;
            }

            // Exists and ReadArchive share the catch so a VFS failure on either reports as an
            // unopenable archive instead of escaping.
            archive = _fileSystem.ReadArchive(path);
        }
        catch (Exception ex) when (ex is IlffFormatException or IOException or EngineFatalException)
        {
            _logger.Warning(LogCategory, $"Sound archive '{path}' would not open: {ex.Message}");
            return 0;
        }

        int added = 0;
        foreach (IresEntry entry in archive.Entries)
        {
            // Archive entries keep their bytes, including streamed ILSF payloads.
            if (Add(entry.Name, entry.Data, keepStreamedBytes: true))
            {
                added++;
            }
        }

        // The path is recorded once even when mounted again; the repeat adds nothing new because
        // every name is already claimed.
        if (!_mounted.Contains(path))
        {
            _mounted.Add(path);
        }

        return added;
    }

    /// <summary>Discards every sound; used when the game process restarts.</summary>
    public void Clear()
    {
        // Both lists are cleared together so Mounted never names a source whose sounds were
        // discarded.
        _sounds.Clear();
        _mounted.Clear();
    }

    /// <summary>Reads and adds one sound file from the provider stack; data that is not a sound is skipped softly.</summary>
    private bool AddFile(string path)
    {
        try
        {
            byte[] bytes = _fileSystem.ReadAllBytes(path);
            return Add(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or EngineFatalException)
        {
            _logger.Warning(LogCategory, $"Sound '{path}' would not read: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Adds decoded sound bytes under the canonical name for <paramref name="path"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Dispatches on the container magic (<see cref="IlsfHeader.IsIlsf"/>): an ILSF container parses
    /// as such, otherwise bare MPEG audio (<see cref="MpegAudioHeader.IsMpegAudio"/>) is read by its
    /// header — and anything else is skipped softly.
    /// </para>
    /// <para>
    /// <paramref name="keepStreamedBytes"/> decides whether a streamed ILSF sound or an MPEG sound
    /// keeps its bytes in the entry. Loose files pass <c>false</c>; the packed-archive mount passes
    /// <c>true</c>.
    /// </para>
    /// </remarks>
    /// <param name="path">A VFS path or entry name.</param>
    /// <param name="bytes">The decoded file — an ILSF container or bare MPEG audio.</param>
    /// <param name="keepStreamedBytes">
    /// <c>false</c> keeps streamed payload bytes out of the entry.
    /// </param>
    /// <returns><c>true</c> when a new sound was added (first wins on a name clash).</returns>
    private bool Add(string path, ReadOnlyMemory<byte> bytes, bool keepStreamedBytes = false)
    {
        // ILSF is checked first, so data carrying the ILSF magic is never read as MPEG even if it
        // also looks like an MPEG frame.
        bool mpeg = !IlsfHeader.IsIlsf(bytes.Span) && MpegAudioHeader.IsMpegAudio(bytes.Span);
        if (!mpeg && !IlsfHeader.IsIlsf(bytes.Span))
        {
            // Data that is neither ILSF nor MPEG is skipped without a warning.
            return false;
        }

        // An entry name and a VFS path both reduce to the same key form, so an archive entry and a
        // loose file of the same sound collide here.
        string key = SoundName.ToKey(path);
        if (key.Length == 0)
        {
            _logger.Warning(LogCategory, $"Invalid sound filename '{path}'.");
            return false;
        }

        // First mount wins: a later sound with the same canonical key is dropped, so mount order
        // sets precedence.
        if (_sounds.ContainsKey(key))
        {
            _logger.Debug(LogCategory, $"Sound '{key}' already loaded; keeping the first.");
            return false;
        }

        try
        {
            if (mpeg)
            {
                MpegAudioHeader raw = MpegAudioHeader.Read(bytes.Span);
                _sounds[key] = SoundEntry.Mpeg(
                    key,
                    path,
                    raw,
                    keepStreamedBytes ? bytes : ReadOnlyMemory<byte>.Empty,
                    bytes.Length);
                return true;
            }

            IlsfHeader header = IlsfHeader.Read(bytes.Span);

            // A streamed sound not asked to keep its bytes keeps its ILSF header but drops the
            // raw audio payload.
            _sounds[key] = header.IsStreamed && !keepStreamedBytes
                ? new SoundEntry(key, path, header, ReadOnlyMemory<byte>.Empty)
                : new SoundEntry(key, path, header, bytes);
            return true;
        }
        catch (Exception ex) when (ex is IlsfFormatException or MpegAudioFormatException)
        {
            _logger.Warning(LogCategory, $"Sound '{path}' is not a valid format: {ex.Message}");
            return false;
        }
    }
}
