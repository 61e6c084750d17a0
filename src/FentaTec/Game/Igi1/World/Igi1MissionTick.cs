using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Computer;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The IGI 1 mission tick the host runs: the player step, cut-scenes,
/// ammo and explosions, fire timing, platforms, doors, and the level
/// activation walk.
/// </summary>
public sealed class Igi1MissionTick :
    IMissionTick,
    ITaskRun<HumanTask>,
    ITaskRun<HumanPlayerInputTask>,
    ITaskRun<ElevatorTask>
{
    /// <summary>The player's own ladder state — used when this host
    /// has no presented soldiers to ride the ladder on.</summary>
    private ILadderBody? _ownLadderBody;
    /// <summary>The weakest configurable look speed.</summary>
    private const float MinimumSensitivity = 0.05f;

    /// <summary>The strongest configurable look speed.</summary>
    private const float MaximumSensitivity = 1f;

    /// <summary>The look speed used when no profile is set.</summary>
    private const float DefaultSensitivity = 0.4f;

    /// <summary>The scale from raw mouse counts to the computer's
    /// pointer quantities.</summary>
    private const double MouseCountScale = 0.00392156862745098;

    /// <summary>The mission's shared state.</summary>
    private MissionWorld _mission;

    /// <summary>The player's health and death.</summary>
    private readonly Igi1PlayerHarm _harm;

    /// <summary>The explosions: grenades, mines, missiles, and the
    /// loose things they destroy.</summary>
    private readonly Igi1Blasts _blasts;

    /// <summary>The level's sounds.</summary>
    private readonly Igi1MissionAudio _audio;

    /// <summary>The host's window onto the frame and its rendering.</summary>
    private readonly IMissionTickHost _host;

    /// <summary>The voice identity base for the partner followers'
    /// firings, kept far below the soldiers' own voices.</summary>
    private const int PartnerVoiceBase = -1_000_000;

    /// <summary>How far a partner's shown shot reaches, script units.</summary>
    private const double PartnerShotReach = 1.2288e+06;

    /// <summary>The hit event a vehicle run-over reports.</summary>
    private const int RunOverHitEvent = 13;

    /// <summary>The damage a vehicle run-over deals.</summary>
    private const float RunOverDamage = 10000f;

    /// <summary>The hearing radius of a landing grenade.</summary>
    private const double GrenadeLandUnits = 20480d;

    /// <summary>The alert radius of a grenade's or flashbang's blast.</summary>
    private const double GrenadeBlastUnits = 40960d;

    /// <summary>The alert radius of a mine's or missile's blast.</summary>
    private const double HeavyBlastUnits = 102400d;

    /// <summary>How many rounds a shooter fires between two tracers.</summary>
    private const int TracerSpacing = 10;

    /// <summary>Whether this tick's player step already sounded the
    /// fire and movement; the task run then only resolves.</summary>
    private bool _playerSounded;

    /// <summary>Whether this tick's own player rounds already moved
    /// and landed under the player's moving anchor — the timed player
    /// task's resolve otherwise runs them inline.</summary>
    private bool _playerRoundsApplied;

    /// <summary>Whether the dynamic pass already detonated the
    /// level's grenades, missiles and M203 rounds; the later
    /// resolution then has nothing left to run.</summary>
    private bool _detonationsResolved;

    /// <summary>The gameplay's dynamic task — the moving anchor of the
    /// player's timed step.</summary>
    private GameTask? _playerAnchor;

    /// <summary>The player's order under <see cref="_playerAnchor"/> —
    /// 0 when not yet indexed.</summary>
    private int _playerOrder;

    /// <summary>Whether this tick's dynamic-child pass has already
    /// run.</summary>
    private bool _dynamicTasksRan;

    /// <summary>Whether the player's shot was already reported.</summary>
    private bool _reportedShot;

    /// <summary>The host's taken-hit count at the last report.</summary>
    private int _reportedHumanHits;
    /// <summary>The player's own ladder climb.</summary>
    private readonly LadderClimb _ownClimb;
    /// <summary>The world-interaction animation's per-level step.</summary>
    private readonly InteractionMotion _ownInteraction;

    /// <summary>Which walker the dead player watches, counted up by the
    /// watch key (<b>Use</b>).</summary>
    private int _watching;

    /// <summary>Whether the watch key stood down last tick — a press
    /// counts once.</summary>
    private bool _watchStepHeld;
    /// <summary>The player task's runner when the player input task
    /// runs the step — it only runs the children.</summary>
    private readonly PlayerChildren _playerChildren;
    /// <summary>The reused watcher list.</summary>
    private readonly List<SecurityCameraSubject> _partnerSubjects;
    /// <summary>The error-category every call into a mod's own
    /// code runs under — a mod's callback cannot break a level's.</summary>
    private const string ModLogCategory = "Mods";

    /// <summary>The tracer countdowns, one per shooting body, keyed by
    /// reference identity.</summary>
    private readonly ConditionalWeakTable<object, StrongBox<int>> _tracerCountdowns;

    /// <summary>Steps the player's ladder climb and world interaction,
    /// with the interaction view that follows them, and resets both
    /// once the player has left them.</summary>
    private void TickClimbsAndInteractions()
    {
        var presenter = _mission.SoldierPresenter;
        if (_mission.Player is { IsOnLadder: true } climber)
        {
            climber.InputProfile = _host.InputProfile;
            var frame = climber.LastFrame;
            ILadderBody? body;
            if (presenter is null)
                body = _ownLadderBody ??= climber.BodyAnimations is { } animations
                    ? new SimulatedLadderBody(animations) : null;
            else body = new PresentedLadderBody(presenter);

            // The frame's input slots count as held above 0.5.
            _ownClimb.Tick(climber, body, frame[4] > 0.5f, frame[5] > 0.5f, frame[9] > 0.5f,
                _host.Ground, LadderRung);
            // The climb tick may have taken the player off the ladder, so the view only begins or
            // follows while the climb goes on.
            if (climber.IsOnLadder)
            {
                if (!_host.IsInteractionViewActive)
                    _host.BeginInteractionView(climber.LadderFeet, climber.LadderFacing, _mission.Solids?.Caster());
                else _host.FollowInteractionView(climber.LadderFeet);
                _host.TickInteractionView();
            }
        }

        _audio.TickLadderSlideSound(_mission.Player);

        if (_mission.Player is { IsInWorldInteraction: true } interacting)
        {
            _ownInteraction.Tick(interacting,
                presenter is null ? null : new PresentedLadderBody(presenter),
                _audio.PlayLadderStepSound, _audio.PlayBodyClipSounds);
            if (interacting.IsMountedStationaryGun)
                _mission.Soldiers?.HidePlayerBodyClimbing();
            var feet = _mission.Soldiers?.PlayerInteractionCameraFeet(interacting.InteractionFeet)
                ?? interacting.InteractionFeet;
            // A mounted gun takes no interaction view; any view still open is reset.
            if (interacting.IsMountedStationaryGun) _host.ResetInteractionView();
            else if (!_host.IsInteractionViewActive)
                _host.BeginInteractionView(feet, interacting.InteractionFacing, _mission.Solids?.Caster());
            else _host.FollowInteractionView(feet);
            if (_host.IsInteractionViewActive) _host.TickInteractionView();
        }

        // Once the player leaves both the ladder and the interaction, every leftover piece of
        // state resets together, so the next climb starts fresh.
        if (_mission.Player is not ({ IsOnLadder: true } or { IsInWorldInteraction: true })
            && (_ownClimb.IsActive || _ownInteraction.IsActive || _host.IsInteractionViewActive))
        {
            _mission.Soldiers?.HidePlayerBodyClimbing();
            _host.ResetInteractionView();
            _ownClimb.Reset();
            _ownInteraction.Reset();
        }
    }

    /// <summary>The enemy every intelligence reacts to this tick — the
    /// level's player right now, or the nearest standing teammate.</summary>
    public SoldierEnemy SoldierEnemyNow()
    {
        var playerWalking = Walking();
        // Off the walk the free camera stands for the eye, falling back to the body's eye, or to
        // the zero vector when there is no body.
        var own = playerWalking ? PlayerEye : _host.FreeCameraPosition ?? PlayerEyeIfAny.GetValueOrDefault();
        var enemy = new SoldierEnemy(
            own, !(_mission.IsPlayerDead || (_mission.Cutscenes?.IsPlaying ?? false)),
            playerWalking ? PlayerFeet : own,
            playerWalking && PlayerCrouched, null);
        // Without network players the nearest search is skipped and the local player is always the
        // enemy.
        return _mission.NetworkPlayers.Count != 0 ? NearestEnemy(enemy) : enemy;
    }

    /// <summary>The nearest enemy among the player and the standing
    /// teammates — soldier simulation reacts to whoever of them is
    /// nearest to the ticking soldier instead of only the player.</summary>
    private SoldierEnemy NearestEnemy(SoldierEnemy own)
    {
        var simulation = _mission.Soldiers;
        if (simulation is null || (_mission.Cutscenes?.IsPlaying ?? false)) return own;
        var reference = simulation.TickingSoldierPosition;
        var best = own;
        // A dead local player starts at infinite distance, so any standing partner wins, and with
        // no partner standing the dead player's own state is returned.
        var best2 = own.Alive
            ? Vector3d.DistanceSquared(own.Feet ?? own.Eye, reference)
            : double.PositiveInfinity;
        foreach (var partner in _mission.NetworkPlayers)
        {
            if (partner.IsDead) continue;
            var d = Vector3d.DistanceSquared(partner.Player.Body.Position, reference);
            // Ties keep the earlier pick, so the local player wins an equal distance over a
            // partner.
            if (d >= best2) continue;
            best2 = d;
            best = new SoldierEnemy(
                partner.Player.Body.Eye, true,
                partner.Player.Body.Position, partner.Player.IsCrouched, partner);
        }
        return best;
    }

    /// <summary>The player for the area trigger roll: the body's origin
    /// while walking, the cut-scene camera, and the free camera while
    /// the menu drives the move.</summary>
    public AreaPlayer AreaPlayerNow() => new(
        AreaOccupancy.AreaActivationOccupant(
            PlayerOrigin,
            _mission.Cutscenes?.Frame?.Camera.Position,
            _host.PlayerMode ? null : _host.FreeCameraPosition),
        _mission.Soldiers?.PlayerTeam ?? 0,
        AreaOccupancy.AreaActivationExtraOccupant(PlayerOrigin, _mission.Cutscenes?.Frame?.Camera.Position),
        !_mission.IsPlayerDead);

    /// <summary>The standing teammates' player states for the area
    /// trigger roll: each partner's team and origin.</summary>
    public IEnumerable<AreaPlayer> PartnerAreaPlayers()
    {
        var team = _mission.Soldiers?.PlayerTeam ?? 0;
        foreach (var partner in _mission.Partners)
            yield return new AreaPlayer(partner.Player.Body.Origin, team, null, !partner.IsDead);
    }

    /// <summary>Whether the frames walk the body while the level's
    /// script has the body or the player's own rig exists.</summary>
    private bool Walking() => _host.PlayerMode
        && (_mission.Player != null || _mission.PlayerStandIn is not null);

    /// <summary>The body's standing eye, script units.</summary>
    private Vector3d PlayerEye => PlayerEyeIfAny.GetValueOrDefault();

    /// <summary>The standing eye while any body exists: the player's
    /// rig, else the stand-in's eyes.</summary>
    private Vector3d? PlayerEyeIfAny => _mission.Player switch
    {
        not null => _mission.Player.Body.Eye,
        _ => _mission.PlayerStandIn?.Eyes
    };

    /// <summary>The body's feet line on the floor, script units.</summary>
    private Vector3d PlayerFeet => _mission.Player switch
    {
        not null => _mission.Player.Body.Position,
        _ => _mission.PlayerStandIn?.Feet ?? default
    };

    /// <summary>Whether the body is crouched.</summary>
    private bool PlayerCrouched => _mission.Player switch
    {
        not null => _mission.Player.IsCrouched,
        _ => _mission.PlayerStandIn?.IsKeepingLow ?? false
    };

    /// <summary>The player's script-unit origin — the body's, or the
    /// stand-in's feet raised to halfway up to its eyes.</summary>
    private Vector3d? PlayerOrigin => _mission.Player switch
    {
        not null => _mission.Player.Body.Origin,
        _ => _mission.PlayerStandIn is { } standIn
            ? new Vector3d(standIn.Feet.X, standIn.Feet.Y,
                (standIn.Feet.Z + standIn.Eyes.Z) * 0.5)
            : null
    };

    /// <summary>
    /// The per-tick state's start: the occupants every intelligence
    /// reads this tick, clearing the one-per-tick steps so a level walk
    /// sees none until its own run sets them.
    /// </summary>
    private void BeginTick()
    {
        // Every once-per-tick flag is cleared before any step runs, so a level walk sees this tick
        // as fresh until its own run sets them.
        _mission.PartnersTicked = false;
        _host.StepWeather();

        // Platforms move here only when the walk does not own the objects; otherwise each elevator
        // task steps its own platform after its children.
        if (_mission.Elevators is not null && !_mission.ObjectsInWalk)
            foreach (var platform in _mission.Elevators.Elevators)
                StepElevator(_mission.Elevators, platform);

        _mission.Objectives?.SetSoldierOccupants(_mission.Soldiers?.Occupants() ?? []);

        _mission.Objectives?.SetLevelStateInputs(
            AreaOccupancy.AreaActivationOccupant(
                PlayerOrigin,
                _mission.Cutscenes?.Frame?.Camera.Position,
                _host.PlayerMode ? null : _host.FreeCameraPosition),
            _mission.Soldiers?.PlayerTeam ?? 0,
            AreaOccupancy.AreaActivationExtraOccupant(PlayerOrigin, _mission.Cutscenes?.Frame?.Camera.Position),
            !_mission.IsPlayerDead || _mission.CoopClient
            || _mission.NetworkPlayers.Any(p => !p.IsDead));

        _mission.PlayerTicked = false;
        _mission.InteractionsTickedByPlayer = false;
        _playerSounded = false;
        _playerRoundsApplied = false;
        _detonationsResolved = false;
        _dynamicTasksRan = false;

        // The enemy is passed as a delegate and cached for the mission, so soldiers read the
        // nearest target at the moment each one ticks.
        if (_mission.ObjectsInWalk)
            // Under the level walk the soldiers start their tick here,
            // with the enemy they react to.
            _mission.Soldiers?.BeginTick(_mission.CurrentEnemy ??= SoldierEnemyNow);

        _mission.Cutscenes?.Tick();

        // The frame's vehicle sounds: the script's traffic and every
        // rotating object's own source.
        if (_mission.Cutscenes is { } cutsceneTraffic)
            _host.SoundVehicles(cutsceneTraffic.Vehicles.VehicleSoundSources()
                .Concat(_mission.RotatingObjects?.SoundSources() ?? []),
                cutsceneTraffic.Vehicles.VehicleGunSounds());

        // The cut-scene's placement poses carry the placements'
        // collision along.
        if (_mission.Cutscenes is { } frameCameras
            && _host.Scene is { } placementScene
            && _mission.Solids is { } solids)
            foreach (var stand in placementScene.Placements)
                if (frameCameras.TryGetPlacementDrawTransform(stand.Owner, stand.Position, stand.Orientation,
                    out var floor, out var rotation))
                    solids.UpdateTransform(stand, floor, rotation);
    }

    /// <summary>
    /// The per-tick state's end: the mods' tick-end callbacks, the
    /// screen flashes, the cut-scene's expression frame, the ambience
    /// listener, cameras and rotating objects, the soldier presenter,
    /// the dead player's view, ladders and interactions, and the
    /// player's presented body.
    /// </summary>
    private void EndTick()
    {
        RunModsAtTickEnd();

        _mission.PlayerLife.DamageFlash.Tick();
        _mission.PlayerLife.FlashbangFlash.Tick();
        _host.StepScreen();

        // Walking, the body's eye is the camera point; otherwise the free camera, then the body's
        // eye if any body exists.
        var cameraPoint = Walking()
            ? PlayerEye
            : _host.FreeCameraPosition ?? PlayerEyeIfAny.GetValueOrDefault();
        // Walking the player's feet; the other cameras' own point stands.
        var listenerFeet = Walking() ? PlayerFeet : cameraPoint;

        _host.ApplyTestWrites();

        // The cut-scene's coordinate expression closes its tick.
        _mission.Cutscenes?.FinishExpressionTick();

        // The level's hearing ear: a cut-scene's camera (scaled to
        // script units), else the player's eye, else the last one.
        _mission.AmbienceListener = _mission.Cutscenes?.Frame?.Camera.Position * 4096d
            ?? _mission.Player?.EyeUnits
            ?? _mission.AmbienceListener;

        // A skipped intro stops its sounds and clears its messages.
        if (_mission.IntroSkipPending)
        {
            _host.StopCutsceneSounds();
            _mission.Objectives?.ClearCutsceneMessages();
            // The flag stays set while the cut-scene still plays, so its sounds and messages keep
            // being cleared until it ends.
            _mission.IntroSkipPending = _mission.Cutscenes?.IsPlaying ?? false;
        }

        _mission.Spins?.Advance();

        // Under the level walk the cameras tick from their own task, so they are stepped here only
        // when the walk does not own them.
        if (!_mission.ObjectsInWalk)
        {
            _mission.SecurityCameras?.Tick(CameraScanNow());

            // Every camera head follows its scan's current angles.
            if (_mission.SecurityCameras is { } heads)
                foreach (var camera in heads.Cameras)
                    CarryCameraHead(camera);
        }

        if (_mission.RotatingObjects is { } rotators)
        {
            rotators.Tick();
            if (_mission.Solids is { } rotatorSolids)
                rotators.ApplyCollision(rotatorSolids);
        }

        var presenter = _mission.SoldierPresenter;
        // Under the walk the soldiers already began their tick in BeginTick, so the presenter only
        // closes it here.
        if (_mission.ObjectsInWalk && _mission.Soldiers is not null)
            presenter?.EndTick();
        else presenter?.Tick(
            cameraPoint,
            !_mission.IsPlayerDead && _mission.Cutscenes?.IsPlaying is not true,
            listenerFeet,
            Walking() && PlayerCrouched);

        presenter?.TickPlayerBody();

        // While down, the player watches a standing teammate, else
        // their own corpse.
        if (_mission.IsPlayerDead && _mission.Player is { } downed)
        {
            var partner = WatchedPartner(downed);
            if (partner is not null)
                _host.FollowTeammate(partner.Player.Body.Eye, partner.Player.Body.Yaw,
                    partner.Player.AimPitch);
            else
            {
                var fallen = downed.Body.Position;
                // The view sits a fixed height above the corpse's feet position.
                _host.FollowCorpse(new Vector3d(fallen.X, fallen.Y, fallen.Z + 3351.72));
            }
        }

        TickClimbsAndInteractions();
        FollowPlayerBody();
        _host.CloseTick();
    }
    /// <summary>Which standing partner's view a downed player watches,
    /// or null when no partner stands.
    /// </summary>
    private Igi1NetworkPlayer? WatchedPartner(PlayerCamera fallen)
    {
        // The list is rebuilt every tick, so a partner who falls moves the later ones down a slot
        // and the same counter may then pick someone else.
        var living = _mission.Partners.Where(p => !p.IsDead).ToList();
        if (living.Count == 0) return null;
        var pressed = fallen.IsActionDown(_host.Input, PlayerAction.Activate);
        // Only a press that was up last tick advances the watch; holding the key down keeps the
        // same partner instead of cycling every frame.
        if (pressed && !_watchStepHeld) _watching++;
        _watchStepHeld = pressed;
        // The extra add-and-mod keeps the slot in range even after the counter wraps negative, so
        // the pick never indexes outside the living list. Example: with 3 living partners and a
        // counter of -4, (-4 % 3 + 3) % 3 gives 2.
        var slot = (_watching % living.Count + living.Count) % living.Count;
        return living[slot];
    }

    /// <summary>Runs and applies every standing partner's frame in join
    /// order, once per tick.</summary>
    private void RunPartners()
    {
        // Both the step and the task runs reach this; the flag keeps partners running once and the
        // input ordinal advancing once per tick.
        if (_mission.PartnersTicked) return;
        _mission.PartnersTicked = true;
        foreach (var other in _mission.NetworkPlayers)
        {
            // Each partner gets its own closure over its own rig, so jumping is blocked only while
            // that partner stands inside an elevator.
            other.Player.CanJump = _mission.Elevators is { } lifts
                ? () => !lifts.IsPlayerInsideElevator(other.Player.Body.Position, out _) : null;
            // The impact source names the partner while its frame runs and goes back to 0 after,
            // so hits made during the run are counted as that partner's.
            _mission.ImpactSource = other.Entity;
            other.CommandRan ??= ResolvePartnerCommand;
            other.Run(_mission.PlayerTicks, _host.Ground, LadderRung);
            _mission.PartnerRan?.Invoke(other);
            _mission.ImpactSource = 0;
        }

        // The frame's player-input ordinal advances once per run.
        _mission.PlayerTicks++;
    }

    /// <summary>Resolves the bullets and explosions one partner's frame
    /// assembled — the partner's own buffers and detonation lists stand
    /// in for the player's.</summary>
    private void ResolvePartnerCommand(Igi1NetworkPlayer partner)
    {
        var rig = partner.Player;
        // Under the level run the projectiles move later, so only the throws and rounds are
        // reported now; detonations resolve in the dynamic pass.
        if (rig.ProjectilesRunByLevel)
        {
            // The level run resolves the projectiles when it comes.
            NotifyGrenadesThrown(rig);
            _blasts.ApplyRounds(rig);
            return;
        }
        if (_mission.Soldiers is { } soldiers) NotifyGrenadeAiEvents(rig, soldiers);
        _blasts.ResolveDetonations(rig);
        _blasts.ApplyRounds(rig);
        _audio.PlayGrenadeBounces(rig);
        _blasts.RecordBounces(rig);
    }

    /// <summary>Steps the player once per tick, unless a cut-scene
    /// plays, the host is not in player mode, or the player cannot
    /// step.</summary>
    public void UpdatePlayer()
    {
        // A title player's own step comes before any level gate.
        if (_host.TickTitlePlayer()) return;
        // The offered prompt is dropped at the first call of a tick, before the gates, so a prompt
        // does not linger through a cut-scene or a frame the player does not step.
        if (!_mission.PlayerTicked) _mission.OfferedPrompt = null;
        if (_mission.PlayerTicked
            || _mission.Cutscenes?.IsPlaying is true
            || !_host.PlayerMode
            || !CanStepPlayer) return;
        _mission.PlayerTicked = true;
        StepPlayer(player => player.Tick(_host.ViewInput, _host.Ground));
    }

    /// <summary>Steps the player rig: the given tick runs, its sounds
    /// and the soldiers' hearing answer, then the partners run and the
    /// projectile events reach the soldiers.</summary>
    /// <returns>Whether the tick ran.</returns>
    public bool StepPlayer(Action<PlayerCamera> tick)
    {
        // A null tick throws before any state changes.
        ArgumentNullException.ThrowIfNull(tick);
        if (!CanStepPlayer || _mission.Player is not { } playerRig) return false;

        _mission.Soldiers?.PublishCollisionBodies();
        playerRig.InputProfile = _host.InputProfile;
        GrantCheatWeapons(playerRig);

        // While the computer room is open the frame is a still-life —
        // the player does not tick; only the projectiles move.
        if (_host.ComputerOpen)
        {
            TickMapComputer(playerRig);
            playerRig.TickProjectilesAlone();
        }
        else
        {
            RunModsBeforePlayer(playerRig);
            tick(playerRig);
            _audio.SoundPlayerUpdate();
            // The body's guns are heard here, after its weapon states run
            // this tick.
            Igi1PlayerHearing.Gunshot(playerRig, _mission.Soldiers);
            _audio.SoundPlayerWeaponAndBody();

            if (playerRig.TakeFootstep() is { } footstep)
            {
                _audio.PlayFootstep(footstep);
                // The step's sound is also what the soldiers hear.
                Igi1PlayerHearing.Step(playerRig, footstep, _mission.Soldiers);
            }

            // Marks the sounds done so ResolvePlayerTick does not play them or the footstep again.
            _playerSounded = true;

            _mission.InteractionsTickedByPlayer = true;
            OpenMapComputer(playerRig);
        }
        RunPartners();

        // When the level runs the projectiles, missiles and detonation alerts wait for the dynamic
        // pass, and only the run-over check and throws are reported now.
        if (playerRig.ProjectilesRunByLevel)
        {
            CheckRunOver();
            NotifyGrenadesThrown(playerRig);
            return true;
        }

        _mission.TickVehicleMissiles();
        CheckRunOver();
        NotifyGrenadeAiEvents();

        return true;
    }

    /// <summary>
    /// The dynamic pass: the player's deferred rounds, the partners'
    /// projectiles, then the player's projectiles and the detonations
    /// they cause.
    /// </summary>
    private void RunDynamicTasks()
    {
        if (_dynamicTasksRan || _mission.Player is not { } dynamicRig) return;
        _dynamicTasksRan = true;

        // Deferred rounds the anchor hook did not run are applied here, once, before the rig's run
        // mode is changed below.
        if (_mission.PlayerTicked && !_playerRoundsApplied
            && dynamicRig.RoundsRunByLevel)
        {
            dynamicRig.RunDeferredRounds();
            _host.PresentPlayerImpacts();
            _blasts.ApplyPlayerRounds();
            _playerRoundsApplied = true;
        }

        // From here on the rig's projectiles and rounds follow whether
        // the level walk runs the objects.
        var games = dynamicRig.ProjectilesRunByLevel;
        dynamicRig.ProjectilesRunByLevel = _mission.ObjectsInWalk;
        dynamicRig.RoundsRunByLevel = _mission.ObjectsInWalk;
        if (dynamicRig.Weapons is { } activeWeapons) activeWeapons.LevelRunning = true;
        RunPartnersProjectiles();
        // When neither run had projectiles to move, the detonations stay unresolved so the later
        // resolution still runs them.
        if (!(games ? dynamicRig.RunProjectilesByLevel() : dynamicRig.RunDeferredProjectiles())) return;

        _mission.TickVehicleMissiles();
        NotifyGrenadeAiEvents();
        _blasts.ResolveGrenadeDetonations();
        _blasts.ResolveMissileDetonations();
        _blasts.ResolveM203Detonations();
        _audio.PlayGrenadeBounces();
        _blasts.RecordBounces(dynamicRig);
        _audio.SoundMissiles();
        // This tells the player's and the down player's resolution to skip their own detonation
        // steps, so nothing blows up twice.
        _detonationsResolved = true;
    }

    /// <summary>Marches the soldiers' rounds made under a dynamic
    /// child — inside the player's anchor, the player's own rounds run
    /// between those ordered before and after the player.</summary>
    private void RunDynamicTasksMadeUnder(GameTask child)
    {
        // Outside the player's anchor no ordering is needed, so every soldier round made under the
        // child marches in one pass across the whole int range.
        if (!ReferenceEquals(child, _playerAnchor))
        {
            _mission.Soldiers?.MarchRoundsMadeUnder(child, int.MinValue, int.MaxValue);
            return;
        }

        // Soldier rounds ordered before the player march first, then the player's own rounds, then
        // the rest, so hits land in the same order the tasks stand under the anchor.
        _mission.Soldiers?.MarchRoundsMadeUnder(child, int.MinValue, _playerOrder);
        // Rounds still pending at the tail are left for the dynamic pass, and the applied flag
        // keeps them from running twice this tick.
        if (_mission.PlayerTicked && !_playerRoundsApplied
            && _mission.Player is { PendingRoundsAtTail: false } rig)
        {
            rig.RunDeferredRounds();
            _host.PresentPlayerImpacts();
            _blasts.ApplyPlayerRounds();
            _playerRoundsApplied = true;
        }

        _mission.Soldiers?.MarchRoundsMadeUnder(child, _playerOrder, int.MaxValue);
    }

    /// <summary>The gameplay task's dynamic tail: the soldiers' own
    /// tail, then the dynamic pass.</summary>
    private void RunDynamicTail()
    {
        _mission.Soldiers?.RunDynamicTail();
        RunDynamicTasks();
    }

    /// <summary>Runs every standing partner's projectiles under the
    /// level's run, resolving their detonations against the soldiers.</summary>
    private void RunPartnersProjectiles()
    {
        foreach (var other in _mission.NetworkPlayers)
        {
            var rig = other.Player;
            var games = rig.ProjectilesRunByLevel;
            rig.ProjectilesRunByLevel = _mission.ObjectsInWalk;
            if (!games || !rig.RunProjectilesByLevel()) continue;
            _mission.ImpactSource = other.Entity;
            // A partner's grenade events reach the intelligences too.
            if (_mission.Soldiers is { } soldiers) NotifyGrenadeAiEvents(rig, soldiers);
            _blasts.ResolveDetonations(rig);
            _audio.PlayGrenadeBounces(rig);
            _blasts.RecordBounces(rig);
            _mission.ImpactSource = 0;
        }
    }

    /// <summary>The task's ancestor (or the task itself) whose parent is
    /// a dynamic task, or null when none is.</summary>
    private static GameTask? DynamicChildOver(GameTask task)
    {
        for (var current = task; current is not null; current = current.Parent!)
            if (current.Parent is DynamicTask) return current;
        return null;
    }

    /// <summary>Queues the grenades a rig threw onto the soldiers, in
    /// throw order.</summary>
    private void NotifyGrenadesThrown(PlayerCamera rig)
    {
        if (_mission.Soldiers is not { } soldiers) return;
        foreach (var position in rig.Grenades.Thrown) soldiers.NotifyGrenadeThrown(position);
        rig.Grenades.ClearThrownEvents();
    }

    /// <summary>Whether the frame drives the player's step — one rig,
    /// alive, and no failed mission menu.</summary>
    private bool CanStepPlayer => _mission.Player is not null && !_mission.IsPlayerDead
        && !_host.FailedMenu;

    /// <summary>Kills every living player a cut-scene vehicle runs
    /// over, starting the death at the vehicle's position.</summary>
    private void CheckRunOver()
    {
        if (_mission.Cutscenes is not { } cutsceneVehicles) return;
        foreach (var player in _harm.Players)
        {
            var rig = player.Rig;
            if (rig is null || player.IsDead) continue;
            // The run-over test point is lifted above the feet by a fixed height.
            var point = rig.Body.Position + new Vector3d(0, 0, 3973.12);
            if (!cutsceneVehicles.Vehicles.TryRunOver(point, out var vehicle) || vehicle is null) continue;
            player.Health.Apply(RunOverHitEvent, RunOverDamage, false);
            _host.Logger.Information("Ai",
                $"A player was run over by {vehicle.Type.Name} {vehicle.Id}.");
            if (player.Health.IsDead)
            {
                // The death starts from the vehicle's drawn position, scaled by 4096 into script
                // units; without it, from the test point.
                var blast = cutsceneVehicles.TryGetDrawTransform(vehicle, out var translation, out _)
                    ? translation * 4096.0
                    : point;
                _harm.BeginPlayerDeath(player, blast, RunOverHitEvent, -1, WeaponCategory.None);
            }
        }
    }

    /// <summary>Queues the player's grenade and explosion events onto
    /// the soldier simulation, then the vehicle missiles' detonations.</summary>
    private void NotifyGrenadeAiEvents()
    {
        if (_mission.Player is not { } rigForAi || _mission.Soldiers is not { } soldiers) return;
        NotifyGrenadeAiEvents(rigForAi, soldiers);

        // Vehicle missiles' detonations reach the soldiers too.
        foreach (var detonation in _mission.VehicleMissiles.Detonations)
            soldiers.NotifyExplosion(detonation.Position, HeavyBlastUnits);
    }

    /// <summary>Feeds one rig's projectile events to a soldier simulation
    /// (<see cref="NotifyGrenadeAiEvents()"/> shared with a standing
    /// partner's game).</summary>
    private void NotifyGrenadeAiEvents(PlayerCamera rig, SoldierSimulation soldiers)
        {
            // Every grenade thrown this frame, in throw order.
            foreach (var position in rig.Grenades.Thrown)
                soldiers.NotifyGrenadeThrown(position);
            rig.Grenades.ClearThrownEvents();

            // Grenade lands first, then detonations.
            foreach (var position in rig.Grenades.Bounces)
                soldiers.NotifyGrenadeLand(position, GrenadeLandUnits);

            // Contact mines that just armed sound their warning tone.
            foreach (var position in rig.Grenades.MineTriggers)
            {
                _audio.PlayMineArm(position);
                _blasts.RecordMineArmed(position);
            }
            // Both the thrown and mine trigger lists are cleared once reported, so the next frame
            // does not report them again; bounces and detonations are left for the blast
            // resolution.
            rig.Grenades.ClearMineTriggerEvents();

            foreach (var detonation in rig.Grenades.Detonations)
            {
                if (detonation.Type == GrenadeExplosionType.Flashbang)
                    soldiers.NotifyFlashbang(detonation.Position, GrenadeBlastUnits);
                else
                    soldiers.NotifyExplosion(detonation.Position, GrenadeBlastUnits);
            }
            foreach (var mine in rig.Grenades.MineBlasts)
                soldiers.NotifyExplosion(mine.BlastPoint, HeavyBlastUnits);
            foreach (var detonation in rig.Missiles.Detonations)
                soldiers.NotifyExplosion(detonation.Position, HeavyBlastUnits);
            foreach (var detonated in rig.M203.Detonations)
                soldiers.NotifyExplosion(detonated.Position, detonated.RadiusUnits);
        }

    void ITaskRun<HumanTask>.Run(HumanTask task, LevelRun level)
    {
        UpdatePlayer();
        level.RunChildren(task);
    }

    void ITaskRun<HumanPlayerInputTask>.Run(HumanPlayerInputTask task, LevelRun level)
    {
        UpdatePlayer();
        level.RunChildren(task);
    }

    void ITaskRun<ElevatorTask>.Run(ElevatorTask task, LevelRun level)
    {
        level.RunChildren(task);
        if (_mission.Elevators is { } elevators && task.Elevator is { } elevator)
            StepElevator(elevators, elevator);
    }

    /// <summary>
    /// Opens the map computer when the player's hand is empty and the
    /// computer is not yet open.
    /// </summary>
    private void OpenMapComputer(PlayerCamera player)
    {
        if (!_host.MissionComputer || _mission.Computer is not { } computer) return;
        // A computer left open after the host closed its room is closed here first, so the open
        // check below sees the true state.
        if (computer.IsOpen && !_host.ComputerOpen) computer.Close();

        // The hand gate: only an unarmed player opens the computer.
        if (player.Weapons?.State != HumanWeaponState.Ready || player.IsMapComputerOpen) return;
        computer.MapEnabled = _host.MapComputerEnabled;
        computer.Saves = _host.ComputerSaves;
        player.SetMapComputerOpen(true);
        var (artPx, artPy) = _host.ComputerDisplay;
        computer.Open(_mission.PlayerTask!, artPx, artPy);
        _host.TakeComputerInput();
        _host.ComputerChanged(true);
    }

    /// <summary>The frame's computer room step — runs in place of the
    /// player's tick while the room is open: the pointer and keys drive
    /// the computer, and the map key or the player's exit closes it.</summary>
    private void TickMapComputer(PlayerCamera player)
    {
        if (!_host.MissionComputer || _mission.Computer is not { IsOpen: true } computer)
        {
            player.TickMapComputer(null);
            return;
        }

        computer.MapEnabled = _host.MapComputerEnabled;

        var pointer = _host.TakeComputerInput();
        // The non-short-circuit | evaluates both sides, so the player's computer tick always runs
        // even when the map key is already down.
        if (player.TickMapComputer(_host.ViewInput) | pointer.MapKey)
        {
            computer.Close();
            player.SetMapComputerOpen(false);
            _host.ComputerChanged(false);
            return;
        }

        computer.Run(ComputerInput(pointer, _host.InputProfile), false);
    }

    /// <summary>The computer room's own feed: the pointer's raw mouse
    /// counts scaled by the player's configured look speed and
    /// inversion.</summary>
    private static Igi1ComputerInput ComputerInput(ComputerPointerInput mouse, PlayerProfile? profile)
    {
        // A profile sensitivity outside [0.05, 1] is clamped. Example: with the default 0.4 and
        // 255 counts, x = 0.4 × 255 × 0.0039215686 = 0.4.
        var sensitivity = Math.Clamp(
            profile?.MouseSensitivity ?? DefaultSensitivity,
            MinimumSensitivity, MaximumSensitivity);
        var invert = profile?.InvertMouse ?? false;
        var x = (float)(sensitivity * (mouse.CountsX * MouseCountScale));
        var y = (float)(sensitivity * (mouse.CountsY * MouseCountScale));
        // The inversion flips only the vertical axis; the flag is passed on as well.
        return new Igi1ComputerInput(x, invert ? -y : y, invert, mouse.Buttons);
    }

    /// <summary>Creates the tick surface over its dependencies.</summary>
    public Igi1MissionTick(MissionWorld mission, Igi1PlayerHarm harm,
        Igi1Blasts blasts, Igi1MissionAudio audio, IMissionTickHost host)
    {
        _mission = mission;
        _harm = harm;
        _blasts = blasts;
        _audio = audio;
        _host = host;
        _ownClimb = new LadderClimb();
        _ownInteraction = new InteractionMotion();
        _playerChildren = new PlayerChildren();
        _partnerSubjects = new List<SecurityCameraSubject>();
        _tracerCountdowns = new ConditionalWeakTable<object, StrongBox<int>>();
    }

    /// <summary>Restarts the climb and interaction.</summary>
    public void ResetClimbs() { _ownClimb.Reset(); _ownInteraction.Reset(); }

    /// <summary>Breaks the running cut-scene into the outro and settles
    /// the level state one step.</summary>
    public void BreakIntoOutro()
    {
        if (_mission.Cutscenes is not { } cutscenes || _mission.Objectives is not { } objectives)
            throw new InvalidOperationException("The mission's cut-scenes and objectives are not built yet.");
        cutscenes.RequestBreak();
        cutscenes.Tick();
        objectives.TickLevelState(null, 0);
        objectives.TickAfterLevelState();
        cutscenes.FinishExpressionTick();
    }

    /// <summary>
    /// Steps the mission one tick: the player (unless the level walk
    /// steps it), the partners, the dynamic pass, the player's or
    /// stand-in's resolution, the interactions, and the tick's end.
    /// </summary>
    public void Run(bool tick)
    {
        // The jump hook is refreshed even on a non-stepping call, so it always tracks the current
        // elevators.
        if (tick) BeginTick();

        if (_mission.Player is { } playerWithJump)
            playerWithJump.CanJump = _mission.Elevators is { } jumpElevators
                ? () => !jumpElevators.IsPlayerInsideElevator(playerWithJump.Body.Position, out _) : null;
        if (!tick) return;
        if (!_mission.PlayerInWalk) UpdatePlayer();
        RunPartners();
        RunDynamicTasks();

        var cinematic = _mission.Cutscenes?.IsPlaying is true;
        if (!cinematic && _host.PlayerMode && _mission.Player is not null)
        {
            ResolvePlayerTick();
            ReportPlayerShots();
        }
        else
        {
            if (!cinematic && _host.PlayerMode && _mission.PlayerStandIn is { } standIn)
                ResolveStandInTick(standIn);
            else
            {
                _host.StepWorldEffects();
                _mission.SmokePlumes?.Tick();
            }
        }

        // Interactions tick here only when the player step did not already tick them this frame.
        if (!_mission.InteractionsTickedByPlayer)
            _mission.Interactions?.Tick();
        EndTick();
        _mission.EventWatch?.Observe();
    }

    /// <summary>Binds the mission to the level document's task walk:
    /// the walker's dynamic tail and dynamic-child hook, the elevator
    /// platforms, doors, destructibles, alarm speakers, smoke plumes,
    /// security cameras, rotating objects, soldiers, and the player's
    /// task.</summary>
    public void AttachToLevelWalk(GameTask levelRoot)
    {
        // Both flags are cleared first, so a level without cut-scenes runs everything from the
        // tick itself.
        _mission.ObjectsInWalk = false;
        _mission.PlayerInWalk = false;
        if (_mission.Cutscenes is not { } cutsceneGraph) return;
        var walker = cutsceneGraph.Walker;

        // The task walk now owns the level's objects and projectiles.
        _mission.ObjectsInWalk = true;
        walker.DynamicTail = RunDynamicTail;
        walker.AfterDynamicChild = RunDynamicTasksMadeUnder;

        // The player's gameplay task anchors the player's rounds in the
        // dynamic pass.
        var player = PlayerSpawn.FindGameplayTask(levelRoot);
        _playerAnchor = player is null ? null : DynamicChildOver(player);
        // An order of 0 means the player is not indexed under an anchor.
        _playerOrder = player is { } && _playerAnchor is { }
            ? SoldierGunShotRounds.OrderUnder(_playerAnchor, player) : 0;
        if (_mission.Elevators is { } elevators)
            foreach (var platform in elevators.Elevators)
                if (LevelTaskClass.TryAs<ElevatorTask>(platform.Task, walker, out var elevatorTask))
                {
                    // An elevator's steps pass through the tick.
                    elevatorTask.Runner = this;
                    elevatorTask.Elevator = platform;
                }

        if (_mission.Interactions is { } doors)
        {
            doors.RadioSounds = _audio.RadioSounds;
            doors.AttachTo(walker);
        }

        _mission.Destructibles?.AttachToWalk();

        if (_mission.AlarmSpeakers is { } alarmSpeakers)
        {
            alarmSpeakers.Sound = _audio.SoundSpeaker;
            alarmSpeakers.AttachTo(walker);
        }

        _mission.SmokePlumes?.AttachTo(walker);

        if (_mission.SecurityCameras is { } securityCameras)
            securityCameras.AttachTo(walker, CameraScanNow, camera =>
            {
                CarryCameraHead(camera);
                _audio.SoundCamera(camera);
            });

        if (_mission.RotatingObjects is { } rotatingObjects)
            rotatingObjects.AttachTo(walker, rotator =>
            {
                if (_mission.Solids is { } rotatingSolids)
                    RotatingObjectRegistry.ApplyCollision(rotatingSolids, rotator);
            });

        if (_mission.Soldiers is { } platformSoldiers) platformSoldiers.AttachTo(walker);

        if (player is not null
            && LevelTaskClass.TryAs<HumanTask>(player, walker, out var playerTask))
        {
            // With a player input child, that child runs the step and the
            // player task only runs its children; else the player task
            // runs the step.
            var playerChild = player.Children
                .OfType<HumanPlayerInputTask>().FirstOrDefault();
            if (playerChild is not null)
            {
                // The input child steps the player, so the player task only runs its children and
                // the step does not run twice.
                playerTask.Runner = _playerChildren;
                playerChild.Runner = this;
            }
            else playerTask.Runner = this;
            _mission.PlayerInWalk = true;
        }
    }


    /// <summary>The security cameras' scan inputs this frame — the
    /// player's feet and crouch, or the free camera when the menu drives
    /// the move, the team, and the soldiers' and partners' subjects.</summary>
    private SecurityCameraScan CameraScanNow()
    {
        var walking = Walking();
        var camerasSide = (_mission.Soldiers?.PlayerTeam ?? 0) == 1;
        return new(
            walking
                ? PlayerFeet
                : _host.FreeCameraPosition ?? PlayerEyeIfAny.GetValueOrDefault(),
            walking && PlayerCrouched,
            !_mission.IsPlayerDead,
            camerasSide,
            _mission.Soldiers?.CameraSubjects() ?? [],
            PartnerCameraSubjects(camerasSide));
    }

    /// <summary>Standing partners as the cameras' subjects; the list is
    /// reused per tick.</summary>
    private List<SecurityCameraSubject>? PartnerCameraSubjects(bool camerasSide)
    {
        // Null tells the cameras there are no partners; the shared list is reused only when
        // partners exist, so it is valid only until the next call.
        if (_mission.NetworkPlayers.Count == 0) return null;
        _partnerSubjects.Clear();
        foreach (var partner in _mission.NetworkPlayers)
            _partnerSubjects.Add(SecurityCameraScan.PlayerSubject(
                partner, partner.Player.Body.Position, partner.Player.IsCrouched,
                camerasSide, !partner.IsDead));
        return _partnerSubjects;
    }

    /// <summary>The player rig's ladder-rung hook — one rung's
    /// sound.</summary>
    private void LadderRung(PlayerCamera player)
        => _audio.PlayLadderStepSound(player.TakeLadderStep(), player.LadderFeet);

    /// <summary>Moves the camera head's collision to its scripted
    /// orientation.</summary>
    private void CarryCameraHead(SecurityCamera camera)
    {
        if (_mission.Solids is not { } map) return;
        // Head positions in script units are divided by 4096 into the collision map's units.
        var origin = new Vector3d(camera.HeadPositionUnits.X / 4096d,
            camera.HeadPositionUnits.Y / 4096d, camera.HeadPositionUnits.Z / 4096d);
        map.UpdateTransform(camera.Task, camera.HeadModelName, origin, camera.Orientation);
    }

    private void ResolvePlayerTick()
    {
        var player = _mission.Player!;
        // The player stepped this tick, so its leftover sounds, rounds and detonations resolve
        // here, each only when an earlier pass has not done it already.
        if (_mission.PlayerTicked)
        {
            if (!_playerSounded)
            {
                _audio.SoundPlayerUpdate();
                _audio.SoundPlayerWeaponAndBody();
            }

            // Footsteps are taken only when the step itself did not sound; taking one twice would
            // play it and alert the soldiers a second time.
            if (!_playerSounded && player.TakeFootstep() is { } footstep)
            {
                _audio.PlayFootstep(footstep);
                Igi1PlayerHearing.Step(player, footstep, _mission.Soldiers);
            }

            if (!_playerRoundsApplied)
            {
                player.RunDeferredRounds();
                _host.PresentPlayerImpacts();
            }

            // The detonations the dynamic pass has not resolved yet.
            if (!_detonationsResolved) _blasts.ResolveGrenadeDetonations();
            if (!_detonationsResolved) _blasts.ResolveMissileDetonations();
            if (!_detonationsResolved) _blasts.ResolveM203Detonations();
            if (!_detonationsResolved) _audio.PlayGrenadeBounces();
            if (!_detonationsResolved) _blasts.RecordBounces(player);
            if (!_detonationsResolved) _audio.SoundMissiles();

            _blasts.TickDestructibles();
            _mission.SmokePlumes?.Tick();
            _audio.SoundAlarms();

            // The alarm speaker lights step after the tick queued their
            // lines.
            _mission.AlarmSpeakers?.RunLights();

            // Rounds are applied after the destructibles and alarms step, matching the order the
            // dynamic pass uses when it applies them itself.
            if (!_playerRoundsApplied) _blasts.ApplyPlayerRounds();
            _audio.TickAmbience(player.EyeUnits);
            return;
        }
        // A living player who did not step this tick gets no resolution at all; only a dead one
        // keeps the world stepping.
        if (_mission.IsPlayerDead)
        {
            // The world's continued state does not stop with the player's
            // death.
            _host.StepWorldEffects();
            StepLevelWhileDown(player);
        }
    }

    /// <summary>The level's step while the player is down: the dying
    /// rig's leftover grenades and rockets detonate and bounce, and the
    /// destructibles, smoke and alarms keep running.</summary>
    private void StepLevelWhileDown(PlayerCamera player)
    {
        // The same detonation steps as the dynamic pass, guarded by the same flag so a rig that
        // died mid-tick does not resolve twice.
        if (!_detonationsResolved)
        {
            player.TickProjectilesAlone();
            player.RunDeferredProjectiles();
            _mission.TickVehicleMissiles();
            NotifyGrenadeAiEvents();
            _blasts.ResolveGrenadeDetonations();
            _blasts.ResolveMissileDetonations();
            _blasts.ResolveM203Detonations();
            _audio.PlayGrenadeBounces();
            _blasts.RecordBounces(player);
            _audio.SoundMissiles();
        }

        _blasts.TickDestructibles();
        _mission.SmokePlumes?.Tick();
        _audio.SoundAlarms();

        // The alarm speaker lights step after the tick queued their
        // lines.
        _mission.AlarmSpeakers?.RunLights();
    }

    /// <summary>The stand-in's resolution while a level's script has
    /// the player's body.</summary>
    private void ResolveStandInTick(IHumanBodyState standIn)
    {
        if (!_mission.PlayerTicked)
        {
            if (_mission.IsPlayerDead) _host.StepWorldEffects();
            return;
        }
        _host.StepWorldEffects();
        _blasts.TickDestructibles();
        _audio.SoundAlarms();
        _audio.TickAmbience(standIn.Eyes);
    }

    /// <summary>
    /// Grants every weapon of the level's registry while the
    /// all-weapons cheat is on.
    /// </summary>
    private void GrantCheatWeapons(PlayerCamera player)
    {
        var weapons = PlayerCheatOptions.Current;
        if (!weapons.AllWeapons || _mission.WeaponTypes is not { } registry || _mission.AmmoTypes is not { } ammo)
            return;
        var granted = player.EnsureAllWeapons(registry.Weapons, ammo);
        if (granted == 0) return;
        _host.Logger.Information("Player",
            $"All-weapons cheat added {granted} weapon(s).");
        _host.CheatWeaponsGranted();
    }

    /// <summary>
    /// Logs the player's first shot — its weapon, fire rate, rounds left
    /// and where the first round went — and every new hit on a guard.
    /// </summary>
    private void ReportPlayerShots()
    {
        var player = _mission.Player!;
        if (!_reportedShot && player.FiredThisTick && player.HeldWeaponType is { } fired)
        {
            _reportedShot = true;

            var where = player.Impacts.Count == 0 ? "nowhere"
                : player.Impacts[0].HitSomething
                ? $"{player.Impacts[0].Position}"
                : $"nothing inside {fired.EffectiveRange} m";
            _host.Logger.Information("Weapon",
                $"Fired {fired.ScriptId} — {GunTiming.TicksPerRound(fired.RoundsPerMinute)} tick(s) "
                + $"a round at {fired.RoundsPerMinute} rpm, "
                + $"{player.Weapons?.InHand?.Gun.RoundsInClip} left in the magazine, into {where}.");
        }

        if (player.HumanHits != _reportedHumanHits)
        {
            _reportedHumanHits = player.HumanHits;
            _host.Logger.Information("Weapon",
                $"Hit a guard in zone {player.LastHumanZone} "
                + $"({_reportedHumanHits} hit(s), {_mission.Soldiers?.Killed ?? 0} killed).");
        }
    }
    /// <summary>Presents the player's body while walking (hidden while
    /// down, in a cut-scene, on a ladder or in an interaction), the
    /// partners' bodies with their shots and weapon sounds, and the
    /// networked soldiers' shots.</summary>
    private void FollowPlayerBody()
    {
        if (_mission.SoldierPresenter is not { } presenter) return;
        if (_host.BodyFollowAllowed
            && !_mission.IsPlayerDead
            && _mission.Cutscenes?.IsPlaying is not true
            && _mission.Player is { IsOnLadder: false, IsInWorldInteraction: false } player)
        {
            presenter.FollowPlayerBody(
                player.Body.Position, -player.Body.Yaw,
                player.LocomotionAnimation, player.LocomotionAnimationLoops,
                new PlayerBodyPose(player.UpperBodyAnimation,
                    player.UpperBodyAnimationLoops, player.UpperBodyBlendSeconds,
                    player.UpperBodySequence, AimPitch: player.AimPitch));
        }
        else presenter.Simulation.HidePlayerBodyFollowing();
        if (_mission.PartnerBodies is { } partnerBodies)
        {
            presenter.HidePartnerBodies(_mission.Cutscenes?.IsPlaying is true);
            var partners = partnerBodies();
            presenter.FollowPartnerBodies(partners);

            // Each partner's shots and weapon sound, in a voice space
            // below the soldiers'.
            foreach (var partner in partners)
            {
                ShowPartnerShot(partner);
                _audio.TickSoldierWeaponSound(
                    PartnerVoiceBase - (partner.Key.GetHashCode() & 0xFFFFFF),
                    partner.Fired, partner.Weapon, partner.Feet);
            }
        }

        // A networked session: each remote soldier's own firings show.
        if (_mission.CoopClient) ShowPuppetShots();
    }

    /// <summary>Shows one partner's firing the way the level's own
    /// soldiers show theirs.</summary>
    private void ShowPartnerShot(PartnerBody partner)
    {
        if (partner.Fired) ShowShot(partner.Key, partner.Weapon, partner.Feet,
            -partner.Facing, partner.Pose.AimPitch);
    }

    /// <summary>Shows the networked soldiers' own firings the way
    /// solo soldiers show theirs.</summary>
    private void ShowPuppetShots()
    {
        if (_mission.Soldiers is not { } simulation) return;
        foreach (var (view, held, yaw, pitch) in simulation.TakePuppetShots())
            ShowShot(view, held, view.Position, -yaw, pitch);
    }

    /// <summary>Files a tracer for every tenth round of a shooter whose
    /// weapon's ammunition draws tracers — from the shooter's muzzle
    /// height along its aim, up to the first wall.</summary>
    private void ShowShot(object shooter, WeaponType? held, Vector3d feet, double yaw, double pitch)
    {
        if (held is null
            || held.Category is WeaponCategory.None or WeaponCategory.Grenade
            || _mission.Soldiers is not { } soldiers
            || _mission.AmmoTypes is not { } ammoTypes
            || !ammoTypes.TryGetByCalibre(held.CalibreId, out var ammunition)
            || !ammunition.DrawsTracer)
            return;

        // The countdown is keyed weakly by the shooter, so it goes away with the shooter. It
        // starts at 10, so a shooter's eleventh round is its first tracer and every eleventh after
        // that.
        var countdown = _tracerCountdowns.GetValue(shooter, _ => new StrongBox<int>(TracerSpacing));
        if (countdown.Value > 0)
        {
            countdown.Value--;
            return;
        }
        countdown.Value = TracerSpacing;

        // Yaw 0 points along +Y and positive pitch points up; the vector has unit length.
        var direction = new Vector3d(Math.Sin(yaw) * Math.Cos(pitch),
            Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(pitch));
        var start = feet + new Vector3d(0, 0, 6703.44);
        var end = start + direction * PartnerShotReach;
        WorldRayHit hit = default;
        if (_mission.Player?.GrenadeWalls is { } walls && walls(start, end, out hit))
            end = hit.Position;
        var length = (float)(end - start).Length;
        // A shot whose wall hit sits at the muzzle files no tracer.
        if (length <= 0f) return;
        soldiers.FileTracer(new GunShotTracer
        {
            Start = start,
            End = end,
            EndDistance = length,
            Range = length,
            Ammunition = ammunition,
            Shooter = shooter,
            Life = 30
        });
    }

    /// <summary>Resets the frame's report state — for harnesses that
    /// step the tick without the player harm's reset.</summary>
    public void ResetReports()
    {
        _reportedShot = false;
        _reportedHumanHits = 0;
    }

    /// <summary>One elevator platform's per-tick work — its movement,
    /// its sounds and collision, and the soldiers and players riding
    /// it.</summary>
    private void StepElevator(ElevatorRegistry elevators, PlacedElevator elevator)
    {
        // Platform movement, sounds and collision come before the riders are carried, so riders
        // use this tick's displacement between the previous and current position.
        elevators.TickElevator(elevator);
        _audio.UpdateElevatorSoundPositions();
        _audio.UpdateScriptSoundPositions();

        // The cut-scene's platform pose follows the moved platform.
        _mission.Cutscenes?.SetPlatformPose(elevator.Task, elevator.State.Position, elevator.Orientation);

        if (_mission.Solids is { } solids)
            elevators.ApplyCollision(solids, elevator);
        // The soldiers riding the platform move with it.
        _mission.Soldiers?.CarryOnPlatform(
            elevator.Task, elevator.State.Position - elevator.State.PreviousPosition);

        // The player's and partners' share of the same move.
        if (_host.PlayerMode
            && _mission.Player is { } rider
            && ElevatorRegistry.TryGetPassengerDisplacement(
                elevator, rider.Body.Position, _mission.Solids, out var playerShare))
            rider.Body.Position += playerShare;
        foreach (var partner in _mission.NetworkPlayers)
            if (ElevatorRegistry.TryGetPassengerDisplacement(
                elevator, partner.Player.Body.Position, _mission.Solids, out var partnerShare))
                partner.Player.Body.Position += partnerShare;
    }

    /// <summary>Runs the mods' own before-player callbacks inside the
    /// frame's error boundary, then offers a mod's prompt.</summary>
    private void RunModsBeforePlayer(PlayerCamera player)
    {
        for (var index = 0; index < _mission.BeforePlayerUpdate.Count; index++)
        {
            // Each callback runs contained and logged, so one mod's throw does not stop the others
            // or the tick. The loop re-reads the count each pass.
            Contained.Run(_host.Logger, ModLogCategory, "A mod's before-player update",
                _mission.BeforePlayerUpdate[index], run => run());
        }

        OfferModPrompt(player);
    }

    /// <summary>Runs the mods' own tick-end callbacks under the same
    /// boundary.</summary>
    private void RunModsAtTickEnd()
    {
        for (var index = 0; index < _mission.TickEnded.Count; index++)
        {
            Contained.Run(_host.Logger, ModLogCategory, "A mod's tick end",
                _mission.TickEnded[index], run => run());
        }
    }

    /// <summary>Offers a mod's prompt to the player and acts on it when
    /// the player uses it this frame.</summary>
    private void OfferModPrompt(PlayerCamera player)
    {
        if (FindModPrompt(_mission, player, _host.Logger) is { } offer)
        {
            var frame = PlayerInputSampler.SampleFrame(_host.ViewInput, player.InputProfile);
            ActOnModPrompt(offer, player, frame, _host.Logger);
        }
    }

    /// <summary>The first mod prompt source that offers a prompt stands
    /// for the frame — unless the player is on a ladder, in an
    /// interaction, has lost control or already sees a prompt; a source
    /// that throws is contained.</summary>
    internal static PromptOffer? FindModPrompt(MissionWorld mission, PlayerCamera? player,
        IFentaTecLogger logger)
    {
        // Any ladder, interaction, lost control or already shown prompt hides mod prompts; the
        // first source that returns an offer wins and the rest are not asked.
        if (mission.PromptOffers.Count == 0 || player is null || player.IsOnLadder
            || player.IsInWorldInteraction || player.ControlTaken
            || player.InteractionPrompt(1f) is not null) return null;
        for (var index = 0; index < mission.PromptOffers.Count; index++)
        {
            if (Contained.Run(logger, ModLogCategory, "A mod's prompt source", mission.PromptOffers[index],
                source => source(), out var offer) && offer is not null)
            {
                mission.OfferedPrompt = offer;
                return offer;
            }
        }
        return null;
    }

    /// <summary>Takes a prompt offer on the use key's rising edge; the
    /// callback runs inside the frame's error boundary.</summary>
    internal static void ActOnModPrompt(PromptOffer offer, PlayerCamera player,
        in PlayerInputFrame frame, IFentaTecLogger logger)
    {
        // Acts only on the use key's rising edge against the last frame, so a held key activates
        // once.
        if (frame.IsSet(PlayerInputSlot.Activate)
            && !player.LastFrame.IsSet(PlayerInputSlot.Activate))
            Contained.Run(logger, ModLogCategory, "A mod's prompt", offer, taken => taken.Activate());
    }

    /// <summary>The player task's runner while the player input task
    /// runs the step: it only runs the children.</summary>
    private sealed class PlayerChildren : ITaskRun<HumanTask>
    {
        public void Run(HumanTask task, LevelRun level) => level.RunChildren(task);
    }
}
