using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Formats.Ai;
using GarnoVik.Formats.World;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace GarnoVik.Game.Igi1.World;

/// <summary>The stages of the mission setup, each building one group of world
/// systems.</summary>
public sealed partial class Igi1MissionSetup
{
    /// <summary>Builds the doors and elevators, the world interactions, the
    /// generic pickups, the ambient areas and the sound sinks, and wires the
    /// soldiers to them.</summary>
    /// <param name="loaded">The loaded mission the interactions read.</param>
    /// <param name="levelRoot">The level task root.</param>
    /// <param name="solids">The level's solid index to bind the pickups into.</param>
    /// <param name="placements">The scene placements, to find pickups in; may
    /// be absent.</param>
    public void BuildInteractions(
        LoadedMission loaded,
        LevelTask levelRoot,
        ObjectCollisionIndex solids,
        IReadOnlyList<WorldPlacement>? placements = null)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(solids);

        // The level's doors and elevators, resolved from the task tree.
        world.Doors = DoorRegistry.Build(levelRoot);
        world.Elevators = ElevatorRegistry.Build(levelRoot, host.Game.Variables);
        world.Interactions = WorldInteractionRegistry.Build(levelRoot, loaded, world.Doors, host.Game.Variables, world.Elevators, world.SoundRandom);
        // The clock is read on each call, so it gives null until objectives exist and follows them
        // if they are replaced.
        world.Interactions.Clock = () => world.Objectives?.LevelTick;
        world.Interactions.Sounds = missionAudio.PlayInteractionSound;
        // The generic pickups, joined to the solids.
        world.GenericPickups = GenericPickupRegistry.Build(
            levelRoot, host.Game.Variables, placements);
        // The solids keep the same registry instance, so pickup changes are seen by collision
        // without rebinding.
        solids.GenericPickups = world.GenericPickups;
        // The ambient areas, heard at the listener and walked with the cutscenes.
        world.Ambience = AmbientAreaRegistry.Build(levelRoot, world.SoundRandom);
        // The listener is cleared on each build, so no position from a previous mission leaks into
        // the ambience before one is set.
        world.AmbienceListener = null;
        CutsceneRuntime? cutscenes = world.Cutscenes;
        // Without cutscenes the ambient areas are built but never attached to a walker or a
        // listener.
        if (cutscenes != null)
        {
            world.Ambience.AttachTo(
                cutscenes.Walker,
                () => world.AmbienceListener,
                missionAudio.IsPlayableSound,
                missionAudio.SoundSeconds);
        }

        if (world.Ambience.Areas.Count > 0)
        {
            host.Logger.Information("Audio", $"{world.Ambience.Areas.Count} ambient area(s).");
        }

        world.Doors.SetSoundSink(missionAudio.PlayDoorSound);
        // Doors consult the player and soldier positions before closing; see
        // DoorwayIsBlockedByHuman.
        world.Doors.SetDoorwayBlockedQuery(DoorwayIsBlockedByHuman);
        world.Elevators.SetSoundSink(missionAudio.PlayElevatorSound);
        if (world.Doors.Doors.Count > 0)
        {
            host.Logger.Information("World", $"{world.Doors.Doors.Count} door(s) available to players and AI.");
        }

