/*
 * Builds one level of a hosted title as tasks on the guest task tree and then wires its gameplay
 * systems together. Open creates a Level task under the tree root with a Dynamic child. The Add
 * methods then place the player, gun pickups, mounted guns, squads, soldiers, minds, alarms and
 * patrol points as tasks, binding their ids. Start builds explosions, grenades, pickups,
 * particles, detection, AI and gun firing, links them to the player and soldiers, and returns the
 * running level. Fields carry the player, its collision world, the sounds and the alarm and gun
 * lists from the Add calls into Start, so those calls must come first.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Scripting.Runtime;
using FentaTec.Engine.Resources;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>
/// Instances come only from Open, since the constructor is private; the object then collects placed
/// tasks until Start hands them to an Igi2HostedLevel.
/// </summary>
public sealed class Igi2GuestLevel
{
    private Igi2GuestLevel(Igi2GuestContent content, LevelTask root, GameTask dynamic)
    {
        _content = content;
        _guest = content.Guest;
        // The id binder works over the same task set that Open created the Level and Dynamic tasks
        // in.
        _ids = new GuestTaskIds(_guest.Loop.Tasks);
        Root = root;
        Dynamic = dynamic;
    }

    private readonly Igi2GuestContent _content;
    private readonly GuestTitle _guest;
    /// <summary>
    /// Null until AddPlayer succeeds; Start links the player into every system only when this is
    /// set.
    /// </summary>
    private Igi2TitlePlayer? _player;
    /// <summary>
    /// Kept so Start can check by reference that the player and the soldiers use one collision
    /// world.
    /// </summary>
    private Igi2CollisionWorld? _playerWorld;
    /// <summary>
    /// Created by whichever of AddPlayer or Start runs first, with that call's audio settings, and
    /// shared afterwards.
    /// </summary>
    private Igi2Sounds? _sounds;
    private readonly GuestTaskIds _ids;
    /// <summary>
    /// Filled by AddAlarm and AddStationaryGun with fully bound tasks only; Start reads them once,
    /// so later additions are not wired.
    /// </summary>
    private readonly List<Igi2AlarmControlTask> _alarms = [];
    private readonly List<Igi2StationaryGunTask> _guns = [];

    /// <summary>The level's Level task, under the task tree's root.</summary>
    public LevelTask Root { get; }

    /// <summary>The Level's Dynamic child, holding the ticking objects.</summary>
    public GameTask Dynamic { get; }

    // A Level task under the root, plus dynamic objects under that (game/igi2/level.cpp:176,af;369,bf).
    public static Igi2GuestLevel Open(Igi2GuestContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var loop = content.Guest.Loop;
        // The cast assumes the registered "Level" type creates a LevelTask; any other task type
        // throws InvalidCastException here.
        var level = (LevelTask)loop.Tasks.New(loop.Tasks.Root, loop.Types.Get("Level"));
        var dynamic = loop.Tasks.New(level, loop.Types.Get("Dynamic"));
        return new Igi2GuestLevel(content, level, dynamic);
    }

    /// <summary>
    /// Before AddPlayer this returns null; the null-forgiving operator only silences the compiler
    /// warning.
    /// </summary>
    public Igi2TitlePlayer Player => _player!;

    /// <summary>Add the level's first person on its collision.</summary>
    public Igi2TitlePlayer AddPlayer(Igi2CollisionWorld world, Igi2GuestPlayerStart start)
    {
        // game/igi2/human.cpp:158,dh — the level loads the first person human's model,
        // which spawns its idle and receives his weapon's clip and fire types.
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(start);
        // A level holds one player; a second call throws before anything is created.
        if (_player is not null)
            throw new InvalidOperationException("The level has its player.");
        var services = _guest.Session.Services;
        // Tuning is optional; without it the player gets Igi2HumanPlayerGeneral.Unset, empty ammo
        // limits and an empty weapon cycle.
        services.TryGet(out Igi2PlayerTuning? tuning);
        // The models delegate looks up a model by name and may return null. For the first-person
        // model, a non-empty FirstPersonModel "x" whose model has a bone hierarchy gives "x";
        // otherwise "005_01_1" is used if it has a hierarchy, else null, which leaves the view's
        // object model empty.
        var models = _content.Models;
        // Weapon_GetType uses ObjModelID, player.xml's firstPersonModel, when present, else the
        // default model found by file name (game/igi2/human.cpp:873,Weapon_GetType;
        // game/system/file/moduleresource.cpp:1110,FindObjModel; game/system/random/xml/object.cpp:2011).
        string? firstPerson = start.FirstPersonModel is { Length: > 0 } first && models(first)?.BoneHierarchy is not null
            ? first
            : models("005_01_1")?.BoneHierarchy is not null ? "005_01_1" : null;
        Igi2PlayerWeapons? weapons = null;
        // Without the weapons catalogue service the player spawns with no weapons, and none of the
        // weapon effects below are wired.
        if (services.TryGet(out Igi2HumanWeapons? weaponsCatalog))
        {
            // The inventory starts from the ammo limits and is then filled by running the start's
            // weapon script on it.
            var inventory = weaponsCatalog.CreateInventory(tuning?.AmmoLimits ?? []);
            weaponsCatalog.RunWeaponScript(inventory, start.WeaponScript);
            weapons = new(inventory, weaponsCatalog.FireTaskTypes, _content.Clips);
        }
        // Shared with the soldiers, which load the same sounds and hear them played from the map.
        _sounds ??= new(_content.SoundDefinitions, start.Audio);
        // The body hierarchy and first-person hierarchy may each be null when the model lookup
        // fails.
        var player = Igi2TitlePlayer.Spawn(world, tuning?.General ?? Igi2HumanPlayerGeneral.Unset,
            start.Position, start.Gamma, start.Difficulty, _content.Clips,
            models(start.Model)?.BoneHierarchy, weapons,
            firstPerson is null ? null : models(firstPerson)?.BoneHierarchy, _sounds);
        // Optional services are assigned null when absent, so later code must test them.
        player.GameConfig = services.TryGet(out Igi2GameConfig? gameConfig) ? gameConfig : null;
        player.Materials = services.TryGet(out Igi2GameMaterials? materials) ? materials : null;
        // Player objects.dat carries the human's attachments and muzzle effect setup.
        player.ModelAttachments = new(models, services.TryGet(out Igi2MagicObjTypes? types) ? types : null);
        // game/igi2/human.cpp:453,WeaponFire — only player weapons spawn cases.
        player.Casings = new(models);
        player.OverlayTypeNames = Igi2Gameplay.OverlayTypeNames(_guest.Loop.Natives);
        if (services.TryGet(out Igi2WhizzbyClock? whizzby))
            player.Human.WhizzbyClock = whizzby;
        if (services.TryGet(out Igi2DeadBodySoundCycle? deadBodies))
            player.Human.DeadBodySounds = deadBodies;
        // The level binds the player's bodies and weapons to map objects and animations (human.cpp:158,dh).
        player.Human.Model = Igi2BodyModel.From(start.Model, models(start.Model));
        player.Human.Collider = new(player.Human, player.Human);
        // Adding the collider to the world is what makes other collision queries see the player.
        world.AddBody(player.Human.Collider);
        // The AI world is optional; the effect objects below receive null when it is missing.
        var ai = services.TryGet(out Igi2AiWorld? aiWorld) ? aiWorld : null;
        if (weapons is not null)
        {
            // The view position is read through the lambda at each use, so effects follow the
            // player rather than the spawn point.
            weapons.Effects = new Igi2LevelWeaponEffects(
                _sounds, () => player.Human.View.Position, ai,
                player.EjectCasing);
            weapons.ImpactEffects = new Igi2LevelImpactEffects(_sounds, ai);
            // Shots only get a world to hit when game materials exist; otherwise weapons.World
            // stays unset.
            if (services.TryGet(out Igi2GameMaterials? weaponMaterials))
                weapons.World = new Igi2LevelGunShotWorld(world, weaponMaterials, ai);
        }
        // game/igi2/igi2.cpp:1853,SpawnGuests (MapObjAnims::SetHuman).
        if (services.TryGet(out Igi2AnimTriggers? bodyAnimTriggers))
            player.Human.AnimTriggers = bodyAnimTriggers;
        // Radius and root translation are set only when the model exists; the root translation is
        // bone 0's translation, needing at least one bone.
        var mef = models(start.Model);
        if (mef is not null)
        {
            player.Human.ModelRadius = mef.NativeMarkerBound;
            if (mef.BoneHierarchy is { BoneCount: > 0 } hierarchy)
                player.Human.RootTranslation = hierarchy.Translations[0];
        }
        player.Human.View.ObjectModel = firstPerson ?? string.Empty;
        player.Human.WeaponCycle = tuning?.WeaponCycle ?? [];
        player.Quirks = services.TryGet(out Igi2Quirks? quirks) ? quirks : new Igi2Quirks();
        // game/igi2/humanplayer.cpp:621,WeaponNext cycles TaskFromId.
        var tasks = _guest.Loop.Tasks;
        // The closure captures the task set and resolves ids at call time, so tasks bound after
        // this call are still found.
        player.TaskById = id => tasks.FromId(id);
        // The compound assignment keeps any strings Spawn already gave the player.
        player.Strings ??= new(_guest.Resources);
        if (services.TryGet(out Igi2Computer? computer))
        {
            // BeginLevel runs once per level, since AddPlayer cannot succeed twice.
            computer.BeginLevel();
            player.Computer = computer;
        }
        // The player and its world are recorded only after all wiring above has run.
        _player = player;
        _playerWorld = world;
        return player;
    }

    /// <summary>Put a gun pickup in the level, its weapon data in the catalogue
    /// (pickupweaponlist.cpp:34,Instance).</summary>
    public bool AddGunPickup(string weaponId, Vector3d position, Vector3f orientation)
    {
        // game/igi2/pickup_gun.cpp:32,Set — real builds reject an unknown weapon.
        ArgumentException.ThrowIfNullOrEmpty(weaponId);
        // Returns false without creating a task when no weapons catalogue exists or the id matches
        // no weapon type; the comparison is ordinal, so "weapon_id_m2hb" does not match
        // "WEAPON_ID_M2HB".
        if (!_guest.Session.Services.TryGet(out Igi2HumanWeapons? weapons)
            || !weapons.Tables.WeaponTypes.Any(w => string.Equals(w.WeaponId, weaponId, StringComparison.Ordinal)))
            return false;
        // The pickup goes under the Level task, not Dynamic, and no id is bound for it.
        var task = (Igi2GunPickupTask)New(Root, "GunPickup");
        task.WeaponId = weaponId;
        task.Position = position;
        task.Orientation = orientation;
        return true;
    }

    /// <summary>Put a mounted gun in the level (game/igi2/stationarygun.cpp:218,Set).</summary>
    public Igi2StationaryGunTask? AddStationaryGun(int id, Vector3d position, Vector3f orientation,
        float maxUp, float maxDown, float maxSideways, string weaponId = "WEAPON_ID_M2HB")
    {
        // The real task takes its entry id in Set (stationarygun.cpp:218), binding it refuses a taken
        // id, and the level frees a duplicate before using it (igi2.cpp:688,IT_STATIONARY_GUN).
        var tasks = _guest.Loop.Tasks;
        // A taken id returns null before any task is created.
        if (tasks.FromId(id) is not null)
            return null;
        var task = (Igi2StationaryGunTask)New(Root, "StationaryGun");
        // Binding can still fail, so the new task is deleted rather than left unbound in the tree.
        if (!tasks.TryBindId(id, task))
        {
            tasks.Delete(task);
            return null;
        }
        task.Position = position;
        task.Orientation = orientation;
        task.MaxUpAngle = maxUp;
        task.MaxDownAngle = maxDown;
        task.MaxSidewaysAngle = maxSideways;
        task.WeaponId = weaponId;
        // Only guns bound to their id are listed; Start prepares them and maps them by that id.
        _guns.Add(task);
        return task;
    }

    /// <summary>game/igi2/igi2.cpp:1857,SpawnGuests.</summary>
    public Igi2AiSquadTask AddSquad()
    {
        // Squads hang under Dynamic, soldiers under their squad and minds under their soldier, so
        // the tree mirrors that ownership.
        var squad = (Igi2AiSquadTask)New(Dynamic, "AISquad");
        Bind(squad, -1);
        return squad;
    }

    public Igi2HumanSoldierTask AddSoldier(Igi2AiSquadTask squad, int preferredId)
    {
        // game/igi2/AISQUAD.CPP:115,SetSoldier — the soldier reports itself to its squad,
        // and the level object binds its preferred id (game/igi2/igi2.cpp:688,IT_AI_SOLDIER).
        ArgumentNullException.ThrowIfNull(squad);
        var soldier = (Igi2HumanSoldierTask)New(squad, "HumanSoldier");
        Bind(soldier, preferredId);
        return soldier;
    }

    public Igi2HumanAiTask AddMind(Igi2HumanSoldierTask soldier, int preferredId)
    {
        ArgumentNullException.ThrowIfNull(soldier);
        var mind = (Igi2HumanAiTask)New(soldier, "HumanAI");
        Bind(mind, preferredId);
        return mind;
    }

    /// <summary>An alarm (game/igi2/alarmcontrol.cpp:169,Set) and, when given, its switch.</summary>
    public bool AddAlarm(int controlId, Func<bool> isOn, (int Id, Vector3d At, Action Pressed)? trigger = null)
    {
        ArgumentNullException.ThrowIfNull(isOn);
        var tasks = _guest.Loop.Tasks;
        // Nothing is created when the control id is taken, when the switch id equals the control
        // id, or when the switch id is taken.
        if (tasks.FromId(controlId) is not null
            || trigger is { } t && (t.Id == controlId || tasks.FromId(t.Id) is not null))
            return false;
        var alarm = (Igi2AlarmControlTask)New(Root, "AlarmControl");
        // alarmcontrol.cpp:194,Set reads IsOn per frame, not at load — a copy would
        // never turn the alarm off.
        var name = $"HostAlarm_{controlId}.isOn";
        // The getter calls isOn on every read and writes are discarded; for controlId 7 the
        // variable is named "HostAlarm_7.isOn".
        _guest.Loop.Natives.RegisterVariable(name,
            new QvmIntegerVariable(() => isOn() ? 1 : 0, _ => { }, 4));
        // The alarm reads its state through the variable name registered above.
        alarm.AlarmScript = name;
        if (!tasks.TryBindId(controlId, alarm))
        {
            tasks.Delete(alarm);
            return false;
        }
        // The switch and the alarm share the trigger's position.
        if (trigger is { } t2)
        {
            var switchTask = (Igi2SwitchTask)New(Root, "Switch");
            switchTask.Position = t2.At;
            switchTask.Pressed = t2.Pressed;
            alarm.Position = t2.At;
            // If the switch id cannot be bound, both new tasks are deleted so no half-built alarm
            // remains.
            if (!tasks.TryBindId(t2.Id, switchTask))
            {
                tasks.Delete(switchTask);
                tasks.Delete(alarm);
                return false;
            }
        }
        _alarms.Add(alarm);
        return true;
    }

    /// <summary>Add one patrol point of one soldier's circuit (game/igi2/patrolpath.cpp:57,Set).</summary>
    public Igi2PatrolPathTask? AddPatrolPath(int id, IEnumerable<AiPatrolCommand> commands)
    {
        // patrolpath.cpp:41 — a real build refuses a taken id.
        ArgumentNullException.ThrowIfNull(commands);
        var tasks = _guest.Loop.Tasks;
        // A taken id returns null before any task is created.
        if (tasks.FromId(id) is not null)
            return null;
        var point = (Igi2PatrolPathTask)New(Root, "PatrolPath");
        // On a failed bind the point is deleted before any command children exist.
        if (!tasks.TryBindId(id, point))
        {
            tasks.Delete(point);
            return null;
        }
        // Each command becomes a child of the point, in the order the enumerable yields them.
        foreach (var command in commands)
        {
            var child = (Igi2PatrolPathCommandTask)New(point, "PatrolPathCommand");
            // A Wait command is written as value 1 with parameter 60, ignoring its operand; any
            // other kind is written as its integer value with its operand. For example, Wait with
            // operand 5 gives 1 and 60.
            bool command60WasWritten = command.Kind == AiPatrolCommandKind.Wait;
            child.CommandValue = command60WasWritten ? 1 : (int)command.Kind;
            child.Parameter = command60WasWritten ? 60 : command.Operand;
        }
        return point;
    }

    /// <summary>Stand the level up from this content (igi2.cpp:4483,DoLevel).</summary>
    public Igi2HostedLevel Start(Igi2GuestLevelStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        var loop = _guest.Loop;
        var services = _guest.Session.Services;
        var functions = services.Require<Igi2ScriptFunctions>();
        Igi2HostedLevel? hosted = null;
        // hosted stays null until the end of Start, so every closure using ticks returns 0 until
        // then and the hosted level's Ticks afterwards.
        int ticks() => hosted?.Ticks ?? 0;
        // Without a player, the sounds are first created here from the start's audio.
        _sounds ??= new(_content.SoundDefinitions, start.Audio);
        // A player added on another collision world makes Start throw before any system is built.
        if (_player is not null && !ReferenceEquals(_playerWorld, start.World))
            throw new InvalidOperationException(
                "The level's player moves through another collision than its soldiers.");
        var materials = services.Require<Igi2GameMaterials>();
        var aiWorld = services.Require<Igi2AiWorld>();
        // One dynamic task set is shared by explosions, grenades, pickups, particles and the level
        // run.
        var dynamics = new DynamicTasks();
        var explosions = new Igi2ExplosionWorld(start.Random, start.World, materials, dynamics)
        {
            Effects = new Igi2LevelExplosionEffects(_sounds, aiWorld),
        };
        Igi2Grenades? grenades = null;
        // Grenades exist only when physics object types are registered; the player and soldiers
        // then receive null grenades.
        if (services.TryGet(out PhysicsObjectTypes? objects))
        {
            // game/igi2/physics.cpp:642,AllowPhysicsCollision — the debris stops at
            // collision (weapon_grenade.pero:32, weapon_ammoclip.pero:32).
            // weapons.cpp:8014,ProcessObjects — grenades spawn in IT_WEAPONS
            // (igi2.cpp:695), so they tick after the dynamic objects (igi2.cpp:4519).
            var physics = new Igi2PhysicsWorld(start.World, materials,
                owner => !Igi2ObjectCollision.PassesThrough(owner));
            // The physics world built above collides only with owners that
            // Igi2ObjectCollision.PassesThrough rejects.
            grenades = new(objects, _content.Models, physics, dynamics, start.Logger)
            {
                Effects = explosions,
                Explosions = explosions,
                // A grenade's running sound is a missile's (missile.cpp:275,PlayRunSound).
                MissileSounds = _sounds,
            };
            // The missile random stream is set only when that service exists.
            if (services.TryGet(out MissileRandom? missileRandom))
                grenades.MissileStream = missileRandom.Random;
        }
        // Pickups tick in IT_WEAPONS, before the grenades (weapons.cpp:8011,ProcessObjects).
        Igi2PickupList? pickups = null;
        // Pickups exist only with the weapons catalogue; otherwise soldiers and the player get
        // null pickups.
        if (services.TryGet(out Igi2HumanWeapons? weapons))
        {
            // weapons.cpp:10581,InstanceAmmoClips — the level read each type's mesh at load.
            pickups = Igi2PickupList.Build(Root, weapons.Tables, _content.Models, start.World, materials);
            pickups.Collision = start.World;
            pickups.Dynamic = dynamics;
            pickups.Random = start.Random;
            pickups.PlaySound = (name, at) => _sounds.New(name, at);
        }
        // game/igi2/weapons.cpp:5959,Weapon_NewCasing.
        var gunCasings = new Igi2GunCasings(_content.Models);
        // Soldiers are spawned with the possibly null pickups and grenades, so those systems must
        // be built first.
        var soldiers = Igi2Gameplay.SpawnSoldiers(Root, services, start.World, _content.Clips, _content.Models,
            services.TryGet(out Igi2PlayerTuning? allTuning) ? allTuning : null, _sounds, start.Random,
            start.Difficulty, pickups, grenades, loop.Natives, functions, casings: gunCasings);
        // This copy becomes the one humans list shared by the player, explosions and every
        // surroundings object.
        var bodies = soldiers.Bodies.ToList<Igi2Human>();
        // The player comes first among the level's humans (game/igi2/igi2.cpp:2093,SpawnPlayer).
        if (_player is { } first)
        {
            // Inserting at index 0 puts the player first, and since the same list instance is
            // shared, all holders see that order.
            bodies.Insert(0, first.Human);
            first.MapHumans = bodies;
            first.Grenades = grenades;
            first.Explosions = explosions;
            first.Human.Pickups = pickups;
            // weapons.cpp:14677,Grenade_New.
            if (grenades is not null && first.Weapons is { } playerWeapons)
                playerWeapons.Grenades = grenades;
            if (first.Weapons?.ImpactEffects is Igi2LevelImpactEffects heard)
                heard.Explosions = explosions;
        }
        // Particles draw sprite frames from the sprite resource file on the guest file system.
        var particles = new Igi2Particles(start.World, dynamics,
            new Particle2DSprites(_content.Guest.FileSystem, "LOCAL:common/sprites/sprites.res").FramesOf);
        explosions.Humans = bodies;
        // And a hit on a wall leaves the dust the level handles (igi2.cpp:5005,DustFromSurface).
        explosions.Particles = particles;
        // Only surroundings of type Igi2LevelSurroundings receive the shared humans list and
        // particles.
        foreach (var body in bodies)
            if (body.Surroundings is Igi2LevelSurroundings mine)
            {
                mine.Humans = bodies;
                mine.Particles = particles;
            }
        // Soldiers are added through ActiveBody so inactive bodies ignore blasts; the player is
        // added directly.
        foreach (var body in soldiers.Bodies)
        {
            explosions.AddTarget(new ActiveBody(body));
            // With the soldiers' splines off the graph, the cast down is theirs (igi2.cpp:2360,SetHostileSquad).
            body.CastsForGroundOffGraph = true;
        }
        // Without a player, the host's start.Player takes the blasts instead.
        if (_player is { } playerBody)
            explosions.AddTarget(playerBody.Human);
        else
            explosions.AddTarget(start.Player);
        // Host colliders join the world only after the soldiers spawned and before detection and
        // cover use it.
        foreach (var collider in start.Colliders)
            start.World.AddCollider(collider);
        // Both tick hooks read the same hosted-level counter through ticks.
        var detection = new Igi2DetectionWorld(start.World, services.Require<Igi2GameMaterials>())
        {
            FlowTicks = ticks,
            LevelTick = ticks,
            GunOperatorOf = Igi2StationaryGunTask.OperatorsOf(_guns),
        };
        // The player and the host's others answer the detector (human.cpp:5542,cH;
        // igi2.cpp:2084,AssignHost).
        if (_player is { } humanPlayer)
        {
            // Interactions for which Igi2HostInteraction.For returns null are skipped.
            foreach (var interaction in start.Interactions)
                if (Igi2HostInteraction.For(interaction, start.Activated) is { } activatable)
                    humanPlayer.Activatables.Add(activatable);
            // Host ladders enter the same level activation list.
            foreach (var ladder in start.Ladders)
                humanPlayer.Activatables.Add(new Igi2HostLadder(ladder));
        }
        // The detector watches the player's human when a player exists, otherwise start.Player.
        if (_player is { } detected)
        {
            detection.Detectables.Add(detected.Human);
            Igi2Gameplay.SeeThrough(detected.Human, detection);
            if (detected.Human.Surroundings is Igi2LevelSurroundings sur)
                sur.Detection = detection;
        }
        else
            detection.Detectables.Add(start.Player);
        foreach (var other in start.Others)
            detection.Detectables.Add(other);
        foreach (var body in soldiers.Bodies)
        {
            detection.Detectables.Add(body);
            Igi2Gameplay.SeeThrough(body, detection);
        }
        // A patrol routes onto its circuit instead (game/igi2/igi2.cpp:1914)
        foreach (var body in soldiers.Bodies)
            if (body is { Team: 1, IsDead: false }) detection.Remove(body);
        // Each graph is keyed by its entry key, evaluates line scripts with the level's natives
        // and functions, and computes cover against the start's collision world.
        var graphs = Igi2AiGraphs.Of(start.Graphs.Select(entry =>
        {
            var graph = Igi2AiGraph.From(
                entry.Value, t => Igi2LineScript.Evaluate(t, loop.Natives, functions), start.CarrierOf?.Invoke(entry.Key));
            graph.Id = entry.Key;
            graph.UpdateCover(start.World);
            return graph;
        }));
        // The AI treats the player's human as its player when one exists, otherwise start.Player.
        var aiSetup = new Igi2LevelAiSetup(Root, _guest.Resources, loop.Natives, functions, (IAiPlayer?)_player?.Human ?? start.Player,
            [.. soldiers.Bodies], start.Random, ticks)
        {
            Detection = detection,
            FireTaskTypes = services.TryGet(out Igi2HumanWeapons? humanForAi) ? humanForAi.FireTaskTypes : null,
            Config = services.TryGet(out Igi2HumanAiConfig? aiConfig) ? aiConfig : null,
            Difficulty = (int)start.Difficulty,
            Logger = start.Logger,
            World = services.Require<Igi2AiWorld>(),
            Graphs = graphs,
        };
        var ai = Igi2LevelAi.Build(aiSetup);
        // Host doors are appended after the doors the AI build found.
        ai.Doors = [.. ai.Doors, .. start.Doors];
        // Guns are prepared only when there are any and the weapons catalogue exists; otherwise
        // they stay unprepared.
        if (_guns.Count > 0 && services.TryGet(out Igi2HumanWeapons? weapons2))
        {
            var magic = services.TryGet(out Igi2MagicObjTypes? typesOfMagic) ? typesOfMagic : null;
            foreach (var gun in _guns)
            {
                gun.Magic = magic;
                gun.Random = start.Random;
                gun.Prepare(weapons2, _content.Models);
                gun.Bind([]);
                if (gun.Firing is { } firing)
                {
                    var armed = gun;
                    // The mount position is read through the lambda at each shot.
                    firing.Effects = new Igi2LevelWeaponEffects(_sounds, () => armed.Mount, ai, null);
                    firing.ImpactEffects = new Igi2LevelImpactEffects(_sounds, ai) { Explosions = explosions };
                    firing.World = new Igi2LevelGunShotWorld(start.World, materials, ai);
                }
                // The player (game/igi2/igi2.cpp:2077,AssignPlayer) acts on the operate control.
                _player?.Activatables.Add(gun);
            }
            if (_player is { } humanForGuns)
                humanForGuns.StationaryGuns = [.. _guns];
            // Ids are unique because AddStationaryGun refused taken ids, so ToDictionary cannot
            // see a duplicate; an unknown id yields null.
            var gunsById = _guns.ToDictionary(g => g.Id);
            ai.StationaryGun = id => gunsById.GetValueOrDefault(id);
        }
        // The AI is passed as a lambda, so events reach whatever ai holds when they fire.
        Igi2Gameplay.HearAiEvents(soldiers.Bodies, () => ai);
        if (_player is { } player) Igi2Gameplay.HearAiEvents([player.Human], () => ai);
        // Alarm events go to the same AI the soldiers hear.
        foreach (var alarm in _alarms)
            alarm.AiEvents = e => ai.SendEvent(e);
        var linear = new Igi2LevelRun(Root, loop.Natives, functions) { Dynamic = dynamics };
        // Host visibility is built only when there is no player and the start provides visibility
        // data.
        var playerSight = _player is null && start.Visibility is { } visibility
            ? new Igi2HostPlayerVisibility(start.Player, visibility, start.Light)
            : null;
        // igi2's level processes human sight after AI behavior and above the objects; human.cpp:7855,a1.
        playerSight?.Update();
        // Assigning hosted here makes the ticks closures start reading its Ticks.
        hosted = new(loop.Tasks, Root, linear, _sounds, soldiers, detection, ai, playerSight)
        {
            Pickups = pickups,
            Grenades = grenades,
            Explosions = explosions,
            Particles = particles.Module,
            Casings = gunCasings,
            Alarms = [.. _alarms],
            Player = _player,
            Guns = [.. _guns],
            WeaponTables = services.TryGet(out Igi2HumanWeapons? humanWeapons) ? humanWeapons.Tables : null,
            PickupModels = _content.Models,
        };
        return hosted;
    }

    /// <summary>Create a child of the given task, with its type and its parent
    /// linkage (tasks.cpp:793,NewTask — CreateTask, then LinkBelow).</summary>
    private GameTask New(GameTask parent, string typeName) =>
        _guest.Loop.Tasks.New(parent, _guest.Loop.Types.Get(typeName));

    /// <summary>Bind a level object's preferred id, its MapObj id.</summary>
    private void Bind(GameTask task, int preferred) => _ids.Bind(task, preferred);

    /// <summary>
    /// Wraps a soldier so explosion hits reach it only while it is active.
    /// </summary>
    private sealed class ActiveBody(Igi2HumanSoldier body) : IExplosionHitTarget
    {
        /// <summary>
        /// The explicit interface cast forwards the hit to the soldier's own handler.
        /// </summary>
        public void ExplosionHit(in ExplosionHit hit)
        {
            // A dead body's actors left the tree, so the original's IsDirty visit is a no-op (level.cpp:1170,C_ExplosionAct).
            if (body.IsActive)
                ((IExplosionHitTarget)body).ExplosionHit(in hit);
        }
    }
}
