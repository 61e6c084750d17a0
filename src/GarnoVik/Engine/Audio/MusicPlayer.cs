using System.Diagnostics;
using GarnoVik.Audio;
using GarnoVik.Core.Diagnostics;

namespace GarnoVik.Engine.Audio;

/// <summary>
/// The level's music, on the same <see cref="SoundSystem"/> the effects live on. The music is the
/// one <see cref="SoundCategory.Music"/> voice, looping, and switching track fades the old one
/// down while the new one comes up.</summary>
/// <remarks>
/// <para>
/// <see cref="Play"/> records the <i>desired</i> track whether or not the music is currently
/// allowed, and re-playing that track when the player turns the music back on is what
/// <see cref="Enabled"/> does.</para>
/// <para><see cref="Update"/> advances any fade by however much game time the caller says passed,
/// so the fade follows the game's clock rather than the wall clock and holds still while the game
/// is paused.</para>
/// </remarks>
public sealed class MusicPlayer
{
    /// <summary>The music track a level plays.</summary>
    public const string GameMusic = "game_music";

    /// <summary>The menu music track.</summary>
    public const string MenuMusic = "menu_music";

    private const string LogCategory = "Audio";

    private readonly SoundSystem _sounds;
    private readonly IGarnoVikLogger _logger;

    private AudioVoiceHandle _current;
    private AudioVoiceHandle _fading;
    private float _currentGain;
    private float _fadingGain;
    private string _currentTrack = string.Empty;
    private string _desiredTrack = string.Empty;
    private bool _enabled = true;
    private float _volume = 1f;

    /// <summary>Initializes a new <see cref="MusicPlayer"/>.</summary>
    public MusicPlayer(SoundSystem sounds, IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        _sounds = sounds;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The seconds a track change takes to fade down one track and up the other (0
    /// switches straight over).</summary>
    public float FadeSeconds { get; set; }

    /// <summary>The track now playing, exactly as given (empty when none is).</summary>
    public string CurrentTrack => _currentTrack;

    /// <summary>Whether the current track is actually playing.</summary>
    public bool IsPlaying => _current.IsValidHandle && _sounds.IsPlaying(_current);

    /// <summary>Gets or sets whether the music is on at all. Turning it off stops it and remembers
    /// the track; turning it back on starts that track again.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            if (!value)
            {
                Stop();
            }
            else
            {
                // Play records the track as desired before checking Enabled, so a track requested
                // while muted is the one that starts here.
                Play(_desiredTrack);
            }
        }
    }

    /// <summary>Gets or sets the music's own volume on top of its category's, 0 to 1.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_current.IsValidHandle)
            {
                _sounds.SetVoiceParameters(_current, Parameters(_currentGain * _volume));
            }
        }
    }

    /// <summary>
    /// Plays the named track, looping, fading the current one down while it comes up.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="false"/> for a track the sound system cannot play, and the current
    /// music still goes (a level with no music should be silent rather than keeping the last one).
    /// Asking for the track already playing does nothing and reports that it is playing.
    /// </remarks>
    public bool Play(string track)
    {
        if (string.IsNullOrEmpty(track))
        {
            return false;
        }

        // The request is remembered even when it fails below, so turning the music back on retries
        // the last track asked for.
        _desiredTrack = track;
        if (!_enabled)
        {
            return false;
        }

        // Track names compare case-insensitively here, so "GAME_MUSIC" while "game_music" plays is
        // treated as the same track; a track that stopped on its own is started again.
        if (string.Equals(_currentTrack, track, StringComparison.OrdinalIgnoreCase) && IsPlaying)
        {
            return true;
        }

        // The old track leaves before the new one is tried, so a missing track still silences the
        // previous music.
        BeginFadeOut();
        // With a fade the new voice starts at zero gain and Update raises it; without one it
        // starts at full volume.
        AudioVoiceHandle voice = _sounds.Play(track, Parameters(FadeSeconds > 0 ? 0 : _volume));
        if (!voice.IsValidHandle)
        {
            _logger.Debug(LogCategory, $"No music track '{track}'.");
            _currentTrack = string.Empty;
            return false;
        }

        _current = voice;
        _currentTrack = track;
        // Gain is kept apart from Volume so a volume change mid-fade scales the fade rather than
        // cutting it short.
        _currentGain = FadeSeconds > 0 ? 0 : 1;
        return true;
    }

    /// <summary>Stops the music at once, including any track that was fading down.</summary>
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
        _currentGain = 0;
        _fadingGain = 0;
    }

    /// <summary>
    /// Advances any fade by the game time given, which the game should do once per frame.
    /// </summary>
    public void Update(float deltaSeconds)
    {
        if (FadeSeconds <= 0 || deltaSeconds <= 0)
        {
            return;
        }

        // Both voices move the same fraction per call: with FadeSeconds 2 and a 0.5 s frame, each
        // gains or loses 0.25.
        float step = deltaSeconds / FadeSeconds;
        if (_current.IsValidHandle && _currentGain < 1)
        {
            _currentGain = Math.Min(1, _currentGain + step);
            _sounds.SetVoiceParameters(_current, Parameters(_currentGain * _volume));
        }

        if (_fading.IsValidHandle)
        {
            // The outgoing gain starts from wherever the current gain was, so a track cut off
            // halfway through its fade-in fades down from 0.5, not from 1.
            _fadingGain -= step;
            if (_fadingGain <= 0)
            {
                _sounds.Stop(_fading);
                _fading = AudioVoiceHandle.None;
                _fadingGain = 0;
            }
            else
            {
                _sounds.SetVoiceParameters(_fading, Parameters(_fadingGain * _volume));
            }
        }
    }

    private void BeginFadeOut()
    {
        // Only one track fades down at a time; a third change during a fade stops the older fading
        // voice at once.
        if (_fading.IsValidHandle)
        {
            _sounds.Stop(_fading);
        }

        if (FadeSeconds > 0 && _current.IsValidHandle)
        {
            _fading = _current;
            _fadingGain = _currentGain;
        }
        else if (_current.IsValidHandle)
        {
            // Without a fade the old voice is stopped outright, since nothing would ever lower its
            // gain.
            _sounds.Stop(_current);
            _fading = AudioVoiceHandle.None;
        }

        _current = AudioVoiceHandle.None;
        _currentGain = 0;
    }

    private static VoiceParameters Parameters(float gain)
    {
        VoiceParameters parameters = VoiceParameters.Default;
        parameters.Category = SoundCategory.Music;
        // Clamping keeps the gain in 0 to 1 even if a fade step overshoots.
        parameters.Gain = Math.Clamp(gain, 0f, 1f);
        parameters.Looping = true;
        // Above every effect.
        parameters.Priority = int.MaxValue;
        return parameters;
    }
}