        SoldierSimulation? soldiers = world.Soldiers;
        // Soldier wiring runs only if the soldiers were created before this stage; otherwise none
        // of these sinks are set.
        if (soldiers != null)
        {
            // Soldiers share the world's sound random, so their draws interleave with ambience,
            // interactions and vehicles.
            soldiers.UseRandom(world.SoundRandom);
            soldiers.Cutscenes = world.Cutscenes;
            // The cutscene pose resolver is set only when both cutscenes and soldiers exist.
            world.Cutscenes?.SetTargetPoseResolver(soldiers.CutscenePose);
            soldiers.SetAiTaskActivator(id => world.Interactions?.ActivateFromAi(id));
            soldiers.UseInteractions(world.Interactions);
            soldiers.SetDoors(world.Doors, solids);
            soldiers.SetElevators(world.Elevators);
            // Death sounds draw from four variants under the "ai_death_" prefix.
            soldiers.SetDeathSound(position => humanSounds.PlayDeath("ai_death_", 4, position));
            soldiers.SetHitSound((prefix, variants, position) => humanSounds.PlayHit(prefix, variants, position));
            soldiers.SetHitCooldown(() => HumanVariantSound.HitCooldownTicks(world.SoundRandom));
            soldiers.SetMeleeStrikeSink(playerHarm.StrikePlayer);
            soldiers.SetPlayerDeltaTranslationScale(() => world.PlayerDeltaTranslationScale);
            soldiers.SetScriptSound(missionAudio.PlayScriptSound);
            soldiers.SetWeaponSound(missionAudio.TickSoldierWeaponSound);
            soldiers.SetFootstepSound(step => missionAudio.PlayFootstep(in step));
        }
    }

    /// <summary>A doorway is barred when the player or a soldier's map contact
    /// stands within half a metre of the doorway's segment.</summary>
    private bool DoorwayIsBlockedByHuman(Vector3d from, Vector3d to)
    {
        // A missing player counts as not blocking; the soldiers are still checked.
        if (HumanStandsInSegment(world.Player?.Body.Position, from, to))
        {
            return true;
        }

        SoldierSimulation? soldiers = world.Soldiers;
        if (soldiers != null)
        {
            // The first contact within clearance ends the search.
            foreach (Vector3d felt in soldiers.MapContacts())
            {
                if (HumanStandsInSegment(felt, from, to))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Whether one human's feet sit within the doorway's half-metre
    /// clearance of <c>from..to</c>. The feet are given in engine units and
    /// converted here to world metres, like the doorway's own corners.</summary>
    private static bool HumanStandsInSegment(Vector3d? feetWorld, Vector3d from, Vector3d to)
    {
        // A null position never blocks.
        if (feetWorld is not Vector3d feet)
        {
            return false;
        }

        // Feet arrive in engine units, 4096 to a metre; for example, an X of 8192 becomes 2
        // metres, matching the doorway corners.
        const float engineToWorldUnits = 1.0f / 4096.0f;
        Vector3d likeness = new(
            feet.X * engineToWorldUnits,
            feet.Y * engineToWorldUnits,
            feet.Z * engineToWorldUnits);
        const double clearance = 0.5;
        // The test is inclusive: a foot exactly 0.5 m from the segment still blocks.
        return Vector3d.Distance(Vector3d.ClosestOnSegment(from, to, likeness), likeness) <= clearance;
    }

    /// <summary>Builds the world trace cast, the security cameras with their
    /// controls, and the rotating map objects, returning the trace cast.</summary>
    public WorldTraceCast BuildCameras(
        LevelTask levelRoot,
        WorldScene scene,
        ObjectCollisionIndex solids,
        TerrainData? terrain)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(solids);

        // The nearer hit of the solids and the terrain, or the solids alone.
        WorldTraceCast worldTrace = terrain != null
            ? GarnoVik.Game.World.WorldTrace.Nearest(solids.Tracer(), TerrainRayTrace.Caster(terrain))
            : solids.Tracer();
        world.SecurityCameras = GarnoVik.Game.Ai.SecurityCameraRegistry.Build(
            levelRoot, host.Game.Variables, worldTrace);
        // Cameras must be bound to the scene placements after the registry is built from the
        // trace.
        world.SecurityCameras.BindScene(scene.Placements);
        host.Logger.Information("Ai", $"{world.SecurityCameras.Cameras.Count} security camera(s), "
            + $"{world.SecurityCameras.ControlCount} camera control(s) placed.");
        world.RotatingObjects = RotatingObjectRegistry.Build(
            levelRoot, scene.Placements, host.Game.Variables, world.MagicObjects);
        return worldTrace;
    }

    /// <summary>Animate the soldiers' brains, then build the mine fields, the
    /// smoke plumes, the alarm speakers and the guard rounds.</summary>
    public void AnimateSoldiers(
        LevelTask levelRoot,
        WorldScene scene,
        WorldTraceCast worldTrace,
        Dictionary<int, GraphFile> graphs,
        AiDifficulty difficulty,
        string difficultySource)
    {
        // The difficulty is logged before the argument checks, so it appears even when a null
        // argument then throws.
        host.Logger.Information("Ai", $"Difficulty {HumanAiConfigRegistry.NameOf(difficulty)} ({difficulty}) {difficultySource}");
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(worldTrace);
        ArgumentNullException.ThrowIfNull(graphs);
        // Soldiers must be created by an earlier stage; calling this first throws rather than
        // skipping.
        SoldierSimulation soldiers = world.Soldiers
            ?? throw new InvalidOperationException("The soldiers are made before their brains are animated.");
        soldiers.Animate(graphs, worldTrace, host.Resources, host.Game.Natives, levelRoot, world.AiConfig, difficulty, host.Game.Variables);
        // Stage timing ends here so brain animation is measured apart from the builders that
        // follow.
        host.EndStage("animating the soldiers' brains");

        // The mine fields linked from magic objects.
        world.MineFields = Igi1MineFields.Build(levelRoot);

        // The shared expression evaluator the smoke plumes read.
        world.MineFieldExpressions = new LevelExpressionRuntime(host.Game.Variables);
        world.SmokePlumes = Igi1SmokePlumes.Build(levelRoot, host.Game.Variables);
        world.SmokePlumes.Expressions = world.MineFieldExpressions;
        world.SmokePlumes.Bind(impacts.Runtime.Particles);
        // A carrier pose exists only while a cutscene draws the task; positions are scaled by 4096
        // back to engine units, and null means no carrier.
        world.SmokePlumes.CarrierPose = task => world.Cutscenes is { } c
            && c.TryGetDrawTransform(task, out Vector3d position, out Matrix3f basis)
                ? (position * 4096.0, basis)
                : null;
        world.AlarmSpeakers = AlarmSpeakerRegistry.Build(
            levelRoot, host.Game.Variables, () => soldiers.AnyAlarmOn);
        world.AlarmSpeakers.BindScene(scene.Placements);
        host.Logger.Information("Ai", $"{world.AlarmSpeakers.Speakers.Count} alarm speaker(s) placed.");
        world.GuardRounds = new GuardRounds(soldiers, worldTrace, world, playerHarm, blasts, humanSounds, impacts, host, host.Logger);
        // Guard rounds must exist before the soldiers get the round handler; gunshots are attached
        // only after both.
        soldiers.SetRoundHandler(world.GuardRounds.Resolve);
        // Attach the gunshot events to the world.
        world.GuardRounds.AttachGunShotWorld();
    }

    /// <summary>Binds the cutscene vehicles: the terrain landing and the
    /// helicopter rest on level 4, the wheels, the retail cars, the vehicle
    /// parts, and the destructible objects.</summary>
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
        // The cutscene runtime must exist before vehicles are bound; otherwise this throws.
        CutsceneRuntime cutscenes = world.Cutscenes
            ?? throw new InvalidOperationException("The cutscene runtime is built before the vehicles.");

        // Level 4 alone gets terminal terrain landing, triggered by task 800 when that task
        // exists.
        if (id == 4)
        {
            GameTask? terrainTrigger = levelRoot.Tree.FromId(800);
            if (terrainTrigger != null)
            {
                cutscenes.EnableTerminalTerrainLanding(terrainTrigger);
            }
        }

        // The collision index is set before helicopters rest on supports and wheels are bound,
        // which may read it.
        cutscenes.CollisionIndex = solids;
        if (id == 4)
        {
            cutscenes.RestHelicoptersOnSupport();
        }

        // Bind each placed model's wheels to their radius.
        cutscenes.BindVehicleWheels(
            scene,
            name => CutsceneWheelRadius(loaded, name));

        // The retail car world: the terrain ray and the map-resident world
        // objects, glass panes included.
        TerrainData? level00Terrain = loaded.Terrain;
        // Without loaded terrain, no retail car world is built and retail cars stay unconfigured.
        if (level00Terrain != null)
        {
            RetailTerrainRay terrainRay = new(
                level00Terrain.Octree,
                level00Terrain.Commands,
                TerrainDiscardBinding.For(level00Terrain).Regions,
                TerrainHeightBindings.Bind(level00Terrain, levelRoot));
            Func<string, MefModel?> modelFor = name => loaded.TryGetModel(name, out MefModel? model) ? model : null;
            world.RetailWorld = new RetailCarWorld(
                terrainRay,
                RetailWorldObjects.Build(
                    levelRoot,
                    modelFor,
                    name => world.MagicObjects?.TryGet(name, out MagicObjectDefinition magic) == true ? magic : null,
                    definition => world.MagicObjects?.TaskTypeName(definition.TaskType) == "TASKTYPE_GLASS"),
                cutscenes.RetailVehicleModels,
                owner => owner switch
                {
                    RetailGlassPane pane => !pane.IsBroken
                        && ConditionalContainerGate.IsTaskActive(pane.Owner),
                    GameTask task => ConditionalContainerGate.IsTaskActive(task),
                    _ => true,
                },
                (pane, from) => world.TouchGlass?.Invoke(pane, from) == true);
            cutscenes.ConfigureRetailCars(
                world.RetailWorld,
                modelFor,
                name => world.MagicObjects?.TryGet(name, out MagicObjectDefinition magic) == true ? magic : null);
        }

        // Seed the level's random before the vehicle parts are configured.
        world.SoundRandom.SeedForLevel();
        cutscenes.ConfigureVehicleParts(
            scene,
            name => world.MagicObjects?.TryGet(name, out MagicObjectDefinition magic) == true ? magic : null,
            definition => world.MagicObjects?.TaskTypeName(definition.TaskType) ?? string.Empty);
        cutscenes.VehicleRandom = world.SoundRandom;
        world.Destructibles = DestructibleObjectRegistry.Build(
            levelRoot,
            scene.Placements,
            host.Game.Variables,
            world.VehiclePhysics,
            world.SoundRandom,
            cutscenes.VehiclePartMade);
        // The destructible objects join the solids and the cutscenes.
        solids.Destructibles = world.Destructibles;
        // Solids and cutscenes share one destructible registry so breakage is seen by both.
        cutscenes.Destructibles = world.Destructibles;
    }

    /// <summary>Read the level's .gph graphs and hand them to the cutscene
    /// car AI.</summary>
    /// <param name="loaded">The loaded mission whose descriptor names the graphs
    /// directory.</param>
    /// <param name="levelRoot">The level task root the graphs are read against.</param>
    /// <param name="gamePath">The game install root the directory resolves in.</param>
    /// <param name="placements">The scene placements passed on to the graph
    /// reader; may be absent.</param>
    public Dictionary<int, GraphFile> ReadNavGraphs(
        LoadedMission loaded,
        LevelTask levelRoot,
        string gamePath,
        IReadOnlyList<WorldPlacement>? placements = null)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(gamePath);
        // The case-insensitive match lets a lowercase "graphs" folder resolve on case-sensitive
        // file systems; if nothing matches, the plain joined path is tried and may simply be
        // missing.
        string graphDirectory = ResolveDirectoryCaseInsensitive(
                gamePath, Path.Combine(loaded.Descriptor.MissionDirectory, "graphs"))
            ?? Path.Combine(gamePath, loaded.Descriptor.MissionDirectory, "graphs");
        Dictionary<int, GraphFile> graphs;
        try
        {
            graphs = NavGraphs.Read(graphDirectory, levelRoot, host.Logger, placements);
        }
        catch (IOException exception)
        {
            host.Logger.Warning("Ai", $"The nav graph could not be read: {exception.Message}");
            graphs = new Dictionary<int, GraphFile>();
        }

        // Car AI is configured only when at least one graph was read; an empty set leaves soldiers
        // without patrols.
        if (graphs.Count > 0)
        {
            host.Logger.Information(
                "Ai",
                $"Nav graphs: {graphs.Count} — "
                + string.Join(", ", graphs.OrderBy(p => p.Key)
                    .Select(p => $"{p.Key}:{p.Value.Nodes.Count}n@{p.Value.CoverMidOffsetMetres:0.##}m")));
            // The cutscene cars drive on the same graphs.
            world.Cutscenes?.ConfigureCarAi(graphs);
        }
        else
        {
            host.Logger.Warning(
                "Ai",
                $"No nav graph under '{graphDirectory}', so no soldier will patrol.");
        }

        return graphs;
    }

    /// <summary>Resolve a directory path, matching each segment
    /// case-insensitively when no exact match exists.</summary>
    /// <param name="root">The directory the relative path hangs from.</param>
    /// <param name="relativePath">The slash-separated relative path.</param>
    /// <returns>The full directory path, or <see langword="null"/> when no such
    /// directory exists.</returns>
    public static string? ResolveDirectoryCaseInsensitive(string root, string relativePath)
    {
        string current = Path.GetFullPath(root);
        // Both slash kinds split, and empty segments from doubled or trailing slashes are dropped,
        // so an empty path returns the full root.
        string[] parts = relativePath.Split(
            ['/', '\\'],
            StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            string exact = Path.Combine(current, part);
            // An exact match is taken first and skips the directory scan.
            if (Directory.Exists(exact))
            {
                current = exact;
                continue;
            }

            // If the current directory is gone, no later segment can resolve.
            if (!Directory.Exists(current))
            {
                return null;
            }

            // The first case-insensitive match in enumeration order wins when names differ only by
            // case.
            string? match = Directory.EnumerateDirectories(current)
                .FirstOrDefault(path => string.Equals(
                    Path.GetFileName(path),
                    part,
                    StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                return null;
            }

            current = match;
        }

        return current;
    }
}
