namespace GarnoVik.Game.Igi1.World;

using GarnoVik.Audio;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

/// <summary>IGI-1's implementation of the mission's sound seam.</summary>
/// <remarks>
///     Construct one per mission. <paramref name="host" /> may stay detached while audio is
///     disabled or unavailable: every playback and lifecycle method no-ops until a live
///     <see cref="SoundSystem" /> is attached, so callers can invoke these methods
///     unconditionally.
/// </remarks>
public sealed class Igi1MissionAudio : IMissionAudio
{
	/// <summary>The priority script sounds are played at.</summary>
	private const int ScriptSoundPriority = 200;

	/// <summary>The mission these sounds belong to.</summary>
	private MissionWorld _mission = null!;

	/// <summary>The window host the sounds route through while a mission is active.</summary>
	private IMissionSoundHost _host = null!;

	/// <summary>Looping door voices — one per door currently moving with a `move_sound`.</summary>
	private readonly Dictionary<PlacedDoor, AudioVoiceHandle> _doorVoices;

	/// <summary>Ride voices for elevator travel intervals.</summary>
	private readonly Dictionary<PlacedElevator, AudioVoiceHandle> _elevatorVoices;

	/// <summary>The binocular zoom-motor voice while the operator travels.</summary>
	private AudioVoiceHandle _binocularZoomVoice;

	/// <summary>The ladder-slide voice.</summary>
	private AudioVoiceHandle _ladderSlideVoice;

	/// <summary>Whether the ladder-slide sound has been started for the current slide.</summary>
	private bool _ladderSliding;

	/// <summary>Voices for the ambient areas, keyed by the placed area.</summary>
	private readonly Dictionary<PlacedAmbientArea, AudioVoiceHandle> _ambientVoices;

	/// <summary>Looping voices per live interaction task, so its stop event silences the right one.</summary>
	private readonly Dictionary<GameTask, AudioVoiceHandle> _taskLoops;

	/// <summary>Placed ambient regions whose interaction tasks are still active.</summary>
	private readonly Dictionary<GameTask, PlacedAmbientArea> _taskAreas;

	/// <summary>Current player weapon-sound emitter state; null while audio is unavailable.</summary>
	private WeaponSoundPlayer? _weaponSounds;

	/// <summary>The hand-grenade cook voice while a throw is being charged.</summary>
	private AudioVoiceHandle _grenadeCookVoice = AudioVoiceHandle.None;

	/// <summary>Player-state latch: whether the cook sound is currently playing.</summary>
	private bool _grenadeCookStarted;

	/// <summary>Each soldier's weapon-sound emitter, keyed by runtime id.</summary>
	private readonly Dictionary<int, WeaponSoundPlayer> _soldierWeaponSounds = new();

	/// <summary>Each mission siren's current voice, for stop writes.</summary>
	private readonly Dictionary<AlarmSpeaker, AudioVoiceHandle> _sirenVoices = new();

	/// <summary>Which cue each siren voice is playing, so a changed cue restarts it.</summary>
	private readonly Dictionary<AlarmSpeaker, string> _sirenSounds = new();

	/// <summary>The radio-sound player, built once on first use.</summary>
	private RadioSoundPlayer? _radioSounds;

	/// <summary>
	///     Speakers whose play or restart already failed, so the failure is logged once.
	///     Cleared by a stop that ends the episode, so the next cry reports again.
	/// </summary>
	private readonly HashSet<AlarmSpeaker> _reportedSirenFailures = new();

	/// <summary>Each camera's beeper cue and voice.</summary>
	private readonly Dictionary<SecurityCamera, (string Sound, AudioVoiceHandle Voice)> _cameraBeepVoices = new();

	/// <summary>Each moving camera's head-motor voice.</summary>
	private readonly Dictionary<SecurityCamera, AudioVoiceHandle> _cameraMoveVoices = new();

	/// <summary>Each flying missile's sound name and looping voice.</summary>
	private readonly Dictionary<LiveMissile, (string Sound, AudioVoiceHandle Voice)> _missileVoices = new();

	/// <summary>Each model's flight sound, read once from its `missile` definition (possibly empty).</summary>
	private readonly Dictionary<string, string> _missileSounds = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Live script-sound followers: cue name, engine voice and follow point, in age order.</summary>
	private readonly List<(string Name, AudioVoiceHandle Voice, Func<Vector3d> Position)> _followingScriptSounds = new();

	/// <summary>Initialises an <see cref="Igi1MissionAudio" />.</summary>
	/// <param name="mission">The mission the seam serves.</param>
	/// <param name="host">The window host; detached until audio is open.</param>
	public Igi1MissionAudio(MissionWorld mission, IMissionSoundHost host)
	{
		this._mission = mission;
		this._host = host;

		this._doorVoices = new();
		// Elevators are keyed by reference, so two bodies that compare equal still keep separate
		// ride voices.
		this._elevatorVoices = new(ReferenceEqualityComparer.Instance);
		this._ambientVoices = new();
		this._taskLoops = new();
		this._taskAreas = new();
	}

	// ==========================================================================================
	// Player sounds
	// ==========================================================================================

