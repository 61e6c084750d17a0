using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using HumanHealth = GarnoVik.Game.Player.HumanHealth;
using Vec3 = GarnoVik.Core.Numerics.Vector3d;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// Brings up the player for an IGI 1 mission: the candidate row, the spawn that supersedes the entry
/// point, and <c>humanplayer.qvm</c> on top whose game registrations and handlers are IGI 1's own.
/// </summary>
public sealed partial class Igi1PlayerSetup : IPlayerBringUp
{
    /// <summary>The objective message shown when ammunition is picked up.</summary>
    private const string AmmoPickupMessage = "PICKEDUPAMMO";

    /// <summary>The portrait drawn with it.</summary>
    private const string AmmoPickupPortrait = "ammo.spr";

    /// <summary>
    /// Shared mission state: Stand, Configure and the delegates installed below read and write its
    /// player, health, soldier and vehicle fields.
    /// </summary>
    private MissionWorld mission;
    private Igi1PlayerHarm harm;
    private Igi1MissionAudio audio;
    private Igi1HumanSounds sounds;
    /// <summary>
    /// Supplies the logger, the script natives, the resources, the optional scene and the stage
    /// marker.
    /// </summary>
    private IPlayerSetupHost host;

    /// <summary>Creates the bring-up from the world it fills, the IGI 1 rule sets it follows, and the host.</summary>
    public Igi1PlayerSetup(MissionWorld mission, Igi1PlayerHarm harm, Igi1MissionAudio audio, Igi1HumanSounds sounds, IPlayerSetupHost host)
    {
        this.mission = mission;
        this.harm = harm;
        this.audio = audio;
        this.sounds = sounds;
        this.host = host;
    }

    /// <summary>The roster, once the candidate has been chosen.</summary>
    public WeaponTypeRegistry? Weapons { get; private set; }

    /// <summary>The roster's ammunition calibres, once the candidate has been chosen.</summary>
    public AmmoTypeRegistry? Ammunition { get; private set; }

    /// <summary>The chosen candidate row, before it has been placed.</summary>
    public PlayerCamera? Candidate { get; private set; }

    /// <summary>The carrier that is about to become the player, for a host that places nothing of its own.</summary>
    public IHostedPlayer? Player => Candidate;

