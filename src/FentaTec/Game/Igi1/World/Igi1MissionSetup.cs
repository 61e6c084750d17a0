using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ai;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.World;

/// <summary>The IGI&#8209;1 mission start assembled on a constructed scene.</summary>
public sealed class Igi1MissionSetup : IMissionSetup
{
    MissionWorld Scene;
    Igi1PlayerHarm harm;
    Igi1Blasts blasts;
    Igi1HumanSounds sounds;
    Igi1MissionAudio audio;
    Igi1ImpactEffects impacts;
    IMissionSetupHost host;


    /// <summary>Assembles the setup from the mission's parts.</summary>
    /// <param name="mission">The mission world being composed</param>
    /// <param name="harm">What a projectile or a melee strike does to the player</param>
    /// <param name="blasts">The rounds blast through the world</param>
    /// <param name="sounds">Per-variant human sounds</param>
    /// <param name="audio">The live sound output</param>
    /// <param name="impacts">The dust, ricochet and tracer effects</param>
    /// <param name="host">The hosting surface the setup reads its services from</param>
    public Igi1MissionSetup(
        MissionWorld mission,
        Igi1PlayerHarm harm,
        Igi1Blasts blasts,
        Igi1HumanSounds sounds,
        Igi1MissionAudio audio,
        Igi1ImpactEffects impacts,
        IMissionSetupHost host)
    {
        Scene = mission;
        this.harm = harm;
        this.blasts = blasts;
        this.sounds = sounds;
        this.audio = audio;
        this.impacts = impacts;
        this.host = host;
    }

    /// <summary>Whether the mission places any soldiers.</summary>
    public bool HasSoldiers => Scene.Soldiers is not null;

    /// <summary>A vehicle wheel's drawn half-diameter — the mesh's own bounds.</summary>
    /// <param name="mission">The mission the wheel's mesh is read from</param>
    /// <param name="name">The wheel's mesh name</param>
    /// <returns>The radius in metres, or <c>0</c> when the mesh cannot be read</returns>
    public static float CutsceneWheelRadius(LoadedMission mission, string name)
        => mission.TryGetModel(name, out MefModel? model) && model is not null
            ? WorldScene.WheelRadius(model) : 0f;

    /// <summary>A vehicle mesh's drawn length along its own axis — the train's coupling interval.</summary>
    /// <param name="mission">The mission the mesh is read from</param>
    /// <param name="name">The vehicle's mesh name</param>
    /// <returns>The drawn length in metres, or <c>0</c> when the mesh cannot be read</returns>
    public static float CutsceneModelLength(LoadedMission mission, string name)
        => mission.TryGetModel(name, out MefModel? model) && model is not null
            ? WorldScene.TrainCouplingDistance(model) : 0f;

    /// <summary>The vehicle mesh's coupling point — the centre of its drawn bounds along its own axis as a
    /// fraction of its length.</summary>
    /// <param name="mission">The mission the mesh is read from</param>
    /// <param name="name">The vehicle's mesh name</param>
    /// <returns>The fraction in [0,1], or <c>0</c> when the mesh cannot be read</returns>
    public static float CutsceneModelPivot(LoadedMission mission, string name)
        => mission.TryGetModel(name, out MefModel? model) && model is not null
            ? WorldScene.TrainCouplingPivotFraction(model) : 0f;

    /// <summary>Builds the interactions, doors, elevators and pickups over the placed scene.</summary>
    /// <param name="loaded">The loaded mission</param>
    /// <param name="levelRoot">The placed level root</param>
    /// <param name="solids">The solid-object collision index</param>
    /// <param name="placements">The constructed placements, or <c>null</c> when deprecated/unresolved generic pickup containers are excluded</param>
    public void BuildInteractions(
        LoadedMission loaded,
        LevelTask levelRoot,
        ObjectCollisionIndex solids,
        IReadOnlyList<WorldPlacement>? placements = null)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(solids);

        // Doors are their own kind of thing: an operable, animated part of the world that must function for
        // the player and for every soldier alike, so they are built here, before the interactions, and lent
        // to the interaction registry as targets a worklist can operate.
        Scene.Doors = DoorRegistry.Build(levelRoot);

