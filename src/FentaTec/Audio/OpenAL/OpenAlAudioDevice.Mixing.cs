using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using Silk.NET.OpenAL;
using SilkAL = Silk.NET.OpenAL.AL;
using SilkAlContext = Silk.NET.OpenAL.ALContext;

namespace FentaTec.Audio.OpenAL;

/// <summary>Opening the device, and what a voice's parameters, the listener and the time warp make of its source.</summary>
/// <remarks>
/// <para><b>Placement.</b> The OpenAL listener stays at the origin facing its default way; every source is placed
/// relative to it, at the voice's offset in listener space. Positions stay in double precision until that offset is
/// taken, so far-flung levels do not jitter, and a listener move re-places the positional voices.</para>
/// <para><b>Spatial off.</b> Vanilla's flat pan: <see cref="VanillaSpatialiser"/> gives the gain and pan, and the
/// source sits on a unit circle in front of the listener at that pan, with no OpenAL falloff.</para>
/// </remarks>
public sealed partial class OpenAlAudioDevice
{
    /// <summary><c>ALC_FREQUENCY</c>.</summary>
    private const int OutputFrequency = 0x1007;

    /// <summary><c>ALC_MONO_SOURCES</c>.</summary>
    private const int MonoSources = 0x1010;

    /// <inheritdoc />
    public void SetTimeWarp(float pitch, float muffle)
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        // Both values are snapped to the warp step, so a wheel easing open does not re-apply every
        // voice each frame, and a closed wheel lands exactly on no warp.
        pitch = MathF.Round(VanillaSpatialiser.ClampPitch(pitch) / WarpStep) * WarpStep;
        muffle = MathF.Round((float.IsNaN(muffle) ? 0f : Math.Clamp(muffle, 0f, 1f)) / WarpStep) * WarpStep;
        using (_gate.EnterScope())
        {
            if (pitch == _warpPitch && muffle == _warpMuffle)
            {
                return;
            }
            _warpPitch = pitch;
            _warpMuffle = muffle;
            // The filter is made the first time there is muffle to apply; without EFX the pitch
            // still warps.
            if (muffle > 0f && _warpFilter == 0)
            {
                CreateWarpFilter(al);
            }
            SetWarpFilterDepth();
            foreach (var voice in _pool.Voices)
            {
                if (voice.IsActive)
                {
                    ApplyParameters(voice, voice.Parameters);
                }
            }
        }
    }

    /// <summary>Loads OpenAL, opens the default output and makes the voice pool.</summary>
    /// <exception cref="InvalidOperationException">The driver has no output device or refuses a context.</exception>
    private unsafe void Open()
    {
        var alc = _alc = SilkAlContext.GetApi();
        var al = _al = SilkAL.GetApi();
        _device = alc.OpenDevice(null);
        if (_device is null)
        {
            throw new InvalidOperationException("OpenAL found no output device");
        }
        // The mix rate and the voice budget are asked for; zero entries leave the driver's own.
        var attributes = stackalloc int[5];
        var count = 0;
        if (_options.SampleRate > 0)
        {
            attributes[count++] = OutputFrequency;
            attributes[count++] = _options.SampleRate;
        }
        if (_options.VoiceCount > 0)
        {
            attributes[count++] = MonoSources;
            attributes[count++] = _options.VoiceCount;
        }
        attributes[count] = 0;
        _context = alc.CreateContext(_device, attributes);
        if (_context is null || !alc.MakeContextCurrent(_context))
        {
            throw new InvalidOperationException("OpenAL refused a context");
        }
        // Linear falloff between a voice's two distances, silent past the far one, as vanilla's.
        al.DistanceModel(DistanceModel.LinearDistanceClamped);
        _pool = new VoicePool<OpenAlVoice>(_options.VoiceCount, index => new OpenAlVoice(index, al.GenSource()), Silence);
        _logger.Information(LogCategory, $"OpenAL output: {_pool.Count} voices at {_options.SampleRate} Hz, {(_options.Spatial ? "3D" : "flat pan")}.");
    }

    /// <summary>Hands a voice's parameters to its source: gain through its bus, warped pitch, and placement.</summary>
    private void ApplyParameters(OpenAlVoice voice, in VoiceParameters parameters)
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        al.SetSourceProperty(voice.Source, SourceFloat.Pitch, WarpedPitch(VanillaSpatialiser.ClampPitch(parameters.Pitch)));
        ApplyWarpFilter(al, voice.Source);
        Place(al, voice.Source, parameters, _listener);
    }

    /// <summary>Re-places every playing positional voice around a moved listener.</summary>
    private void ApplyListener(AudioListenerState listener)
    {
        var al = _al;
        if (al is null)
        {
            return;
        }
        using (_gate.EnterScope())
        {
            // Non-positional voices sit at a fixed pan and do not move with the listener.
            foreach (var voice in _pool.Voices)
            {
                if (voice.IsActive && voice.Parameters.IsPositional)
                {
                    Place(al, voice.Source, voice.Parameters, listener);
                }
            }
        }
    }

    /// <summary>Sets a source's position, velocity, falloff and gain for a listener.</summary>
    private void Place(SilkAL al, uint source, in VoiceParameters parameters, in AudioListenerState listener)
    {
        // Swapped stereo mirrors the listener's right.
        var side = _options.ReverseStereo ? -1f : 1f;
        al.SetSourceProperty(source, SourceBoolean.SourceRelative, true);
        float gain;
        if (_options.Spatial && parameters.IsPositional)
        {
            // Listener space is right, forward, up; OpenAL's is right, up, backward.
            var offset = listener.Orientation.Transform(parameters.Position - listener.Position);
            var velocity = listener.Orientation.Transform(parameters.Velocity - listener.Velocity);
            al.SetSourceProperty(source, SourceVector3.Position, (float)offset.X * side, (float)offset.Z, -(float)offset.Y);
            al.SetSourceProperty(source, SourceVector3.Velocity, velocity.X * side, velocity.Z, -velocity.Y);
            SetDistances(al, source, parameters.MinimumDistance, parameters.MaximumDistance, 1f);
            // OpenAL applies the falloff, so only the voice's own gain goes through the bus.
            gain = _buses.Level(parameters.Gain, parameters.Category);
        }
        else
        {
            var (flatGain, pan) = VanillaSpatialiser.Spatialise(parameters, listener);
            // On the unit circle in front of the listener, at the pan's angle; rolloff zero keeps
            // the distance from touching the gain.
            al.SetSourceProperty(source, SourceVector3.Position, pan * side, 0f, -MathF.Sqrt(1f - pan * pan));
            al.SetSourceProperty(source, SourceVector3.Velocity, 0f, 0f, 0f);
            SetDistances(al, source, 1f, 1f, 0f);
            gain = _buses.Level(flatGain, parameters.Category);
        }
        al.SetSourceProperty(source, SourceFloat.Gain, gain);
    }

    /// <summary>Looks up the EFX filter entry points once and makes the warp's low-pass filter.</summary>
    private unsafe void CreateWarpFilter(SilkAL al)
    {
        if (!_efxLooked)
        {
            _efxLooked = true;
            if (_alc is { } alc && alc.IsExtensionPresent(_device, "ALC_EXT_EFX"))
            {
                _genFilters = (delegate* unmanaged[Cdecl]<int, uint*, void>)al.GetProcAddress("alGenFilters");
                _deleteFilters = (delegate* unmanaged[Cdecl]<int, uint*, void>)al.GetProcAddress("alDeleteFilters");
                _filteri = (delegate* unmanaged[Cdecl]<uint, int, int, void>)al.GetProcAddress("alFilteri");
                _filterf = (delegate* unmanaged[Cdecl]<uint, int, float, void>)al.GetProcAddress("alFilterf");
            }
        }
        if (_genFilters == null || _deleteFilters == null || _filteri == null || _filterf == null)
        {
            return;
        }
        uint filter = 0;
        _genFilters(1, &filter);
        if (filter == 0)
        {
            return;
        }
        _filteri(filter, FilterTypeProperty, LowPassFilter);
        _filterf(filter, LowPassGain, 1f);
        _warpFilter = filter;
    }

    /// <summary>Sets the warp filter's high frequencies from the muffle: none left at full muffle.</summary>
    private unsafe void SetWarpFilterDepth()
    {
        if (_warpFilter != 0)
        {
            _filterf(_warpFilter, LowPassGainHighFrequencies, 1f - _warpMuffle);
        }
    }

    /// <summary>Deletes the warp filter, if one was made.</summary>
    private unsafe void ReleaseWarpFilter()
    {
        if (_warpFilter != 0 && _deleteFilters != null)
        {
            var filter = _warpFilter;
            _deleteFilters(1, &filter);
        }
        _warpFilter = 0;
    }
}