	/// <summary>Starts the grenade cook sound once per charged throw and silences it when the charge ends.</summary>
	private void TickGrenadeCook()
	{
		// A missing output, a missing player or the end of the charge all take the stop path,
		// which also re-arms the latch for the next throw.
		if (this._host.SoundOutput is null || this._mission.Player is null ||
			!this._mission.Player.IsChargingThrow)
		{
			this.StopGrenadeCook();

			return;
		}

		// The latch stops a re-play on every tick of one charge. It is cleared only through
		// StopGrenadeCook, so a cook sound that finishes early is not restarted within the same
		// charge.
		if (!this._grenadeCookStarted)
		{
			this._grenadeCookVoice = this._host.SoundOutput.PlayDefinition("grenade_tick_1", priority: ScriptSoundPriority);
			this._grenadeCookStarted = true;
		}
	}

	/// <summary>Silences the cook sound and re-arms the latch, so the next throw starts a fresh one.</summary>
	private void StopGrenadeCook()
	{
		if (this._grenadeCookVoice.IsValidHandle)
		{
			this._host.SoundOutput?.Stop(this._grenadeCookVoice);
		}

		this._grenadeCookVoice = AudioVoiceHandle.None;
		this._grenadeCookStarted = false;
	}

	/// <summary>Ticks one soldier's weapon-sound emitter.</summary>
	/// <param name="runtimeId">The soldier's runtime id, used as the emitter key.</param>
	/// <param name="fired">Whether the soldier's weapon fired this frame.</param>
	/// <param name="weapon">The held weapon, <see langword="null" /> when empty.</param>
	/// <param name="position">The soldier's position.</param>
	public void TickSoldierWeaponSound(int runtimeId, bool fired, WeaponType? weapon, Vector3d position)
	{
		if (this._host.SoundOutput is null)
		{
			return;
		}

		// Emitters are created lazily per runtime id and bound to the output current at creation.
		// OnDeviceOpened clears them so they are rebuilt against a new output.
		if (!this._soldierWeaponSounds.TryGetValue(runtimeId, out WeaponSoundPlayer? player))
		{
			player = new(this._host.SoundOutput);
			this._soldierWeaponSounds.Add(runtimeId, player);
		}

		player.Tick(fired, weapon, position);
	}

	/// <summary>Sounds every player animation trigger definition whose event the view crossed.</summary>
	private void PlayPlayerAnimationSounds()
	{
		if (this._host.SoundOutput is null || this._mission.AnimationTriggers is null ||
			this._mission.Player?.View is not { } view)
		{
			return;
		}

		foreach (AnimTriggerDefinition definition in this._mission.AnimationTriggers.Definitions.Values)
		{
			if (view.CrossedEvent(definition.EventId))
			{
				this._host.SoundOutput.PlayDefinition(definition.Resource, priority: 180);
			}
		}
	}

	/// <summary>
	///     Plays the binocular zoom sound while the zoom is stepping, silencing it once the
	///     binoculars close or the zoom stops.
	/// </summary>
	private void PlayBinocularTransitionSound()
	{
		if (this._host.SoundOutput is null || this._mission.Player is not { } player)
		{
			return;
		}

		if (!player.IsBinocularsOpen || !player.BinocularZoomSteppingThisTick)
		{
			this.StopBinocularTransitionSound();

			return;
		}

		// A motor already turning needs no top-up: the re-play would cut its tail and
		// restart the attack.
		if (this._binocularZoomVoice.IsValidHandle && this._host.SoundOutput.IsPlaying(this._binocularZoomVoice))
		{
			return;
		}

		this._binocularZoomVoice = this._host.SoundOutput.PlayDefinition("bin_zoom_1", priority: 180, looping: true);
	}

	/// <summary>Plays one ladder step surface, at the climber's feet.</summary>
	/// <param name="sound">The surface sound's name.</param>
	/// <param name="feet">The world feet position, in cm.</param>
	public void PlayLadderStepSound(string sound, Vector3d feet)
		=> this._host.SoundOutput?.PlayDefinition(sound, feet, priority: 40);

	/// <summary>
	///     Starts, moves or silences the wire-slide voice to track
	///     <paramref name="player" />'s ladder slide.
	/// </summary>
	/// <param name="player">The walking camera; null or any non-sliding phase silences the voice.</param>
	public void TickLadderSlideSound(Igi1.Player.PlayerCamera? player)
	{
		if (this._host.SoundOutput is not { } sound)
		{
			return;
		}

		if (player is { LadderPhase: LadderTraversalPhase.SlidingDown } climber)
		{
			// _ladderSliding, not the handle, marks the slide as started. A voice that fails or
			// ends is not replayed until the slide stops and the latch re-arms.
			if (!this._ladderSliding)
			{
				this._ladderSliding = true;
				this._ladderSlideVoice = sound.PlayDefinition("wire_slide_1", climber.LadderFeet, priority: 60);
			}
			else if (this._ladderSlideVoice.IsValidHandle && sound.IsPlaying(this._ladderSlideVoice))
			{
				// Still ringing: follow the descending climber. After the sound ends on its own
				// there is nothing to re-position.
				sound.SetDefinitionVoicePosition("wire_slide_1", this._ladderSlideVoice, climber.LadderFeet, priority: 60);
			}

			return;
		}

		this.StopLadderSlideSound();
	}

