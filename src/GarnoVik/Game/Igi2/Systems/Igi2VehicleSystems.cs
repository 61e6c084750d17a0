using System;
using System.Collections.Generic;
using System.Linq;

using GarnoVik.Core.Numerics;
using GarnoVik.Engine;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Collision;
using GarnoVik.Game.Igi2.Detection;
using GarnoVik.Game.Igi2.Physics;
using GarnoVik.Game.Igi2.Player;
using GarnoVik.Game.Igi2.Vehicles;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Igi2.World;
using GarnoVik.Game.Physics;

namespace GarnoVik.Game.Igi2.Systems;

/// <summary>
/// The vehicle and emplacement systems - trains, stationary guns and turrets, drivable cars,
/// and the gun id lookup the scripted turrets resolve their emplacement through.
/// </summary>
internal static class Igi2VehicleSystems
{
    /// <summary>
    /// Gives each lead train its track and then registers its whole rake for sound, collision and
    /// movement.
    /// </summary>
    public static void Trains(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        // A carriage shares its lead's railroad and scripting id: feeding it the path
        // and registering it as a mover again would advance the rake twice a tick while
        // leaving the carriage booleans driven by nothing but the display position.
        foreach (Igi2TrainTask train in b.Root.Descendants().OfType<Igi2TrainTask>()
                     .Where(t => !t.IsCarriage))
        {
            // The object's own instance->length, not the link record's:
            // the `LinkSplineObject` of a looping route spans two passes,
            // which walked a train off the end of the track.
            GameTask? spline = train.RailroadId >= 0
                ? b.Root.Descendants().FirstOrDefault(t =>
                    t.Id == train.RailroadId && t.Type.Name == "SplineObj")
                : null;
            // A negative railroad id, or no SplineObj with that id, prepares the train with no
            // path.
            train.Prepare(b.Models, spline is null ? null : Igi2SplineObject.Read(spline).Path);

            // The rake includes every carriage, and each is added as a mover from here only, once
            // per lead.
            foreach (Igi2TrainTask carriage in train.Rake)
            {
                carriage.Sounds = player.Sounds;
                carriage.Magic = b.Magic;
                carriage.Bind(player.CollisionWorld.SolidsOf("Train", carriage.Id));
                b.Movers.Add(carriage);
            }
        }
    }

    /// <summary>
    /// Prepares level stationary guns and exposes the level's active mounted weapons.
    /// <para>
    /// Stationary guns live under the level root, while mounted weapon states are read
    /// by the player shoot path through the title player.
    /// </para>
    /// </summary>
    /// <param name="b">Level build state supplying services and collections.</param>
    public static void StationaryGuns(Igi2LevelBuild b)
    {
        // Guns are prepared only when the weapon definitions exist, yet the player's list and gun
        // operators are set either way, possibly empty.
        Igi2TitlePlayer player = b.Player;
        if (b.Services.TryGet(out Igi2HumanWeapons? weapons))
        {
            // With the game materials to hand the emplacements' shots hit the level's world;
            // without them they stay level-blind bullets.
            b.Services.TryGet(out Igi2GameMaterials? materials);
            foreach (Igi2StationaryGunTask gun in b.Root.Descendants().OfType<Igi2StationaryGunTask>())
            {
                gun.Magic = b.Magic;
                gun.Random = player.Human.Random;
                // Prepare comes before Firing is read, so Firing is only checked after the gun is
                // set up.
                gun.Prepare(weapons, b.Models);
                gun.Bind(player.CollisionWorld.SolidsOf("StationaryGun", gun.Id));
                if (gun.Firing is { } firing)
                    Arm(b, firing, () => gun.Mount, materials);
                b.Activatables.Add(gun);
                b.Movers.Add(gun);
                b.Guns.Add(gun);
            }
        }
        player.StationaryGuns = b.Guns;
        if (b.SessionAi?.Detection is { } detection)
        {
            // Detection learns which human operates each gun; it is set here because this is the
            // last point the guns are added.
            detection.GunOperatorOf =
                Igi2StationaryGunTask.OperatorsOf(b.Guns);
        }
    }

