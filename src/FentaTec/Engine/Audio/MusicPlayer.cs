using System;
using FentaTec.Audio;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Engine.Audio;

/// <summary>
/// The single looping music voice — a cross-fade between tracks.
/// </summary>
/// <remarks>
/// <para>
/// The engine has at most one music track playing at a time. <see cref="Play"/> with a different
/// name starts the new track and, when <see cref="FadeSeconds"/> is positive, keeps the old one
/// sounding while it fades out rather than cutting. <see cref="Update(float)"/> runs that fade on
/// the logic tick.
/// </para>
/// <para>
/// Everything here goes through <see cref="SoundSystem.Play"/>. Music is classed
/// <see cref="SoundCategory.Music"/>.
/// </para>
/// </remarks>
public sealed class MusicPlayer
{
    private const string LogCategory = "Audio";

    /// <summary>
    /// The track the game plays while a mission runs.
    /// </summary>
    public const string GameMusic = "game_music";

    /// <summary>
    /// The track the main menu plays.
    /// </summary>
    public const string MenuMusic = "menu_music";

    private readonly SoundSystem _sounds;
    private readonly IFentaTecLogger _logger;

    /// <summary>The voice of the track that should be sounding.</summary>
    private AudioVoiceHandle _current;

    /// <summary>The outgoing track's voice, still being faded out; <see cref="AudioVoiceHandle.None"/> when none.</summary>
    private AudioVoiceHandle _fading;

    /// <summary>The outgoing track's current gain while <see cref="_fading"/> is valid.</summary>
    private float _fadingGain;

    /// <summary>The current track's gain while a fade-in is in progress; <c>1</c> once it is at full volume.</summary>
    private float _currentGain;

    private string _currentTrack = string.Empty;

    /// <summary>The track last asked for, so a re-enable can restore it.</summary>
    private string _desiredTrack = string.Empty;

    private bool _enabled = true;
    private float _volume = 1f;

