/*
 * Plays PCM through OpenAL. Static buffers built from caller PCM are reached through integer
 * handles, and a fixed pool of persistent sources serves both one-shot playback and streams fed
 * from sample sources. Voice and buffer operations take the gate, so the pool, the buffer table
 * and AL calls are serialised across threads. Update must be called regularly: it retires static
 * voices whose source has stopped, tops up each stream's queue, and retires a stream once its
 * queue is empty. If the native library fails to load, the AL API stays null and methods that need
 * it return a None handle or return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FentaTec.Core.Diagnostics;
using Silk.NET.OpenAL;
using SilkAL = Silk.NET.OpenAL.AL;
using SilkAlContext = Silk.NET.OpenAL.ALContext;

namespace FentaTec.Audio.OpenAL;

/// <summary>A Silk.NET OpenAL device driving the 3D voice layer.</summary>
/// <remarks>
/// <para>
/// The backend owns its OpenAL device, context and source handles for its lifetime and releases each once.
/// </para>
/// <para><b>Voices.</b> One-shots and looped sounds draw from a fixed pool of sources; acquire and release only
/// rebind them.</para>
/// <para><b>Streaming.</b> Music is not decoded in full: each streaming slot owns four buffers that are kept topped
/// up as the source plays them, so resident memory is independent of track length.</para>
/// </remarks>
public sealed partial class OpenAlAudioDevice : IAudioDevice
{
    /// <summary>Log category of this backend.</summary>
    private const string LogCategory = "Audio";

    /// <summary><c>AL_FILTER_TYPE</c>.</summary>
    private const int FilterTypeProperty = 0x8001;

    /// <summary><c>AL_FILTER_LOWPASS</c>.</summary>
    private const int LowPassFilter = 0x0001;

    /// <summary><c>AL_LOWPASS_GAIN</c>.</summary>
    private const int LowPassGain = 0x0001;

    /// <summary><c>AL_LOWPASS_GAINHF</c>.</summary>
    private const int LowPassGainHighFrequencies = 0x0002;

    /// <summary><c>AL_DIRECT_FILTER</c> - the filter on a source's direct path.</summary>
    private const int DirectFilter = 0x20005;

    private const float WarpStep = 0.01f;

    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Guards the pool, the buffer table, the warp state and the AL calls that touch sources and
    /// buffers.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly AudioDeviceOptions _options;
    private readonly MixBuses _buses = new();

    /// <summary>
    /// Maps public buffer handle values to the AL buffer name and the PCM format the buffer was
    /// created with.
    /// </summary>
    private readonly Dictionary<int, BufferRecord> _buffers = new();
    private SilkAL? _al;
    private unsafe Silk.NET.OpenAL.Device* _device;
    private VoicePool<OpenAlVoice> _pool = VoicePool.Empty<OpenAlVoice>();
    /// <summary>
    /// Starts at 1 and rises by one per created buffer, so a destroyed handle's value is not handed
    /// to a later buffer.
    /// </summary>
    private int _nextBufferHandle = 1;
    private AudioListenerState _listener = AudioListenerState.Default;
    private SilkAlContext? _alc;
    private unsafe Silk.NET.OpenAL.Context* _context;
    private bool _disposed;

    // The pitch warp.
    private float _warpPitch = 1f;
    private float _warpMuffle;
    private uint _warpFilter;
    private bool _efxLooked;

    // The filter entry points.
    private unsafe delegate* unmanaged[Cdecl]<int, uint*, void> _genFilters;
    private unsafe delegate* unmanaged[Cdecl]<int, uint*, void> _deleteFilters;
    private unsafe delegate* unmanaged[Cdecl]<uint, int, int, void> _filteri;
    private unsafe delegate* unmanaged[Cdecl]<uint, int, float, void> _filterf;

    /// <summary>True while the OpenAL API is loaded.</summary>
    public bool IsAvailable => _al is not null;

    /// <summary>Total slots in the pool.</summary>
    public int VoiceCount => _pool.Count;

    /// <summary>The number of active voices. Snapshot, under the gate.</summary>
    public int ActiveVoiceCount
    {
        get
        {
            // The count can change as soon as the gate is left, so callers get a point-in-time
            // value.
            using (_gate.EnterScope())
            {
                return _pool.ActiveCount;
            }
        }
    }

    /// <summary>The current listener.</summary>
    public AudioListenerState Listener
    {
        get => _listener;
        set
        {
            // The value is stored before it is pushed to OpenAL, so the getter returns the new
            // listener even when no AL API is loaded.
            _listener = value;
            ApplyListener(value);
        }
    }

    /// <summary>Opens a capture device, or <see langword="null"/> without an OpenAL context.</summary>
    public IMicrophone? OpenMicrophone(int sampleRate)
    {
        // The context is read once into a local, so a concurrent Shutdown that nulls the field
        // cannot change it between the check and the call.
        var alc = _alc;
        return alc is null ? null : OpenAlMicrophone.Open(alc, sampleRate);
    }

    /// <summary>Opens the device; a missing or broken native library leaves the device silent.</summary>
    public OpenAlAudioDevice(AudioDeviceOptions options, IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _options = options;
        try
        {
            // Only the listed load and initialisation failures are caught; after Shutdown, _al is
            // null, IsAvailable is false and the device runs silent instead of throwing.
            Open();
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or FileNotFoundException
                or InvalidOperationException or TypeInitializationException or BadImageFormatException)
        {
            _logger.Warning(LogCategory, $"No audio device: {exception.Message}. Running silently.");
            Shutdown();
        }
    }

    /// <inheritdoc />
    public void SetCategoryGain(SoundCategory category, float gain)
    {
        // The bus gain is stored first; playing voices in the category then get their stored
        // parameters re-applied under the gate.
        _buses.Set(category, gain);
        using (_gate.EnterScope())
        {
            foreach (var voice in _pool.Voices)
            {
                if (voice.IsActive && voice.Parameters.Category == category)
                {
                    ApplyParameters(voice, voice.Parameters);
                }
            }
        }
    }

    /// <inheritdoc />
    public float GetCategoryGain(SoundCategory category) => _buses.Get(category);

    /// <inheritdoc />
    public unsafe AudioBufferHandle CreateBuffer(AudioFormat format, ReadOnlySpan<byte> pcm)
    {
        format.Validate(nameof(format));
        var al = _al;
        if (al is null)
        {
            return AudioBufferHandle.None;
        }
        using (_gate.EnterScope())
        {
            // The AL buffer is generated and filled inside the gate, so the name and the handle
            // are recorded together.
            var name = al.GenBuffer();
            fixed (byte* data = &pcm.GetPinnableReference())
            {
                al.BufferData(name, ToBufferFormat(format), data, pcm.Length, format.SampleRate);
            }
            // Example: the first buffer gets handle 1, the second 2; destroying 1 does not make 1
            // available again.
            var handle = _nextBufferHandle++;
            _buffers[handle] = new BufferRecord(name, format);
            return new AudioBufferHandle(handle);
        }
    }

    /// <inheritdoc />
    public void DestroyBuffer(AudioBufferHandle buffer)
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        using (_gate.EnterScope())
        {
            // An unknown or already-destroyed handle fails the Remove and returns quietly, so a
            // second destroy does nothing.
            if (!_buffers.Remove(buffer.Value, out var record))
            {
                return;
            }
            // A buffer still attached to a source cannot be deleted, so every voice bound to it is released first.
            foreach (var voice in _pool.Voices)
            {
                // Streaming voices are skipped because their queued buffers come from their own
                // ring, not from this record.
                if (voice.IsActive && !voice.IsStreaming && voice.Buffer == buffer)
                {
                    _pool.Retire(voice);
                }
            }
            al.DeleteBuffer(record.Name);
        }
    }

    /// <inheritdoc />
    public AudioVoiceHandle Play(AudioBufferHandle buffer, in VoiceParameters parameters)
    {
        var al = _al;
        if (al is null)
        {
            return AudioVoiceHandle.None;
        }
        using (_gate.EnterScope())
        {
            if (!_buffers.TryGetValue(buffer.Value, out var record))
            {
                return AudioVoiceHandle.None;
            }
            // A null voice means the pool granted no slot at this priority; the call then returns
            // None and nothing plays.
            var voice = _pool.Acquire(parameters.Priority);
            if (voice is null)
            {
                return AudioVoiceHandle.None;
            }
            voice.Buffer = buffer;
            voice.Parameters = parameters;
            // The buffer is attached and looping set before the parameters are applied, and
            // playback starts only after both, so the first samples already use the voice's gain
            // and position.
            al.SetSourceProperty(voice.Source, SourceInteger.Buffer, (int)record.Name);
            al.SetSourceProperty(voice.Source, SourceBoolean.Looping, parameters.Looping);
            ApplyParameters(voice, parameters);
            al.SourcePlay(voice.Source);
            return voice.Handle;
        }
    }

    /// <inheritdoc />
    public unsafe AudioVoiceHandle PlayStream(ISampleSource source, in VoiceParameters parameters)
    {
        // From here the device owns the source: it is disposed on every early return and kept on
        // the voice when playback starts.
        ArgumentNullException.ThrowIfNull(source);
        var al = _al;
        if (al is null)
        {
            source.Dispose();
            return AudioVoiceHandle.None;
        }
        using (_gate.EnterScope())
        {
            var voice = _pool.Acquire(parameters.Priority);
            if (voice is null)
            {
                source.Dispose();
                return AudioVoiceHandle.None;
            }
            voice.Stream = source;
            voice.StreamDrained = false;
            voice.Parameters = parameters;
            // The ring is generated only on the first stream this slot plays and is reused by
            // later streams.
            voice.StreamBuffers ??= al.GenBuffers(4);
            // Detach any static buffer before the queue is filled.
            al.SetSourceProperty(voice.Source, SourceBoolean.Looping, false);
            al.SetSourceProperty(voice.Source, SourceInteger.Buffer, 0);
            ApplyParameters(voice, parameters);
            var prefilled = 0;
            foreach (var name in voice.StreamBuffers)
            {
                // Filling stops at the first buffer with no samples, so the filled buffers are
                // always the leading entries of the ring.
                if (!FillStreamBuffer(al, voice, name))
                {
                    break;
                }
                prefilled++;
            }
            if (prefilled == 0)
            {
                // Nothing decoded: the slot is freed again.
                _pool.Retire(voice);
                return AudioVoiceHandle.None;
            }
            fixed (uint* names = voice.StreamBuffers)
            {
                // Only the first prefilled names are queued; example: a clip that fills two
                // buffers queues entries 0 and 1 and leaves 2 and 3 idle.
                al.SourceQueueBuffers(voice.Source, prefilled, names);
            }
            al.SourcePlay(voice.Source);
            return voice.Handle;
        }
    }

    /// <inheritdoc />
    public bool IsPlaying(AudioVoiceHandle voice)
    {
        using (_gate.EnterScope())
        {
            // A handle resolves only while its slot is still active for that handle, so a retired
            // or reused slot reports false.
            return _pool.TryResolve(voice, out _);
        }
    }

    /// <inheritdoc />
    public void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters)
    {
        using (_gate.EnterScope())
        {
            if (!_pool.TryResolve(voice, out var slot))
            {
                return;
            }
            // The parameters are stored on the slot as well as applied, so a later category gain
            // change can re-apply them.
            slot.Parameters = parameters;
            ApplyParameters(slot, parameters);
        }
    }

    /// <inheritdoc />
    public void StopVoice(AudioVoiceHandle voice)
    {
        using (_gate.EnterScope())
        {
            if (_pool.TryResolve(voice, out var slot))
            {
                _pool.Retire(slot);
            }
        }
    }

    /// <inheritdoc />
    public void StopAll()
    {
        using (_gate.EnterScope())
        {
            _pool.RetireAll();
        }
    }

    /// <inheritdoc />
    public void Update()
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        using (_gate.EnterScope())
        {
            foreach (var voice in _pool.Voices)
            {
                if (!voice.IsActive)
                {
                    continue;
                }
                // Streams are judged by their queue inside PumpStream, not by the source state,
                // because a starved stream source also reports stopped.
                if (voice.IsStreaming)
                {
                    PumpStream(al, voice);
                }
                else
                {
                    al.GetSourceProperty(voice.Source, GetSourceInteger.SourceState, out var state);
                    if (state == (int)SourceState.Stopped)
                    {
                        // A one-shot played out: its handle is dead and the slot is free for reuse this tick.
                        _pool.Retire(voice);
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Shutdown();
    }

    /// <summary>
    /// Maps channel count and bit depth to an AL format; any pair other than the three listed,
    /// including (2, 16), gives Stereo16.
    /// </summary>
    private static Silk.NET.OpenAL.BufferFormat ToBufferFormat(AudioFormat format) => (format.Channels, format.BitsPerSample) switch
    {
        (1, 8) => Silk.NET.OpenAL.BufferFormat.Mono8,
        (1, 16) => Silk.NET.OpenAL.BufferFormat.Mono16,
        (2, 8) => Silk.NET.OpenAL.BufferFormat.Stereo8,
        _ => Silk.NET.OpenAL.BufferFormat.Stereo16,
    };

    /// <summary>
    /// Each AL object is released inside the gate, and handles are nulled as they go, so a later
    /// call finds nothing left to free.
    /// </summary>
    private unsafe void Shutdown()
    {
        using (_gate.EnterScope())
        {
            // The warp filter is released first, while the AL API is still loaded.
            ReleaseWarpFilter();
            var al = _al;
            if (al is not null)
            {
                foreach (var voice in _pool.Voices)
                {
                    // Sources are stopped and deleted before any buffer is deleted, because a
                    // buffer still attached to a source cannot be deleted.
                    al.SourceStop(voice.Source);
                    al.DeleteSource(voice.Source);
                    voice.Stream?.Dispose();
                    voice.Stream = null;
                    if (voice.StreamBuffers is not null)
                    {
                        al.DeleteBuffers(voice.StreamBuffers);
                    }
                }
                foreach (var record in _buffers.Values)
                {
                    al.DeleteBuffer(record.Name);
                }
            }
            else
            {
                // Without an AL API, only the managed sample sources are left to dispose.
                foreach (var voice in _pool.Voices)
                {
                    voice.Stream?.Dispose();
                    voice.Stream = null;
                }
            }
            // An empty pool makes later calls find no voices.
            _pool = VoicePool.Empty<OpenAlVoice>();
            _buffers.Clear();
            var alc = _alc;
            if (alc is not null)
            {
                if (_context is not null)
                {
                    // The context is unbound before it is destroyed, and the device is closed only
                    // after its context is gone.
                    alc.MakeContextCurrent((Silk.NET.OpenAL.Context*)null);
                    alc.DestroyContext(_context);
                    _context = null;
                }
                if (_device is not null)
                {
                    alc.CloseDevice(_device);
                    _device = null;
                }
            }
            _al?.Dispose();
            _alc?.Dispose();
            _al = null;
            _alc = null;
        }
    }

    /// <summary>
    /// Stops the source and detaches its buffer; with no AL API loaded it does nothing.
    /// </summary>
    private void Silence(OpenAlVoice voice)
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        al.SourceStop(voice.Source);
        al.SetSourceProperty(voice.Source, SourceInteger.Buffer, 0);
    }

    /// <summary>Sets the rolloff range with <c>AL_MAX_DISTANCE</c> strictly above <c>AL_REFERENCE_DISTANCE</c>.</summary>
    private static void SetDistances(SilkAL al, uint source, float minimum, float maximum, float rolloff)
    {
        // Example: minimum 0 and maximum 0 give reference 0.0001 and max 0.00010001; minimum 5 and
        // maximum 5 give max 5.0005.
        var reference = Math.Max(0.0001f, minimum);
        // OpenAL requires MAX_DISTANCE > REFERENCE_DISTANCE; the maximum is kept a little above the reference.
        var maximumDistance = Math.Max(maximum, reference * 1.0001f);
        al.SetSourceProperty(source, SourceFloat.ReferenceDistance, reference);
        al.SetSourceProperty(source, SourceFloat.MaxDistance, maximumDistance);
        al.SetSourceProperty(source, SourceFloat.RolloffFactor, rolloff);
    }

    private unsafe void PumpStream(SilkAL al, OpenAlVoice voice)
    {
        // Only buffers the source has finished playing are unqueued, refilled and queued again at
        // the tail, so play order is kept.
        al.GetSourceProperty(voice.Source, GetSourceInteger.BuffersProcessed, out var processed);
        for (var index = 0; index < processed; index++)
        {
            uint name = 0;
            al.SourceUnqueueBuffers(voice.Source, 1, &name);
            // A buffer that cannot be refilled once the stream is drained stays unqueued, so the
            // queue shrinks by one per finished buffer until it reaches zero.
            if (FillStreamBuffer(al, voice, name))
            {
                al.SourceQueueBuffers(voice.Source, 1, &name);
            }
        }
        al.GetSourceProperty(voice.Source, GetSourceInteger.BuffersQueued, out var queued);
        if (queued == 0)
        {
            // Nothing left queued: the stream is over.
            _pool.Retire(voice);
            return;
        }
        // A starved source stops on its own; restart it while buffers are queued.
        al.GetSourceProperty(voice.Source, GetSourceInteger.SourceState, out var state);
        if (state != (int)SourceState.Playing)
        {
            // This happens when Update runs too rarely for four buffers to cover the gap.
            al.SourcePlay(voice.Source);
        }
    }

    /// <summary>Refills one stream buffer; false when no samples are left.</summary>
    private unsafe bool FillStreamBuffer(SilkAL al, OpenAlVoice voice, uint name)
    {
        // The pool supplies the next block of 16-bit samples for this voice; an empty span means
        // the stream has nothing left.
        var frames = _pool.FillStreamBuffer(voice);
        if (frames.IsEmpty || voice.Stream is not { } source)
        {
            return false;
        }
        fixed (short* samples = &frames.GetPinnableReference())
        {
            // The byte count is two bytes per sample; example: 4096 samples upload 8192 bytes, in
            // the stream's own format and rate.
            al.BufferData(name, ToBufferFormat(source.Format), samples, frames.Length * sizeof(short), source.Format.SampleRate);
        }
        return true;
    }

    /// <summary>Scales a pitch by the current warp.</summary>
    private float WarpedPitch(float pitch) => pitch * _warpPitch;

    /// <summary>Inserts or clears the warp filter on a source's direct path.</summary>
    private void ApplyWarpFilter(SilkAL al, uint source)
    {
        // A zero filter name means no filter object exists, so the source's direct path is left as
        // it is.
        if (_warpFilter == 0)
        {
            return;
        }
        // The filter is attached while the muffle amount is positive; otherwise 0 detaches it, so
        // the same call both inserts and clears.
        al.SetSourceProperty(source, (SourceInteger)DirectFilter, _warpMuffle > 0f ? (int)_warpFilter : 0);
    }

    private readonly record struct BufferRecord(uint Name, AudioFormat Format);
}
