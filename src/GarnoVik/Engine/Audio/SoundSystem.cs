/*
 * Plays named sounds through an audio device and converts world positions from engine units to
 * metres. Play looks a name up in the sound bank, sends streamed entries to PlayStreamed and
 * decodes resident entries from ILSF once, caching their device buffers by entry name. Registered
 * external PCM gets its own lazily built buffers. A sound definition resolves to a bank key, and
 * its volume, loop flag, offset and distance range shape the voice parameters before Play runs.
 * Missing names are logged once each, and UnloadBuffers stops every voice before destroying both
 * buffer caches.
 */
using System.Runtime.InteropServices;
using GarnoVik.Audio;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Sound;

namespace GarnoVik.Engine.Audio;

public sealed partial class SoundSystem : IDisposable
{
    /// <summary>
    /// ToMetres divides by this value, so a coordinate of 8192 units becomes 2 metres.
    /// </summary>
    public const double UnitsPerMetre = 4096;

    private const string LogCategory = "Audio";

    private readonly IAudioDevice _device;
    private readonly SoundBank _bank;
    private readonly VirtualFileSystem _fileSystem;
    private readonly IGarnoVikLogger _logger;

    /// <summary>
    /// Filled lazily by PlayResident and keyed by entry name; an invalid handle is cached as well,
    /// so that entry is not rebuilt until UnloadBuffers runs.
    /// </summary>
    private readonly Dictionary<string, AudioBufferHandle> _buffers = new(StringComparer.Ordinal);
    /// <summary>
    /// Names are matched ignoring case; the PCM array is kept as passed and becomes a device buffer
    /// only on the first PlayExternal.
    /// </summary>
    private readonly Dictionary<string, (AudioFormat Format, byte[] Pcm)> _external = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AudioBufferHandle> _externalBuffers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by Play, which stores names upper-cased, and PlayDefinition, which stores them as
    /// given; UnloadBuffers clears it so misses get logged again.
    /// </summary>
    private readonly HashSet<string> _reportedMissing = new(StringComparer.Ordinal);
    private bool _disposed;

    public SoundSystem(IAudioDevice device, SoundBank bank, VirtualFileSystem fileSystem,
        IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(bank);
        ArgumentNullException.ThrowIfNull(fileSystem);

        _device = device;
        _bank = bank;
        _fileSystem = fileSystem;
        _logger = logger ?? NullLogger.Instance;
    }

    public IAudioDevice Device => _device;

    public SoundBank Bank => _bank;

    public AudioListenerState Listener
    {
        get => _device.Listener;
        set => _device.Listener = value;
    }

    public static Vector3d ToMetres(Vector3d units) => units / UnitsPerMetre;

    public AudioVoiceHandle Play(string name, in VoiceParameters parameters)
    {
        if (string.IsNullOrEmpty(name))
        {
            return AudioVoiceHandle.None;
        }

        if (!_bank.TryGet(name, out SoundEntry? entry))
        {
            // Upper-casing makes 'boom' and 'BOOM' count as one miss, so that miss is logged only
            // once.
            if (_reportedMissing.Add(name.ToUpperInvariant()))
            {
                _logger.Debug(LogCategory, $"No sound named '{name}'.");
            }

            return AudioVoiceHandle.None;
        }

        return entry.IsStreamed ? PlayStreamed(entry, in parameters) : PlayResident(entry, in parameters);
    }

    public AudioVoiceHandle PlayAt(string name, Vector3d positionInUnits,
        float minimumDistanceInMetres, float maximumDistanceInMetres,
        SoundCategory category = default, float gain = 1f, int priority = 0)
    {
        // Only category, gain and priority differ from the defaults; At then sets the converted
        // position and the distance range.
        VoiceParameters parameters = VoiceParameters.Default with
        {
            Category = category,
            Gain = gain,
            Priority = priority
        };

        parameters = parameters.At(ToMetres(positionInUnits), minimumDistanceInMetres, maximumDistanceInMetres);
        return Play(name, in parameters);
    }

    public void RegisterExternal(string name, AudioFormat format, byte[] pcm)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(pcm);
        // Replacing a registration destroys the buffer built from the old PCM, so the next
        // PlayExternal rebuilds it from the new data.
        if (_externalBuffers.Remove(name, out AudioBufferHandle stale))
        {
            _device.DestroyBuffer(stale);
        }

