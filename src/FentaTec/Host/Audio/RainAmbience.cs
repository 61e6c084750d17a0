using System.Globalization;
using System.Text;
using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Game.World;

namespace FentaTec.Host.Audio;

/// <summary>
/// Rain around the listener: a sky-exposure probe (<see cref="SkyExposureProbe" />)
/// measures how open each of six facings is, and each facing plays its own
/// phase of one mono recording as a positional looping voice through its own
/// low-pass, so the rain is heard from wherever the sky is open.
/// </summary>
internal sealed class RainAmbience : IDisposable
{
    /// <summary>The source spans a compact region around the portal.</summary>
    private const float EmitterRadiusMetres = 3f;

    /// <summary>Inside this distance, inverse-distance attenuation is held off.</summary>
    private const float EmitterMinimumDistanceMetres = 4f;

    /// <summary>Past this distance the voice is silent.</summary>
    private const float EmitterMaximumDistanceMetres = 60f;

    /// <summary>The cutoff for rain pattering on nearby surfaces.</summary>
    private const float PatterCutoffHz = 3_500f;

    /// <summary>The master gain fades over this many seconds.</summary>
    private const float MasterFadeSeconds = 2.5f;


    /// <summary>The cutoff of rain heard through a wall.</summary>
    private const float WallCutoffHz = 700f;

    /// <summary>How much of a closed facing's rain still comes through its walls.</summary>
    private const float WallShare = 0.25f;

    /// <summary>How loud a roof right overhead patters, against an open sky.</summary>
    private const float PatterShare = 0.5f;

    /// <summary>The index of the upward facing in the probe's directions.</summary>
    private const int UpAxis = 4;

    /// <summary>The voice priority of the rain.</summary>
    private const int VoicePriority = 180;

    private readonly SoundSystem _sounds;
    private readonly IFentaTecLogger _logger;
    private readonly AudioVoiceHandle[] _voices = new AudioVoiceHandle[SkyExposureProbe.Directions.Length];
    private readonly FilteredLoopSource?[] _taps = new FilteredLoopSource?[SkyExposureProbe.Directions.Length];
    private readonly float[] _gains = new float[SkyExposureProbe.Directions.Length];
    private readonly SkyExposureProbe _probe = new(64, 30d)
    {
        SweepSeconds = 0.25f,
    };

    private short[] _pcm = [];
    private int _sampleRate;
    private float _masterGain;
    private bool _disposed;

    public RainAmbience(SoundSystem sounds, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        _sounds = sounds;
        _logger = logger ?? NullLogger.Instance;
    }

    public bool IsLoaded => _pcm.Length > 0;

    /// <summary>Is the rain audible at all right now?</summary>
    public bool IsSounding => _masterGain > 0f;

    /// <summary>The probe's last smoothed reading (dev overlay).</summary>
    public float Exposure => _probe.Exposure;

    /// <summary>How close overhead the nearest roof was (dev overlay).</summary>
    public float RoofNearness => _probe.RoofNearness;

    /// <summary>
    /// Load the recording: a mono 16-bit PCM WAV, so each facing can be placed
    /// in 3D. Makes no device calls. <see langword="false" /> when the recording
    /// is missing, unreadable or not this format; the rain then stays silent.
    /// </summary>
    public bool TryLoad(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (!File.Exists(path))
        {
            _logger.Information("Audio", $"No rain recording at '{path}'; the weather stays silent.");
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException exception)
        {
            _logger.Warning("Audio", $"Rain recording would not read: {exception.Message}");
            return false;
        }

        if (!WavPcm.TryRead(bytes, out var format, out var pcm))
        {
            _logger.Warning("Audio", $"'{path}' is not an uncompressed PCM WAV; the weather stays silent.");
            return false;
        }

        if (format.Channels != 1 || format.BitsPerSample != 16)
        {
            _logger.Warning("Audio",
                $"The rain recording must be mono 16-bit to be placed in 3D; '{path}' is {format.Channels} ch, {format.BitsPerSample}-bit.");
            return false;
        }

        // An odd trailing byte is dropped, since only whole 16-bit samples are copied.
        _pcm = new short[pcm.Length / 2];
        // Copies the bytes straight into the shorts, so the samples take the machine's byte order;
        // WAV data is little-endian.
        Buffer.BlockCopy(pcm, 0, _pcm, 0, _pcm.Length * 2);
        _sampleRate = format.SampleRate;
        _logger.Information("Audio",
            $"Rain recording: {_pcm.Length / (float)format.SampleRate:0.0} s, {format.SampleRate} Hz mono.");
        return true;
    }