        // An elevator is likewise its own machine, lent to the registry as its targets.
        Scene.Elevators = ElevatorRegistry.Build(
            levelRoot, host.Game.Variables, null, Scene.LevelExpressions);

        // The registry runs over the loaded mission, not the scene.
        Scene.Interactions = WorldInteractionRegistry.Build(
            levelRoot, loaded, Scene.Doors, host.Game.Variables, Scene.Elevators,
            Scene.SoundRandom, Scene.LevelExpressions);
        // The clock is null until the objectives exist, so interactions built before them read no
        // tick.
        Scene.Interactions.Clock = () => Scene.Objectives?.LevelTick;
        Scene.Interactions.Sounds = audio.PlayInteractionSound;

        Scene.GenericPickups = GenericPickupRegistry.Build(
            levelRoot, host.Game.Variables, placements);
        // Once a pickup is taken, its owner drops out of solid collision. With no pickup registry
        // it counts as not taken.
        solids.PickupTaken = owner => Scene.GenericPickups?.IsCollected(owner) ?? false;
        CutsceneRuntime? genericPickupCutscenes = Scene.Cutscenes;
        if (genericPickupCutscenes is not null)
            Scene.GenericPickups.AttachTo(genericPickupCutscenes.Walker);
        // The guns lying in the level, from the mission's weapon table; a mission without one lays none.
        Scene.GunPickups = Scene.WeaponTypes is { } weapons && Scene.AmmoTypes is { } ammunition
            ? GunPickupRegistry.Build(levelRoot, weapons, ammunition, host.Game.Variables) : null;
        if (genericPickupCutscenes is not null)
            Scene.GunPickups?.AttachTo(genericPickupCutscenes.Walker);
        // A dropped gun sounds where it lands.
        if (Scene.GunPickups is { } landing) landing.Landed = sounds.PlayWeaponDrop;

        // Ambient areas are built here, over the level-root tree, and follow the ambience listener.
        Scene.Ambience = AmbientAreaRegistry.Build(levelRoot, Scene.SoundRandom);
        // The listener starts cleared, so the ambience stays silent until something sets a
        // position.
        Scene.AmbienceListener = null;
        CutsceneRuntime? ambienceCutscenes = Scene.Cutscenes;
        if (ambienceCutscenes is not null)
            Scene.Ambience.AttachTo(ambienceCutscenes.Walker, () => Scene.AmbienceListener,
                audio.IsPlayableSound, audio.SoundSeconds);
        // The count is logged only when areas exist, so silent levels add no line.
        if (Scene.Ambience.Areas.Count > 0)
            host.Logger.Information("Audio", $"{Scene.Ambience.Areas.Count} ambient area(s).");
        Scene.Doors.SetSoundSink(audio.PlayDoorSound);
        Scene.Doors.SetDoorwayBlockedQuery(DoorwayIsBlockedByHuman);
        Scene.Elevators.SetSoundSink(audio.PlayElevatorSound);

        if (Scene.Doors.Doors.Count > 0)
            host.Logger.Information("World", $"{Scene.Doors.Doors.Count} door(s) available to players and AI.");

