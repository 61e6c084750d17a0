using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Every sound the mission plays, delivered on the simulated step.
/// </summary>
public sealed class Igi1MissionAudio : IMissionAudio
{
    /// <summary>
    /// Set once in the constructor and never reassigned.
    /// </summary>
    private MissionWorld mission;
    private IMissionSoundHost host;
    /// <summary>
    /// The sound a weapon pickup plays.
    /// The weapon itself names no sound; the player's pickup routine does, and a weapon may live
    /// outside the weapon tree (the rocket and the dynamite, carried as ammunition).
    /// </summary>
    public const string GunPickupSound = "weaponpickup_1";

    /// <summary>
    /// The priority of the player's own sounds: pickups, animation triggers, the binocular zoom.
    /// </summary>
    public const int GunPickupSoundPriority = 180;
    private readonly Dictionary<PlacedDoor, AudioVoiceHandle> _doorVoices = new();
    /// <summary>
    /// Keyed by reference, so an elevator's voice is found regardless of how the type defines
    /// equality.
    /// </summary>
    private readonly Dictionary<PlacedElevator, AudioVoiceHandle> _elevatorVoices = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The looping voice held while the binocular zoom steps.
    /// </summary>
    private AudioVoiceHandle _binocularZoomVoice;

    /// <summary>
    /// The wire-slide voice, held while the player slides down a ladder.
    /// </summary>
    private AudioVoiceHandle _ladderSlideVoice;
    // Whether the slide voice has been started for the current slide.
    private bool _ladderSliding;
    private readonly Dictionary<PlacedAmbientArea, AudioVoiceHandle> _ambientVoices = new();
    private AudioVoiceHandle _actionVoice;

    /// <summary>
    /// -1 means no timed-action loop is running; any real interaction state differs from it.
    /// </summary>
    private int _actionVoiceState = -1;

    private readonly Dictionary<PlacedAmbientArea, string> _ambientSounds = new();

    /// <summary>
    /// The fixed priority of an ambience voice.
    /// </summary>
    private const int AmbiencePriority = 60;

    /// <summary>
    /// The looping voices an item task started, held until the task stops them.
    /// </summary>
    private readonly Dictionary<GameTask, AudioVoiceHandle> _taskLoops = new();

    /// <summary>
    /// The ambient areas an item task added, retired when the task stops them.
    /// </summary>
    private readonly Dictionary<GameTask, PlacedAmbientArea> _taskAreas = new();

    private WeaponSoundPlayer? _weaponSounds;
    private AudioVoiceHandle _grenadeCookVoice = AudioVoiceHandle.None;
    private bool _grenadeCookStarted;
    private readonly Dictionary<int, WeaponSoundPlayer> _soldierWeaponSounds = new();

    /// <summary>
    /// The siren each alarm speaker is playing.
    /// </summary>
    private readonly Dictionary<AlarmSpeaker, AudioVoiceHandle> _sirenVoices = new();
    private readonly Dictionary<AlarmSpeaker, string> _sirenSounds = new();
    private readonly HashSet<AlarmSpeaker> _reportedSirenFailures = new();
    private readonly Dictionary<SecurityCamera, (string Sound, AudioVoiceHandle Voice)> _cameraBeepVoices = new();
    private readonly Dictionary<SecurityCamera, AudioVoiceHandle> _cameraMoveVoices = new();
    private Igi1MissionSoundStage? _stage;

    /// <summary>
    /// The speakers already sounded this step, so the per-step sweep leaves them alone.
    /// </summary>
    private readonly HashSet<AlarmSpeaker> _speakersSounded = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The cameras already sounded this step, so the per-step sweep leaves them alone.
    /// </summary>
    private readonly HashSet<SecurityCamera> _camerasSounded = new(ReferenceEqualityComparer.Instance);
    private RadioSoundPlayer? _radioSounds;

    /// <summary>
    /// Keys are either a live missile object or a tuple standing for a shown projectile.
    /// </summary>
    private readonly Dictionary<object, (string Sound, AudioVoiceHandle Voice)> _missileVoices = new();
    /// <summary>
    /// The flight sound of each missile model, looked up once.
    /// </summary>
    private readonly Dictionary<string, string> _missileSounds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The fixed priority of a script sound, the timed-action loops, the jump and the grenade tick.
    /// </summary>
    private const int ScriptSoundPriority = 200;

    /// <summary>
    /// The voices of the script sounds that follow a moving object.
    /// </summary>
    private readonly List<(string Name, AudioVoiceHandle Voice, Func<FentaTec.Core.Numerics.Vector3d> Follow)> _followingScriptSounds = new();

    private const int PickingLockState = 30;
    private const int KeypadState = 32;

    public Igi1MissionAudio(MissionWorld mission, IMissionSoundHost host)
    {
        this.mission = mission;
        this.host = host;
    }