    /// <summary>
    /// One frame of rain: the master gain eases toward <paramref name="intensity"/> times
    /// <paramref name="volume"/> over <see cref="MasterFadeSeconds"/>, the probe measures the sky
    /// around the listener, and each facing plays as loud as the sky is open that way, heard
    /// muffled through the walls where it is not and pattering on a near roof overhead, from
    /// <see cref="EmitterRadiusMetres"/> out along its facing. Once the fade reaches silence every
    /// voice stops.
    /// </summary>
    public void Update(Vector3d listenerMetres, ShelterHeightField shelter, WorldRayCast? cast,
        double unitsPerMetre, float intensity, float volume, float deltaSeconds)
    {
        ArgumentNullException.ThrowIfNull(shelter);
        if (_disposed || !IsLoaded)
        {
            return;
        }

        float target = Math.Clamp(intensity, 0f, 1f) * Math.Clamp(volume, 0f, 1f);
        float step = MasterFadeSeconds > 0f ? MathF.Max(deltaSeconds, 0f) / MasterFadeSeconds : 1f;
        _masterGain = _masterGain < target
            ? MathF.Min(_masterGain + step, target)
            : MathF.Max(_masterGain - step, target);
        if (_masterGain <= 0f)
        {
            Stop();
            return;
        }

        _probe.Update(listenerMetres, shelter, cast!, unitsPerMetre, deltaSeconds);
        ReadOnlySpan<float> open = _probe.DirectionalExposure;
        for (var axis = 0; axis < _voices.Length; axis++)
        {
            float direct = open[axis];
            // What the facing does not see of the sky is heard through the walls, faintly.
            float wallPower = (1f - direct) * WallShare;
            // Rain on a near roof patters overhead.
            float patterPower = axis == UpAxis ? _probe.RoofNearness * PatterShare : 0f;
            float power = direct + wallPower + patterPower;
            float cutoff = MeanCutoff(direct, wallPower, patterPower, power, WallCutoffHz);
            _gains[axis] = _masterGain * MathF.Min(power, 1f);
            Vector3f facing = SkyExposureProbe.Directions[axis];
            Vector3d position = listenerMetres + new Vector3d(facing.X, facing.Y, facing.Z) * EmitterRadiusMetres;
            if (_gains[axis] > 0f)
            {
                EnsureVoice(axis, cutoff, position);
            }

            if (_taps[axis] is { } tap)
            {
                tap.CutoffHz = cutoff;
            }

            Place(axis, position);
        }
    }

    /// <summary>Silence every voice and reset the probe.</summary>
    public void Stop()
    {
        for (var direction = 0; direction < _voices.Length; direction++)
        {
            if (_voices[direction].IsValidHandle)
            {
                _sounds.Stop(_voices[direction]);
            }

            // Handles are reset even when they were already invalid, so EnsureVoice always starts
            // a fresh voice after Stop.
            _voices[direction] = AudioVoiceHandle.None;
            _taps[direction] = null;
            _gains[direction] = 0f;
        }

        _masterGain = 0f;
        _probe.Reset();
    }

    /// <summary>
    /// One line for the dev overlay: exposure, roof distance, the master fade,
    /// and each facing's gain and cutoff.
    /// </summary>
    public string Describe()
    {
        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"exposure {_probe.Exposure:0.00}");
        builder.Append(CultureInfo.InvariantCulture, $" roof {_probe.RoofNearness:0.00}");
        builder.Append(CultureInfo.InvariantCulture, $" master {_masterGain:0.00}");
        // The order must match SkyExposureProbe.Directions; index 4 is "up", in agreement with
        // UpAxis.
        ReadOnlySpan<string> names = ["+X", "-X", "+Y", "-Y", "up", "down"];
        for (var direction = 0; direction < _gains.Length; direction++)
        {
            // A cutoff of 0 marks a facing with no live source.
            var cutoff = _taps[direction]?.CutoffHz ?? 0f;
            builder.Append(CultureInfo.InvariantCulture, $" | {names[direction]} {_gains[direction]:0.00}@{cutoff:0} Hz");
        }

        return builder.ToString();
    }

    public void Dispose()
    {
        // Dispose runs Stop at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }

    /// <summary>
    /// One facing's effective cutoff: a power-weighted geometric mean of the
    /// direct, wall, and patter cutoffs.
    /// </summary>
    private static float MeanCutoff(float direct, float wallPower, float patterPower, float power, float wallCutoffHz)
    {
        // A guard against dividing by zero and taking the log of an empty weighting.
        if (power <= 0f)
        {
            return wallCutoffHz; // no band-relevant power; wallCutoffHz is the guard value
        }

        // The weights are averaged in the log domain; for example, equal direct and patter weight
        // gives sqrt(24000·3500), about 9.2 kHz.
        return MathF.Exp(
            (direct * MathF.Log(24_000f)
             + wallPower * MathF.Log(wallCutoffHz)
             + patterPower * MathF.Log(PatterCutoffHz)) / power);
    }

    private void EnsureVoice(int axis, float cutoff, Vector3d positionMetres)
    {
        // A voice that has stopped playing, for instance one dropped by the device, is replaced on
        // the next call.
        if (_voices[axis].IsValidHandle && _sounds.IsPlaying(_voices[axis]))
        {
            return;
        }

        // Each facing starts its loop at a different sixth of the recording, so the six voices
        // never play the same sample at the same time. The long product avoids overflow on long
        // recordings.
        var phase = (int)((long)_pcm.Length * axis / _voices.Length);
        var source = new FilteredLoopSource(_pcm, _sampleRate, phase, cutoff, 0.2f);
        var parameters = Parameters(axis, positionMetres);
        var voice = _sounds.Device.PlayStream(source, ref parameters);
        // When the device refuses the voice, the old handle is left in place; the tap is cleared
        // so Describe shows the facing with a cutoff of 0.
        if (!voice.IsValidHandle)
        {
            _taps[axis] = null;
            return;
        }

        _voices[axis] = voice;
        _taps[axis] = source;
    }

    private void Place(int axis, Vector3d positionMetres)
    {
        if (!_voices[axis].IsValidHandle)
        {
            return;
        }

        var parameters = Parameters(axis, positionMetres);
        _sounds.SetVoiceParameters(_voices[axis], ref parameters);
    }

    /// <summary>
    /// A positional looping ambient voice for one facing at its current gain.
    /// </summary>
    private VoiceParameters Parameters(int axis, Vector3d positionMetres)
    {
        return new VoiceParameters
        {
            Category = SoundCategory.Ambience,
            Gain = Math.Clamp(_gains[axis], 0f, 1f),
            Pitch = 1f,
            Looping = true,
            Priority = VoicePriority,
            IsPositional = true,
            Position = positionMetres,
            MinimumDistance = EmitterMinimumDistanceMetres,
            MaximumDistance = EmitterMaximumDistanceMetres,
        };
    }
}