        // The soldiers were made before the interactions, so they are wired here — after — once.
        SoldierSimulation? soldiers = Scene.Soldiers;
        if (soldiers is not null)
        {
            // Soldiers share the scene's sound random stream, so their draws interleave with the
            // ambience and the vehicles.
            soldiers.UseRandom(Scene.SoundRandom);
            soldiers.Cutscenes = Scene.Cutscenes;
            Scene.Cutscenes?.SetTargetPoseResolver(soldiers.CutscenePose);

            // A soldier's own worklist reaches the same registry.
            soldiers.SetAiTaskActivator(id => Scene.Interactions?.ActivateFromAi(id));
            soldiers.UseInteractions(Scene.Interactions);

            // A soldier shares the door and elevator state with the player.
            soldiers.SetDoors(Scene.Doors, solids);
            soldiers.SetElevators(Scene.Elevators);

            soldiers.SetDeathSound(position => sounds.PlayDeath("ai_death_", 4, position));
            // A dead soldier's gun becomes a pickup, which falls (as the bodies do) on the level's
            // solids and terrain, traced through walls and ground, and settles with the soldiers' tick.
            if (Scene.GunPickups is { } dropped)
            {
                soldiers.SetWeaponDropSink((weapon, at, turned, velocity) => dropped.Spawn(at, turned, weapon, velocity));
                soldiers.UseDroppedWeaponPickups(dropped);
            }
            soldiers.SetDroppedWeaponWorld((low, high, into) =>
            {
                solids.CollectTriangles(low, high, into);
                if (Scene.Terrain is { } terrain) TerrainRayTrace.CollectTriangles(terrain, low, high, into);
            }, Scene.Collision.Cast);
            soldiers.SetHitSound((prefix, variants, position) => sounds.PlayHit(prefix, variants, position));
            soldiers.SetHitCooldown(() => HumanVariantSound.HitCooldownTicks(Scene.SoundRandom));
            // A melee strike with no struck player given falls on our own player.
            soldiers.SetMeleeStrikeSink((attacker, damage) => harm.StrikePlayer(attacker, damage));
            soldiers.SetPlayerDeltaTranslationScale(() => Scene.PlayerLife.DeltaTranslationScale);
            soldiers.SetScriptSound(audio.PlayScriptSound);
            soldiers.SetWeaponSound(audio.TickSoldierWeaponSound);
            soldiers.SetFootstepSound(step => audio.PlayFootstep(in step));
        }
    }

    // A human closes a doorway only when it stands in the corridor the door would pass through — never
    // merely nearby. The player, every living networked player or shown partner, and every soldier count.
    bool DoorwayIsBlockedByHuman(Vector3d from, Vector3d to)
    {
        // The local player counts even while dead, unlike the networked players and partners
        // below, which are skipped once dead.
        if (HumanStandsInSegment(Scene.Player?.Body.Position, from, to)) return true;
        foreach (Igi1NetworkPlayer remote in Scene.NetworkPlayers.Concat(Scene.ShownPartners))
            if (!remote.IsDead && HumanStandsInSegment(remote.Player.Body.Position, from, to)) return true;
        SoldierSimulation? soldiers = Scene.Soldiers;
        if (soldiers is not null)
            foreach (Vector3d contact in soldiers.MapContacts())
                if (HumanStandsInSegment(contact, from, to)) return true;
        return false;
    }

    // The feet are in mission world units, or null when there is no such human.
    static bool HumanStandsInSegment(Vector3d? feetWorld, Vector3d from, Vector3d to)
    {
        // Null means there is no such human, so it never blocks a doorway.
        if (feetWorld is not { } placedFeet) return false;
        // Positions are in mission world units and the door segment is in metres, so each axis is
        // divided by 4096 first; a foot at X = 8192 sits 2 m along X.
        Vector3d feet = new(
            placedFeet.X / 4096.0,
            placedFeet.Y / 4096.0,
            placedFeet.Z / 4096.0);
        // The human blocks only when the closest point of the door's corridor segment lies within
        // half a metre of its feet, so nearness to the ends alone does not count.
        return Vector3d.Distance(Vector3d.ClosestOnSegment(from, to, feet), feet)
            <= 0.5;
    }

    /// <summary>The camera set, placed over the already-built scene and its traces.</summary>
    /// <param name="levelRoot">The placed level root</param>
    /// <param name="scene">The placed scene the cameras are bound to</param>
    /// <param name="solids">The solid-object collision tracer</param>
    /// <param name="terrain">The landscape collision tracer, or <c>null</c> when the mission has none</param>
    /// <returns>The combined world trace caster</returns>
    public WorldTraceCast BuildCameras(
        LevelTask levelRoot,
        WorldScene scene,
        ObjectCollisionIndex solids,
        TerrainData? terrain)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(solids);

        // Solid objects and the terrain both stand between a camera's sight line and its target, so the
        // camera probes their combined caster.
        WorldTraceCast worldTrace = terrain is null
            ? solids.Tracer()
            : WorldTrace.Nearest(solids.Tracer(), TerrainRayTrace.Caster(terrain));

        Scene.SecurityCameras = SecurityCameraRegistry.Build(
            levelRoot, host.Game.Variables, worldTrace, Scene.LevelExpressions);
        Scene.SecurityCameras.BindScene(scene.Placements);
        host.Logger.Information(
            "Ai",
            $"{Scene.SecurityCameras.Cameras.Count} security camera(s), " +
            $"{Scene.SecurityCameras.ControlCount} camera control(s) placed.");

        // The rotating objects are built over the placed scene and the magic objects.
        Scene.RotatingObjects = RotatingObjectRegistry.Build(
            levelRoot, scene.Placements, host.Game.Variables, Scene.MagicObjects,
            Scene.LevelExpressions);

        // The same caster is returned so that later steps trace against the same solids and
        // terrain as the cameras.
        return worldTrace;
    }

    /// <summary>The soldiers' brains — nav graphs, difficulty, the mine fields' loop sounds, the alarms.</summary>
    /// <param name="levelRoot">The placed level root</param>
    /// <param name="scene">The placed scene</param>
    /// <param name="worldTrace">The combined world trace caster</param>
    /// <param name="graphs">The level's nav graphs</param>
    /// <param name="difficulty">The resolved difficulty</param>
    /// <param name="difficultySource">Where the difficulty came from, for the log</param>
    public void AnimateSoldiers(
        LevelTask levelRoot,
        WorldScene scene,
        WorldTraceCast worldTrace,
        Dictionary<int, GraphFile> graphs,
        AiDifficulty difficulty,
        string difficultySource)
    {
        host.Logger.Information(
            "Ai", $"Difficulty {HumanAiConfigRegistry.NameOf(difficulty)} ({difficulty}) {difficultySource}");

        // The difficulty is logged before the arguments are checked, so the line appears even when
        // a later check throws.
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(worldTrace);
        ArgumentNullException.ThrowIfNull(graphs);

        // The soldiers must already exist. This step gives them brains and does not create them.
        SoldierSimulation soldiers = Scene.Soldiers
            ?? throw new InvalidOperationException("The soldiers are made before their brains are animated.");
        soldiers.Animate(
            graphs,
            worldTrace,
            host.Resources,
            host.Game.Natives,
            levelRoot,
            Scene.AiConfig,
            difficulty,
            host.Game.Variables,
            Scene.LevelExpressions);
        // The stage is closed right after the brains, so what follows is timed separately.
        host.EndStage("animating the soldiers' brains");

        // The mine fields are read off the level data and blast through the shared blasts.
        Scene.MineFields = Igi1MineFields.Build(levelRoot);
        foreach (Igi1MineFieldTask field in Scene.MineFields) field.Blasts = blasts;
        // Mine fields and smoke fall back to a fresh expression runtime over the game variables
        // when the level has none.
        Scene.MineFieldExpressions = Scene.LevelExpressions ?? new LevelExpressionRuntime(host.Game.Variables);

        // The smoke plumes are bound to the impact effects' particles.
        Scene.SmokePlumes = Igi1SmokePlumes.Build(levelRoot, host.Game.Variables);
        Scene.SmokePlumes.Expressions = Scene.MineFieldExpressions;
        Scene.SmokePlumes.Bind(impacts.Runtime.Particles);

        // A mesh moved by a cut-scene walker bears the walker's drawn pose, or the plume would draw where
        // it first stood.
        Scene.SmokePlumes.CarrierPose = task =>
            (Scene.Cutscenes?.TryGetDrawTransform(
                task, out Vector3d drawn, out Matrix3f axes) ?? false)
                ? (drawn * 4096.0, axes)
                : null;

        // The alarms: one emitter per speaker, sounding while any soldier has an alarm on.
        Scene.AlarmSpeakers = AlarmSpeakerRegistry.Build(
            levelRoot, host.Game.Variables,
            () => soldiers.AnyAlarmOn, Scene.LevelExpressions);
        Scene.AlarmSpeakers.BindScene(scene.Placements);
        // A speaker counts as exploded only once the destructibles exist and mark its task
        // destroyed, so it is never exploded before BuildVehicles runs.
        Scene.AlarmSpeakers.Exploded = task => Scene.Destructibles?.IsDestroyed(task) ?? false;
        host.Logger.Information("Ai", $"{Scene.AlarmSpeakers.Speakers.Count} alarm speaker(s) placed.");

        // The guard's shot: every round a soldier fires is resolved by the guard rounds.
        Scene.GuardRounds = new GuardRounds(soldiers, worldTrace, Scene, blasts, sounds, impacts, host, host.Logger);
        // The round handler is set only after the guard rounds are made, since every soldier shot
        // goes through Resolve.
        soldiers.SetRoundHandler(Scene.GuardRounds.Resolve);
        Scene.GuardRounds.AttachGunShotWorld();
    }

    /// <summary>
    /// The level's walked runtime: its cut-scenes, timers, animations, conditional sounds and the vehicles
    /// they drive, over the mission's one walk and the game's variables. Scripts reach the host's natives;
    /// clearing the status messages reaches the objectives once they are made. Models give the traffic its
    /// lengths and pivots, and a moving car is stopped by the solids it would drive into until a door it
    /// met opens.
    /// </summary>
    /// <returns>The mission's text: its own string resources first, then the menu table's.</returns>
    public MissionStringResolver BuildCutscenes(LoadedMission loaded, LevelTask levelRoot, LevelUpdateWalker walker,
        Func<MissionObjectiveRuntime?> objectives)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(objectives);

        Scene.Cutscenes = new CutsceneRuntime(
            levelRoot,
            host.Game.Variables,
            native: (name, arguments) =>
            {
                if (string.Equals(name, "StatusMessageScreen_ClearMessages", StringComparison.Ordinal))
                {
                    objectives()?.ClearMessages();
                    return QvmValue.FromInt32(1);
                }

                return host.HostNative(name, arguments)
                    ?? AreaOccupancy.TryHandleCutsceneCleanupNative(name, Scene.ClearTransientProjectiles);
            },
            soundChanged: host.CutsceneSound,
            modelLength: name => CutsceneModelLength(loaded, name),
            modelPivot: name => CutsceneModelPivot(loaded, name),
            vehiclePhysics: Scene.VehiclePhysics,
            vehicleObstacleHit: VehicleObstacle,
            vehicleObstacleReleased: door => Scene.Doors?.Doors
                .FirstOrDefault(placed => ReferenceEquals(placed.Task, door))?.State.IsFullyOpen == true,
            terrain: loaded.Terrain is { IsUsable: true } terrain ? terrain : null,
            logger: host.Logger,
            walker: walker);
        host.EndStage("building the level's cut-scenes");
        return new MissionStringResolver(host.Resources, new MenuStringTable(host.Resources));
    }

    /// <summary>
    /// The level's objectives, status messages, area activations and level flow over the walk the
    /// cut-scenes run, their texts read through <paramref name="missionText"/> and their scripts through the
    /// cut-scenes' own expressions. Areas count the live vehicles, soldiers and the player as
    /// <paramref name="player"/> poses them. <paramref name="made"/> is handed the runtime once it is the
    /// mission's.
    /// </summary>
    public void BuildObjectives(LevelTask levelRoot, MissionStringResolver missionText, Func<AreaPlayer> player,
        Action<MissionObjectiveRuntime> made)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(missionText);
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(made);

        var cutscenes = Scene.Cutscenes;
        var objectives = new MissionObjectiveRuntime(
            levelRoot,
            host.Game.Variables,
            resolveText: missionText.Get,
            native: host.HostNative,
            difficulty: host.ScriptDifficulty,
            isKeyDown: host.IsKeyDown,
            expressions: cutscenes?.Expressions)
        {
            MessageSound = audio.PlayTransmissionSound,
        };
        // Without cut-scenes the objectives keep a walk of their own.
        if (cutscenes is not null)
        {
            objectives.AttachTo(cutscenes.Walker,
                () => cutscenes.Vehicles.VehicleOccupants(),
                () => Scene.Soldiers?.LiveOccupants() ?? [],
                () => player());
        }

        Scene.Objectives = objectives;
        made(objectives);
        host.EndStage("building the level's objectives");
    }

    // What a car moving from one point to the next would drive into: the first solid other than
    // itself, by its owning task, the hit, and the solid's label.
    private (GameTask Task, WorldRayHit Hit, string World)? VehicleObstacle(GameTask vehicle, Vector3d from, Vector3d to)
    {
        if (Scene.Solids is not { } solids
            || !solids.TryTrace(new WorldTraceRequest(from, to,
                WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects, IgnoredOwner: vehicle), out WorldTraceHit hit)
            || hit.Owner is not { } owner)
        {
            return null;
        }

        return (owner, hit.RayHit, hit.Label);
    }

    /// <summary>The vehicles: the car and train routes, the retail car world, the parts, the destructibles.</summary>
    /// <param name="loaded">The loaded mission</param>
    /// <param name="levelRoot">The placed level root</param>
    /// <param name="id">The mission's identifier</param>
    /// <param name="scene">The placed scene</param>
    /// <param name="solids">The solid-object collision index</param>
    public void BuildVehicles(
        LoadedMission loaded,
        LevelTask levelRoot,
        int id,
        WorldScene scene,
        ObjectCollisionIndex solids)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(solids);
        // Vehicles attach to the cut-scene runtime, so it must exist before this step.
        CutsceneRuntime cutscenes = Scene.Cutscenes
            ?? throw new InvalidOperationException("The cutscene runtime is built before the vehicles.");
        // Only mission 4 turns on terminal terrain landing, and only when task 800 exists in its
        // tree.
        if (id == 4 &&
            levelRoot.Tree.FromId(800) is { } trainHelicopter)
            cutscenes.EnableTerminalTerrainLanding(trainHelicopter);
        // The collision index is set before the vehicles are configured, so the wheels and parts
        // bound below can read it.
        cutscenes.CollisionIndex = solids;
        if (id == 4) cutscenes.Vehicles.RestHelicoptersOnSupport();
        cutscenes.Vehicles.BindVehicleWheels(scene,
            name => CutsceneWheelRadius(loaded, name));

        // The retail car world is built only over a level with terrain: its rays read the landscape and the
        // world objects the placements hold.
        if (loaded.Terrain is { } levelTerrain)
        {
            RetailTerrainRay terrainRay = new(
                levelTerrain,
                TerrainDiscardBinding.For(levelTerrain).Regions,
                TerrainHeightBindings.Bind(levelTerrain, levelRoot));
            // A model that is found but null still yields null here.
            Func<string, MefModel?> modelNamed = name => loaded.TryGetModel(name, out MefModel? model) ? model : null;
            Scene.RetailWorld = new RetailCarWorld(
                terrainRay,
                RetailWorldObjects.Build(
                    levelRoot, modelNamed, name => Scene.MagicObjects?.TryGet(name, out MagicObjectDefinition def) == true
                        ? def : null,
                    definition => Scene.MagicObjects?.TaskTypeName(definition.TaskType) == "TASKTYPE_GLASS"),
                cutscenes.Vehicles.RetailVehicleModels,
                owner => owner switch
                {
                    RetailGlassPane pane => !pane.IsBroken && ConditionalContainerGate.IsTaskActive(pane.Owner),
                    GameTask task => ConditionalContainerGate.IsTaskActive(task),
                    _ => true,
                },
                (pane, from) => Scene.TouchGlass?.Invoke(pane, from) ?? false);
            cutscenes.Vehicles.ConfigureRetailCars(
                Scene.RetailWorld,
                modelNamed,
                name => Scene.MagicObjects?.TryGet(name, out MagicObjectDefinition definition) == true
                    ? definition
                    : null);
        }

        // The random stream is re-seeded for the level before the vehicle parts and destructibles
        // draw from it, so their draws start from the level seed.
        Scene.SoundRandom.SeedForLevel();
        // The vehicle parts read their magic objects and task types by name.
        cutscenes.Vehicles.ConfigureVehicleParts(
            scene,
            name => Scene.MagicObjects?.TryGet(name, out MagicObjectDefinition def) == true ? def : null,
            definition => Scene.MagicObjects?.TaskTypeName(definition.TaskType) ?? string.Empty);
        cutscenes.Vehicles.VehicleRandom = Scene.SoundRandom;
        Scene.Destructibles = DestructibleObjectRegistry.Build(
            levelRoot, scene.Placements, host.Game.Variables, Scene.VehiclePhysics, Scene.SoundRandom,
            cutscenes.Vehicles.VehiclePartMade, Scene.LevelExpressions);
        // Destroyed placements drop out of solid collision. Before the destructibles exist, none
        // count as destroyed.
        solids.PlacementDestroyed = placement => Scene.Destructibles?.IsDestroyed(placement) ?? false;
        cutscenes.Destructibles = Scene.Destructibles;
    }

    /// <summary>Reads a level's nav graphs.</summary>
    /// <param name="loaded">The loaded mission</param>
    /// <param name="levelRoot">The placed level root</param>
    /// <param name="gamePath">The game's installation path</param>
    /// <param name="placements">The constructed placements, or <c>null</c> when deprecated/unresolved generic pickup containers are excluded</param>
    /// <returns>The graphs keyed by root id</returns>
    public Dictionary<int, GraphFile> ReadNavGraphs(
        LoadedMission loaded,
        LevelTask levelRoot,
        string gamePath,
        IReadOnlyList<WorldPlacement>? placements = null)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(gamePath);
        string graphsDirectory = Path.Combine(loaded.Descriptor.MissionDirectory, "graphs");
        // A path resolved under the install directory is preferred only when it exists as a
        // directory. Otherwise the plain joined path is used and may not exist.
        string? resolvedGraphsDirectory = LocalFileDevice.ResolveExisting(gamePath, graphsDirectory);
        string graphs = resolvedGraphsDirectory is not null && Directory.Exists(resolvedGraphsDirectory)
            ? resolvedGraphsDirectory
            : Path.Combine(gamePath, graphsDirectory);

        Dictionary<int, GraphFile> navGraphs;
        try
        {
            navGraphs = NavGraphs.Read(graphs, levelRoot, host.Logger, placements);
        }
        catch (IOException ex)
        {
            // An I/O failure is logged and gives an empty set, so the mission still loads without
            // patrols. Other exceptions propagate.
            host.Logger.Warning("Ai", $"The nav graph could not be read: {ex.Message}");
            navGraphs = [];
        }

        if (navGraphs.Count > 0)
        {
            host.Logger.Information(
                "Ai",
                $"Nav graphs: {navGraphs.Count} — " + string.Join(
                    ", ", navGraphs.OrderBy(p => p.Key).Select(
                        p => $"{p.Key}:{p.Value.Nodes.Count}n@{p.Value.CoverMidOffsetMetres:0.##}m")));
            // Car AI is configured only when graphs exist.
            Scene.Cutscenes?.Vehicles.ConfigureCarAi(navGraphs);
        }
        else
        {
            host.Logger.Warning(
                "Ai",
                $"No nav graph under '{graphs}', so no soldier will patrol.");
        }
        return navGraphs;
    }

    /// <summary>
    /// The private helpers below repeat the lambdas wired above, reading the scene slots at call
    /// time so that they see later replacements.
    /// </summary>
    IEnumerable<HumanOccupant> SelfOccupants()
        => Scene.Soldiers?.LiveOccupants() ?? Array.Empty<HumanOccupant>();

    int? SelfClock() => Scene.Objectives?.LevelTick;

    bool GenericPickupCollected(GameTask owner) => Scene.GenericPickups?.IsCollected(owner) ?? false;

    Vector3d? AmbienceListenerPosition() => Scene.AmbienceListener;

    // A soldier's worklist operates the same linked objects the player's own BUTTON_CHECK does.
    void ActivateAiTask(int id) => Scene.Interactions?.ActivateFromAi(id);

    // The death cry carries to the player from where the soldier fell.
    void PlayDeathSound(Vector3d position) => sounds.PlayDeath("ai_death_", 4, position);
    void PlayHitSound(string prefix, int variants, Vector3d position) => sounds.PlayHit(prefix, variants, position);
    /// <summary>
    /// Each call draws from the shared sound random stream.
    /// </summary>
    int HitCooldownTicks() => HumanVariantSound.HitCooldownTicks(Scene.SoundRandom);

    // With no struck player given, the strike falls on our own player.
    void StrikeAiPlayer(IHarmedPlayer? struck, Vector3d attacker, float damage)
        => harm.StrikePlayer(struck ?? harm.Own, attacker, damage);

    float PlayerDeltaScale() => Scene.PlayerLife.DeltaTranslationScale;
    void PlayAiFootstep(Footstep step) => audio.PlayFootstep(in step);
}