        _external[name] = (format, pcm);
    }

    public bool HasExternal(string name) => _external.ContainsKey(name);

    public AudioVoiceHandle PlayExternal(string name, Vector3d? positionInUnits = null, float gain = 1f,
        int priority = 0, float pitch = 1f, float minimumDistanceInMetres = 2f, float maximumDistanceInMetres = 60f)
    {
        if (string.IsNullOrEmpty(name) || !_external.TryGetValue(name, out (AudioFormat Format, byte[] Pcm) data))
        {
            return AudioVoiceHandle.None;
        }

        // The buffer is stored before its validity check, so after a failed creation this name
        // keeps returning no voice until it is registered again or buffers are unloaded.
        if (!_externalBuffers.TryGetValue(name, out AudioBufferHandle buffer))
        {
            buffer = _device.CreateBuffer(data.Format, data.Pcm);
            _externalBuffers[name] = buffer;
        }

        if (!buffer.IsValidHandle)
        {
            return AudioVoiceHandle.None;
        }

        VoiceParameters parameters = VoiceParameters.Default with { Gain = gain, Priority = priority, Pitch = pitch };
        // Without a position, At is not called and the distance arguments have no effect.
        if (positionInUnits is Vector3d units)
        {
            parameters = parameters.At(ToMetres(units), minimumDistanceInMetres, maximumDistanceInMetres);
        }

        return _device.Play(buffer, in parameters);
    }

    public ISoundDefinitionLookup? Definitions { get; set; }

    public Action<string>? DefinitionPlayed { get; set; }

    public AudioVoiceHandle PlayDefinition(string name, Vector3d? positionInUnits = null, float gain = 1f,
        int priority = 0, float pitch = 1f, bool? looping = null)
    {
        // Raised for every request before resolution, so it also fires for names that then fail to
        // resolve.
        DefinitionPlayed?.Invoke(name);

        if (Definitions == null || !Definitions.TryResolve(name, out SoundDefinition? definition)
            || definition == null)
        {
            // A null name is recorded as the empty string.
            if (_reportedMissing.Add(name ?? string.Empty))
            {
                _logger.Debug(LogCategory, $"No sound definition named '{name}'.");
            }

            return AudioVoiceHandle.None;
        }

        // An unplayable definition gives no voice and is not logged; a playable one whose bank key
        // is missing is logged by Play under that key.
        return definition.IsPlayable
            ? Play(definition.BankKey, DefinitionParameters(definition, positionInUnits, gain, priority, pitch, looping))
            : AudioVoiceHandle.None;
    }

    public void SetDefinitionVoicePosition(string name, AudioVoiceHandle voice, Vector3d positionInUnits,
        float gain = 1f, int priority = 0, float pitch = 1f, bool? looping = null)
    {
        if (Definitions == null || !Definitions.TryResolve(name, out SoundDefinition? definition) || definition == null
            || !definition.IsPlayable)
        {
            return;
        }

        // All parameters are rebuilt, so the gain, pitch, priority and looping passed here replace
        // the voice's current values, not just its position.
        SetVoiceParameters(voice, DefinitionParameters(definition, positionInUnits, gain, priority, pitch, looping));
    }

    private static VoiceParameters DefinitionParameters(SoundDefinition definition, Vector3d? positionInUnits,
        float gain, int priority, float pitch, bool? looping)
    {
        // The definition's volume scales the caller's gain, so volume 0.5 with gain 0.8 gives 0.4;
        // a null looping falls back to the definition's Loop flag.
        VoiceParameters parameters = VoiceParameters.Default with
        {
            Gain = definition.Volume * gain,
            Looping = looping ?? definition.Loop,
            Priority = priority,
            Pitch = pitch,
        };

        if (positionInUnits is not Vector3d position)
        {
            return parameters;
        }

        // The offset is added in engine units before conversion, so a position of 4096 plus an
        // offset of 4096 on the same axis lands 2 metres out; the distance range comes from the
        // definition.
        return parameters.At(ToMetres(position + definition.Offset),
            definition.MinimumDistanceMetres, definition.MaximumDistanceMetres);
    }

    public bool IsPlaying(AudioVoiceHandle voice) => _device.IsPlaying(voice);

    public void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters)
        => _device.SetVoiceParameters(voice, in parameters);

    public void Stop(AudioVoiceHandle voice) => _device.StopVoice(voice);

    public void StopAll() => _device.StopAll();

    public void Update() => _device.Update();

    public void UnloadBuffers()
    {
        // Voices are stopped first so that none is still playing from a buffer that is about to be
        // destroyed.
        _device.StopAll();
        foreach (AudioBufferHandle buffer in _buffers.Values)
        {
            _device.DestroyBuffer(buffer);
        }

        foreach (AudioBufferHandle buffer in _externalBuffers.Values)
        {
            _device.DestroyBuffer(buffer);
        }

        // Registered PCM in _external is kept, so external sounds rebuild their buffers the next
        // time they are played.
        _buffers.Clear();
        _externalBuffers.Clear();
        _reportedMissing.Clear();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; disposal only unloads buffers and does not dispose the
        // device, the bank or the file system.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnloadBuffers();
    }

    private AudioVoiceHandle PlayResident(SoundEntry entry, in VoiceParameters parameters)
    {
        if (!_buffers.TryGetValue(entry.Name, out AudioBufferHandle buffer))
        {
            IlsfFile file;
            try
            {
                file = IlsfFile.Read(entry.Data);
            }
            catch (IlsfFormatException exception)
            {
                // Only ILSF format errors are caught, and nothing is cached on failure, so the
                // next play of this entry tries to decode it again.
                _logger.Warning(LogCategory, $"Sound '{entry.Name}' would not decode: {exception.Message}");
                return AudioVoiceHandle.None;
            }

            buffer = _device.CreateBuffer(new AudioFormat(file.SampleRate, file.Channels, file.BitsPerSample),
                file.DecodePcm().Span);
            _buffers[entry.Name] = buffer;
        }

        return buffer.IsValidHandle ? _device.Play(buffer, in parameters) : AudioVoiceHandle.None;
    }

    private Stream? OpenStreamed(SoundEntry entry)
    {
        // Empty data means the bytes are not held in memory, so they are opened from the file
        // system at the entry's origin; a failed open returns null.
        if (entry.Data.IsEmpty)
        {
            return _fileSystem.TryOpenRead(entry.Origin, out Stream? opened) ? opened : null;
        }

        // Array-backed data is wrapped without copying, while other memory is first copied into a
        // new array; both streams are read-only.
        return MemoryMarshal.TryGetArray(entry.Data, out ArraySegment<byte> segment) && segment.Array != null
            ? new MemoryStream(segment.Array, segment.Offset, segment.Count, writable: false)
            : new MemoryStream(entry.Data.ToArray(), writable: false);
    }
}