    public static void Turrets(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        // Without the weapon definitions no scripted turret is prepared.  A turret is handed
        // the detection world, so the gun it drives can hear and be suppressed.
        if (b.Services.TryGet(out Igi2HumanWeapons? weapons))
        {
            b.Services.TryGet(out Igi2GameMaterials? materials);
            Igi2DetectionWorld? detection = b.SessionAi?.Detection;
            foreach (Igi2AiStationaryGunHolderTask turret in
                     b.Root.Descendants().OfType<Igi2AiStationaryGunHolderTask>())
            {
                turret.Prepare(weapons, b.Models, b.Magic, detection, player.Sounds,
                    player.Human.Random);
                if (turret.Gun is { } turretGun)
                    Arm(b, turretGun.Firing, () => turretGun.Muzzle, materials);
                b.Turrets.Add(turret);
            }
        }
        // The player always gets the turret list, which stays empty when there are no weapon
        // definitions.
        player.Turrets = b.Turrets;
    }

    public static void Cars(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        // A car needs the vehicle families, the same detection world and the player's
        // weapons as a stationary gun; without the definitions it is never prepared.
        if (b.Services.TryGet(out PhysicsObjectTypes? types) &&
            b.Services.TryGet(out Igi2GameMaterials? materials))
        {
            // Cars are prepared without weapons when the weapon service is missing; they still
            // need the physics types and materials.
            b.Services.TryGet(out Igi2HumanWeapons? weapons);
            Igi2DetectionWorld? detection = b.SessionAi?.Detection;
            // Owners that pass through are skipped, so only the others block the cars'
            // physics.
            Igi2PhysicsWorld physicsWorld = new(player.CollisionWorld, materials,
                passesThrough: static owner => Igi2ObjectCollision.PassesThrough(owner), checkpointCheck: null);
            foreach (Igi2CarTask car in b.Root.Descendants().OfType<Igi2CarTask>())
            {
                car.Magic = b.Magic;
                car.Sounds = player.Sounds;
                car.Explosions = player.Explosions;
                car.Bind(player.CollisionWorld.SolidsOf("Car", car.Id));
                car.Prepare(types, b.Models, physicsWorld, weapons, detection, player.Human.Random);
                if (car.Gun is { } carGun)
                    Arm(b, carGun.Firing, () => carGun.Muzzle, materials);
                // Cars are registered as explosion targets so blasts can damage them; with no
                // explosions nothing is registered.
                player.Explosions?.AddTarget(car);
                b.Movers.Add(car);
                b.Cars.Add(car);
            }
        }
        player.Cars = b.Cars;
    }

    /// <summary>
    /// Must run after StationaryGuns fills Guns, or every turret id lookup returns null.
    /// </summary>
    public static void StationaryGunLookup(Igi2LevelBuild b)
    {
        if (b.SessionAi is not null)
        {
            // A turret script names its emplacement by id; the stationary gun whose `Id`
            // matches is the gun it drives.
            Dictionary<int, Igi2StationaryGunTask> gunsById = b.Guns
                .Where(g => g.Id >= 0).ToDictionary(g => g.Id);
            b.SessionAi.StationaryGun = id => gunsById.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Gives an emplaced weapon the level's weapon and impact effects and, where the game
    /// materials are to hand, the level's gun-shot world.
    /// </summary>
    private static void Arm(Igi2LevelBuild b, Igi2WeaponFiring firing, Func<Vector3d> from,
        Igi2GameMaterials? materials)
    {
        Igi2TitlePlayer player = b.Player;
        // Shot and impact effects are always set; only the shot world depends on the materials.
        firing.Effects = new Igi2LevelWeaponEffects(player.Sounds, from, b.SessionAi);
        firing.ImpactEffects = new Igi2LevelImpactEffects(player.Sounds, b.SessionAi)
            { Explosions = player.Explosions };
        if (materials is not null)
            firing.World = new Igi2LevelGunShotWorld(player.CollisionWorld, materials, b.SessionAi);
    }
}
