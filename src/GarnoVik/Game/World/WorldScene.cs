using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.World;

namespace GarnoVik.Game.World;

// The loaded level, ready to draw: every placement's model resolved to its mesh and carrying a rigid
// transform. A placement naming a model the level does not contain is skipped and counted rather than
// failing the scene. A placement with no usable position is left out and counted the same way.
public sealed class WorldScene
{
    internal const string LogCategory = "World";

    private double? _groundHeight;

    // The engine stores vectors in units where 4096 of them make one metre.
    public const double UnitsPerMetre = 4096.0;

    /// <summary>
    /// Converts a placement position or size from the engine's units to metres.
    /// </summary>
    public static Vector3d ToMetres(Vector3d units) =>
        new Vector3d(units.X / UnitsPerMetre, units.Y / UnitsPerMetre, units.Z / UnitsPerMetre);

    /// <summary>
    /// Converts a position from metres into the engine's units, the inverse of
    /// <see cref="ToMetres"/>.
    /// </summary>
    public static Vector3d ToUnits(Vector3d metres) =>
        new Vector3d(metres.X * UnitsPerMetre, metres.Y * UnitsPerMetre, metres.Z * UnitsPerMetre);

    /// <summary>
    /// The <c>Model</c> parameter, which names the item a placement actually draws.
    /// </summary>
    public const string ModelParameter = "Model";

    /// <summary>
    /// The <c>Segment Model</c> parameter carried by a <c>SplineObjWaypoint</c> placement, naming the
    /// mesh that stretches along the edge between that node and the previous one.
    /// </summary>
    public const string SegmentModelParameter = "Segment Model";

    /// <summary>
    /// The <c>SplineObjWaypoint</c> node type, the one place <see cref="SegmentModelParameter"/> is
    /// declared.
    /// </summary>
    public const string SplineWaypointType = "SplineObjWaypoint";

    /// <summary>
    /// The task type whose placeable children are <see cref="SplineWaypointType"/> nodes.
    /// </summary>
    public const string SplineObjType = "SplineObj";

    /// <summary>
    /// The task type of a security camera.
    /// </summary>
    public const string SecurityCameraType = "SCamera";

    /// <summary>
    /// The <c>SCamera</c> parameter that names the mesh the camera becomes once it is destroyed.
    /// </summary>
    public const string SecurityCameraDestroyedModelParameter = "Camera Destroyed Model";

    /// <summary>
    /// The task type of a stationary turret, whose <c>Holder model</c> stands in for the gun mesh
    /// when no <c>Model</c> is declared.
    /// </summary>
    public const string StationaryGunType = "StationaryGun";

    /// <summary>
    /// The <c>Switch</c> level task.
    /// </summary>
    public const string SwitchType = "Switch";

    /// <summary>
    /// Every model parameter a <c>Switch</c> carries.
    /// </summary>
    public static readonly string[] SwitchModelParameters =
    [
        "On model", "On pressed model", "Off model", "Off pressed model", "Destroyed model",
    ];

    /// <summary>
    /// The <c>Switch</c> parameter naming the mesh a switch draws by default.
    /// </summary>
    public const string SwitchModelParameter = "On model";

    /// <summary>
    /// The <c>AlarmLight</c> level task.
    /// </summary>
    public const string AlarmLightType = "AlarmLight";

    /// <summary>
    /// The two model parameters an <c>AlarmLight</c> carries: the lit and the unlit mesh.
    /// </summary>
    public static readonly string[] AlarmLightModelParameters = ["On model", "Off model"];

    /// <summary>
    /// The <c>AlarmLight</c> parameter naming the mesh that replaces the light once it is destroyed,
    /// spelled the way the level files spell it.
    /// </summary>
    public const string AlarmLightDeadModelParameter = "Destroyde model";

    /// <summary>
    /// The <c>Siren</c> level task.
    /// </summary>
    public const string SirenType = "Siren";

    // Placed characters are ground-dropped onto the terrain rather than drawn at their declared height.
    private const string AiSoldierType = "HumanSoldier";
    private const string AiSoldierFemaleType = "HumanSoldierFemale";
    private const string HumanPlayerType = "HumanPlayer";

    /// <summary>
    /// The <c>Orientation</c> parameter every positioned task declares its rotation in.
    /// </summary>
    public const string OrientationParameter = "Orientation";

