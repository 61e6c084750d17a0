using FentaTec.Core.Configuration;

namespace FentaTec.Audio;

/// <summary>
/// The session's audio variables. The game wiring reads them when it opens
/// or reopens the device.
/// </summary>
[CVarContainer]
public static class AudioCVars
{
    /// <summary>
    /// The audio profile. Setting it rewrites the 3D, voice-count and
    /// sample-rate settings.
    /// </summary>
    public static readonly EnumCVar<AudioProfile> Preset =
        CVar.Choice(
            "snd_preset",
            AudioProfile.Enhanced,
            CVarOptions.Archive,
            "Audio profile: vanilla reproduces the original's 32-voice, 22 kHz, flat-pan mix.");

    /// <summary>
    /// Open the device at startup. Off runs the game silently.
    /// </summary>
    public static readonly BoolCVar Enabled =
        CVar.Bool("snd_enabled", true, CVarOptions.Archive, "Open an audio device at startup. Off runs the game silently.");

    /// <summary>
    /// The top of the mix; each bus volume below is heard relative to it. Range 0 to 1.
    /// </summary>
    public static readonly NumericCVar<float> MasterVolume =
        CVar.Float("snd_volume", 1f, 0f, 1f, CVarOptions.Archive, "Master volume.");

    /// <summary>
    /// Range 0 to 1, like the other bus volumes.
    /// </summary>
    public static readonly NumericCVar<float> EffectsVolume =
        CVar.Float("snd_effects_volume", 1f, 0f, 1f, CVarOptions.Archive, "Volume of weapons, footsteps, doors and impacts.");

    /// <summary>
    /// Starts below the other buses at 0.7, so the score sits under effects and speech by default.
    /// </summary>
    public static readonly NumericCVar<float> MusicVolume =
        CVar.Float("snd_music_volume", 0.7f, 0f, 1f, CVarOptions.Archive, "Volume of the mission score and the menu theme.");

    public static readonly NumericCVar<float> SpeechVolume =
        CVar.Float("snd_speech_volume", 1f, 0f, 1f, CVarOptions.Archive, "Volume of voice lines.");

    /// <summary>
    /// Range 0 to 1; the rain is mixed within this bus.
    /// </summary>
    public static readonly NumericCVar<float> AmbienceVolume =
        CVar.Float("snd_ambience_volume", 1f, 0f, 1f, CVarOptions.Archive, "Volume of the level's continuous background beds.");

    /// <summary>
    /// How many sounds may play at once. The original's limit is 32.
    /// </summary>
    public static readonly NumericCVar<int> Voices =
        CVar.Int("snd_voices", 64, 8, 255, CVarOptions.Archive, "How many sounds may play at once. The original's limit is 32.");

    /// <summary>
    /// Off silences the rain regardless of snd_rain_volume.
    /// </summary>
    public static readonly BoolCVar Rain =
        CVar.Bool("snd_rain", true, CVarOptions.Archive, "Hear the weather: rain placed around the listener and reshaped by the building they are in.");

    /// <summary>
    /// Scales the rain inside the ambience bus, so the heard level is ambience volume times this.
    /// At the defaults that is 1 × 0.35.
    /// </summary>
    public static readonly NumericCVar<float> RainVolume =
        CVar.Float("snd_rain_volume", 0.35f, 0f, 1f, CVarOptions.Archive, "Volume of the rain, within the ambience bus.");

    /// <summary>
    /// An amplitude between 0 and 1, not a level in millibels.
    /// </summary>
    public static readonly NumericCVar<float> RainWallLevel =
        CVar.Float("snd_rain_wall", 0.22f, 0f, 1f, CVarOptions.Cheat | CVarOptions.Hidden, "How much rain is heard through a wall, as an amplitude. Lower shuts interiors in.");

    /// <summary>
    /// Limited to 60 to 24000 Hz, which matches the loop source's minimum and open cutoffs.
    /// </summary>
    public static readonly NumericCVar<float> RainWallCutoffHz =
        CVar.Float("snd_rain_wall_cutoff", 900f, FilteredLoopSource.MinimumCutoffHz, FilteredLoopSource.OpenCutoffHz, CVarOptions.Cheat | CVarOptions.Hidden, "The cutoff rain through a wall is heard through, in hertz. Lower is a thicker wall.");

    /// <summary>
    /// An amplitude between 0 and 1, applied when a roof is overhead.
    /// </summary>
    public static readonly NumericCVar<float> RainRoofLevel =
        CVar.Float("snd_rain_roof", 0.55f, 0f, 1f, CVarOptions.Cheat | CVarOptions.Hidden, "How loud rain drumming on a roof overhead is, as an amplitude.");

    /// <summary>
    /// Report the rain's mix: how much sky each listener direction can see,
    /// the roof, and the resulting gain and cutoff.
    /// </summary>
    public static readonly BoolCVar RainDebug =
        CVar.Bool("snd_rain_debug", false, CVarOptions.Cheat | CVarOptions.Hidden, "Report the rain mix — sky exposure, roof and per-direction gain and cutoff — once a second.");

    /// <summary>
    /// Applied when the device is created, through AudioDeviceOptions.
    /// </summary>
    public static readonly BoolCVar ReverseStereo =
        CVar.Bool("snd_reverse_stereo", false, CVarOptions.Archive, "Swap the left and right output channels.");

    /// <summary>
    /// Position sounds in 3D. Off reproduces the original's flat pan, for
    /// anyone wanting the recognisable mix.
    /// </summary>
    public static readonly BoolCVar Spatial =
        CVar.Bool("snd_3d", true, CVarOptions.Archive, "Position sounds in 3D. Off reproduces the original's flat pan.");

    /// <summary>
    /// The mix rate in hertz. The original mixes at 22050.
    /// </summary>
    public static readonly NumericCVar<int> SampleRate =
        CVar.Int("snd_rate", 48000, 11025, 192000, CVarOptions.Archive, "Output sample rate. The original mixes at 22050.");

    /// <summary>
    /// Subscribing here means every change to snd_preset, including one from an auto-executed
    /// config, rewrites the three settings it controls.
    /// </summary>
    static AudioCVars()
    {
        // Any value assigned to those three settings after the preset changes wins, until the
        // preset changes again.
        Preset.Changed += (_, _) => Apply(Preset.Value);
    }

    /// <summary>Rewrites the 3D, voice-count and sample-rate settings for a profile.</summary>
    public static void Apply(AudioProfile profile)
    {
        // A profile without a case leaves all three settings untouched.
        switch (profile)
        {
            case AudioProfile.Vanilla:
                // These three values must stay equal to AudioDeviceOptions.Vanilla.
                Spatial.Value = false;
                Voices.Value = 32;
                SampleRate.Value = 22050;
                break;
            case AudioProfile.Enhanced:
                // These three values must stay equal to AudioDeviceOptions.Default and to the
                // cvars' own defaults.
                Spatial.Value = true;
                Voices.Value = 64;
                SampleRate.Value = 48000;
                break;
        }
    }
}