	/// <summary>Silences the wire-slide voice and re-arms the latch.</summary>
	public void StopLadderSlideSound()
	{
		if (this._ladderSlideVoice.IsValidHandle)
		{
			this._host.SoundOutput?.Stop(this._ladderSlideVoice);
			this._ladderSlideVoice = AudioVoiceHandle.None;
		}

		this._ladderSliding = false;
	}

	/// <summary>Whether the loaded bank can voice <paramref name="name" />.</summary>
	/// <param name="name">The sound definition name.</param>
	public bool IsPlayableSound(string name)
	{
		// A resolved definition that is flagged unplayable counts as not playable too.
		return this._host.SoundOutput?.Definitions?.TryResolve(name, out SoundDefinition? definition) == true &&
			definition is { IsPlayable: true };
	}

	/// <summary>The voiced length of <paramref name="name"/>'s bank sample in seconds; 0 when silent.</summary>
	/// <param name="name">The sound definition name.</param>
	public double SoundSeconds(string name)
	{
		// A looping definition is the infinite case.
		if (this._host.SoundOutput is not { } sound ||
			sound.Definitions?.TryResolve(name, out SoundDefinition? definition) != true || definition is null)
		{
			return 0;
		}

		return definition.Loop ? double.PositiveInfinity
			: sound.Bank.TryGet(definition.BankKey, out SoundEntry? entry) ? entry.SampleSeconds : 0;
	}

	/// <summary>Stops the binocular transition voice.</summary>
	public void StopBinocularTransitionSound()
	{
		if (this._binocularZoomVoice.IsValidHandle)
		{
			this._host.SoundOutput?.Stop(this._binocularZoomVoice);
			this._binocularZoomVoice = AudioVoiceHandle.None;
		}
	}

	/// <summary>Plays the medipack application sound at the moment the use is consumed.</summary>
	private void PlayMedipackSound()
	{
		if (this._mission.Player?.Weapons is { MedipackStartedThisTick: true })
		{
			this._host.SoundOutput?.PlayDefinition("syringe", priority: 180);
		}
	}

	/// <summary>Plays one computer-terminal sound.</summary>
	/// <param name="name">The computer cue's sound-definition name.</param>
	public void PlayComputerSound(string name) => this._host.SoundOutput?.PlayDefinition(name, priority: 180);

	/// <summary>Plays the pickup cue for a taken weapon.</summary>
	/// <param name="pickup">The gun-pickup object.</param>
	public void PlayGunPickupSound(GunPickup pickup)
	{
		ArgumentNullException.ThrowIfNull(pickup);
		this._host.SoundOutput?.PlayDefinition("weaponpickup_1", priority: 180);
	}

	/// <summary>
	///     Takes a generic pickup, adding any ammunition it resolves to, plays its cue and
	///     reports whether it was an ammo pickup.
	/// </summary>
	/// <param name="pickup">The generic-pickup object.</param>
	public bool TakeGenericPickup(GenericPickup pickup)
	{
		ArgumentNullException.ThrowIfNull(pickup);

		// The score flag comes from the task type name alone, so an "AmmoPickup" that resolves no
		// ammo still scores and plays the weapon-pickup cue.
		bool score = string.Equals(pickup.Task.Type.Name, "AmmoPickup", StringComparison.Ordinal);
		if (this._mission.Player?.Weapons is { } weapons &&
			this._mission.AmmoTypes is not null &&
			AmmoPickupCatalog.TryResolve(pickup, this._mission.AmmoTypes, out AmmoType ammo))
		{
			// Ammo is only added when a player with weapons, the mission ammo types and a
			// catalogue match are all present. Otherwise only the cue plays.
			weapons.Ammunition.Add(ammo.AmmoId, AmmoPickupCatalog.Amount(pickup, ammo.AmmoId));
		}

		this._host.SoundOutput?.PlayDefinition(score ? "weaponpickup_1" : "pickup", priority: 180);
		return score;
	}

	// ==========================================================================================
	// Mission world sounds
	// ==========================================================================================

	/// <summary>Ticks the ambient areas against the listener and plays/silences the region sounds.</summary>
	/// <param name="listenerInUnits">The listener position, in engine units.</param>
	public void TickAmbience(Vector3d listenerInUnits)
	{
		AmbientAreaRegistry? ambience = this._mission.Ambience;
		if (ambience is null || this._host.SoundOutput is null)
		{
			return;
		}

		ambience.Tick(listenerInUnits);
		foreach (PlacedAmbientArea area in ambience.Areas)
		{
			if (area.WantsStop)
			{
				// Retirement is honoured on every tick, whether or not a voice is held, so the
				// area is always marked silent.
				if (this._ambientVoices.Remove(area, out AudioVoiceHandle voice))
				{
					this._host.SoundOutput.Stop(voice);
				}

				area.IsSounding = false;

				continue;
			}

			// A non-empty PendingSound replays the body even while an earlier voice rings. The map
			// then holds only the newest handle, and the older voice is left to finish on its own.
			if (area.PendingSound.Length > 0)
			{
				// A fresh body always supersedes the still-ringing previous one.
				AudioVoiceHandle next = this._host.SoundOutput.PlayDefinition(
					area.PendingSound,
					gain: (float)area.Fade,
					priority: 60);

				// A failed play leaves any earlier handle and the IsSounding flag as they were, so
				// the fade-tracking branch keeps steering the previous voice.
				if (next != AudioVoiceHandle.None)
				{
					this._ambientVoices[area] = next;
					area.IsSounding = true;
				}

				continue;
			}

			// No fresh body this tick: keep the voice's gain tracking the live fade.
			if (area.IsSounding && this._ambientVoices.TryGetValue(area, out AudioVoiceHandle live))
			{
				if (this._host.SoundOutput.IsPlaying(live))
				{
					VoiceParameters parameters = VoiceParameters.Default;
					parameters.Gain = (float)area.Fade;
					this._host.SoundOutput.SetVoiceParameters(live, ref parameters);
				}
				else
				{
					// The sample drained naturally between checks: drop the map's hold and
					// mark the area silent.
					this._ambientVoices.Remove(area);
					area.IsSounding = false;
				}
			}
		}
	}