    /// <summary>
    /// The task type that declares which lightmap set its sibling subtree is bound to.
    /// </summary>
    public const string LightmapInfoType = "LightmapInfo";

    /// <summary>
    /// The <c>LightmapInfo</c> parameter naming the lightmap set.
    /// </summary>
    public const string LightmapFilenameParameter = "Filename";

    /// <summary>
    /// The default holder and camera models of a security camera, used where the placement names none.
    /// </summary>
    public static readonly IReadOnlyList<string> SecurityCameraModels = ["313_01_1", "313_02_1"];

    /// <summary>
    /// The <c>SCamera</c> parameters naming each of <see cref="SecurityCameraModels"/>, in the same
    /// order: the holder model, then the camera body itself.
    /// </summary>
    public static readonly IReadOnlyList<string> SecurityCameraModelParameters =
        ["Holder Model", "Camera Model"];

    /// <summary>
    /// The parameters a task names its position through, in priority order.
    /// </summary>
    public static readonly string[] PositionParameters =
    [
        "Position", "Position start", "Start Position", "Holder Position",
    ];

    /// <summary>
    /// Every model name a placed task draws, in the order its parts are posed.
    /// </summary>
    public static IEnumerable<string> PlacedModelNames(DeclaredTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        string typeName = ((GameTask)task).Type.Name;
        string? declaredModelName = null;

        if (task.TryGetValue(ModelParameter, out object? model) && model is string modelName && modelName.Length > 0)
        {
            // A declared model that matches a pickup script id is swapped for the mapped mesh; an
            // empty mapping keeps the declared name.
            string mapped = AmmoPickupCatalog.ModelNameForScriptId(modelName);
            declaredModelName = mapped.Length > 0 ? mapped : modelName;
            yield return declaredModelName;
        }

        if (string.Equals(typeName, "AmmoPickup", StringComparison.Ordinal)
            && task.TryGetValue("ID", out object? ammoId) && ammoId is string ammoScriptId)
        {
            string ammoModel = AmmoPickupCatalog.ModelNameForScriptId(ammoScriptId);
            // The ID's model is skipped when it equals the declared one, compared ignoring case,
            // so an ammo pickup does not draw the same mesh twice.
            if (!string.IsNullOrEmpty(ammoModel)
                && !string.Equals(declaredModelName, ammoModel, StringComparison.OrdinalIgnoreCase))
            {
                yield return ammoModel;
            }
        }

        if (string.Equals(typeName, "GenericPickup", StringComparison.Ordinal)
            && !task.TryGetValue(ModelParameter, out _)
            && task.TryGetValue("ID", out object? pickupId) && pickupId is string pickupScriptId)
        {
            string pickupModel = AmmoPickupCatalog.ModelNameForScriptId(pickupScriptId);
            if (!string.IsNullOrEmpty(pickupModel))
            {
                yield return pickupModel;
            }
        }

        // A stationary gun without a model of its own draws its holder, or the stock turret mesh.
        if (declaredModelName is null && string.Equals(typeName, StationaryGunType, StringComparison.Ordinal))
        {
            if (task.TryGetValue("Holder model", out object? holder) && holder is string holderModel && holderModel.Length > 0)
            {
                yield return holderModel;
            }
            else
            {
                yield return "456_13_1";
            }
        }

        if (string.Equals(typeName, SecurityCameraType, StringComparison.Ordinal))
        {
            // Camera parts always come out as two, holder then body, using the default mesh for
            // each part the task does not name; Build relies on index 1 being the body.
            for (int i = 0; i < SecurityCameraModelParameters.Count; i++)
            {
                if (task.TryGetValue(SecurityCameraModelParameters[i], out object? cameraPart)
                    && cameraPart is string cameraModel && cameraModel.Length > 0)
                {
                    yield return cameraModel;
                    continue;
                }
                yield return SecurityCameraModels[i];
            }
        }

        if (string.Equals(typeName, AlarmLightType, StringComparison.Ordinal)
            && task.TryGetValue(SwitchModelParameter, out object? alarm) && alarm is string alarmModel && alarmModel.Length > 0)
        {
            yield return alarmModel;
        }

        if (string.Equals(typeName, SwitchType, StringComparison.Ordinal))
        {
            yield return SwitchModelNameOf(task);
        }

        if (string.Equals(typeName, SplineWaypointType, StringComparison.Ordinal)
            && task.TryGetValue(SegmentModelParameter, out object? segment) && segment is string segmentModel
            && segmentModel.Length > 0 && HasEarlierWaypointSibling(task))
        {
            yield return segmentModel;
        }
    }

