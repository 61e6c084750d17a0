using System.Diagnostics;
using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Host.Audio;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Host.Services;

/// <summary>
/// The audio system, owned for the whole run, so that the menu and the missions
/// share one device and one sound system.
/// </summary>
internal sealed class AudioOutput(
    IAudioDeviceFactory factory,
    VirtualFileSystem fileSystem,
    IFentaTecLogger logger,
    string menuSoundArchive) : IHostService
{
    public IAudioDevice Device { get; private set; } = new NullAudioDevice();

    public SoundBank? Bank { get; private set; }

    public SoundSystem? Sounds { get; private set; }

    public MusicPlayer? Music { get; private set; }

    public string Name => "Audio output";

    /// <summary>
    /// (Re)opens the device from the CVars and rebuilds what depends on it.
    /// </summary>
    public void Open()
    {
        // The old sound system is disposed first, while its device still exists.
        this.Sounds?.Dispose();

        // The old device is released before the new one is created, so the two
        // never hold the output together.
        this.Device.Dispose();

        // With audio disabled a NullAudioDevice stands in, so the members below never have to
        // check for a missing device.
        this.Device = AudioCVars.Enabled.Value
            ? factory.Open(AudioDeviceOptions.FromCVars(), logger)
            : new NullAudioDevice();

        // The bank belongs to its device, so it is rebuilt with it; MountMission
        // fills it.
        this.Bank = new SoundBank(fileSystem, logger);

        // The new sound system is built over the new device and bank.
        this.Sounds = new SoundSystem(this.Device, this.Bank, fileSystem, logger);
        this.Sounds.Definitions = this._definitions;
        // The built-in cues are registered again after every reopen, because each new SoundSystem
        // starts without them.
        this.Sounds.RegisterExternal("remaster.flashlight.on", FlashlightClick.Format, FlashlightClick.OnPcm);
        this.Sounds.RegisterExternal("remaster.flashlight.off", FlashlightClick.Format, FlashlightClick.OffPcm);
        foreach (var (name, pcm) in LampSounds.All)
        {
            this.Sounds.RegisterExternal(name, LampSounds.Format, pcm);
        }

        foreach (var (name, pcm) in WeaponWheelSounds.All)
        {
            this.Sounds.RegisterExternal(name, WeaponWheelSounds.Format, pcm);
        }

        foreach (var (name, format, pcm) in HitSounds.Current.Sounds)
        {
            this.Sounds.RegisterExternal(name, format, pcm);
        }

        foreach (var (name, format, pcm) in BombSounds.All(logger))
        {
            this.Sounds.RegisterExternal(name, format, pcm);
        }

        this.MountMenuSounds();

        // The music fade only runs when spatial audio is on; otherwise tracks switch at once.
        this.Music = new MusicPlayer(this.Sounds, logger)
        {
            FadeSeconds = AudioCVars.Spatial.Value ? 1.5f : 0f,
            Volume = 1f,
        };

        // Gains are set on the device per category, so a device opened again has to be given them
        // again.
        this.ApplyCategoryGains();
    }

    /// <summary>
    /// Mounts the menu's sound archive, which no mission needs.
    /// </summary>
    private void MountMenuSounds()
    {
        if (this.Bank is null)
        {
            return;
        }

        // A return of zero means the archive supplied no sounds; the menu keeps running without
        // them and only a warning is logged.
        if (this.Bank.MountArchive(menuSoundArchive) == 0)
        {
            logger.Warning("Audio", $"No menu sounds in '{menuSoundArchive}'.");
        }
    }

    /// <summary>
    /// Recomputes the bus gains from the volume CVars.
    /// </summary>
    public void ApplyCategoryGains()
    {
        var volume = AudioCVars.MasterVolume.Value;
        // A silenced game zeroes the world categories but leaves the master volume for the
        // interface. For example, master 0.8 and effects 0.5 give the interface 0.4 while the
        // effects bus is at 0.
        var world = this.GameSilenced ? 0f : volume;
        this.Device.SetCategoryGain(SoundCategory.Effects, world * AudioCVars.EffectsVolume.Value);
        this.Device.SetCategoryGain(SoundCategory.Music, world * AudioCVars.MusicVolume.Value);
        this.Device.SetCategoryGain(SoundCategory.Speech, world * AudioCVars.SpeechVolume.Value);
        this.Device.SetCategoryGain(SoundCategory.Ambience, world * AudioCVars.AmbienceVolume.Value);

        // The interface is never silenced with the game.
        this.Device.SetCategoryGain(SoundCategory.Interface, volume * AudioCVars.EffectsVolume.Value);
    }

    /// <summary>
    /// Mutes every category except the interface.
    /// </summary>
    public bool GameSilenced
    {
        get;
        set
        {
            // An unchanged value returns early, so setting the same flag again does not push the
            // gains a second time.
            if (field == value)
            {
                return;
            }

            field = value;
            this.ApplyCategoryGains();
        }
    }

    /// <summary>
    /// Pumps the device and the music fade.
    /// </summary>
    /// <returns>The elapsed seconds since the previous call.</returns>
    public float Advance()
    {
        this.Device.Update();

        var now = Stopwatch.GetTimestamp();
        // On the first call there is no earlier timestamp, so it reports zero seconds instead of
        // the time since the process started.
        var advance = this._timestamp == 0
            ? 0f
            : (float)Stopwatch.GetElapsedTime(this._timestamp, now).TotalSeconds;

        this._timestamp = now;

        this.Music?.Update(advance);

        return advance;
    }

    /// <summary>
    /// Drops what a mission had mounted and loaded, ready for the next.
    /// </summary>
    public void ResetForMission()
    {
        this.Music?.Stop();
        this.Sounds?.UnloadBuffers();
        this.Bank?.Clear();
        // The menu archive is mounted again after the clear, so the menu sounds survive a change
        // of mission.
        this.MountMenuSounds();
    }

    /// <summary>
    /// Forgets the sound definitions, so the next mount starts from none.
    /// </summary>
    public void ForgetDefinitions()
    {
        // The registry is recreated on the next MountMission, and the sound system is detached
        // here so it never holds definitions that were forgotten.
        this._definitions = null;
        if (this.Sounds is not null)
        {
            this.Sounds.Definitions = null;
        }
    }

    /// <summary>
    /// Mounts a mission's sound directories and loads its sound definitions.
    /// </summary>
    public void MountMission(ResourceRegistry resources, NativeRegistry natives)
    {
        if (this.Bank is null)
        {
            return;
        }

        this.Bank.MountDirectory(@"LOCAL:common/sounds");
        this.Bank.MountDirectory(@"MISSION:sounds");

        // One per host, accumulating.
        this._definitions ??= new SoundDefinitionRegistry(logger);
        this._definitions.Register(natives);
        this._definitions.LoadForMission(resources, natives);

        if (this.Sounds is not null)
        {
            this.Sounds.Definitions = this._definitions;
        }
    }

    private long _timestamp;
    private SoundDefinitionRegistry? _definitions;

    public void Dispose() => this.Device.Dispose();
}