	/// <summary>The player's jump sound.</summary>
	private void PlayJumpSound()
		=> this._host.SoundOutput?.PlayDefinition("jump_1", priority: ScriptSoundPriority);

	/// <summary>Plays one footstep's voice, plus the rain step sound while it rains.</summary>
	/// <param name="step">The resolved footstep.</param>
	public void PlayFootstep(in Footstep step)
	{
		// An empty surface sound skips the rain layer as well.
		if (this._host.SoundOutput is null || step.Sound.Length == 0)
		{
			return;
		}

		// One shared pitch per step, used by both the surface and the rain sound.
		float pitch = FootstepSounds.Pitch(this._mission.SoundRandom);
		this._host.SoundOutput.PlayDefinition(
			step.Sound,
			step.PositionInUnits,
			step.VolumeScale,
			priority: 40,
			pitch);

		if (this._host.IsRaining)
		{
			this._host.SoundOutput.PlayDefinition(
				FootstepSounds.RainSoundName(step.CycleSlot),
				step.PositionInUnits,
				priority: 40,
				pitch: pitch);
		}
	}

	/// <summary>The player's landing sound.</summary>
	/// <param name="landing">The material's landing sound and position, or no sound.</param>
	public void PlayLandingSound((string Sound, Vector3d Position) landing)
	{
		if (this._host.SoundOutput is null || landing.Sound.Length == 0)
		{
			return;
		}

		this._host.SoundOutput.PlayDefinition(landing.Sound, landing.Position, priority: 60);
	}

	/// <summary>
	///     Drives every alarm speaker: plays due cries at their position, stops episodes
	///     that have fallen silent.
	/// </summary>
	private void TickAlarmSpeakers()
	{
		if (this._host.SoundOutput is null || this._mission.AlarmSpeakers is null)
		{
			return;
		}

		foreach (AlarmSpeaker speaker in this._mission.AlarmSpeakers.Speakers)
		{
			string cue = this._mission.AlarmSpeakers.SoundNow(speaker);
			bool wants = cue.Length > 0;

			// A live cue that changes while its condition remains true restarts at once with the
			// newly fetched sound.
			bool known = this._sirenVoices.TryGetValue(speaker, out AudioVoiceHandle voice);
			// Changing a cue stops the old voice and clears "known". The code below then treats
			// the speaker as new: it logs a start and plays the new cue without the "ended"
			// warning.
			if (known && wants && this._sirenSounds.TryGetValue(speaker, out string? loaded) &&
				!string.Equals(loaded, cue, StringComparison.Ordinal))
			{
				this._host.SoundOutput.Stop(voice);
				this._sirenVoices.Remove(speaker);
				known = false;
			}

			bool live = known && this._host.SoundOutput.IsPlaying(voice);

			if (wants)
			{
				if (!known || !live)
				{
					// A known voice that stopped while its cue is still wanted gets one warning
					// per episode. Later restarts in the same episode stay quiet until the cue
					// clears and _reportedSirenFailures forgets the speaker.
					if (known && this._reportedSirenFailures.Add(speaker))
					{
						// The voice ended while the condition still holds.
						this._host.Logger.Warning($"Audio.Alarm", $"voice {voice.Value} for {speaker.Task.Name} ended while its condition remained true; restarting.");
					}

					voice = this._host.SoundOutput.PlayDefinition(cue, speaker.PositionUnits, priority: 70);
					this._sirenVoices[speaker] = voice;
					this._sirenSounds[speaker] = cue;

					if (!known)
					{
						this._host.Logger.Information($"Audio.Alarm", $"start {speaker.Task.Name}: sound='{cue}', voice={voice.Value}, " +
							$"playing={this._host.SoundOutput.IsPlaying(voice)}, position={speaker.PositionUnits}, " +
							$"condition='{speaker.AlarmExpression}'.");
					}

					// A play that returns no playing voice is still stored. Next tick "known &&
					// !live" retries it, and this same latch keeps the retry failures from logging
					// each frame.
					if (!voice.IsValidHandle || !this._host.SoundOutput.IsPlaying(voice))
					{
						if (this._reportedSirenFailures.Add(speaker))
						{
							// Named once — a per-tick log would spam.
							this._host.Logger.Warning($"Audio.Alarm", $"'{cue}' failed to produce a playing voice for {speaker.Task.Name}.");
						}
					}
				}
			}
			else if (known)
			{
				// The empty-cue branch is the episode end. It only runs for speakers with a stored
				// voice, so speakers that were never sounding cost nothing here. _sirenSounds
				// keeps the last cue, which only matters while a voice is known.
				this._host.SoundOutput.Stop(voice);
				this._sirenVoices.Remove(speaker);
				this._reportedSirenFailures.Remove(speaker);
				this._host.Logger.Information($"Audio.Alarm", $"stop {speaker.Task.Name}: voice={voice.Value}, condition='{speaker.AlarmExpression}'.");
			}
		}
	}