    /// <summary>
    /// The grenade's fuse tick while the player charges a throw.
    /// </summary>
    private void TickGrenadeCook()
    {
        if (host.SoundOutput is null || mission.Player is null || !mission.Player.IsChargingThrow)
        {
            StopGrenadeCook();
            return;
        }

        // Started once per charge: the flag stays set until the charge ends, even if the tick
        // voice fails or ends.
        if (!_grenadeCookStarted)
        {
            _grenadeCookVoice = host.SoundOutput.PlayDefinition("grenade_tick_1", null, 1f, ScriptSoundPriority);
            _grenadeCookStarted = true;
        }
    }

    private void StopGrenadeCook()
    {
        if (_grenadeCookVoice.IsValidHandle)
        {
            host.SoundOutput?.Stop(_grenadeCookVoice);
        }

        _grenadeCookVoice = AudioVoiceHandle.None;
        _grenadeCookStarted = false;
    }

    /// <summary>
    /// A soldier's weapon sounds, each soldier with its own sampler.
    /// </summary>
    public void TickSoldierWeaponSound(int runtimeId, bool fired, WeaponType weapon, FentaTec.Core.Numerics.Vector3d position)
    {
        if (host.SoundOutput is null)
        {
            return;
        }

        // One sampler per runtime id, so each soldier keeps its own firing state.
        if (!_soldierWeaponSounds.TryGetValue(runtimeId, out WeaponSoundPlayer? soldierSounds))
        {
            soldierSounds = new WeaponSoundPlayer(host.SoundOutput);
            _soldierWeaponSounds.Add(runtimeId, soldierSounds);
        }

        soldierSounds.Tick(fired, weapon, position, null);
    }

    /// <summary>
    /// The animation-trigger sounds of the player's view model.
    /// </summary>
    private void PlayPlayerAnimationSounds()
    {
        if (host.SoundOutput is null || mission.AnimationTriggers is null || mission.Player?.View is not { } view)
        {
            return;
        }

        foreach (AnimTriggerDefinition trigger in mission.AnimationTriggers.Definitions.Values)
        {
            if (view.CrossedEvent(trigger.EventId))
            {
                host.SoundOutput.PlayDefinition(trigger.Resource, null, 1f, GunPickupSoundPriority);
            }
        }
    }

    /// <summary>
    /// The animation-trigger sounds a body crossed, played at its feet.
    /// </summary>
    public void PlayBodyClipSounds(ILadderBody body, FentaTec.Core.Numerics.Vector3d feet)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (host.SoundOutput is null || mission.AnimationTriggers is null)
        {
            return;
        }

