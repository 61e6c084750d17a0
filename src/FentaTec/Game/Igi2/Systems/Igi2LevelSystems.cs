/*
 * Builds a level by running named phases in a fixed order, and implements the script, AI and
 * vehicle phases. Igi2LevelSystems.Create chains one LevelSystem per phase, each pairing a name
 * constant with an action on the shared Igi2LevelBuild, and the phases run in the order they are
 * added. The phases communicate only through that build's state. PlacedTasks fills PlacedById
 * before LevelNatives reads it, StationaryGuns fills Guns before StationaryGunLookup indexes them,
 * and Cars sets player.Cars before Ai hands humans to each car. Reordering the Add calls can
 * therefore leave later phases reading empty lists or unset fields.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>
/// Holds the phase order together with the names that label each phase.
/// </summary>
public static class Igi2LevelSystems
{
    /// <summary>
    /// Every level phase, in the order it runs.
    /// </summary>
    public static LevelSystems<Igi2LevelBuild> Create() =>
        new LevelSystems<Igi2LevelBuild>()
            .Add(System(Services, b => b.BindTaskServices()))

            // Script flow, ambience, area names and status messages.
            .Add(System(Flow, Igi2FlowSystems.Flow))
            .Add(System(Ambience, Igi2FlowSystems.Ambience))
            .Add(System(MapComputer, Igi2FlowSystems.MapComputer))
            .Add(System(Areas, Igi2FlowSystems.Areas))
            .Add(System(StatusMessages, Igi2FlowSystems.StatusMessages))
            .Add(System(LevelClock, Igi2FlowSystems.LevelClock))

            // Detectors, water, fences, notice cabinets, cutscenes and overlay.
            .Add(System(Detectors, Igi2WorldSystems.Detectors))
            .Add(System(Water, Igi2WorldSystems.LevelWater))
            .Add(System(Fences, Igi2InteractionSystems.Fences))
            .Add(System(Notify, Igi2InteractionSystems.Notify))
            .Add(System(Cabinets, Igi2InteractionSystems.Cabinets))
            .Add(System(ModelLod, Igi2WorldSystems.ModelLod))
            .Add(System(Flocks, Igi2WorldSystems.Flocks))
            .Add(System(CutsceneCameraLinks, Igi2WorldSystems.CutsceneCameraLinks))
            .Add(System(ScreenOverlay, Igi2WorldSystems.ScreenOverlay))

            // Doors, levers, ladders, lifts, wires and sector occlusion.
            .Add(System(Wires, Igi2InteractionSystems.Wires))
            .Add(System(Ladders, Igi2InteractionSystems.Ladders))
            .Add(System(Switches, Igi2InteractionSystems.Switches))
            .Add(System(Lifts, Igi2InteractionSystems.Lifts))
            .Add(System(Doors, Igi2InteractionSystems.Doors))
            .Add(System(DoorPortals, Igi2InteractionSystems.DoorPortals))
            .Add(System(SectorVisibility, Igi2InteractionSystems.SectorVisibility))

            // Moving props, trains and their guides.
            .Add(System(SplineGuides, Igi2WorldSystems.SplineGuides))
            .Add(System(Props, Igi2InteractionSystems.Props))
            .Add(System(RotatingObjects, Igi2InteractionSystems.RotatingObjects))
            .Add(System(Trains, Igi2VehicleSystems.Trains))
            .Add(System(Animations, Igi2WorldSystems.Animations))

            // Guns and drivable vehicles, before anything aims or drives them.
            .Add(System(StationaryGuns, Igi2VehicleSystems.StationaryGuns))
            .Add(System(Turrets, Igi2VehicleSystems.Turrets))
            .Add(System(Cars, Igi2VehicleSystems.Cars))
            .Add(System(StationaryGunLookup, Igi2VehicleSystems.StationaryGunLookup))
            .Add(System(Destructibles, Igi2InteractionSystems.Destructibles))

            // Scripted entities, smoke, level natives and mine fields.
            .Add(System(PlacedTasks, Igi2ScriptSystems.PlacedTasks))
            .Add(System(Smoke, Igi2WorldSystems.Smoke))
            .Add(System(LevelNatives, Igi2ScriptSystems.LevelNatives))
            .Add(System(MineFields, Igi2InteractionSystems.MineFields))
            .Add(System(Conveyors, Igi2WorldSystems.Conveyors))
            .Add(System(Materials, Igi2WorldSystems.PlayerMaterials))
            .Add(System(Activation, Igi2InteractionSystems.Activation))
            .Add(System(Motions, Igi2InteractionSystems.Motions))
            .Add(System(Difficulty, Igi2WorldSystems.Difficulty))

            // Placed entities and the pool are in place; bind humans to them last.
            .Add(System(Ai, Igi2ScriptSystems.Ai));

    /// <summary>
    /// Wraps a name and a build action into a LevelSystem so that each Add call in Create stays on
    /// one line.
    /// </summary>
    private static LevelSystem<Igi2LevelBuild> System(string name, Action<Igi2LevelBuild> build) =>
        new(name, build);

    /// <summary>
    /// Phase names passed to LevelSystem. Each of these 43 constants is used by exactly one Add
    /// call in Create.
    /// </summary>
    public const string Services = "Services";
    public const string Flow = "Flow";
    public const string Ambience = "Ambience";
    public const string MapComputer = "MapComputer";
    public const string Areas = "Areas";
    public const string StatusMessages = "StatusMessages";
    public const string LevelClock = "LevelClock";
    public const string Detectors = "Detectors";
    public const string Water = "Water";
    public const string Fences = "Fences";
    public const string Notify = "Notify";
    public const string Cabinets = "Cabinets";
    public const string ModelLod = "ModelLod";
    public const string Flocks = "Flocks";
    public const string CutsceneCameraLinks = "CutsceneCameraLinks";
    public const string ScreenOverlay = "ScreenOverlay";
    public const string Wires = "Wires";
    public const string Ladders = "Ladders";
    public const string Switches = "Switches";
    public const string Lifts = "Lifts";
    public const string Doors = "Doors";
    public const string DoorPortals = "DoorPortals";
    public const string SectorVisibility = "SectorVisibility";
    public const string SplineGuides = "SplineGuides";
    public const string Props = "Props";
    public const string RotatingObjects = "RotatingObjects";
    public const string Trains = "Trains";
    public const string Animations = "Animations";
    public const string StationaryGuns = "StationaryGuns";
    public const string Turrets = "Turrets";
    public const string Cars = "Cars";
    public const string StationaryGunLookup = "StationaryGunLookup";
    public const string Destructibles = "Destructibles";
    public const string PlacedTasks = "PlacedTasks";
    public const string Smoke = "Smoke";
    public const string LevelNatives = "LevelNatives";
    public const string MineFields = "MineFields";
    public const string Conveyors = "Conveyors";
    public const string Materials = "Materials";
    public const string Activation = "Activation";
    public const string Motions = "Motions";
    public const string Difficulty = "Difficulty";
    public const string Ai = "Ai";

}

/// <summary>The '.lvl' script and AI phases.</summary>
internal static class Igi2ScriptSystems
{
    /// <summary>
    /// Indexes the level's placed tasks by their map Id so the '.lvl' script can bind to
    /// them; a soldier answers with its body and the player's task with the player.
    /// </summary>
    public static void PlacedTasks(Igi2LevelBuild b)
    {
        // Walks every descendant of the root, not just its direct children. TryAdd keeps the first
        // task seen for an Id, so a later task with the same Id is silently not indexed.
        foreach (GameTask task in b.Root.Descendants())
        {
            // Tasks whose Id is -1 never enter the index, so the script cannot look them up.
            if (task.Id == -1)
                continue;

            // A humanoid answers to its body, what the level placed and the engine moves.
            b.PlacedById.TryAdd(task.Id, task is Igi2HumanSoldierTask soldier
                ? (object)soldier.Body ?? (object)soldier.StandIn ?? task
                : task is Igi2HumanPlayerTask
                    ? (object)(b.Player.StandIn ?? b.Player.Human)
                    : task);
        }
    }

    /// <summary>
    /// Lets the script's natives resolve map Ids to placed objects. If no Igi2LevelNatives service
    /// is registered, this phase does nothing.
    /// </summary>
    public static void LevelNatives(Igi2LevelBuild b)
    {
        // The lookup lambda captures this dictionary itself, so ids are resolved when the script
        // calls it, and an unknown id yields the dictionary's default value.
        var placed = b.PlacedById;

        if (b.Services.TryGet<Igi2LevelNatives>(out Igi2LevelNatives level))
        {
            // The flow argument is the first Igi2LevelFlowTask among the root's direct children,
            // or null when there is none.
            level.Bind(b.Player.Human, id => placed.GetValueOrDefault(id),

                // The mission's own moments, by the type index the script hands back.
                b.Root.Children.OfType<Igi2LevelFlowTask>().FirstOrDefault());
            // The level's laser designator reaches the player's firing only when the player has
            // weapons. Otherwise the designator is bound but unused by the player.
            if (b.Player.Weapons != null)
                b.Player.Weapons.Firing.LaserDesignator = level.LaserDesignator;
        }
    }

    /// <summary>
    /// Builds the level's human AI from its placed tasks and hands it to the player,
    /// the cars, the trains and the patrol cars.
    /// </summary>
    public static void Ai(Igi2LevelBuild b)
    {
        // Runs last so that placed tasks, the gun lookup and player.Cars are already set up by
        // earlier phases.
        Igi2TitlePlayer player = b.Player;
        Igi2LevelRun level = b.Level;
        // Without soldiers no AI is built, and none of the links below are made, including humans
        // on cars and trains and patrol preparation.
        if (player.Soldiers == null)
            return;

        // Both services are optional. A missing config passes null as Config, and missing weapons
        // make FireTaskTypes null through the null-conditional.
        b.Services.TryGet<Igi2HumanAiConfig>(out Igi2HumanAiConfig aiConfig);
        b.Services.TryGet<Igi2HumanWeapons>(out Igi2HumanWeapons weaponSetup);
        var humans = b.LevelHumans();

        List<Igi2AmbientAreaTask> ambience = b.Ambience;
        // Noise at a point is the loudest of all ambient areas, clamped to 1. For example, areas
        // giving 0.4 and then 1.3 yield 0.4 and then 1. With no areas, or only levels of 0 or
        // below, the result stays 0.
        Func<Vector3d, float> noiseAt = point =>
        {
            float noise = 0f;
            foreach (Igi2AmbientAreaTask area in ambience)
            {
                float level = area.NoiseAt(point);
                if (noise < level)
                    noise = level >= 1f ? 1f : level;
            }

            return noise;
        };

        // A missing locator leaves SectorAt null rather than passing in a lambda that would
        // dereference null.
        Igi2SectorLocator locator = b.SectorLocator;
        // The tick delegate reads level.LevelFlow at each call, so it returns 0 until a flow
        // exists and the live tick after that.
        player.Ai = Igi2LevelAi.Build(new Igi2LevelAiSetup(b.Root, b.Request.World.Resources, b.Natives, b.Functions,
            player.StandIn ?? player.Human, humans, player.Human.Random,
            () => level.LevelFlow?.Tick ?? 0)
            { Detection = b.Sight, FireTaskTypes = weaponSetup?.FireTaskTypes,
              Config = aiConfig, Difficulty = (int)player.Human.Difficulty,
              Logger = b.Request.World.Logger,
              World = b.SessionAi,
              NoiseAt = noiseAt,
              SectorAt = locator == null ? null : point => locator.SectorAt(point, true) }
        );

        // Humans and rooms come from the level when it loads, which is after this.
        Igi2Gameplay.HearAiEvents(humans, () => player.Ai);
        // OtherHumans is handed the joined humans collection here, not a copy made at this point.
        player.Ai.OtherHumans = level.Joined.Humans;
        if (player.Explosions != null)
            player.Explosions.Joined = level.Joined;
        // Relies on the Cars phase having already assigned player.Cars.
        foreach (Igi2CarTask car in player.Cars)
            car.Humans = humans;
        // Every train task gets the humans, carriages included, unlike the Trains phase, which
        // only walks rake heads.
        foreach (Igi2TrainTask train in b.Root.Descendants().OfType<Igi2TrainTask>())
            train.Humans = humans;

        // A level's patrol car is prepared with the level's AI.
        foreach (Igi2CarAiTask patrol in b.Root.Descendants().OfType<Igi2CarAiTask>())
            patrol.Prepare(player.Ai);
    }
}

/// <summary>Guns and drivable vehicles, placed ahead of anything that aims or drives them.</summary>
internal static class Igi2VehicleSystems
{
    /// <summary>
    /// Prepares each train head, and through it every wagon in its rake, as a mover with sounds and
    /// collision solids.
    /// </summary>
    public static void Trains(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        foreach (Igi2TrainTask train in b.Root.Descendants().OfType<Igi2TrainTask>()
                     .Where(t => !t.IsCarriage))
        {
            // The rail path is the descendant whose Id equals RailroadId and whose type is named
            // "SplineObj". A negative RailroadId or no match gives Prepare a null path.
            GameTask spline = train.RailroadId < 0 ? null
                : b.Root.Descendants().FirstOrDefault(t =>
                    t.Id == train.RailroadId && t.Type.Name == "SplineObj");
            // Igi2SplineObject.Read runs only when a spline was found, so Prepare receives either
            // its Path or null.
            train.Prepare(b.Models, spline == null ? null
                : Igi2SplineObject.Read(spline).Path);

            // Every vagon of the rake gets the player's sounds and its own solids.
            foreach (Igi2TrainTask vagon in train.Rake)
            {
                // The rake is iterated after Prepare, which may be what fills it. Each wagon
                // receives the player's sounds, the build's Magic and its own "Train" solids keyed
                // by its Id.
                vagon.Sounds = player.Sounds;
                vagon.Magic = b.Magic;
                vagon.Bind(player.CollisionWorld.SolidsOf("Train", vagon.Id));
                // Registered as a mover per wagon, not per train.
                b.Movers.Add(vagon);
            }
        }
    }

    /// <summary>
    /// Without the Igi2HumanWeapons service no gun is prepared, yet player.StationaryGuns is still
    /// assigned the possibly empty b.Guns.
    /// </summary>
    public static void StationaryGuns(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        if (b.Services.TryGet<Igi2HumanWeapons>(out Igi2HumanWeapons weapons))
        {
            // Materials are optional. When they are null, Arm gives the firing no shot world to
            // trace against.
            Igi2GameMaterials materials = b.Services.TryGet<Igi2GameMaterials>(out Igi2GameMaterials m) ? m : null;
            foreach (Igi2StationaryGunTask gun in b.Root.Descendants().OfType<Igi2StationaryGunTask>())
            {
                gun.Magic = b.Magic;
                gun.Random = player.Human.Random;
                gun.Prepare(weapons, b.Models);
                gun.Bind(player.CollisionWorld.SolidsOf("StationaryGun", gun.Id));
                Igi2WeaponFiring firing = gun.Firing;
                // A gun whose Prepare left Firing null still counts as activatable, a mover and a
                // gun, but it gets no effects.
                if (firing != null)
                    Arm(b, firing, () => gun.Mount, materials);

                b.Activatables.Add(gun);
                b.Movers.Add(gun);
                b.Guns.Add(gun);
            }
        }
        // The player shares the same list instance that StationaryGunLookup later indexes.
        player.StationaryGuns = b.Guns;

        // The sight finds the gun a man mans from his task id.
        Igi2AiWorld ai = b.SessionAi;
        // Set only when the session AI and its detection both exist. Otherwise the sight has no
        // way to map an operator to a gun.
        if (ai?.Detection != null)
            ai.Detection.GunOperatorOf = Igi2StationaryGunTask.OperatorsOf(b.Guns);
    }

    /// <summary>
    /// Prepares each AI gun holder with weapons, models, detection, sounds and the player's random
    /// source, and arms its gun when one exists.
    /// </summary>
    public static void Turrets(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        if (b.Services.TryGet(out Igi2HumanWeapons weapons))
        {
            Igi2GameMaterials materials = b.Services.TryGet(out Igi2GameMaterials m) ? m : null;
            Igi2DetectionWorld detection = b.SessionAi?.Detection;
            foreach (Igi2AiStationaryGunHolderTask holder in b.Root.Descendants()
                         .OfType<Igi2AiStationaryGunHolderTask>())
            {
                holder.Prepare(weapons, b.Models, b.Magic, detection, player.Sounds, player.Human.Random);
                Igi2AiStationaryGun gun = holder.Gun;
                // A holder whose gun is null is still added to b.Turrets.
                if (gun != null)
                    Arm(b, gun.Firing, () => gun.Muzzle, materials);

                b.Turrets.Add(holder);
            }
        }

        // Assigned even when the weapons service is missing, in which case the list may be empty.
        player.Turrets = b.Turrets;
    }

    /// <summary>
    /// Cars are prepared only when both physics object types and game materials are registered.
    /// Otherwise player.Cars gets the possibly empty b.Cars.
    /// </summary>
    public static void Cars(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        if (b.Services.TryGet<PhysicsObjectTypes>(out PhysicsObjectTypes types)
            && b.Services.TryGet<Igi2GameMaterials>(out Igi2GameMaterials materials))
        {
            // Weapons may be null here and are passed to Prepare as is. A mounted gun is armed
            // only if Prepare produced one.
            b.Services.TryGet<Igi2HumanWeapons>(out Igi2HumanWeapons weapons);
            Igi2DetectionWorld detection = b.SessionAi?.Detection;

            // A car body tests and slides against every sector, door and prop the
            // player does, from its own down-cast rather than the level's predicate.
            var bodies = new Igi2PhysicsWorld(player.CollisionWorld, materials,
                owner => !Igi2ObjectCollision.PassesThrough(owner));
            // Every car shares the one physics world built above, which excludes any owner for
            // which Igi2ObjectCollision.PassesThrough is true.
            foreach (Igi2CarTask car in b.Root.Descendants().OfType<Igi2CarTask>())
            {
                car.Magic = b.Magic;
                car.Sounds = player.Sounds;
                car.Explosions = player.Explosions;
                // Each car binds its own "Car" solids keyed by its Id before Prepare receives the
                // shared physics world.
                car.Bind(player.CollisionWorld.SolidsOf("Car", car.Id));
                car.Prepare(types, b.Models, bodies, weapons, detection, player.Human.Random);

                Igi2AiStationaryGun gun = car.Gun;
                if (gun != null)
                    Arm(b, gun.Firing, () => gun.Muzzle, materials);

                // Registers the car so that explosions can damage it, when the player has an
                // explosions system.
                player.Explosions?.AddTarget(car);
                b.Movers.Add(car);
                b.Cars.Add(car);
            }
        }

        player.Cars = b.Cars;
    }

    /// <summary>
    /// Runs after StationaryGuns so that b.Guns is filled. Nothing is set unless the session AI is
    /// an Igi2AiWorld.
    /// </summary>
    public static void StationaryGunLookup(Igi2LevelBuild b)
    {
        // The AI finds a placed stationary gun by its task id.
        if (b.SessionAi is Igi2AiWorld ai)
        {
            // Guns with a negative Id are left out. ToDictionary throws if two guns share the same
            // non-negative Id.
            Dictionary<int, Igi2StationaryGunTask> gunsById = b.Guns
                .Where(g => g.Id >= 0).ToDictionary(g => g.Id);
            // An unknown id yields null from the lookup.
            ai.StationaryGun = id => gunsById.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Gives a gun's firing its shot effects from the muzzle, its impact effects and,
    /// where the materials are known, a world to trace its shots against.
    /// </summary>
    private static void Arm(Igi2LevelBuild b, Igi2WeaponFiring firing, Func<Vector3d> from,
        Igi2GameMaterials materials)
    {
        // Takes the shot origin as a delegate, so the muzzle or mount position is read when it is
        // called rather than fixed at arming time.
        Igi2TitlePlayer player = b.Player;
        firing.Effects = new Igi2LevelWeaponEffects(player.Sounds, from, b.SessionAi);
        firing.ImpactEffects = new Igi2LevelImpactEffects(player.Sounds, b.SessionAi)
            { Explosions = player.Explosions };
        // Without materials, World stays unset, and shots get no collision world from here.
        if (materials != null)
            firing.World = new Igi2LevelGunShotWorld(player.CollisionWorld, materials, b.SessionAi);
    }
}