	/// <summary>
	///     Drives every security camera's voices: the detection beeper's cue and the
	///     moving-head motor sound, stopping them when their state ends.
	/// </summary>
	private void TickSecurityCameraSounds()
	{
		SecurityCameraRegistry? registry = this._mission.SecurityCameras;
		if (registry is null || this._host.SoundOutput is null)
		{
			return;
		}

		foreach (SecurityCamera camera in registry.Cameras)
		{
			// ---- Beeper: the beep-state-selected cue, re-chosen per tick. --------
			string wanted = camera.Beep switch
			{
				SecurityCameraBeep.Slow => "camera_beep_s",
				SecurityCameraBeep.Fast => "camera_beep_l",
				SecurityCameraBeep.Alert => "camera_beep_al",
				_ => string.Empty,
			};

			// A live voice on a different cue than the wanted one, or one that has ended,
			// is stopped before the new starts.
			if (this._cameraBeepVoices.TryGetValue(camera, out (string Sound, AudioVoiceHandle Voice) live))
			{
				// The beeper is torn down when the state wants no cue, wants a different cue, or
				// its voice has ended. The check below then replays a finished cue at once, so a
				// non-looping beep repeats for as long as the state holds.
				if (wanted.Length == 0 || !string.Equals(live.Sound, wanted, StringComparison.Ordinal) ||
					!this._host.SoundOutput.IsPlaying(live.Voice))
				{
					this._host.SoundOutput.Stop(live.Voice);
					this._cameraBeepVoices.Remove(camera);
				}
			}

			if (wanted.Length > 0 && !this._cameraBeepVoices.ContainsKey(camera))
			{
				AudioVoiceHandle voice = this._host.SoundOutput.PlayDefinition(
					wanted, camera.HeadPositionUnits, gain: 1f, priority: 72);
				this._cameraBeepVoices[camera] = (wanted, voice);
			}

			// ---- Head motor: a voice while the head moves. -
			if (this._cameraMoveVoices.TryGetValue(camera, out AudioVoiceHandle movingVoice))
			{
				// The motor voice is likewise restarted whenever it drains while the head is still
				// moving.
				if (!camera.IsMoving || !this._host.SoundOutput.IsPlaying(movingVoice))
				{
					this._host.SoundOutput.Stop(movingVoice);
					this._cameraMoveVoices.Remove(camera);
				}
			}

			if (camera.IsMoving && !this._cameraMoveVoices.ContainsKey(camera))
			{
				this._cameraMoveVoices[camera] = this._host.SoundOutput.PlayDefinition(
					"camera_move", camera.HeadPositionUnits, gain: 1f, priority: 55);
			}
		}
	}

	/// <summary>Handles one task-owned interaction sound envelope, including loop teardown.</summary>
	/// <param name="sound">The host-presentable sound envelope raised by the interaction runtime.</param>
	public void PlayInteractionSound(InteractionSoundEvent sound)
	{
		switch (sound.What)
		{
			// Ambient start and stop are handled before the sound-output check. Areas are
			// registered even while audio is detached and begin sounding once output exists.
			case InteractionSound.AmbientAreaStart:
				if (this._mission.Ambience is { } ambience)
				{
					this._taskAreas[sound.Task] = ambience.Add(sound);
				}

				return;
			case InteractionSound.AmbientAreaStop:
				if (this._taskAreas.Remove(sound.Task, out PlacedAmbientArea? area))
				{
					AmbientAreaRegistry.Retire(area);
				}

				return;
		}

		if (this._host.SoundOutput is not { } output)
		{
			return;
		}

		switch (sound.What)
		{
			case InteractionSound.OneShot:
				output.PlayDefinition(sound.Sound, sound.Position, priority: 120);
				break;
			case InteractionSound.LoopStart:
				AudioVoiceHandle voice = output.PlayDefinition(sound.Sound, sound.Position, priority: 120);
				// Only a valid handle is recorded. A LoopStop for a task whose start failed then
				// finds nothing and does nothing.
				if (voice.IsValidHandle)
				{
					this._taskLoops[sound.Task] = voice;
				}

				break;
			case InteractionSound.LoopStop:

				// Nothing to silence when no voice was ever recorded for the task.
				if (this._taskLoops.Remove(sound.Task, out AudioVoiceHandle loop))
				{
					output.Stop(loop);
				}

				break;
		}
	}

