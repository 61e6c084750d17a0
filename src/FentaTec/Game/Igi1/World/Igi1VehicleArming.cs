using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.Ai;

using FentaTec.Game.World;
namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Wires spawned vehicles and stationary gun holders - from VehicleTask.cs:UpdateTask and
/// StationaryGunHolderTask.cs:UnitUpdate. Every vehicle and cannon whose model declares guns mounts
/// them and fires at the subjects in its combat range and line of sight. The aim is the live body
/// while the man is alive; once he is down the guns have nothing to aim at.
/// </summary>
/// <param name="mission">The mission whose body transforms are read.</param>
/// <param name="host">The one-mission shell.</param>
/// <param name="loaded">The mission's pack views, for the gun mounts' models.</param>
/// <param name="roster">The roster, to resolve the model-name mounts to weapon types.</param>
/// <param name="player">The player camera - the default gun target before the man exists.</param>
/// <param name="runtime">The level+mission cutscene runtime, and the roster its arming rides in.</param>
/// <param name="magic">The magic-object registry the models' attachments are resolved against.</param>
internal sealed class Igi1VehicleArming(
    MissionWorld mission, IPlayerSetupHost host, LoadedMission loaded,
    WeaponTypeRegistry roster, PlayerCamera player, CutsceneRuntime runtime, MagicObjectRegistry magic)
{
    private const string LogCategory = "Ai";

    /// <summary>The weapon model of each armed vehicle's gun, handed to the soldier presenter.</summary>
    private readonly List<string> _weaponModels = [];

    /// <summary>The subjects a gun holder engages - a reused list, rebuilt on each call to Subjects.</summary>
    private readonly List<AiDetectable> _detectables = [];

    /// <summary>
    /// Mounts a gun on every armed vehicle and stationary holder. The engage scan walks the task tree,
    /// so the player's own tank is armed like any other.
    /// </summary>
    public void Arm(LevelTask levelRoot)
    {
        // Count runs the lambda on every vehicle task, so death zones are set for each motor
        // vehicle, armed or not. The count covers only those whose guns mounted.
        var armed = levelRoot.Descendants().OfType<VehicleTask>()
            .Count(task =>
            {
                ConfigureDeathZones(task);
                // The && short-circuits, so a vehicle with no gun model never reaches ArmGuns.
                return GunModelOf(task) is { } model && ArmGuns(task, model);
            });
        // With nothing armed, no targets, subjects, sight test or fire handler are installed on
        // the runtime.
        if (armed == 0)
            return;

        // ShowGuns reads _weaponModels, so it must run after the Count above has filled it.
        ShowGuns();
        AimAtPlayer();
        runtime.Vehicles.GunHolderSubjects = Subjects;
        // Without a trace the sight test always passes, so guns fire as if every line were clear.
        runtime.Vehicles.VehicleCombatLineOfSight =
            (owner, from, to) => mission.Trace is null ||
                                 SoldierSimulation.HasLineOfSight(mission.Trace, from, to, 0.79f, owner);
        // Fire picks the hit-scan or missile path from each shot.
        runtime.Vehicles.VehicleCombatShotFired = Fire;
        host.Logger.Information(LogCategory, $"{armed} armed vehicle(s) and gun holder(s).");
    }

    /// <summary>
    /// The turret model a vehicle's gun list speaks from. A stationary holder names its turret on the
    /// task ("BazookTower"); a drivable vehicle bundles its turret into its own VHMF model and lists it
    /// as the FIRING_WEAPON bone's attachment ("USGun") - a role VehicleGun.FromModel scans for.
    /// </summary>
    private static string? GunModelOf(VehicleTask task) => task switch
    {
        StationaryGunHolderTask holder => holder.HolderModel,
        MotorVehicleTask motor when !string.IsNullOrWhiteSpace(motor.CanFire) => motor.Model,
        _ => null,
    };

    /// <summary>
    /// Reads one vehicle's damage tiers off its own model, via VehicleDeathZone.FromModel. A model with
    /// no DAMAGE-wrapped point set - a tow trailer or transport - contributes nothing and keeps the
    /// sizing-ball deaths.
    /// </summary>
    private void ConfigureDeathZones(VehicleTask task)
    {
        // Only a motor vehicle with a non-null model gets zones. Stationary holders and model-less
        // vehicles keep their defaults.
        if (task is MotorVehicleTask { Model: { } model })
            runtime.Vehicles.ConfigureDeathZones(
                task, VehicleDeathZone.FromModel(model, ModelOf, magic));
    }

    /// <summary>
    /// Mounts and weighs one vehicle's declared turrets. Returns false when the vehicle declares none -
    /// it then joins no detection roster and never fires.
    /// </summary>
    private bool ArmGuns(VehicleTask carrier, string modelName)
    {
        // Attachments whose model cannot be resolved are reported through warn rather than thrown.
        var guns = VehicleGun.FromModel(
            modelName, ModelOf, magic, roster,
            unresolved: (attachment, model) =>
                AiLog.VehicleGunUnknownModel(host.Logger, attachment, model));
        if (guns.Count == 0)
            return false;

        // Guns are configured before their weapon models are recorded, so each recorded model
        // belongs to a configured vehicle.
        runtime.Vehicles.ConfigureVehicleGuns(carrier, guns);
        // One entry per gun, so a vehicle with two turrets adds two models, possibly the same one
        // twice.
        _weaponModels.AddRange(guns.Select(static gun => gun.Mount.WeaponModel));
        host.Logger.Information(
            LogCategory,
            $"{carrier.Type.Name} {carrier.Id} ({modelName}) carries {string.Join(", ", guns.Select(static gun => gun.Weapon.ScriptId))}.");
        return true;
    }

    /// <summary>
    /// The model a vehicle names - the mission's level pack first, the common pack behind it. Null keeps
    /// a model-less vehicle working on its config numbers alone.
    /// </summary>
    private MefModel? ModelOf(string name) =>
        loaded.LevelPack.TryGetModel(name, out var model) || loaded.CommonPack.TryGetModel(name, out model) ? model : null;

    /// <summary>
    /// Binds each armed vehicle's gun attachments to their shown placements when a scene exists, then
    /// hands the gun weapon models and visuals to the soldier presenter.
    /// </summary>
    private void ShowGuns()
    {
        // Placements are bound only when a scene exists. The presenter still receives the weapon
        // models without one.
        if (host.Scene is { } scene)
            runtime.Vehicles.BindVehicleGunPlacements(scene);
        mission.SoldierPresenter?.ArmVehicleGuns(
            loaded,
            _weaponModels,
            runtime.Vehicles.VehicleGunVisuals);
    }

    /// <summary>
    /// Aims the armed vehicles and gun holders at the player: the combat target at the body's centre,
    /// the sight target at the detection mark.
    /// </summary>
    private void AimAtPlayer()
    {
        // The body's centre, where a round must land.
        runtime.Vehicles.VehicleCombatTarget = () => LivingPlayerAt(Igi1HumanAi.HumanOriginAboveFeet);

        // The detection anchor, for the visibility test alone.
        runtime.Vehicles.VehicleSightTarget = () => LivingPlayerAt(Igi1HumanAi.DetectionMarkAboveFeet);
    }

    /// <summary>
    /// Whether the player's body can still be aimed at - neither the mission nor his health reports him dead.
    /// </summary>
    private bool PlayerLives => !mission.IsPlayerDead && !mission.PlayerLife.Health.IsDead;

    /// <summary>
    /// Where the player stands - the stand-in body's feet and crouch when there is one, the camera's
    /// otherwise. EntityActionTask.cs:AimingAction walks HumanTask.Position (the feet) and
    /// HKState.KEEPLOW.
    /// </summary>
    private (Vector3d Feet, bool LowerBody) PlayerPlace() =>
        mission.PlayerStandIn is { } body
            ? (body.Feet, body.IsKeepingLow)
            : (player.Body.Position, player.Body.IsCrouched);

    /// <summary>
    /// The man as a combat target at a configured body height, or nothing to shoot at once he is down.
    /// </summary>
    private Vector3d? LivingPlayerAt(Func<bool, double> heightAboveFeet)
    {
        // A null target tells the guns there is nothing to aim at, whether the mission or the
        // health reports the death.
        if (!PlayerLives)
            return null;

        var (feet, lowerBody) = PlayerPlace();
        // The height depends on stance. A crouched or keeping-low body passes true and gets the
        // lower figure.
        return Above(feet, heightAboveFeet(lowerBody));
    }

    /// <summary>A point a height above the feet.</summary>
    private static Vector3d Above(Vector3d feet, double height) => feet + new Vector3d(0, 0, height);

    /// <summary>
    /// Rebuilds the round's subject roster - the player first, then the network peers, then the
    /// soldiers. VehicleCombat.cs:UpdateCombat walks it per gun.
    /// </summary>
    private List<AiDetectable> Subjects()
    {
        // The list is reused across calls, so a caller must not hold the returned list past the
        // next call.
        _detectables.Clear();
        // With no soldier roster the player is put on team 0.
        var playerTeam = mission.Soldiers?.PlayerTeam ?? 0;

        // The player detects at his own stance - HumanTask.cs:HKState.KEEPLOW.
        var (feet, low) = PlayerPlace();
        _detectables.Add(HumanDetectable(mission.PlayerStandIn ?? (object)player, feet, low, playerTeam, PlayerLives));

        // Multiplayer peers are subjects exactly as the local player is, each at its own stance.
        foreach (var peer in mission.NetworkPlayers)
        {
            var peerFeet = peer.Player.Body.Position;
            // Peers take the local player's team, and their liveness comes from the peer's own
            // flag rather than health.
            _detectables.Add(HumanDetectable(peer, peerFeet, peer.Player.IsCrouched, playerTeam, !peer.IsDead));
        }

        // Soldiers are appended last, so the player is always at index 0.
        mission.Soldiers?.AddDetectables(_detectables);
        return _detectables;
    }

    /// <summary>
    /// The detection mark is the sight point and the body origin is the aim point, both measured
    /// from the same feet at the same stance.
    /// </summary>
    private static AiDetectable HumanDetectable(
        object key, Vector3d feet, bool low, int team, bool alive) =>
        new(
            key,
            Above(feet, Igi1HumanAi.DetectionMarkAboveFeet(low)),
            Above(feet, Igi1HumanAi.HumanOriginAboveFeet(low)),
            team,
            alive);

    /// <summary>
    /// Launches a round at a target - a hit-scan weapon fires through the soldiers' round handling; a
    /// missile type launches its shell instead.
    /// </summary>
    private void Fire(VehicleCombatShot shot)
    {
        if (shot.IsHitscan)
        {
            FireRound(shot);
            return;
        }

        LaunchMissile(shot);
    }

    /// <summary>
    /// Fires one vehicle hit-scan round through the soldiers' round handler, with the vehicle's owner
    /// recorded on the mission for the round's duration.
    /// </summary>
    private void FireRound(VehicleCombatShot shot)
    {
        // An unknown script id fires nothing and leaves the owner untouched.
        if (!roster.TryGetByScriptId(shot.WeaponScriptId, out var weapon))
            return;

        // The owner is set before the handler runs so the round's hits can be credited to the
        // vehicle.
        mission.VehicleRoundOwner = shot.Owner;

        try
        {
            var rounds = mission.Soldiers;
            if (rounds is null)
                return;

            rounds.RoundHandler?.Invoke(shot.Origin, shot.Target, 1f, weapon, null);
        }
        finally
        {
            // The owner is cleared on every exit, including the early return and an exception from
            // the handler.
            mission.VehicleRoundOwner = null;
        }
    }

    /// <summary>
    /// Spawns an armed vehicle's projectile, reusing the vehicle missile path.
    /// </summary>
    private void LaunchMissile(VehicleCombatShot shot)
    {
        // An unknown script id still launches the missile, with weapon model id 0.
        var missileWeapon = roster.TryGetByScriptId(shot.WeaponScriptId, out var weapon) ? weapon.WeaponId : 0;
        mission.VehicleMissiles.Spawn(
            shot.Origin, shot.Target, shot.MissileType, shot.MuzzleVelocityMetresPerSecond,
            shot.Direction, shot.ModelName, collisionOwner: shot.Owner, sourceWeaponId: missileWeapon);
    }
}