    /// <summary>
    /// The model a switch draws: its <c>On model</c>, or the stock switch mesh.
    /// </summary>
    internal static string SwitchModelNameOf(DeclaredTask task)
    {
        if (task.TryGetValue(SwitchModelParameter, out object? value) && value is string name && name.Length > 0)
        {
            return name;
        }
        return "switch";
    }

    private static IEnumerable<string> LightmapModelNames(DeclaredTask task)
    {
        // Stationary guns contribute no lightmap names, so their parts never get a lightmap
        // binding and always draw with index -1.
        if (string.Equals(((GameTask)task).Type.Name, StationaryGunType, StringComparison.Ordinal))
        {
            yield break;
        }

        foreach (string name in PlacedModelNames(task))
        {
            yield return name;
        }
    }

    // A segment stretches from the previous waypoint, so the first waypoint of a spline draws none.
    private static bool HasEarlierWaypointSibling(DeclaredTask waypoint)
    {
        GameTask? parent = ((GameTask)waypoint).Parent;
        if (parent is null) return false;

        // Siblings are scanned in order until the waypoint itself; any earlier waypoint sibling
        // means this one has a segment to draw.
        foreach (GameTask sibling in parent.Children)
        {
            if (ReferenceEquals(sibling, waypoint)) return false;
            if (sibling is DeclaredTask declared
                && string.Equals(((GameTask)declared).Type.Name, SplineWaypointType, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private WorldScene(
        LoadedMission mission,
        IReadOnlyList<WorldPlacement> placements,
        IReadOnlyList<LadderPlacement> ladders,
        int unresolved,
        int unplaced,
        int attached)
    {
        Mission = mission;
        Placements = placements;
        Ladders = ladders;
        UnresolvedCount = unresolved;
        UnplacedCount = unplaced;
        AttachedCount = attached;
    }

    /// <summary>
    /// A scene whose placements were already resolved and posed by the caller rather than read back
    /// out of a parsed mission.
    /// </summary>
    public static WorldScene FromPlacements(LoadedMission mission, IReadOnlyList<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(placements);
        return new WorldScene(mission, placements, Array.Empty<LadderPlacement>(), 0, 0, 0);
    }

    public LoadedMission Mission { get; }
    public IReadOnlyList<WorldPlacement> Placements { get; }

    /// <summary>The height every model of this mission stands on.</summary>
    public double GroundHeight => _groundHeight ??= MedianPlacementHeight();

    /// <summary>
    /// The median height across this mission's placements, in metres; <c>0</c> when nothing is placed.
    /// </summary>
    private double MedianPlacementHeight()
    {
        if (Placements.Count == 0) return 0;
        double[] heights = new double[Placements.Count];
        for (int i = 0; i < heights.Length; i++) heights[i] = Placements[i].Position.Z;
        Array.Sort(heights);
        // Sorted heights are indexed at Length / 2, the upper middle for an even count, so no
        // averaging happens: heights 1, 2, 5, 9 give 5, and 1, 2, 5 give 2. The value is computed
        // once on first read of GroundHeight and cached.
        return heights[heights.Length / 2];
    }

    public IReadOnlyList<LadderPlacement> Ladders { get; }
    public int UnresolvedCount { get; }

    /// <summary>
    /// Placements the level has but this scene cannot stand anywhere.
    /// </summary>
    public int UnplacedCount { get; }
    public int AttachedCount { get; }

    /// <summary>
    /// Builds the scene for a loaded mission from its parsed level task tree.
    /// </summary>
    public static WorldScene Build(
        LoadedMission mission,
        GameTask levelRoot,
        MagicObjectRegistry? magic = null,
        IGarnoVikLogger? logger = null,
        VehiclePhysicsRegistry? vehiclePhysics = null,
        Func<int, string, string?>? destroyedModelArchiveName = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);

        IGarnoVikLogger timing = logger ?? NullLogger.Instance;

        // The level pack is searched last, so a model the level ships itself wins over the common
        // pack's copy of the same name.
        var byName = new Dictionary<string, (MtpInstance Instance, LoadedPack Pack, MefModel Model)>(
            StringComparer.OrdinalIgnoreCase);

        // Later packs overwrite earlier entries in byName, which is why the level pack comes
        // second: a level instance named like a common one replaces it for every lookup below.
        foreach (var pack in new[] { mission.CommonPack, mission.LevelPack })
        {
            foreach (var instance in pack.Instances)
            {
                // Instances whose model cannot be loaded never enter byName, so placements naming
                // them count as unresolved rather than failing the build.
                if (pack.TryGetModel(instance, out var model) && model is not null)
                {
                    byName[instance.Name] = (instance, pack, model);
                }
            }
        }

        var bound = new Dictionary<GameTask, List<(string Set, WorldObject Object)>>();

        if (magic is not null)
        {
            BindLightmapSets(levelRoot, mission, magic, bound);
        }

        var placements = new List<WorldPlacement>();
        var ladders = new List<LadderPlacement>();
        var trainBuilder = new TrainPlacementBuilder(byName);
        int unresolved = 0, withoutPosition = 0, attached = 0;

        foreach (GameTask task in levelRoot.Descendants())
        {
            if (task is not DeclaredTask declared) continue;
            string typeName = ((GameTask)declared).Type.Name;
            // Waypoints are not placed here; their segment meshes are added after the loop by
            // AddSplineSegments.
            if (string.Equals(typeName, SplineWaypointType, StringComparison.Ordinal)) continue;

            bound.TryGetValue(task, out var sets);
            // The names are materialised once because their index is the part number used for
            // orientation, camera posing and lightmap pairing below.
            string[] names = PlacedModelNames(declared).ToArray();

            TrainPlacementState? trainState = null;
            if (string.Equals(typeName, "Train", StringComparison.Ordinal))
            {
                trainState = trainBuilder.Place(declared, names);
            }

            int part = 0;
            foreach (string modelName in names)
            {
                // The part counter advances before any skip, so an unresolved or unpositioned part
                // still holds its index and later parts keep pairing with the right lightmap entry
                // and orientation.
                int thisPart = part++;

                if (!byName.TryGetValue(modelName, out var found))
                {
                    unresolved++;
                    continue;
                }

                // When TryCreate fails for a Wire, it falls through to the ordinary placement path
                // below; only a wire whose Stretch returns null is counted as having no position.
                if (string.Equals(typeName, "Wire", StringComparison.Ordinal)
                    && WireTransform.TryCreate(declared, found.Model, out WireTransform wire))
                {
                    MeshGeometry? bent = wire.Stretch(found.Model);
                    if (bent is null)
                    {
                        withoutPosition++;
                        continue;
                    }

                    placements.Add(new WorldPlacement(
                        wire.PositionMetres,
                        wire.Orientation,
                        found.Instance,
                        found.Pack,
                        found.Model,
                        $"wire:{task.Id}:{placements.Count}",
                        task,
                        string.Empty,
                        -1)
                    {
                        BentGeometry = bent,
                    });
                    continue;
                }

                Vector3d position;
                if (trainState is not null)
                {
                    // Train state positions are in engine units and are converted here; every
                    // placement position from now on is in metres.
                    position = trainState.Position / UnitsPerMetre;
                }
                else if (!TryGetPosition(declared, out position))
                {
                    // A task with no position parameter can still be placed if it is a Train whose
                    // railroad path yields a starting point; anything else counts as having no
                    // position.
                    RailroadPath? keyframePath = string.Equals(typeName, "Train", StringComparison.Ordinal)
                        ? RailroadPath.FromTrain(declared) : null;
                    Vector3d[] keyframePosition = new Vector3d[1];
                    if (keyframePath is null || !keyframePath.TryWalk(keyframePath.InitialPosition, default, keyframePosition.AsSpan()))
                    {
                        withoutPosition++;
                        continue;
                    }

                    position = keyframePosition[0] / UnitsPerMetre;
                }

                // Train placements take the builder's rotation for every part; other tasks derive
                // rotation per part, so camera holder and body can differ.
                Matrix3f orientation = trainState?.Orientation ?? WorldPlacementOrientation.PlacementOrientation(declared, thisPart);

                // A security camera's second part is the camera body, posed off its holder.
                bool isCameraLens = string.Equals(typeName, SecurityCameraType, StringComparison.Ordinal) && thisPart == 1;
                if (isCameraLens)
                {
                    // This runs after orientation is taken, so the lens uses the holder-based
                    // rotation while only its position is moved.
                    position = WorldPlacementOrientation.CameraLensPosition(declared, position, byName);
                }

                // A character stands on the terrain under it, not at its declared height.
                if (IsCharacterPlacement(declared))
                {
                    // The ground query works in engine units, so the metre position is scaled back
                    // up and the resulting height scaled down again. Without usable terrain or a
                    // hit, the declared height stays.
                    TerrainData? drop = mission.Terrain;
                    if (drop is not null && drop.IsUsable
                        && TerrainHeightQuery.TryGetGround(drop, position.X * UnitsPerMetre, position.Y * UnitsPerMetre,
                            position.Z * UnitsPerMetre, out TerrainGround grounded))
                    {
                        position = new Vector3d(position.X, position.Y, grounded.Height / UnitsPerMetre);
                    }
                }

                (string Set, WorldObject Object) lighting = sets is null || thisPart >= sets.Count ? default : sets[thisPart];

                WorldPlacement placement = new WorldPlacement(position, orientation,
                    found.Instance, found.Pack, found.Model, task.Name, task,
                    lighting.Set ?? string.Empty, lighting.Object?.LightmapIndex ?? -1);

                WorldSceneDiagnostics.LogPlacementVerification(timing, mission, declared, found.Instance.Name, position,
                    orientation, thisPart, trainState is not null, IsCharacterPlacement(declared), isCameraLens);

                if (isCameraLens
                    && declared.TryGetValue(SecurityCameraDestroyedModelParameter, out object? cameraDestroyed)
                    && cameraDestroyed is string cameraDestroyedName && cameraDestroyedName.Length > 0
                    && TryResolveDestroyedBinding(cameraDestroyedName, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? cameraBinding))
                {
                    placement = placement with { DestroyedReplacement = cameraBinding };
                }

                if (string.Equals(typeName, SwitchType, StringComparison.Ordinal))
                {
                    // Variants keep the SwitchModelParameters order, with null for any parameter
                    // that is missing or unresolved. The array is only attached when at least one
                    // resolved.
                    WorldModelBinding?[] variants = new WorldModelBinding?[SwitchModelParameters.Length];
                    bool any = false;
                    for (int p = 0; p < variants.Length; p++)
                    {
                        if (declared.TryGetValue(SwitchModelParameters[p], out object? v)
                            && v is string name && name.Length > 0
                            && TryResolveDestroyedBinding(name, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? b))
                        {
                            variants[p] = b;
                            any = true;
                        }
                    }
                    if (any) placement = placement with { Variants = variants };
                }

                if (string.Equals(typeName, AlarmLightType, StringComparison.Ordinal))
                {
                    WorldModelBinding?[] variants = new WorldModelBinding?[AlarmLightModelParameters.Length];
                    for (int p = 0; p < variants.Length; p++)
                    {
                        if (declared.TryGetValue(AlarmLightModelParameters[p], out object? v)
                            && v is string name && name.Length > 0
                            && TryResolveDestroyedBinding(name, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? b))
                        {
                            variants[p] = b;
                        }
                    }
                    // Unlike a switch, an alarm light always gets a variants array of two, even
                    // when both entries are null.
                    placement = placement with { Variants = variants };

                    if (declared.TryGetValue(AlarmLightDeadModelParameter, out object? dead)
                        && dead is string deadName && deadName.Length > 0
                        && TryResolveDestroyedBinding(deadName, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? deadBinding))
                    {
                        placement = placement with { DestroyedReplacement = deadBinding };
                    }
                }

                // The generic Destroyed model parameter only applies when nothing set a
                // replacement earlier, so the camera and alarm specific parameters take
                // precedence.
                if (placement.DestroyedReplacement is null
                    && declared.TryGetValue("Destroyed model", out object? destroyed)
                    && destroyed is string destroyedName && destroyedName.Length > 0
                    && TryResolveDestroyedBinding(destroyedName, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? destroyedBinding))
                {
                    placement = placement with { DestroyedReplacement = destroyedBinding };
                }

                // A car's destroyed mesh from its physics definition is the last fallback, looked
                // up by the resolved instance name rather than the declared model name.
                if (placement.DestroyedReplacement is null
                    && string.Equals(task.Type.Name, "Car", StringComparison.Ordinal)
                    && vehiclePhysics is not null
                    && vehiclePhysics.TryGetCar(placement.Instance.Name, out CarPhysicsDefinition car)
                    && car.DestroyedModel.Length > 0
                    && TryResolveDestroyedBinding(car.DestroyedModel, placement, mission, byName, destroyedModelArchiveName, out WorldModelBinding? carBinding))
                {
                    placement = placement with { DestroyedReplacement = carBinding };
                }

                placements.Add(placement);

                if (lighting.Object is not null)
                {
                    // Attachments are added to the same placements list directly after their host,
                    // and the orientation is passed twice as given.
                    attached += WorldAttachmentWalker.AddAttached(mission, timing, lighting.Object, position, orientation, orientation,
                        lighting.Set ?? string.Empty, task.Name, task, byName, magic, placements, ladders);
                }
                else if (magic is not null && WorldObject.TryBuild(modelName, new ModelResolver(mission.TryGetModel), magic, out WorldObject? standalone) && standalone is not null)
                {
                    attached += WorldAttachmentWalker.AddAttached(mission, timing, standalone, position, orientation, orientation,
                        string.Empty, task.Name, task, byName, magic, placements, ladders);
                }
            }
        }

        int splineAttached = TrainPlacementBuilder.AddSplineSegments(mission, levelRoot, byName, placements, timing);

        timing.Information(LogCategory,
            $"Scene: {placements.Count} placement(s) over {byName.Count} bound instance(s)" +
            $", {attached} attached{(splineAttached > 0 ? $", {splineAttached} spline segment(s)" : string.Empty)}" +
            $"{(unresolved > 0 ? $", {unresolved} unresolved" : string.Empty)}" +
            $"{(withoutPosition > 0 ? $", {withoutPosition} with no position" : string.Empty)}.");
        // Placements that were skipped as unresolved and those with no position are counted
        // separately; attached placements are in the list and also counted.
        return new WorldScene(mission, placements.AsReadOnly(), ladders.AsReadOnly(), unresolved, withoutPosition, attached);
    }

    // A destroyed or alternate model is bound from the placed instances first, then from the level's
    // and the common pack's archives, keeping the intact placement's instance under the new name.
    private static bool TryResolveDestroyedBinding(
        string modelName,
        WorldPlacement intact,
        LoadedMission mission,
        Dictionary<string, (MtpInstance Instance, LoadedPack Pack, MefModel Model)> byName,
        Func<int, string, string?>? archiveName,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out WorldModelBinding? binding)
    {
        if (byName.TryGetValue(modelName, out var found))
        {
            binding = new WorldModelBinding(found.Instance, found.Pack, found.Model);
            return true;
        }

        // The archive search order is the reverse of byName's, level pack first, so a level's own
        // archived destroyed mesh takes precedence over the common pack's.
        foreach (LoadedPack pack in new[] { mission.LevelPack, mission.CommonPack })
        {
            if (TryGetDestroyedArchiveModel(mission.Descriptor.Id, pack, modelName, archiveName, out MefModel? model) && model is not null)
            {
                // The intact placement's instance and pack are kept with only the name changed, so
                // the replacement inherits the intact instance's data and the intact pack even
                // when the mesh came from the other pack.
                MtpInstance instance = intact.Instance with { Name = modelName };
                binding = new WorldModelBinding(instance, intact.Pack, model);
                return true;
            }
        }

        binding = null;
        return false;
    }

    private static bool TryGetDestroyedArchiveModel(
        int missionId,
        LoadedPack pack,
        string modelName,
        Func<int, string, string?>? archiveName,
        out MefModel? model)
    {
        // The name is tried as given first; the archive-name callback is only consulted when that
        // misses, and a null callback or null result ends the search for this pack.
        if (pack.TryGetArchiveModel(modelName, out model)) return true;
        string? archived = archiveName?.Invoke(missionId, modelName);
        return archived is not null && pack.TryGetArchiveModel(archived, out model);
    }

    public static float TrainCouplingDistance(GarnoVik.Formats.World.MefModel model) => TrainPlacementBuilder.TrainCouplingDistance(model);
    public static float WheelRadius(GarnoVik.Formats.World.MefModel model) => TrainPlacementBuilder.WheelRadius(model);
    public static float TrainCouplingPivotFraction(GarnoVik.Formats.World.MefModel model) => TrainPlacementBuilder.TrainCouplingPivotFraction(model);

    // Every task that declares a lightmap set binds the world objects of its whole subtree to that set.
    private static void BindLightmapSets(
        GameTask levelRoot,
        LoadedMission mission,
        MagicObjectRegistry magic,
        Dictionary<GameTask, List<(string Set, WorldObject Object)>> bound)
    {
        foreach (GameTask task in levelRoot.Descendants())
        {
            // A task declares its set through a LightmapInfo child, and the set covers the task
            // itself as well as all its descendants.
            if (!TryGetLightmapSet(task, out string set)) continue;

            var candidates = new List<GameTask>();
            var names = new List<string>();
            foreach (GameTask subtree in Subtree(task))
            {
                if (subtree is not DeclaredTask decoratedSubtree) continue;
                // One candidate is added per model name, so candidates and names stay the same
                // length and BuildAll's results line up with them by index.
                foreach (string decoration in LightmapModelNames(decoratedSubtree))
                {
                    candidates.Add(subtree);
                    names.Add(decoration);
                }
            }

            IReadOnlyList<WorldObject?> objects =
                WorldObject.BuildAll(names, new ModelResolver(mission.TryGetModel), magic);
            for (int i = 0; i < objects.Count; i++)
            {
                WorldObject? lit = objects[i];
                // An unbuilt name keeps its slot as an empty entry so later parts still pair by index.
                if (!bound.TryGetValue(candidates[i], out List<(string Set, WorldObject Object)>? sets))
                {
                    bound[candidates[i]] = sets = new List<(string Set, WorldObject Object)>();
                }
                sets.Add(lit is null ? default((string Set, WorldObject Object)) : (set, lit));
            }
        }
    }

    private static bool TryGetLightmapSet(GameTask task, out string set)
    {
        foreach (GameTask child in task.Children)
        {
            if (child is not DeclaredTask declared
                || !string.Equals(((GameTask)declared).Type.Name, LightmapInfoType, StringComparison.Ordinal)
                || !declared.TryGetValue(LightmapFilenameParameter, out object? value)
                || value is not string name || name.Length == 0)
            {
                continue;
            }
            set = name;
            return true;
        }
        set = string.Empty;
        return false;
    }

    private static IEnumerable<GameTask> Subtree(GameTask task)
    {
        yield return task;
        foreach (GameTask descendant in task.Descendants()) yield return descendant;
    }

    /// <summary>
    /// Reads a task's position, in metres, from the first of <see cref="PositionParameters"/> that
    /// holds a vector.
    /// </summary>
    public static bool TryGetPosition(DeclaredTask task, out Vector3d position)
    {
        ArgumentNullException.ThrowIfNull(task);

        foreach (string name in PositionParameters)
        {
            // A parameter present but not holding a vector is passed over and the next name in the
            // priority list is tried.
            if (task.TryGetValue(name, out object? value) && value is Vector3d units)
            {
                position = ToMetres(units);
                return true;
            }
        }

        position = default;
        return false;
    }

    private static bool IsCharacterPlacement(DeclaredTask declared) =>
        IsCharacterTypeName(((GameTask)declared).Type.Name);

    internal static bool IsCharacterTypeName(string typeName) =>
        string.Equals(typeName, AiSoldierType, StringComparison.Ordinal)
        || string.Equals(typeName, AiSoldierFemaleType, StringComparison.Ordinal)
        || string.Equals(typeName, HumanPlayerType, StringComparison.Ordinal);

    /// <summary>
    /// Turns the three Euler angles of an <c>Orientation</c> parameter into a rotation the way the
    /// engine does.
    /// </summary>
    public static Matrix3f ToOrientation(Vector3f angles) => Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z);
}