	/// <summary>Plays a door's role sound: `open_snd`, `close_snd`, or the body `move_snd`.</summary>
	/// <param name="door">The placed door.</param>
	/// <param name="what">Which facet — the open or close sound, the move sound, or its stop.</param>
	public void PlayDoorSound(PlacedDoor door, DoorSoundEvent what)
	{
		if (this._host.SoundOutput is null)
		{
			return;
		}

		if (what == DoorSoundEvent.Stopped)
		{
			// The moving-interval end: silence the voice and forget it. A missing entry just
			// means the door never started one.
			if (this._doorVoices.Remove(door, out AudioVoiceHandle voice))
			{
				this._host.SoundOutput.Stop(voice);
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

		AudioVoiceHandle played = this._host.SoundOutput.PlayDefinition(
			sound,
			door.Position,
			priority: 120);

		// Only the move sound is kept, because it is the one the later Stopped event must silence.
		// Open and close sounds are one-shots. A second Moving event overwrites the entry without
		// stopping the earlier voice.
		if (what == DoorSoundEvent.Moving && played != AudioVoiceHandle.None)
		{
			this._doorVoices[door] = played;
		}
	}

	/// <summary>Plays an elevator's start, travel and stop sounds at its current position.</summary>
	/// <param name="elevator">The placed elevator.</param>
	/// <param name="what">The started / travelling / stopped event; travel owns the body's ride voice.</param>
	public void PlayElevatorSound(PlacedElevator elevator, ElevatorSoundEvent what)
	{
		if (this._host.SoundOutput is null)
		{
			return;
		}

		if (what == ElevatorSoundEvent.Stopped)
		{
			this.StopElevatorTravelVoice(elevator);

			if (elevator.StopSound.Length > 0)
			{
				this._host.SoundOutput.PlayDefinition(elevator.StopSound, elevator.State.Position, priority: 120);
			}

			return;
		}

		if (what == ElevatorSoundEvent.Started)
		{
			if (elevator.StartSound.Length > 0)
			{
				this._host.SoundOutput.PlayDefinition(elevator.StartSound, elevator.State.Position, priority: 120);
			}

			return;
		}

		// The ride sound at the body.
		if (elevator.MoveSound.Length > 0)
		{
			// Any earlier ride voice is stopped first, so a repeated travel event cannot leave two
			// ride voices on one elevator.
			this.StopElevatorTravelVoice(elevator);

			AudioVoiceHandle played = this._host.SoundOutput.PlayDefinition(
				elevator.MoveSound,
				elevator.State.Position,
				priority: 120);

			if (played.IsValidHandle)
			{
				this._elevatorVoices[elevator] = played;
			}
		}
	}

	/// <summary>Stops and forgets the tracked ride voice, if any.</summary>
	private void StopElevatorTravelVoice(PlacedElevator elevator)
	{
		if (this._host.SoundOutput is not null && this._elevatorVoices.Remove(elevator, out AudioVoiceHandle voice))
		{
			this._host.SoundOutput.Stop(voice);
		}
	}

	/// <summary>
	///     Keeps every ride voice attached to its elevator body, so the ride sound comes from
	///     the object. A leg that ended without its stop transition drops its entry here, so a
	///     forgotten voice cannot outlive its leg.
	/// </summary>
	public void UpdateElevatorSoundPositions()
	{
		if (this._host.SoundOutput is null || this._mission.Elevators is null)
		{
			return;
		}

		foreach (PlacedElevator elevator in this._mission.Elevators.Elevators)
		{
			if (!this._elevatorVoices.TryGetValue(elevator, out AudioVoiceHandle voice))
			{
				continue;
			}

			// A leg can end without a Stopped event. Dropping the voice here when no movement is
			// requested keeps the ride sound from outliving the leg.
			if (!elevator.State.HasMovementRequest)
			{
				// The leg ended without its stop transition: silence the voice too.
				this._host.SoundOutput.Stop(voice);
				this._elevatorVoices.Remove(elevator);

				continue;
			}

			if (!this._host.SoundOutput.IsPlaying(voice))
			{
				// The sample drained on its own: forget the handle.
				this._elevatorVoices.Remove(elevator);

				continue;
			}

			this._host.SoundOutput.SetDefinitionVoicePosition(
				elevator.MoveSound, voice, elevator.State.Position, priority: 120);
		}
	}

	/// <summary>Plays the bounce sound at every grenade bounce reported by this tick's physics step.</summary>
	public void PlayGrenadeBounces()
	{
		if (this._mission.Player is null)
		{
			return;
		}

		foreach (Vector3d bounce in this._mission.Player.Grenades.Bounces)
		{
			this._host.SoundOutput?.PlayDefinition("grenade_bnc_1", bounce, priority: 120);
		}
	}

	/// <summary>Plays this tick's controller sounds: the binocular zoom and the medipack sound.</summary>
	public void SoundPlayerUpdate()
	{
		this.PlayBinocularTransitionSound();
		this.PlayMedipackSound();
	}

	/// <summary>Tracks the held weapon and the body and voices their sounds.</summary>
	/// <remarks>
	///     Drives the player's weapon-sound emitter, the M203 launch sound, the grenade cook
	///     sound, the animation trigger sounds (unless a grenade is held) and the jump sound.
	/// </remarks>
	public void SoundPlayerWeaponAndBody()
	{
		// The player is assumed present. This method throws a null dereference if it is called
		// with no player.
		Igi1.Player.PlayerCamera player = this._mission.Player!;

		// ---- held weapon ------------------------------------------------------------
		// A held grenade counts as no weapon for the emitter.
		WeaponType? weapon = player.HeldWeaponType is { Category: WeaponCategory.Grenade }
			? null : player.HeldWeaponType;
		bool m203Shot = player.M203LaunchedThisTick;

		// An M203 launch suppresses the rifle fire and muzzle-flash cues, because it has its own
		// launch sound below.
		this._weaponSounds?.Tick(
			fired: player.FiredThisTick && !m203Shot && weapon is not null,
			weapon,
			muzzleFlash: !m203Shot && weapon is not null &&
				player.Weapons?.TriggerHeldThisTick == true);

		// The M203 launch sounds at the first shot's origin, or at the eye.
		if (player.M203LaunchedThisTick)
		{
			Vector3d origin = player.Body.Eye;
			IReadOnlyList<M203Projectile>? shots = player.Weapons?.M203Shots;
			// The eye is the fallback origin when the launch produced no recorded shot.
			if (shots is { Count: > 0 })
			{
				origin = shots[0].Origin;
			}

			this._host.SoundOutput?.PlayDefinition("m203_launch_1", origin, priority: 250);
		}

		// ---- grenade cook ----------------------------------------------------------------
		this.TickGrenadeCook();

		// Animation trigger sounds are skipped while a grenade is held.
		if (player.HeldWeaponType is not { Category: WeaponCategory.Grenade })
		{
			this.PlayPlayerAnimationSounds();
		}

		// ---- body ---------------------------------------------------------------------
		if (player.Body.TookOffThisTick)
		{
			this.PlayJumpSound();
		}
	}

	/// <summary>Ticks the mission radios, alarm speakers and security cameras.</summary>
	public void SoundAlarms()
	{
		// The radio player is built on first use and holds the host, not an output, so it follows
		// later device changes.
		this._mission.Interactions?.TickRadios(this._radioSounds ??= new RadioSoundPlayer(this._host));

		this.TickAlarmSpeakers();
		this.TickSecurityCameraSounds();
	}

	/// <summary>Plays a message's voice sound.</summary>
	/// <param name="sound">The sound definition name.</param>
	public void PlayTransmissionSound(string sound)
	{
		this._host.SoundOutput?.PlayDefinition(sound, priority: 180);
	}

	/// <summary>
	///     Rebuilds the weapon-sound player against the fresh sound output —
	///     called when the device is (re)opened.
	/// </summary>
	public void OnDeviceOpened()
	{
		this._soldierWeaponSounds.Clear();

		// The weapon-sound player takes whatever output the host now has, which may be null if the
		// device did not open.
		this._weaponSounds = new(this._host.SoundOutput);
	}

	/// <inheritdoc />
	/// <remarks>
	///     Stops the player's binocular, ladder-slide, grenade-cook and missile voices and
	///     resets every weapon-sound emitter.
	/// </remarks>
	public void ResetForMission()
	{
		this.StopBinocularTransitionSound();
		this.StopLadderSlideSound();
		this.StopGrenadeCook();
		this.StopMissileSounds();
		this._weaponSounds?.Reset();

		foreach (WeaponSoundPlayer player in this._soldierWeaponSounds.Values)
		{
			player.Reset();
		}

		// Soldier emitters are reset and then dropped, so each soldier gets a fresh emitter on its
		// next tick.
		this._soldierWeaponSounds.Clear();
	}

	/// <inheritdoc />
	public void ResetWeaponSounds() => this._weaponSounds?.Reset();

	/// <inheritdoc />
	public void ForgetAmbience()
	{
		// These only forget handles and do not stop voices. Callers that need silence stop the
		// voices through their own path first.
		this._ambientVoices.Clear();
		this._taskAreas.Clear();
		this._taskLoops.Clear();
	}

	/// <inheritdoc />
	public void ForgetCameras()
	{
		this._cameraBeepVoices.Clear();
		this._cameraMoveVoices.Clear();
	}

	/// <inheritdoc />
	public void ForgetSirens()
	{
		this._sirenVoices.Clear();
		this._reportedSirenFailures.Clear();
	}

	/// <inheritdoc />
	public void SilenceSiren(AlarmSpeaker speaker)
	{
		// Only the voice map is cleared here, not the failure latch. A silenced speaker that cries
		// again in the same episode therefore stays unreported.
		if (this._sirenVoices.Remove(speaker, out AudioVoiceHandle voice))
		{
			this._host.SoundOutput?.Stop(voice);
		}
	}

	/// <inheritdoc />
	public void SilenceCamera(SecurityCamera camera)
	{
		if (this._cameraBeepVoices.Remove(camera, out (string Sound, AudioVoiceHandle Voice) beep))
		{
			this._host.SoundOutput?.Stop(beep.Voice);
		}

		if (this._cameraMoveVoices.Remove(camera, out AudioVoiceHandle mover))
		{
			this._host.SoundOutput?.Stop(mover);
		}
	}

	/// <summary>Plays each flying missile's `missile`-definition sound as a looping voice at its position, silencing those that are gone.</summary>
	public void SoundMissiles()
	{
		if (this._host.SoundOutput is not { } sound)
		{
			return;
		}

		var flying = new HashSet<LiveMissile>();
		// Player and vehicle missiles share one map. A missile whose model has no flight sound
		// still gets an entry with an empty name and no voice, so later ticks take the reposition
		// path instead of resolving it again.
		foreach (LiveMissile missile in (this._mission.Player?.Missiles.Missiles ?? [])
			.Concat<LiveMissile>(this._mission.VehicleMissiles.Missiles))
		{
			flying.Add(missile);

			if (this._missileVoices.TryGetValue(missile, out (string Sound, AudioVoiceHandle Voice) existing))
			{
				sound.SetDefinitionVoicePosition(
					existing.Sound, existing.Voice, missile.Position, priority: 150, looping: true);
			}
			else
			{
				string name = this.FlightSound(missile.ModelName);
				AudioVoiceHandle voice = name.Length == 0
					? AudioVoiceHandle.None
					: sound.PlayDefinition(name, missile.Position, priority: 150, looping: true);

				this._missileVoices[missile] = (name, voice);
			}
		}

		// Missiles no longer in either list are collected into an array first, because removing
		// from the dictionary while enumerating its keys would throw.
		foreach (LiveMissile gone in this._missileVoices.Keys.Where(missile => !flying.Contains(missile)).ToArray())
		{
			sound.Stop(this._missileVoices[gone].Voice);
			this._missileVoices.Remove(gone);
		}
	}

	/// <summary>Silences every flying-missile voice and forgets the map, at mission exit.</summary>
	private void StopMissileSounds()
	{
		foreach ((_, AudioVoiceHandle voice) in this._missileVoices.Values)
		{
			this._host.SoundOutput?.Stop(voice);
		}

		this._missileVoices.Clear();
		// The flight-sound cache is cleared with the voices, so the next mission resolves models
		// from its own physics types.
		this._missileSounds.Clear();
	}

	/// <summary>Resolves a flying model's `missile` definition sound once and remembers it; empty when none.</summary>
	private string FlightSound(string model)
	{
		if (!this._missileSounds.TryGetValue(model, out string? sound))
		{
			// A model with no physics type or no missile definition caches an empty string. The
			// lookup therefore runs once per model name, case-insensitively, until
			// StopMissileSounds clears the cache.
			sound = this._mission.VehiclePhysics?.Types.TryFind(model, out PhysicsObjectType? type) == true &&
				MissileTypeDefinition.Of<X87>(type!) is { } missile
				? missile.Sound
				: string.Empty;

			this._missileSounds[model] = sound;
		}

		return sound;
	}

	// ==========================================================================================
	// Script sounds (the runtime sound playback).
	// ==========================================================================================

	/// <inheritdoc />
	public void PlayScriptSound(string name, Vector3d position, Func<Vector3d>? follow)
	{
		SoundSystem? sound = this._host.SoundOutput;
		if (sound is null)
		{
			return;
		}

		AudioVoiceHandle voice = sound.PlayDefinition(name, position, priority: ScriptSoundPriority);
		// Only follower sounds that actually produced a voice are tracked. Non-following sounds
		// are fire-and-forget.
		if (follow is not null && voice != AudioVoiceHandle.None)
		{
			this._followingScriptSounds.Add((name, voice, follow));
		}
	}

	/// <inheritdoc />
	public void UpdateScriptSoundPositions()
	{
		SoundSystem? sound = this._host.SoundOutput;
		if (sound is null)
		{
			// With no sound output the followers cannot be checked or moved, so they are dropped
			// rather than kept against a later device.
			this._followingScriptSounds.Clear();
			return;
		}

		// Followers whose voice has ended are dropped, which keeps the list from growing
		// forever with ended emitters.
		for (int i = this._followingScriptSounds.Count - 1; i >= 0; i--)
		{
			(string name, AudioVoiceHandle voice, Func<Vector3d> position) = this._followingScriptSounds[i];
			if (!sound.IsPlaying(voice))
			{
				this._followingScriptSounds.RemoveAt(i);
				continue;
			}

			sound.SetDefinitionVoicePosition(name, voice, position(), priority: ScriptSoundPriority);
		}
	}

	/// <summary>The voice player the mission radios play through.</summary>
	private sealed class RadioSoundPlayer(IMissionSoundHost host) : IRadioSoundPlayer
	{
		/// <inheritdoc />
		public object? Play(string sound, Vector3d positionUnits)
		{
			if (host.SoundOutput is not { } output || sound.Length == 0)
			{
				return null;
			}

			// Priority 0 puts radio voices at the lowest priority used in this class.
			AudioVoiceHandle voice = output.PlayDefinition(sound, positionUnits, priority: 0);
			// A failed play is reported to the radio runtime as null rather than as an invalid
			// handle.
			return voice.IsValidHandle ? voice : null;
		}

		/// <inheritdoc />
		public bool IsPlaying(object voice) => voice is AudioVoiceHandle handle && host.SoundOutput?.IsPlaying(handle) == true;

		/// <inheritdoc />
		public void Silence(object voice)
		{
			if (voice is AudioVoiceHandle handle)
			{
				host.SoundOutput?.Stop(handle);
			}
		}
	}
}
