using System.Diagnostics;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Ilff;
using GarnoVik.Formats.Sound;

namespace GarnoVik.Engine.Audio;

/// <summary>
/// The sounds a level can play, keyed on the name they are played under.
/// </summary>
/// <remarks>
/// <para>
/// A sound's played name is the key <see cref="SoundName"/> makes of its path, and the first sound
/// mounted under a name is kept. Archive entries are keyed by their names just as loose files are
/// keyed by their paths.
/// </para>
/// <para>
/// Sounds are never bound to a device here; that is the player's job, since this class has nothing
/// to play on until one is supplied. Keeping the decoding apart from the playing lets a level mount
/// its sounds whether or not there is an output device at all.
/// </para>
/// </remarks>
public sealed class SoundBank
{
    private const string LogCategory = "Audio";

    /// <summary>
    /// Keys are compared ordinally because they are stored upper-cased and lookups upper-case the
    /// name first.
    /// </summary>
    private readonly Dictionary<string, SoundEntry> _sounds = new(StringComparer.Ordinal);
    private readonly List<string> _mounted = [];
    private readonly VirtualFileSystem _fileSystem;
    private readonly IGarnoVikLogger _logger;

    /// <summary>Initializes a new <see cref="SoundBank"/> that mounts sounds out of <paramref name="fileSystem"/>.</summary>
    public SoundBank(VirtualFileSystem fileSystem, IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The number of sounds mounted.</summary>
    public int Count => _sounds.Count;

    /// <summary>Every mounted name, upper-cased (the form level scripts ask for).</summary>
    public IReadOnlyCollection<string> Names => _sounds.Keys;

    /// <summary>The directories and archives whose sounds are mounted, in mounting order.</summary>
    public IReadOnlyList<string> Mounted => _mounted;

    /// <summary>
    /// Looks up a sound by the name it is played under; reported false when none is mounted by it.
    /// </summary>
    public bool TryGet(string name, out SoundEntry? entry)
    {
        entry = null;
        // The name is upper-cased invariantly so lookups match whatever case the caller used; null
        // and empty names are never found.
        return !string.IsNullOrEmpty(name) && _sounds.TryGetValue(name.ToUpperInvariant(), out entry);
    }

    /// <summary>
    /// Mounts every sound in a directory: its .wav and .mp3 files and its .res sound archives,
    /// and reports how many sounds that added.
    /// </summary>
    /// <remarks>
    /// A directory with no sounds in it contributes nothing and is not an error, as levels with no
    /// sounds are normal. Names already mounted are kept.
    /// </remarks>
    public int MountDirectory(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        int added = 0;
        try
        {
            // Loose files are mounted before archives, so a loose sound wins over an archive entry
            // of the same name.
            foreach (string pattern in new[] { "*.wav", "*.mp3" })
            {
                foreach (string path in _fileSystem.EnumerateFiles(directory, pattern))
                {
                    added += AddFile(path) ? 1 : 0;
                }
            }

            foreach (string path in _fileSystem.EnumerateFiles(directory, "*.res"))
            {
                added += MountArchive(path);
            }
        }
        catch (EngineFatalException ex)
        {
            // A directory that fails partway keeps the sounds it already added, but it is not
            // listed in Mounted.
            _logger.Warning(LogCategory, $"Sound directory '{directory}' did not resolve: {ex.Message}");
            return added;
        }

        _mounted.Add(directory);
        _logger.Debug(LogCategory, $"Mounted '{directory}': {added} sound(s).");
        return added;
    }

    /// <summary>
    /// Mounts every sound in one sound archive, keyed by its entries' names and off their
    /// bytes, keeping the first where two archives name a sound alike, and reports how many were
    /// mounted.
    /// </summary>
    public int MountArchive(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        IresArchive archive;
        try
        {
            // A missing archive is skipped silently with nothing added, unlike one that fails to
            // open, which is logged.
            if (!_fileSystem.Exists(path))
            {
                return 0;
            }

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
            added += Add(entry.Name, entry.Data, keepStreamedBytes: true) ? 1 : 0;
        }

        // An archive mounted twice is listed once; its second mount adds nothing, since each name
        // is already taken.
        if (!_mounted.Contains(path))
        {
            _mounted.Add(path);
        }

        return added;
    }

    /// <summary>
    /// Drops every mounted sound.
    /// </summary>
    public void Clear()
    {
        _sounds.Clear();
        _mounted.Clear();
    }

    /// <summary>
    /// Reads one loose file and mounts it, and reports whether it was a sound that was mounted.
    /// </summary>
    private bool AddFile(string path)
    {
        try
        {
            byte[] bytes = _fileSystem.ReadAllBytes(path);
            // A file's format is told from its first bytes rather than its extension.
            return Add(path, bytes, keepStreamedBytes: false);
        }
        catch (Exception ex) when (ex is IOException or EngineFatalException)
        {
            _logger.Warning(LogCategory, $"Sound '{path}' would not read: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Files one image's bytes under the name it is published as, decoded by its format, and
    /// reports whether they are a sound of a known format; a sound already mounted under the
    /// name is kept.
    /// </summary>
    /// <remarks>
    /// The bytes of a streamed image are kept only when <paramref name="keepStreamedBytes"/> is
    /// set: a loose file can be read again from its path, while an archive entry lives only in the
    /// archive's own bytes and must be carried.
    /// </remarks>
    private bool Add(string path, ReadOnlyMemory<byte> bytes, bool keepStreamedBytes)
    {
        // The format is taken from the leading bytes; anything that is neither format is passed
        // over without a warning.
        bool isIlsf = IlsfHeader.IsIlsf(bytes.Span);
        if (!isIlsf && !MpegAudioHeader.IsMpegAudio(bytes.Span))
        {
            return false;
        }

        string name = SoundName.ToKey(path);
        if (name.Length == 0)
        {
            _logger.Warning(LogCategory, $"Invalid sound filename '{path}'.");
            return false;
        }

        // The first sound mounted under a name is kept and later ones are dropped, so mounting
        // order decides the winner.
        if (_sounds.ContainsKey(name))
        {
            _logger.Debug(LogCategory, $"Sound '{name}' already loaded; keeping the first.");
            return false;
        }

        try
        {
            if (!isIlsf)
            {
                MpegAudioHeader mpeg = MpegAudioHeader.Read(bytes.Span);
                // The byte length is passed even when the bytes are not kept, so the entry still
                // knows the sound's size.
                _sounds[name] = SoundEntry.Mpeg(name, path, mpeg, keepStreamedBytes ? bytes : ReadOnlyMemory<byte>.Empty,
                    bytes.Length);
                return true;
            }

            IlsfHeader sound = IlsfHeader.Read(bytes.Span);
            // Only streamed sounds from loose files drop their bytes; non-streamed sounds always
            // keep them.
            _sounds[name] = sound.IsStreamed && !keepStreamedBytes
                ? new SoundEntry(name, path, sound, ReadOnlyMemory<byte>.Empty)
                : new SoundEntry(name, path, sound, bytes);
            return true;
        }
        catch (Exception ex) when (ex is IlsfFormatException or MpegAudioFormatException)
        {
            _logger.Warning(LogCategory, $"Sound '{path}' is not a valid format: {ex.Message}");
            return false;
        }
    }
}