    /// <summary>
    /// Initializes a new <see cref="MusicPlayer"/>.
    /// </summary>
    /// <param name="sounds">The sound system the track is played and faded through.</param>
    /// <param name="logger">Diagnostic logger; <c>null</c> uses <see cref="NullLogger"/>.</param>
    public MusicPlayer(SoundSystem sounds, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        _sounds = sounds;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Gets or sets the cross-fade length, in seconds; <c>0</c> cuts between tracks.</summary>
    public float FadeSeconds { get; set; }

    /// <summary>Gets the track soon to be heard (possibly still fading in); the empty string when none.</summary>
    public string CurrentTrack
    {
        get { return _currentTrack; }
    }

    /// <summary>Gets a value indicating whether a track is currently audible.</summary>
    public bool IsPlaying
    {
        get { return _current.IsValidHandle && _sounds.IsPlaying(_current); }
    }

    /// <summary>Gets or sets a value indicating whether music plays at all; clearing it stops the track.</summary>
    public bool Enabled
    {
        get { return _enabled; }

        set
        {
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            if (!value)
            {
                // Disabling leaves the desired track untouched so enabling again can resume it.
                Stop();
                return;
            }

            // Switching back on resumes the track that was last asked for.
            Play(_desiredTrack);
        }
    }

    /// <summary>
    /// Gets or sets the music volume, 0–1, applied on top of the track's fade gain.
    /// </summary>
    public float Volume
    {
        get { return _volume; }

        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_current.IsValidHandle)
            {
                // The fading voice is not touched here; it picks up the new volume on the next
                // Update.
                _sounds.SetVoiceParameters(_current, Parameters(_currentGain * _volume));
            }
        }
    }

    /// <summary>
    /// Starts <paramref name="track"/>, cross-fading from whatever was playing. Asking for the track
    /// already on is ignored, so callers may issue it every frame.
    /// </summary>
    /// <param name="track">The sound-file stem, compared case-insensitively.</param>
    /// <returns><c>true</c> when the track started or is already playing; <c>false</c> when disabled or absent.</returns>
    public bool Play(string track)
    {
        if (string.IsNullOrEmpty(track))
        {
            return false;
        }

        _desiredTrack = track;
        if (!_enabled)
        {
            return false;
        }

        // A matching name alone is not enough: a voice the sound system has ended is restarted, so
        // a repeat call revives a track that stopped.
        if (string.Equals(_currentTrack, track, StringComparison.OrdinalIgnoreCase) && IsPlaying)
        {
            return true;
        }

        // The outgoing track must leave the current slot before the new voice is stored, or its
        // handle would be overwritten and never stopped or faded.
        BeginFadeOut();

        // With a positive fade the new voice starts silent and Update raises it; with no fade it
        // starts at the full music volume at once.
        AudioVoiceHandle voice = _sounds.Play(track, Parameters(FadeSeconds > 0f ? 0f : _volume));
        if (!voice.IsValidHandle)
        {
            // A missing track is a content fact; it is logged rather than thrown.
            _logger.Debug(LogCategory, $"No music track '{track}'.");
            // The desired track is kept, so re-enabling still asks for it, but CurrentTrack
            // reports nothing sounding.
            _currentTrack = string.Empty;
            return false;
        }

        _current = voice;
        _currentTrack = track;
        // The gain here is the fade factor only, kept apart from Volume, so a volume change
        // mid-fade rescales the sound without resetting the fade.
        _currentGain = FadeSeconds > 0f ? 0f : 1f;
        return true;
    }

    /// <summary>Stops any track, abandoning a fade in progress.</summary>
    public void Stop()
    {
        if (_current.IsValidHandle)
        {
            _sounds.Stop(_current);
        }

        if (_fading.IsValidHandle)
        {
            _sounds.Stop(_fading);
        }

        _current = AudioVoiceHandle.None;
        _fading = AudioVoiceHandle.None;
        _currentTrack = string.Empty;
        _currentGain = 0f;
        _fadingGain = 0f;
    }

    /// <summary>
    /// Advances the cross-fade by <paramref name="deltaSeconds"/>.
    /// </summary>
    /// <param name="deltaSeconds">Elapsed simulation time; non-positive is a no-op.</param>
    public void Update(float deltaSeconds)
    {
        // A zero fade means Play already set full gain and cut the old track, so there is nothing
        // to advance.
        if (FadeSeconds <= 0f || deltaSeconds <= 0f)
        {
            return;
        }

        // Gain moves by the fraction of the fade elapsed; with FadeSeconds 2 and a 0.5 s tick each
        // step is 0.25, so a full fade takes four ticks.
        float step = deltaSeconds / FadeSeconds;

        if (_current.IsValidHandle && _currentGain < 1f)
        {
            _currentGain = Math.Min(1f, _currentGain + step);
            _sounds.SetVoiceParameters(_current, Parameters(_currentGain * _volume));
        }

        if (_fading.IsValidHandle)
        {
            // The outgoing gain starts from wherever the fade-in had reached, so a switch during a
            // fade-in fades out from that partial level, not from 1.
            _fadingGain -= step;
            if (_fadingGain <= 0f)
            {
                // The outgoing voice is silent now; release it rather than leave it holding a slot.
                _sounds.Stop(_fading);
                _fading = AudioVoiceHandle.None;
                _fadingGain = 0f;
            }
            else
            {
                _sounds.SetVoiceParameters(_fading, Parameters(_fadingGain * _volume));
            }
        }
    }

    /// <summary>
    /// Moves the sounding track into the fading slot, so the next track starts clean.
    /// </summary>
    private void BeginFadeOut()
    {
        // A track still fading from the previous switch is replaced outright, not stacked.
        if (_fading.IsValidHandle)
        {
            _sounds.Stop(_fading);
        }

        // With no fade the old voice is cut now; with a fade it keeps playing at its current gain
        // until Update takes it to zero.
        if (FadeSeconds > 0f && _current.IsValidHandle)
        {
            _fading = _current;
            _fadingGain = _currentGain;
        }
        else if (_current.IsValidHandle)
        {
            _sounds.Stop(_current);
            _fading = AudioVoiceHandle.None;
        }

        _current = AudioVoiceHandle.None;
        _currentGain = 0f;
    }

    /// <summary>
    /// Builds the voice parameters for a music voice at <paramref name="gain"/> (already scaled by
    /// <see cref="Volume"/>).
    /// </summary>
    private static VoiceParameters Parameters(float gain)
    {
        VoiceParameters parameters = VoiceParameters.Default with
        {
            Category = SoundCategory.Music,
            // Clamped so a product of fade gain and volume that drifts out of range never reaches the
            // voice.
            Gain = Math.Clamp(gain, 0f, 1f),
            Looping = true,
            // Nothing else should take over from the music.
            Priority = int.MaxValue,
        };
        return parameters;
    }
}