        foreach (AnimTriggerDefinition trigger in mission.AnimationTriggers.Definitions.Values)
        {
            if (body.CrossedEvent(trigger.EventId))
            {
                host.SoundOutput.PlayDefinition(trigger.Resource, feet, 1f, GunPickupSoundPriority);
            }
        }
    }

    /// <summary>
    /// The binocular's zoom sound: the "bin_zoom_1" loop, held while the zoom steps.
    /// </summary>
    private void PlayBinocularTransitionSound()
    {
        if (host.SoundOutput is null || mission.Player is not { } player)
        {
            return;
        }

        if (!player.IsBinocularsOpen || !player.BinocularZoomSteppingThisTick)
        {
            StopBinocularTransitionSound();
            return;
        }

        // The zoom loop is restarted only if it ended; a still-playing voice is left to run.
        if (_binocularZoomVoice.IsValidHandle && host.SoundOutput.IsPlaying(_binocularZoomVoice))
        {
            return;
        }

        _binocularZoomVoice = host.SoundOutput.PlayDefinition("bin_zoom_1", null, 1f, GunPickupSoundPriority, 1f, true);
    }

    /// <summary>
    /// A ladder step, played at the player's feet.
    /// </summary>
    public void PlayLadderStepSound(string sound, FentaTec.Core.Numerics.Vector3d feet)
    {
        host.SoundOutput?.PlayDefinition(sound, feet, 1f, 40);
    }

    /// <summary>
    /// Start the "wire_slide_1" voice on entering a ladder slide, keep it at the player's feet
    /// while it plays, and stop it once the slide ends.
    /// </summary>
    public void TickLadderSlideSound(PlayerCamera? player)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null)
        {
            return;
        }

        // Only the sliding-down phase counts; climbing or leaving the ladder stops the slide
        // voice.
        PlayerCamera? sliding = player is { LadderPhase: LadderTraversalPhase.SlidingDown }
            ? player
            : null;
        if (sliding is null)
        {
            StopLadderSlideSound();
            return;
        }

        // The flag, not the handle, marks a started slide, so a voice that failed or ended is not
        // restarted within the same slide.
        if (!_ladderSliding)
        {
            _ladderSliding = true;
            _ladderSlideVoice = sounds.PlayDefinition("wire_slide_1", sliding.LadderFeet, 1f, AmbiencePriority);
        }
        else if (_ladderSlideVoice.IsValidHandle && sounds.IsPlaying(_ladderSlideVoice))
        {
            sounds.SetDefinitionVoicePosition("wire_slide_1", _ladderSlideVoice, sliding.LadderFeet, 1f, AmbiencePriority);
        }
    }

    /// <summary>
    /// Stop the wire-slide sound.
    /// </summary>
    public void StopLadderSlideSound()
    {
        if (_ladderSlideVoice.IsValidHandle)
        {
            host.SoundOutput?.Stop(_ladderSlideVoice);
            _ladderSlideVoice = AudioVoiceHandle.None;
        }

        _ladderSliding = false;
    }

    /// <summary>
    /// Whether a sound definition resolves to something that can play.
    /// </summary>
    public bool IsPlayableSound(string name)
    {
        return host.SoundOutput?.Definitions is { } lookup
            && lookup.TryResolve(name, out SoundDefinition? definition)
            && definition is not null
            && definition.IsPlayable;
    }

    /// <summary>
    /// The length of a sound's sample in seconds (infinity for a looping definition).
    /// </summary>
    public double SoundSeconds(string name)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is not null
            && sounds.Definitions is { } lookup
            && lookup.TryResolve(name, out SoundDefinition? definition)
            && definition is not null)
        {
            if (definition.Loop)
            {
                return double.PositiveInfinity;
            }

            return sounds.Bank.TryGet(definition.BankKey, out SoundEntry? entry)
                ? entry.SampleSeconds
                : 0d;
        }

        return 0d;
    }

    /// <summary>
    /// Stop the binocular's zoom sound.
    /// </summary>
    public void StopBinocularTransitionSound()
    {
        if (_binocularZoomVoice.IsValidHandle)
        {
            host.SoundOutput?.Stop(_binocularZoomVoice);
            _binocularZoomVoice = AudioVoiceHandle.None;
        }
    }

    /// <summary>
    /// Stop the picklock and keypad loops - the timed action ended.
    /// </summary>
    public void StopTimedActionSound()
    {
        if (_actionVoice.IsValidHandle)
        {
            host.SoundOutput?.Stop(_actionVoice);
            _actionVoice = AudioVoiceHandle.None;
        }

        _actionVoiceState = -1;
    }

    /// <summary>
    /// Start the loop on entering a timed action, keep it on the player while it runs, and
    /// play the end sample when the action completes.
    /// </summary>
    private void SoundTimedAction(PlayerCamera player)
    {
        int state = player.InteractionLocomotionState;
        string? loop = state switch
        {
            PickingLockState => "picklock_loop",
            KeypadState => "typecomp_loop",
            _ => null,
        };
        // Any change of interaction state stops the old loop first; the new state is recorded only
        // when a loop starts, so a state with no loop leaves the field at -1.
        if (state != _actionVoiceState)
        {
            StopTimedActionSound();
            if (loop is not null && host.SoundOutput is { } start)
            {
                _actionVoice = start.PlayDefinition(loop, player.Body.Position, 1f, ScriptSoundPriority);
                _actionVoiceState = state;
            }
        }
        else if (_actionVoice.IsValidHandle && host.SoundOutput is { } sustain)
        {
            // The loop is non-null here: the state equals the one that started a loop, and only
            // the picklock and keypad states set it.
            sustain.SetDefinitionVoicePosition(loop!, _actionVoice, player.Body.Position, 1f, ScriptSoundPriority);
        }

        // The completed state is taken every step, even with no loop running, so each completion
        // plays its end sample once.
        string? finished = player.TakeCompletedActionState() switch
        {
            PickingLockState => "pickloop_end",
            KeypadState => "typecomp_end",
            _ => null,
        };
        if (finished is not null)
        {
            host.SoundOutput?.PlayDefinition(finished, player.Body.Position, 1f, ScriptSoundPriority);
        }
    }

    /// <summary>
    /// A computer or keypad sound, played where the player stands.
    /// </summary>
    public void PlayComputerSound(string name)
    {
        host.SoundOutput?.PlayDefinition(name, null, 1f, GunPickupSoundPriority);
    }

    /// <summary>
    /// The weapon pickup sound: named by the player's routine, not the pickup.
    /// </summary>
    public void PlayGunPickupSound(GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        host.SoundOutput?.PlayDefinition(GunPickupSound, null, 1f, GunPickupSoundPriority);
    }

    /// <summary>
    /// The pickup sound a map-placed pickup plays, named by which kind of pickup it is.
    /// </summary>
    public void PlayGenericPickupSound(bool ammunition) =>
        this.host.SoundOutput?.PlayDefinition(ammunition ? GunPickupSound : "pickup", null, 1f, GunPickupSoundPriority);

    /// <summary>
    /// Advance the ambient areas around the listener: stop retired areas, start pending sounds,
    /// and follow each sounding area's fade.
    /// </summary>
    public void TickAmbience(FentaTec.Core.Numerics.Vector3d listenerInUnits)
    {
        AmbientAreaRegistry? ambience = mission.Ambience;
        if (ambience is null || host.SoundOutput is null)
        {
            return;
        }

        ambience.Tick(listenerInUnits, null);
        foreach (PlacedAmbientArea area in ambience.Areas)
        {
            // A retirement is handled before the pending sound, so an area both retired and
            // re-triggered in one step starts clean.
            if (area.TakeStop())
            {
                if (_ambientVoices.Remove(area, out AudioVoiceHandle stopped))
                {
                    host.SoundOutput.Stop(stopped);
                }

                _ambientSounds.Remove(area);
                area.IsSounding = false;
            }

            string? pending = area.TakePendingSound();
            if (pending is { Length: > 0 })
            {
                AudioVoiceHandle started = host.SoundOutput.PlayDefinition(
                    pending, null, (float)area.Fade, AmbiencePriority);
                // A failed start leaves the area not sounding, so it is not tracked and faded.
                if (started != AudioVoiceHandle.None)
                {
                    _ambientVoices[area] = started;
                    _ambientSounds[area] = pending;
                    area.IsSounding = true;
                }
            }
            else if (area.IsSounding && _ambientVoices.TryGetValue(area, out AudioVoiceHandle current))
            {
                // A voice that still plays follows the fade; one that finished is forgotten.
                if (host.SoundOutput.IsPlaying(current))
                {
                    host.SoundOutput.SetDefinitionVoiceGain(_ambientSounds[area], current, (float)area.Fade, AmbiencePriority);
                }
                else
                {
                    _ambientVoices.Remove(area);
                    _ambientSounds.Remove(area);
                    area.IsSounding = false;
                }
            }
        }
    }

    /// <summary>
    /// The jump sound: the "jump_1" definition, played where the player stands.
    /// </summary>
    private void PlayJumpSound()
    {
        host.SoundOutput?.PlayDefinition("jump_1", null, 1f, ScriptSoundPriority);
    }

    /// <summary>
    /// A footstep, played through the mission's sound stage.
    /// </summary>
    public void PlayFootstep(in Footstep step)
    {
        Igi1HumanSounds.PlayFootstep(_stage ??= new Igi1MissionSoundStage(mission, host), in step, host.IsRaining);
    }

    /// <summary>
    /// A landing sound, played at the player's feet.
    /// </summary>
    public void PlayLandingSound((string Sound, FentaTec.Core.Numerics.Vector3d Feet) landing)
    {
        if (host.SoundOutput is null || landing.Sound.Length == 0)
        {
            return;
        }

        host.SoundOutput.PlayDefinition(landing.Sound, landing.Feet, 1f, AmbiencePriority);
    }

    /// <summary>
    /// Sounds every alarm speaker not already sounded this step.
    /// </summary>
    private void TickAlarmSpeakers()
    {
        if (host.SoundOutput is null || mission.AlarmSpeakers is null)
        {
            return;
        }

        foreach (AlarmSpeaker speaker in mission.AlarmSpeakers.Speakers)
        {
            // A speaker sounded directly through SoundSpeaker earlier this step is skipped so its
            // siren is not evaluated twice; the set is cleared afterwards so the next step sweeps
            // all again.
            if (!_speakersSounded.Contains(speaker))
            {
                SoundSpeaker(speaker, mission.AlarmSpeakers.SoundNow(speaker));
            }
        }

        // Cleared after the sweep, not before, so direct calls made between sweeps are honoured by
        // the next sweep.
        _speakersSounded.Clear();
    }

    /// <summary>
    /// Plays, keeps, or stops a speaker's siren: an empty sound stops it, a changed sound
    /// replaces it, and a siren that ended while still wanted is restarted.
    /// </summary>
    public void SoundSpeaker(AlarmSpeaker speaker, string sound)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(sound);
        _speakersSounded.Add(speaker);
        if (host.SoundOutput is null)
        {
            return;
        }

        bool wantSound = sound.Length > 0;
        bool voiceTracked = _sirenVoices.TryGetValue(speaker, out AudioVoiceHandle voice);
        // A different siren replaces the one playing.
        if (voiceTracked && wantSound && _sirenSounds.TryGetValue(speaker, out string? current)
            && !string.Equals(current, sound, StringComparison.Ordinal))
        {
            host.SoundOutput.Stop(voice);
            _sirenVoices.Remove(speaker);
            voiceTracked = false;
        }

        bool playing = voiceTracked && host.SoundOutput.IsPlaying(voice);
        if (wantSound)
        {
            if (!voiceTracked || !playing)
            {
                // A tracked voice that stopped while its sound is still wanted is logged once per
                // speaker; the set keeps repeated restarts from flooding the log.
                if (voiceTracked && _reportedSirenFailures.Add(speaker))
                {
                    host.Logger.Warning("Audio.Alarm", $"voice {voice.Value} for {speaker.Task.Name} ended while its condition remained true; restarting.");
                }

                voice = host.SoundOutput.PlayDefinition(sound, speaker.PositionUnits, 1f, 70);
                _sirenVoices[speaker] = voice;
                _sirenSounds[speaker] = sound;
                if (!voiceTracked)
                {
                    host.Logger.Information("Audio.Alarm", $"start {speaker.Task.Name}: sound='{sound}', voice={voice.Value}, " +
                        $"playing={host.SoundOutput.IsPlaying(voice)}, position={speaker.PositionUnits}, " +
                        $"condition='{speaker.AlarmExpression}'.");
                }

                // A voice that plays returns quietly; otherwise the failure is reported only the
                // first time this speaker fails, since Add returns false after that.
                if (voice.IsValidHandle && host.SoundOutput.IsPlaying(voice)
                    || !_reportedSirenFailures.Add(speaker))
                {
                    return;
                }

                host.Logger.Warning("Audio.Alarm", $"'{sound}' failed to produce a playing voice for {speaker.Task.Name}.");
            }

            return;
        }

        // An empty sound stops the siren and clears the failure record, so a later failure is
        // logged again.
        if (voiceTracked)
        {
            host.SoundOutput.Stop(voice);
            _sirenVoices.Remove(speaker);
            _reportedSirenFailures.Remove(speaker);
            host.Logger.Information("Audio.Alarm", $"stop {speaker.Task.Name}: voice={voice.Value}, condition='{speaker.AlarmExpression}'.");
        }
    }

    /// <summary>
    /// Sounds every security camera not already sounded this step.
    /// </summary>
    private void TickSecurityCameraSounds()
    {
        SecurityCameraRegistry? cameras = mission.SecurityCameras;
        if (cameras is null || host.SoundOutput is null)
        {
            return;
        }

        foreach (SecurityCamera camera in cameras.Cameras)
        {
            // Same one-pass rule as the speakers: cameras already sounded directly this step are
            // left alone.
            if (!_camerasSounded.Contains(camera))
            {
                SoundCamera(camera);
            }
        }

        _camerasSounded.Clear();
    }

    /// <summary>
    /// A camera's beep, chosen by its beep state, and its motor sound while it moves.
    /// </summary>
    public void SoundCamera(SecurityCamera camera)
    {
        ArgumentNullException.ThrowIfNull(camera);
        _camerasSounded.Add(camera);
        if (host.SoundOutput is null)
        {
            return;
        }

        string sound = camera.Beep switch
        {
            SecurityCameraBeep.Suspicious => "camera_beep_s",
            SecurityCameraBeep.Detected => "camera_beep_l",
            SecurityCameraBeep.BodyDetected => "camera_beep_al",
            _ => string.Empty,
        };
        // A silenced, changed, or finished beep is stopped before a new one starts.
        if (_cameraBeepVoices.TryGetValue(camera, out var beep)
            && (sound.Length == 0 || !string.Equals(beep.Sound, sound, StringComparison.Ordinal)
                || !host.SoundOutput.IsPlaying(beep.Voice)))
        {
            host.SoundOutput.Stop(beep.Voice);
            _cameraBeepVoices.Remove(camera);
        }

        if (sound.Length > 0 && !_cameraBeepVoices.ContainsKey(camera))
        {
            AudioVoiceHandle voice = host.SoundOutput.PlayDefinition(
                sound, camera.HeadPositionUnits, 1f, 72);
            _cameraBeepVoices[camera] = (sound, voice);
        }

        // The motor sound plays while the camera moves.
        if (_cameraMoveVoices.TryGetValue(camera, out AudioVoiceHandle motor)
            && (!camera.IsMoving || !host.SoundOutput.IsPlaying(motor)))
        {
            host.SoundOutput.Stop(motor);
            _cameraMoveVoices.Remove(camera);
        }

        if (camera.IsMoving && !_cameraMoveVoices.ContainsKey(camera))
        {
            _cameraMoveVoices[camera] = host.SoundOutput.PlayDefinition(
                "camera_move", camera.HeadPositionUnits, 1f, 55);
        }
    }

    /// <summary>
    /// An item task's sound: a one-shot, a loop held until the task stops it, or an ambient
    /// area the task adds and later retires.
    /// </summary>
    public void PlayInteractionSound(InteractionSoundEvent sound)
    {
        switch (sound.What)
        {
            case InteractionSound.AreaStarted:
                if (mission.Ambience is { } ambience)
                {
                    // Ambience is handled before the output check, so areas are added and retired
                    // even without a sound device.
                    _taskAreas[sound.Task] = ambience.Add(in sound);
                }

                return;
            case InteractionSound.AreaStopped:
                if (_taskAreas.Remove(sound.Task, out PlacedAmbientArea? area))
                {
                    AmbientAreaRegistry.Retire(area);
                }

                return;
        }

        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null)
        {
            return;
        }

        switch (sound.What)
        {
            case InteractionSound.Played:
                sounds.PlayDefinition(sound.Sound, sound.Position, 1f, 120);
                break;
            case InteractionSound.LoopStarted:
                AudioVoiceHandle loop = sounds.PlayDefinition(sound.Sound, sound.Position, 1f, 120);
                // Only a valid loop is held; a loop that failed to start leaves no entry for
                // StopLoop to find.
                if (loop.IsValidHandle)
                {
                    _taskLoops[sound.Task] = loop;
                }

                break;
            case InteractionSound.LoopStopped:
                if (_taskLoops.Remove(sound.Task, out AudioVoiceHandle stopped))
                {
                    sounds.Stop(stopped);
                }

                break;
        }
    }

    /// <summary>
    /// A door's open, close, or move sound; the move sound is held until the door stops.
    /// </summary>
    public void PlayDoorSound(PlacedDoor door, DoorSoundEvent what)
    {
        if (host.SoundOutput is null)
        {
            return;
        }

        if (what == DoorSoundEvent.Stop)
        {
            if (_doorVoices.Remove(door, out AudioVoiceHandle stopped))
            {
                host.SoundOutput.Stop(stopped);
            }

            return;
        }

        string sound = what switch
        {
            DoorSoundEvent.Open => door.OpenSound,
            DoorSoundEvent.Close => door.CloseSound,
            _ => door.MoveSound,
        };
        if (sound.Length == 0)
        {
            return;
        }

        AudioVoiceHandle voice = host.SoundOutput.PlayDefinition(sound, door.Position, 1f, 120);
        // Only the move sound is held for a later Stop; open and close play once.
        if (what == DoorSoundEvent.Move && voice != AudioVoiceHandle.None)
        {
            _doorVoices[door] = voice;
        }
    }

    /// <summary>
    /// An elevator's start, travel, or stop sound; the travel sound is held until it stops.
    /// </summary>
    public void PlayElevatorSound(PlacedElevator elevator, ElevatorSoundEvent what)
    {
        if (host.SoundOutput is null)
        {
            return;
        }

        if (what == ElevatorSoundEvent.Stop)
        {
            StopElevatorTravelVoice(elevator);
            if (elevator.StopSound.Length > 0)
            {
                host.SoundOutput.PlayDefinition(elevator.StopSound, elevator.State.Position, 1f, 120);
            }

            return;
        }

        if (what == ElevatorSoundEvent.Start)
        {
            if (elevator.StartSound.Length > 0)
            {
                host.SoundOutput.PlayDefinition(elevator.StartSound, elevator.State.Position, 1f, 120);
            }

            return;
        }

        // A new travel sound replaces any voice still held, so repeated move events never leave
        // two travel voices.
        if (elevator.MoveSound.Length > 0)
        {
            StopElevatorTravelVoice(elevator);
            AudioVoiceHandle voice = host.SoundOutput.PlayDefinition(elevator.MoveSound, elevator.State.Position, 1f, 120);
            if (voice.IsValidHandle)
            {
                _elevatorVoices[elevator] = voice;
            }
        }
    }

    private void StopElevatorTravelVoice(PlacedElevator elevator)
    {
        if (host.SoundOutput is not null && _elevatorVoices.Remove(elevator, out AudioVoiceHandle voice))
        {
            host.SoundOutput.Stop(voice);
        }
    }

    /// <summary>
    /// Keeps each elevator's travel voice on the car, stopping it once the car has no movement request.
    /// </summary>
    public void UpdateElevatorSoundPositions()
    {
        if (host.SoundOutput is null || mission.Elevators is null)
        {
            return;
        }

        foreach (PlacedElevator elevator in mission.Elevators.Elevators)
        {
            if (_elevatorVoices.TryGetValue(elevator, out AudioVoiceHandle voice))
            {
                // A car with no movement request is silenced here, even if no stop event arrives.
                if (!elevator.State.HasMovementRequest)
                {
                    host.SoundOutput.Stop(voice);
                    _elevatorVoices.Remove(elevator);
                }
                else if (!host.SoundOutput.IsPlaying(voice))
                {
                    _elevatorVoices.Remove(elevator);
                }
                else
                {
                    host.SoundOutput.SetDefinitionVoicePosition(elevator.MoveSound, voice, elevator.State.Position, 1f, 120);
                }
            }
        }
    }

    public void PlayGrenadeBounces()
    {
        if (mission.Player is null)
        {
            return;
        }

        PlayGrenadeBounces(mission.Player);
    }

    public void PlayGrenadeBounces(PlayerCamera rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        foreach (FentaTec.Core.Numerics.Vector3d bounce in rig.Grenades.Bounces)
        {
            PlayGrenadeBounce(bounce);
        }
    }

    public void PlayMineArm(FentaTec.Core.Numerics.Vector3d at)
    {
        host.SoundOutput?.PlayDefinition("proxy_arm", at, 1f, GunPickupSoundPriority);
    }

    public void PlayGrenadeBounce(FentaTec.Core.Numerics.Vector3d at)
    {
        host.SoundOutput?.PlayDefinition("grenade_bnc_1", at, 1f, 120);
    }

    public void SoundPlayerUpdate()
    {
        PlayBinocularTransitionSound();
    }

    /// <summary>
    /// The player's weapon and body sounds for the step: timed actions, weapon fire, the
    /// grenade launcher, the grenade fuse, animation triggers, and the jump.
    /// </summary>
    public void SoundPlayerWeaponAndBody()
    {
        PlayerCamera player = mission.Player;
        SoundTimedAction(player);
        // Thrown weapons are passed as no weapon, so the fire sampler never plays for grenades;
        // their fuse tick is played separately.
        WeaponType? weapon = player.HeldWeaponType?.Category == WeaponCategory.Grenade ? null : player.HeldWeaponType;
        bool launched = player.M203LaunchedThisTick;
        // A mounted gun passes null rather than false, leaving the trigger state to the sampler.
        bool? triggerHeld = player.IsMountedStationaryGun
            ? null
            : !launched && weapon is not null && (player.Weapons?.TriggerHeldThisTick ?? false);
        // A launcher shot suppresses the rifle fire sound on the same step; it plays its own
        // launch sound below.
        _weaponSounds?.Tick(player.FiredThisTick && !launched && weapon is not null, weapon, null, triggerHeld);

        if (launched)
        {
            FentaTec.Core.Numerics.Vector3d origin = player.Body.Eye;
            IReadOnlyList<M203Projectile>? shots = player.Weapons?.M203Shots;
            // The first launcher shot gives the sound's origin; with none, the player's eye is
            // used.
            if (shots is not null && shots.Count > 0)
            {
                origin = shots[0].Origin;
            }

            host.SoundOutput?.PlayDefinition("m203_launch_1", origin, 1f, 250);
        }

        TickGrenadeCook();
        PlayPlayerAnimationSounds();
        if (player.Body.TookOffThisTick)
        {
            PlayJumpSound();
        }
    }

    /// <summary>
    /// The radios, the alarm speakers, and the security cameras for the step.
    /// </summary>
    public void SoundAlarms()
    {
        mission.Interactions?.TickRadios(RadioSounds);
        TickAlarmSpeakers();
        TickSecurityCameraSounds();
    }

    /// <summary>
    /// A transmission sound, played where the player stands.
    /// </summary>
    public void PlayTransmissionSound(string sound)
    {
        host.SoundOutput?.PlayDefinition(sound, null, 1f, GunPickupSoundPriority);
    }

    /// <summary>
    /// The radio-voice player, created on first use.
    /// </summary>
    public IRadioSoundPlayer RadioSounds => _radioSounds ?? (_radioSounds = new RadioSoundPlayer(host));

    private sealed class RadioSoundPlayer(IMissionSoundHost host) : IRadioSoundPlayer
    {
        public object? Play(string sound, FentaTec.Core.Numerics.Vector3d positionUnits)
        {
            SoundSystem? sounds = host.SoundOutput;
            if (sounds is null || sound.Length == 0)
            {
                return null;
            }

            // Priority 0 and a null return for a failed start; callers treat null as "no voice".
            AudioVoiceHandle voice = sounds.PlayDefinition(sound, positionUnits, 1f, 0);
            return voice.IsValidHandle ? voice : null;
        }

        public bool IsPlaying(object? voice) =>
            voice is AudioVoiceHandle handle && (host.SoundOutput?.IsPlaying(handle) ?? false);

        public void Silence(object? voice)
        {
            if (voice is AudioVoiceHandle handle)
            {
                host.SoundOutput?.Stop(handle);
            }
        }
    }

    /// <summary>
    /// A new output device: fresh weapon samplers bound to it.
    /// </summary>
    public void OnDeviceOpened()
    {
        // Soldier samplers bound to the old device are dropped and rebuilt lazily on their next
        // tick.
        _soldierWeaponSounds.Clear();
        _weaponSounds = new WeaponSoundPlayer(host.SoundOutput);
    }

    public void ResetForMission()
    {
        StopBinocularTransitionSound();
        StopLadderSlideSound();
        StopTimedActionSound();
        StopGrenadeCook();
        StopMissileSounds();
        _weaponSounds?.Reset();
        foreach (WeaponSoundPlayer soldierWeapon in _soldierWeaponSounds.Values)
        {
            soldierWeapon.Reset();
        }
        _soldierWeaponSounds.Clear();
    }

    public void ResetWeaponSounds() => _weaponSounds?.Reset();

    /// <summary>
    /// Forgets the ambient-area voices - the areas come from a fresh mission.
    /// </summary>
    public void ForgetAmbience()
    {
        // Handles are only forgotten, not stopped, because the areas belong to a mission being
        // replaced.
        _ambientVoices.Clear();
        _ambientSounds.Clear();
        _taskAreas.Clear();
        _taskLoops.Clear();
    }

    /// <summary>
    /// Forgets the camera beep and motor voices.
    /// </summary>
    public void ForgetCameras()
    {
        _cameraBeepVoices.Clear();
        _cameraMoveVoices.Clear();
    }

    /// <summary>
    /// Forgets the siren voices.
    /// </summary>
    public void ForgetSirens()
    {
        _sirenVoices.Clear();
        _reportedSirenFailures.Clear();
    }

    /// <summary>
    /// Silences the siren a speaker is playing.
    /// </summary>
    public void SilenceSiren(AlarmSpeaker speaker)
    {
        if (_sirenVoices.Remove(speaker, out AudioVoiceHandle voice))
        {
            host.SoundOutput?.Stop(voice);
        }
    }

    /// <summary>
    /// Silences a camera's beep and motor voices.
    /// </summary>
    public void SilenceCamera(SecurityCamera camera)
    {
        if (_cameraBeepVoices.Remove(camera, out var beep))
        {
            host.SoundOutput?.Stop(beep.Voice);
        }

        if (_cameraMoveVoices.Remove(camera, out AudioVoiceHandle motor))
        {
            host.SoundOutput?.Stop(motor);
        }
    }

    /// <summary>
    /// The flight sound of every missile in the air: a looping voice per missile that follows it,
    /// stopped once the missile is gone.
    /// </summary>
    public void SoundMissiles()
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null)
        {
            return;
        }

        // Rebuilt each step: any key not seen in this step's sweep counts as landed or destroyed,
        // and its voice is stopped below.
        var flying = new HashSet<object>();
        IEnumerable<LiveMissile> live = (mission.Player?.Missiles.Missiles ?? Array.Empty<LiveMissile>())
            .Concat(mission.NetworkPlayers.SelectMany(p => p.Player.Missiles.Missiles))
            .Concat(mission.VehicleMissiles.Missiles);
        foreach (LiveMissile missile in live)
        {
            Track(missile, missile.ModelName, missile.Position);
        }

        foreach (ShownProjectile shown in mission.ShownProjectiles)
        {
            // A shown projectile has no object of its own, so the tuple of owner, ordinal and
            // model is its key; tuples compare by value, so the same projectile finds the same
            // voice each step.
            Track((shown.Owner, shown.Ordinal, shown.Model), shown.Model, shown.Position);
        }

        // ToArray copies the stale keys first, because removing from the dictionary while
        // enumerating its key view would throw.
        foreach (object key in _missileVoices.Keys.Where(key => !flying.Contains(key)).ToArray())
        {
            sounds.Stop(_missileVoices[key].Voice);
            _missileVoices.Remove(key);
        }

        void Track(object key, string model, FentaTec.Core.Numerics.Vector3d position)
        {
            flying.Add(key);
            if (_missileVoices.TryGetValue(key, out var voice))
            {
                // The sound name travels with the handle because moving a definition voice needs
                // the definition it was started from.
                sounds.SetDefinitionVoicePosition(voice.Sound, voice.Voice, position, 1f, 150, 1f, true);
                return;
            }
            string path = FlightSound(model);
            // A model naming no flight sound is still recorded with an empty handle, so later
            // steps only move it instead of resolving the sound again.
            AudioVoiceHandle started = path.Length == 0 ? AudioVoiceHandle.None : sounds.PlayDefinition(path, position, 1f, 150, 1f, true);
            _missileVoices[key] = (path, started);
        }
    }

    /// <summary>
    /// Stops every missile voice and forgets the flight sounds.
    /// </summary>
    private void StopMissileSounds()
    {
        foreach ((string _, AudioVoiceHandle voice) in _missileVoices.Values)
        {
            host.SoundOutput?.Stop(voice);
        }

        _missileVoices.Clear();
        // The flight-sound cache is cleared too, since the next mission may load other physics
        // types.
        _missileSounds.Clear();
    }

    /// <summary>
    /// The flight sound a missile model's physics type names, or empty when it names none.
    /// </summary>
    private string FlightSound(string model)
    {
        // Cached per model, empty results included, so a model without a flight sound is looked up
        // only once; the cache is case-insensitive.
        if (!_missileSounds.TryGetValue(model, out string? sound))
        {
            PhysicsObjectTypes? types = mission.VehiclePhysics?.Types;
            sound = types is not null && types.TryFind(model, out PhysicsObjectType? type)
                ? MissileTypeDefinition.Of<X87>(type)?.Sound ?? string.Empty
                : string.Empty;
            _missileSounds[model] = sound;
        }

        return sound;
    }

    /// <summary>
    /// A script sound at a position; with <paramref name="follow"/>, the voice is kept on the
    /// target it returns while it plays.
    /// </summary>
    public void PlayScriptSound(
        string name,
        FentaTec.Core.Numerics.Vector3d position,
        Func<FentaTec.Core.Numerics.Vector3d>? follow)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null)
        {
            return;
        }

        AudioVoiceHandle voice = sounds.PlayDefinition(name, position, 1f, ScriptSoundPriority);
        if (follow is not null && voice != AudioVoiceHandle.None)
        {
            _followingScriptSounds.Add((name, voice, follow));
        }
    }

    /// <summary>
    /// Moves every following script sound onto its target. A sound whose voice has finished
    /// is dropped.
    /// </summary>
    public void UpdateScriptSoundPositions()
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null)
        {
            // Without an output no voice can be moved or tested, so every follower is dropped
            // rather than kept for a later device.
            _followingScriptSounds.Clear();
            return;
        }

        // Walks backwards so RemoveAt leaves the indices still to visit unchanged; a forward walk
        // would skip the entry after each removal.
        for (int index = _followingScriptSounds.Count - 1; index >= 0; index--)
        {
            (string name, AudioVoiceHandle voice, Func<FentaTec.Core.Numerics.Vector3d> follow) = _followingScriptSounds[index];
            if (!sounds.IsPlaying(voice))
            {
                _followingScriptSounds.RemoveAt(index);
                continue;
            }

            sounds.SetDefinitionVoicePosition(name, voice, follow(), 1f, ScriptSoundPriority);
        }
    }
}