    void IPlayerBringUp.Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText) => Begin(loaded, levelRoot, solids, missionText);

    // The vehicle arming entry under the host's own name.
    public void ArmVehicles(LoadedMission loaded, LevelTask levelRoot) => ArmVehicles(loaded, levelRoot, Weapons, Candidate);

    // The candidate row under the host's own name.
    public void Configure() => Configure(Candidate);

    /// <summary>
    /// Requires a chosen candidate; with none this throws a NullReferenceException.
    /// </summary>
    public void UseViewRig(BoneAnimationSet animations) => Candidate.UseViewRig(animations);

    /// <summary>
    /// The return value says whether the level declares a loadout, and carried says whether Carry
    /// took it. No loadout gives false and false; a loadout with no weapons gives true and false,
    /// because Carry refuses an empty weapon list.
    /// </summary>
    public bool CarryDeclaredLoadout(LevelTask levelRoot, out bool carried)
    {
        var carried2 = false;
        if (!PlayerLoadout.TryRead(levelRoot, out var loadout) || loadout == null)
        {
            carried = carried2;
            return false;
        }
        host.Logger.Information("Player", $"Carrying {loadout}.");
        carried2 = Carry(Candidate, loadout, Weapons, Ammunition);
        carried = carried2;
        return true;
    }

    // The soldier link under the host's own name.
    public void ConnectSoldiers(Action<Vec3> deflected)
    {
        var soldierPresenter = mission.SoldierPresenter;
        // Without a soldier presenter, no soldier link is made and the candidate's delegates stay
        // as they were.
        if (soldierPresenter != null) ConnectSoldiers(Candidate, soldierPresenter, deflected);
    }

    // Places the candidate at the gameplay spawn, or at the opening when the level declares none.
    public bool Stand(LevelTask levelRoot, IGroundHeightField ground, ObjectCollisionIndex solids, Vec3? opening, float openingYaw, out PlayerSpawnPoint spawn)
    {
        // Checked up front, though only the gameplay-spawn branch uses the collision index.
        ArgumentNullException.ThrowIfNull(solids);
        bool ok;
        // A gameplay spawn in the level takes precedence over the opening. With neither, ok stays
        // false and nothing is placed.
        if (!PlayerSpawn.TryFindGameplay(levelRoot, out spawn))
        {
            ok = opening.HasValue && Candidate.Place(ground, opening.GetValueOrDefault(), openingYaw);
        }
        else
        {
            ok = Candidate.PlaceAt(ground, spawn, solids.PlayerRegistrationCaster());
        }
        // The mission learns of the player only after a successful placement; a failed one leaves
        // mission.Player untouched.
        if (ok)
        {
            mission.Player = Candidate;
            mission.PlayerTask = PlayerSpawn.FindGameplayTask(levelRoot);
            // The gameplay task may be absent, in which case no events or body are attached to it.
            if (mission.PlayerTask is { } player)
            {
                player.Events = mission.PlayerEvents;
                player.Body = new Igi1PlayerBody(mission);
            }
        }
        return ok;
    }

    private RetailMissileBody? FireMissile(LoadedMission loaded, string model, Vec3 at, Matrix3f frame, float speed, Vec3 target)
    {
        // Returns null when there is no vehicle physics, the model is not a known type, or the
        // type has no missile definition. A missing model asset still fires, with a null asset.
        if (mission.VehiclePhysics?.Types is not { } types || !types.TryFind(model, out var type)) return null;
        if (MissileTypeDefinition.Of<X87>(type) is not { } missile) return null;
        return RetailMissileBody.Fire(type, missile, loaded.TryGetModel(model, out var asset) ? asset : null, at, frame, speed, target, null, mission.MissileStream.Random);
    }

    /// <summary>
    /// Installs the published candidate's numbers and weapon cycle, and the harm that runs on the
    /// avatar landing.
    /// </summary>
    public void Configure(PlayerCamera candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        try
        {
            var config = new HumanPlayerConfig();
            // Natives are registered on the same table before the script is loaded against it.
            config.Register(host.Game.Natives);
            config.Load(host.Resources, host.Game.Natives);
            // Placeholder ids are only warned about; loading continues with them.
            if (config.PlaceholderIds.Count > 0)
            {
                host.Logger.Warning("Player", $"humanplayer.qvm left {config.PlaceholderIds.Count} id(s) unresolved; the weapon " +
                                            "cycle may name weapons that do not exist.");
            }
            // Only published parameters rebuild PlayerHealth from the new maximum and the
            // difficulty damage scale. Otherwise the mission keeps whatever health it already
            // held.
            if (config.Parameters is { } numbers)
            {
                candidate.UseParameters(numbers);
                mission.PlayerDeltaTranslationScale = numbers.DeltaTranslationScale;
                mission.PlayerMaximumHealth = numbers.MaximumHealth;
                mission.ElectricFenceDose = numbers.ElectricFenceDose;
                mission.PlayerHealth = new HumanHealth(HumanHitZoneTable.Player, mission.PlayerMaximumHealth)
                {
                    DamageScale = HumanHealth.DifficultyDamageScale(mission.PlayerDifficulty),
                };
            }
            else
            {
                host.Logger.Warning("Player", "humanplayer.qvm published no parameters; using the retail defaults.");
            }
            // The weapon cycle, ammunition limits and categories are installed whether or not
            // parameters were published.
            candidate.UseWeaponCycle(config.WeaponCycle);
            foreach (var (ammoId, limit) in config.AmmoLimits)
            {
                candidate.Weapons?.Ammunition.SetLimit(ammoId, limit);
            }
            candidate.Weapons?.UseCategories(config.Categories);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or KeyNotFoundException)
        {
            // Only IO, invalid-data and missing-key failures are caught here; any other exception
            // leaves Configure before the stage ends.
            host.Logger.Warning("Player", $"Could not run humanplayer.qvm: {exception.Message}");
        }
        // Reached after success or a caught failure, so the remaining setup below still runs when
        // the script could not.
        host.EndStage("humanplayer.qvm");
        // Takes mission.PlayerHealth as it stands, which is the freshly built health or the
        // earlier one.
        candidate.UseHealth(mission.PlayerHealth);
        // Fall impacts are resolved by the IGI 1 harm rules against this candidate.
        candidate.Body.SetFallImpactSink(impact => harm.ResolvePlayerFallImpact(candidate, impact));
    }

    /// <summary>
    /// Arms every drivable vehicle that declares guns: compiles each weapon model, hands the tasks
    /// to the actor systems and reaches the field of fire from the avatar.
    /// </summary>
    public void ArmVehicles(LoadedMission loaded, LevelTask levelRoot, WeaponTypeRegistry? roster, PlayerCamera? player)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(player);
        // Without cutscenes and magic objects, no vehicle gets death zones or guns.
        if (mission.Cutscenes is not { } cutscenes || mission.MagicObjects is not { } magicObjects) return;
        // The level pack is searched before the common pack, so a level model shadows a common one
        // of the same name.
        MefModel? FindModel(string name) => loaded.LevelPack.TryGetModel(name, out var asset) || loaded.CommonPack.TryGetModel(name, out asset) ? asset : null;
        var armed = 0;
        var weaponModels = new List<string>();
        foreach (var vehicle in levelRoot.Descendants().OfType<DeclaredTask>())
        {
            if ((vehicle.Type.Name is "Car" or "Heli") && vehicle.TryGetValue("Model", out var body) && body is string hull)
            {
                // Every Car or Heli with a model string gets death zones, armed or not.
                cutscenes.ConfigureDeathZones(vehicle, VehicleDeathZone.FromModel(hull, FindModel, magicObjects));
            }
            if ((vehicle.Type.Name is "Car" or "Heli") && vehicle.TryGetValue("Can fire", out var canFire)
                                                       && canFire is string names && !string.IsNullOrWhiteSpace(names)
                                                       && vehicle.TryGetValue("Model", out var modelName)
                                                       && modelName is string modelReference)
            {
                var guns = VehicleGun.FromModel(modelReference, FindModel, magicObjects, roster, (attachment, weaponModel) =>
                    host.Logger.Warning("Ai", $"Vehicle gun {attachment} names weapon model {weaponModel}, which no weapon row uses."));
                // A vehicle whose model yields no guns is neither configured nor counted.
                if (guns.Count == 0) continue;
                cutscenes.ConfigureVehicleGuns(vehicle, guns);
                weaponModels.AddRange(guns.Select(gun => gun.Mount.WeaponModel));
                armed++;
                host.Logger.Information("Ai", $"{vehicle.Type.Name} {vehicle.Id} ({modelReference}) carries " +
                                            $"{string.Join(", ", guns.Select(gun => gun.Weapon.ScriptId))}.");
            }
        }
        // With no armed vehicle, none of the targeting or firing delegates below are installed.
        if (armed == 0) return;
        if (host.Scene is { } scene) cutscenes.BindVehicleGunPlacements(scene);
        mission.SoldierPresenter?.ArmVehicleGuns(loaded, weaponModels, cutscenes.VehicleGunVisuals);
        (Vec3 Feet, bool Low)? Standing() => !mission.IsPlayerDead && !mission.PlayerHealth.IsDead
            ? mission.PlayerStandIn is { } standIn ? (standIn.Feet, standIn.IsKeepingLow) : (player.Body.Position, player.Body.IsCrouched)
            : null;
        cutscenes.VehicleCombatTarget = () => Standing() is { } aim ? aim.Feet + new Vec3(0d, 0d, aim.Low ? 1884.16 : 3973.12) : null;
        cutscenes.VehicleSightTarget = () => Standing() is { } sight ? sight.Feet + new Vec3(0d, 0d, Igi1HumanAi.DetectionMarkAboveFeet(sight.Low)) : null;
        // Line of sight counts as clear when the mission has no trace.
        cutscenes.VehicleCombatLineOfSight = (owner, from, to) => mission.Trace == null || SoldierSimulation.HasLineOfSight(
            mission.Trace, from, to, 0.79f, owner);
        cutscenes.VehicleCombatShotFired = shot =>
        {
            // A hitscan shot whose weapon is not in the roster produces neither a round nor a
            // missile.
            if (shot.IsHitscan)
            {
                if (roster.TryGetByScriptId(shot.WeaponScriptId, out var weapon))
                {
                    // The owner is visible only for the duration of the round handler call; the
                    // finally clears it even if the handler throws.
                    mission.VehicleRoundOwner = shot.Owner;
                    try { mission.Soldiers?.RoundHandler?.Invoke(shot.Origin, shot.Target, 1f, weapon); }
                    finally { mission.VehicleRoundOwner = null; }
                }
                return;
            }
            // Non-hitscan shots become missiles, with weapon id 0 when the script id is not in the
            // roster.
            mission.VehicleMissiles.Spawn(shot.Origin, shot.Target, shot.MissileType, shot.MuzzleVelocityMetresPerSecond,
                shot.Direction, shot.ModelName, owner: shot.Owner,
                weaponId: roster.TryGetByScriptId(shot.WeaponScriptId, out var missileWeapon) ? missileWeapon.WeaponId : 0);
        };
        host.Logger.Information("Ai", $"{armed} armed vehicle(s).");
    }

    /// <summary>Carries the declared weapons, each with its calibre when one is known, and then the declared ammunition.</summary>
    public bool Carry(PlayerCamera candidate, PlayerLoadout? loadout, WeaponTypeRegistry roster, AmmoTypeRegistry ammunition)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(loadout);
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(ammunition);
        // A candidate with no view, or an empty weapon list, carries nothing, and the declared
        // ammunition is skipped too.
        if (candidate.View is null || loadout.Weapons.Count == 0) return false;
        foreach (var declared in loadout.Weapons)
        {
            if (!roster.TryGetByScriptId(declared.WeaponId, out var weapon))
            {
                host.Logger.Warning("Weapon", $"{declared.WeaponId} is not in the roster; it is not carried.");
                continue;
            }
            // A weapon whose calibre is not registered is carried with a null calibre.
            var calibre = ammunition.TryGetByCalibre(weapon.CalibreId, out var explicitAmmo) ? explicitAmmo : null;
            candidate.Carry(weapon, calibre);
        }
        foreach (var declared in loadout.Ammunition)
        {
            // Ammunition is matched by exact ordinal script id; an unmatched entry is skipped
            // without a warning.
            if (ammunition.Types.FirstOrDefault(a => string.Equals(a.ScriptId, declared.AmmoId, StringComparison.Ordinal)) is not { } type) continue;
            candidate.Weapons?.Ammunition.Add(type.AmmoId, declared.Count);
            // The M203 entry is also bound as the grenade-launcher ammunition after its count is
            // added.
            if (string.Equals(declared.AmmoId, "AMMO_ID_M203", StringComparison.Ordinal)) candidate.Weapons?.SetM203Ammunition(type);
        }
        // True even when every declared weapon was missing from the roster.
        return true;
    }

    /// <summary>
    /// Answers a guard's fire and watches the player's weapon noise. The link is connected after
    /// <c>humanplayer.qvm</c> so its loadout binding is not overwritten.
    /// </summary>
    public void ConnectSoldiers(PlayerCamera candidate, ISoldierPresenter guards, Action<Vec3> deflected)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(deflected);
        // Player shots go through the mission's body tracer with the player task, and each hit is
        // built painless with no attacking task.
        candidate.Humans = (from, to, factor, category, stop, heard, out struck) => mission.Bodies.Shoot(
            from, to, mission.PlayerTask, stop, heard, hit => new Igi1WeaponHit(hit, from, to, factor, category, AttackingTask: null,
                NoPain: true, ShotTask: candidate.Shots).ToShared(), out struck);
        candidate.HumanProbes = guards.Simulation.Probe();
        var soldierProximity = guards.Simulation.ProximityProbe();
        // Merges the soldier probe with the player. The player wins when alive, inside the radius
        // and nearer than any soldier found. For example, with radius 500, a soldier at 300 and
        // the player at 200, the target is the player at 200.
        candidate.HumanProximityTargets = (center, radiusUnits, out target) =>
        {
            var found = soldierProximity(center, radiusUnits, out target);
            if (!mission.PlayerHealth.IsDead)
            {
                var distance = Vec3.Distance(center, candidate.Body.Position);
                if (distance <= radiusUnits && (!found || distance < target.Distance))
                {
                    target = new HumanProximityTarget(candidate.Body.Position, distance);
                    found = true;
                }
            }
            return found;
        };
        // The noise range is 20480, and the direction runs from the eye to the impact, narrowed to
        // floats.
        candidate.GroundImpact = impact => guards.Simulation.NotifyGroundImpact(
            impact,
            candidate.Body.Position,
            20480d,
            new Vector3f(
                (float)(impact.X - candidate.Body.Eye.X),
                (float)(impact.Y - candidate.Body.Eye.Y),
                (float)(impact.Z - candidate.Body.Eye.Z)));
        // The body position is passed both as the source and as the listener point.
        candidate.AiNoise = noise => guards.Simulation.NotifyHumanNoise(noise, candidate.Body.Position,
            candidate.Body.Position, 20480d);
        candidate.Deflected = deflected;
        // The simulation receives the candidate's own grenades object.
        guards.Simulation.SetGrenades(candidate.Grenades);
    }
}
