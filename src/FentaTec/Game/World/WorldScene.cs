using System.Collections.ObjectModel;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The instances a level places, joined to their loaded models, and the bounds to look at them over
/// (docs/architecture.md §4.1).
/// </summary>
/// <remarks>
/// The level envelope plus its two packages give the instance/model join. A <c>ModelName</c> may be
/// absent from both; those instances are reported, not rendered, as a model with no hull has no
/// geometry to show.
/// </remarks>
public sealed class WorldScene
{
    internal const string LogCategory = "World";

    /// <summary>
    /// Mission units per metre.
    /// </summary>
    /// <remarks>
    /// The map stores world coordinates in such units, so a positioned instance is placed in metres and
    /// only then composed with a model's own units. <c>UnitsPerMetre</c> is this reimplementation's
    /// placement of world space, not a value the file declares.
    /// </remarks>
    public const double UnitsPerMetre = 4096.0;

    /// <summary>The parameter in which a placing task names its model.</summary>
    public const string ModelParameter = "Model";

    /// <summary>The parameter in which a <c>SplineWaypointType</c> names its segment model.</summary>
    public const string SegmentModelParameter = "Segment Model";

    /// <summary>The <c>SplineWaypointType</c> a train follows its spline through.</summary>
    public const string SplineWaypointType = "SplineObjWaypoint";

    /// <summary>The <c>SplineObjType</c> that carries the two mandatory segment ends.</summary>
    public const string SplineObjType = "SplineObj";

    /// <summary>The security camera task type.</summary>
    public const string SecurityCameraType = "SCamera";
    public const string StationaryGunType = "StationaryGun";

    /// <summary>The parameter holding a <see cref="SecurityCameraType"/> camera's destroyed-state model.</summary>
    public const string SecurityCameraDestroyedModelParameter = "Camera Destroyed Model";
    public const string OrientationParameter = "Orientation";

    /// <summary>The models a <see cref="SecurityCameraType"/> camera places when its parameters name none.</summary>
    public static readonly IReadOnlyList<string> SecurityCameraModels = ["313_01_1", "313_02_1"];

    /// <summary>The parameters naming a <see cref="SecurityCameraType"/> camera's models, in placement order.</summary>
    public static readonly IReadOnlyList<string> SecurityCameraModelParameters = ["Holder Model", "Camera Model"];

    /// <summary>The task type a level MAP attaches to an instance that carries a lightmap atlas index.</summary>
    /// <remarks>
    /// <c>LightmapFilenameParameter</c> carries the atlas base name (docs/formats.md §4).
    /// </remarks>
    public const string LightmapInfoType = "LightmapInfo";

    /// <summary>The <c>LightmapInfoType</c> parameter holding the atlas base name.</summary>
    public const string LightmapFilenameParameter = "Filename";

    /// <summary>
    /// Renders a recovered mission-unit coordinate triple in metres.
    /// </summary>
    public static Vector3d ToMetres(Vector3d units)
    {
        // For example 4096 units on X become 1 metre, and 2048 become 0.5 metres.
        return new Vector3d(units.X / UnitsPerMetre, units.Y / UnitsPerMetre, units.Z / UnitsPerMetre);
    }

    /// <summary>
    /// Renders a coordinate triple in metres as mission units.
    /// </summary>
    public static Vector3d ToUnits(Vector3d metres)
    {
        return new Vector3d(metres.X * UnitsPerMetre, metres.Y * UnitsPerMetre, metres.Z * UnitsPerMetre);
    }

    /// <summary>
    /// Every model name a declared task places (docs/formats.md §"Gun holders and their guns",
    /// §"Security cameras").
    /// </summary>
    /// <remarks>
    /// Most tasks place their primary model named by a <c>Model</c> parameter; a
    /// <c>StationaryGunType</c> or <c>GunHolderType</c> without one places its holder through its
    /// <c>Holder model</c> parameter. Kept as an iterator so a task's first and second models alike stay
    /// reachable by the <see cref="Build"/> placement loop.
    /// </remarks>
    public static IEnumerable<string> PlacedModelNames(DeclaredTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        string? declaredModelName = null;
        if (task.TryGetValue(ModelParameter, out object? model) && model is string modelName &&
            modelName.Length > 0)
        {
            // An AmmoAmount pickup's Model astring carries its script id, not its geometry's name;
            // see docs/formats.md §"Ammo pickups".
            string scriptModel = AmmoPickupCatalog.ModelNameForScriptId(modelName);
            // An empty script-id lookup means the name is not a known script id, so the Model text
            // is used as the model name itself.
            declaredModelName = scriptModel.Length > 0 ? scriptModel : modelName;
            yield return declaredModelName;
        }
        // An ammo pickup's own script id may name a distinct geometry archive from whatever Model
        // names; placed after the declared model, and only when it differs from it.
        if (string.Equals(task.Type.Name, "AmmoPickup", StringComparison.Ordinal) &&
            task.TryGetValue("ID", out object? pickupId) && pickupId is string pickupIdString)
        {
            string activeModel = AmmoPickupCatalog.ModelNameForScriptId(pickupIdString);
            // The comparison ignores case to match the case-insensitive model join, so a
            // differently cased duplicate is not placed twice.
            if (activeModel is { Length: > 0 } && !string.Equals(declaredModelName, activeModel,
                    StringComparison.OrdinalIgnoreCase))
            {
                yield return activeModel;
            }
        }
        // A GenericPickup with no authored Model places the model its script id maps to; one whose
        // entry carries an authored Model keeps it.
        if (string.Equals(task.Type.Name, "GenericPickup", StringComparison.Ordinal) &&
            !task.TryGetValue(ModelParameter, out _) &&
            task.TryGetValue("ID", out object? genericPickupId) && genericPickupId is string genericPickupIdString)
        {
            string gunModel = AmmoPickupCatalog.ModelNameForScriptId(genericPickupIdString);
            if (gunModel is { Length: > 0 })
            {
                yield return gunModel;
            }
        }
        // Holder models only stand in when no Model was declared; a declared Model suppresses the
        // holder.
        if (declaredModelName is null &&
            (string.Equals(task.Type.Name, StationaryGunType, StringComparison.Ordinal) ||
             string.Equals(task.Type.Name, GunHolderType, StringComparison.Ordinal)) &&
            task.TryGetValue("Holder model", out object? holder) &&
            holder is string holderName && holderName.Length > 0)
        {
            yield return holderName;
        }
        if (declaredModelName is null &&
            string.Equals(task.Type.Name, StationaryGunType, StringComparison.Ordinal))
        {
            // A stationary gun with neither a Model nor a Holder model places the default holder model.
            if (!(task.TryGetValue("Holder model", out object? defaultHolderModel) &&
                  defaultHolderModel is string defaultHolderModelText && defaultHolderModelText.Length > 0))
            {
                yield return "456_13_1";
            }
        }
        if (string.Equals(task.Type.Name, SecurityCameraType, StringComparison.Ordinal))
        {
            // Each camera always yields exactly two names, holder then camera, falling back per
            // slot to the default model with the same index.
            for (int index = 0; index < SecurityCameraModelParameters.Count; index++)
            {
                string parameter = SecurityCameraModelParameters[index];
                if (task.TryGetValue(parameter, out object? value) &&
                    value is string name && name.Length > 0)
                {
                    yield return name;
                    continue;
                }
                yield return SecurityCameraModels[index];
            }
        }
        if (string.Equals(task.Type.Name, AlarmLightType, StringComparison.Ordinal) &&
            task.TryGetValue(SwitchModelParameter, out object? dormant) && dormant is string dormantName &&
            dormantName.Length > 0)
        {
            yield return dormantName;
        }
        if (string.Equals(task.Type.Name, SwitchType, StringComparison.Ordinal))
        {
            // A Switch always places its own "On model" (SwitchModelNameOf).
            yield return SwitchModelNameOf(task);
        }
        if (string.Equals(task.Type.Name, SplineWaypointType, StringComparison.Ordinal) &&
            task.TryGetValue(SegmentModelParameter, out object? segmentModel) &&
            segmentModel is string segmentModelName && segmentModelName.Length > 0 &&
            HasEarlierWaypointSibling(task))
        {
            // One segment per waypoint that follows an earlier waypoint under the same parent.
            yield return segmentModelName;
        }
    }

    /// <summary>
    /// The model a <c>Switch</c> task places — its own <c>On model</c> parameter when declared,
    /// otherwise the generic "switch" marker (docs/formats.md "Switch").
    /// </summary>
    public static string SwitchModelNameOf(DeclaredTask task)
    {
        if (task.TryGetValue(SwitchModelParameter, out object? value) &&
            value is string name && name.Length > 0)
        {
            return name;
        }
        return "switch";
    }

    /// <summary>
    /// The model names a task contributes to its lightmap host's textured objects; gun holders and
    /// stationary guns contribute none.
    /// </summary>
    private static IEnumerable<string> LightmapModelNames(DeclaredTask task)
    {
        if (string.Equals(task.Type.Name, StationaryGunType, StringComparison.Ordinal) ||
            string.Equals(task.Type.Name, GunHolderType, StringComparison.Ordinal))
        {
            // Guns and holders are excluded so they never consume a lightmap binding slot.
            yield break;
        }
        foreach (string name in PlacedModelNames(task))
        {
            yield return name;
        }
    }

    /// <summary>Whether a spline waypoint has another spline waypoint before it under the same parent.</summary>
    private static bool HasEarlierWaypointSibling(DeclaredTask waypoint)
    {
        GameTask? parent = waypoint.Parent;
        if (parent is null)
        {
            return false;
        }
        foreach (GameTask sibling in parent.Children)
        {
            // Only siblings before this waypoint count; reaching the waypoint itself ends the
            // search, so the first waypoint gets no segment.
            if (ReferenceEquals(sibling, waypoint))
            {
                return false;
            }
            if (sibling is DeclaredTask declared &&
                string.Equals(declared.Type.Name, SplineWaypointType, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The gun-holder task type (docs/formats.md "Gun holders and their guns"), which like
    /// <see cref="StationaryGunType"/> may name its model through a <c>Holder model</c> parameter.
    /// </summary>
    public const string GunHolderType = "AIStationaryGunHolder";

    public const string SwitchType = "Switch";

    /// <summary>The model-ordinal parameters a <see cref="SwitchType"/> task owns (docs/formats.md "Switch").</summary>
    public static readonly string[] SwitchModelParameters =
        new[] { "On model", "On pressed model", "Off model", "Off pressed model", "Destroyed model" };

    /// <summary>The parameter holding a <see cref="SwitchType"/> task's own explicit dormant model.</summary>
    public const string SwitchModelParameter = "On model";

    /// <summary>The alarm light task type (docs/formats.md "Alarm lights and sirens").</summary>
    public const string AlarmLightType = "AlarmLight";

    /// <summary>An alarm light's authored destroyed model (docs/formats.md "Alarm lights and sirens").</summary>
    public const string AlarmLightDeadModelParameter = "Destroyde model";

    /// <summary>The two model ordinals an alarm light owns, in hold order (docs/formats.md "Alarm lights and sirens").</summary>
    public static readonly string[] AlarmLightModelParameters =
        new[] { "On model", "Off model" };

    /// <summary>A positional siren's declared task type (docs/formats.md "Alarm lights and sirens").</summary>
    public const string SirenType = "Siren";

    /// <summary>The AI soldier task type.</summary>
    private const string AiSoldierType = "HumanSoldier";

    /// <inheritdoc cref="AiSoldierType"/>
    private const string AiSoldierFemaleType = "HumanSoldierFemale";

    /// <summary>The player-start task.</summary>
    private const string HumanPlayerType = "HumanPlayer";

    /// <summary>
    /// Whether a task places a character, whose position is dropped onto the terrain.
    /// </summary>
    private static bool IsCharacterPlacement(DeclaredTask declared)
        => IsCharacterTypeName(declared.Type.Name);

    internal static bool IsCharacterTypeName(string typeName)
        => string.Equals(typeName, AiSoldierType, StringComparison.Ordinal) ||
           string.Equals(typeName, AiSoldierFemaleType, StringComparison.Ordinal) ||
           string.Equals(typeName, HumanPlayerType, StringComparison.Ordinal);

    /// <summary>Where an instance's recovered position sits in a task's own parameters, in precedence order.</summary>
    /// <remarks>
    /// A script author writes one of these, and the editor exports it as authored
    /// (<c>docs/formats.md</c> "Exported authored positions").
    /// </remarks>
    public static readonly string[] PositionParameters =
        new[] { "Position", "Position start", "Start Position", "Holder Position" };

    private WorldScene(
        LoadedMission mission, IReadOnlyList<WorldPlacement> placements,
        IReadOnlyList<LadderPlacement> ladders, int unresolved, int unplaced, int attached)
    {
        Mission = mission;
        Placements = placements;
        Ladders = ladders;
        UnresolvedCount = unresolved;
        UnplacedCount = unplaced;
        AttachedCount = attached;
    }

    /// <summary>
    /// Wraps already-built placements as a scene — for a placement source other than the level's own
    /// instances (<see cref="MissionText.LoadedText.Placements"/>).
    /// </summary>
    public static WorldScene FromPlacements(LoadedMission mission, IReadOnlyList<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(placements);
        return new WorldScene(mission, placements, Array.Empty<LadderPlacement>(), 0, 0, 0);
    }

    /// <summary>
    /// This scene with its placements swapped for a caller-prepared list — the live editor's per-frame
    /// swap of an edit's posed placements in (<see cref="WorldRoot.MovePlacement"/>,
    /// <see cref="WorldRoot.SetSelection"/>). Every other detail of this scene (mission, ladders, count
    /// pass-throughs) is kept as-is.
    /// </summary>
    public WorldScene WithPlacements(IReadOnlyList<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        return new WorldScene(Mission, placements, Ladders, UnresolvedCount, UnplacedCount, AttachedCount);
    }

    /// <summary>The loaded mission these were built from.</summary>
    public LoadedMission Mission { get; }

    /// <summary>The instances that placed, in the level's own declaration order.</summary>
    public IReadOnlyList<WorldPlacement> Placements { get; }

    /// <summary>
    /// The median placement height, the only level reference the scene carries (undocumented).
    /// </summary>
    public double GroundHeight
    {
        get
        {
            // The median is computed once and cached; later changes to Placements cannot occur
            // because the list is fixed at construction, so the cache never goes stale.
            return _groundHeight ??= MedianPlacementHeight();
        }
    }

    /// <summary>The cached <see cref="GroundHeight"/>, or null before first use.</summary>
    private double? _groundHeight;

    /// <summary>
    /// The median of the placement heights.
    /// </summary>
    private double MedianPlacementHeight()
    {
        if (Placements.Count == 0)
        {
            // An empty scene reports a ground height of zero rather than failing on an empty
            // array.
            return 0.0;
        }
        double[] heights = new double[Placements.Count];
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i] = Placements[i].Position.Z;
        }
        Array.Sort(heights);
        // For an even count this takes the upper of the two middle heights rather than averaging
        // them; with heights 1, 2, 3, 4 it returns 3.
        return heights[heights.Length / 2];
    }

    /// <summary>
    /// Every ladder this level places, in reach order — measurable regardless of whether its renderable
    /// geometry resolved (<see cref="WorldAttachmentWalker.AddAttached"/>,
    /// docs/formats.md "Ladders").
    /// </summary>
    public IReadOnlyList<LadderPlacement> Ladders { get; }

    /// <summary>Instances whose model resolved to nothing, or to geometry that would not decode.</summary>
    public int UnresolvedCount { get; }

    /// <summary>Instances whose model resolved but that had no position to place at, or whose wire would not stretch.</summary>
    public int UnplacedCount { get; }

    /// <summary>
    /// Attached children placed — a weapon, a switch plate, a MagicType's own render parent among them; these are
    /// not instances, so they are not a face of the instance/model join.
    /// </summary>
    public int AttachedCount { get; }

    /// <summary>
    /// Builds the scene from a loaded mission and the level's decoded declaration tree.
    /// </summary>
    /// <param name="mission">The mission the tree was loaded against.</param>
    /// <param name="levelRoot">
    /// The level's declared instances — <see cref="ScriptWorldReader.ReadLevel"/>'s result.
    /// </param>
    /// <param name="magic">
    /// The level's declared magics (<see cref="MagicObjectRegistry.Build(GameTask)"/>), its model names
    /// resolving through the loaded packages; an instance whose MagicType is declared attaches that
    /// magic's parts at their loadmap slots. Null binds no lightmap sets and attaches no magic render
    /// children.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="mission"/> or <paramref name="levelRoot"/> is null.</exception>
    public static WorldScene Build(
        LoadedMission mission, GameTask levelRoot, MagicObjectRegistry? magic = null,
        IFentaTecLogger? logger = null, VehiclePhysicsRegistry? vehiclePhysics = null,
        Func<int, string, string?>? destroyedModelArchiveName = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);
        logger ??= NullLogger.Instance;

        // Both packages, since a level's instances name their models across both (docs/formats.md §4); a
        // level's own copy wins over the common one when a tree ever carries both.
        var byName = new Dictionary<string, (MtpInstance Instance, LoadedPack Pack, MefModel Model)>(
            StringComparer.OrdinalIgnoreCase);
        // Common pack is walked first and the level pack second, so a name present in both ends up
        // bound to the level pack's entry by overwrite.
        foreach (LoadedPack pack in new[] { mission.CommonPack, mission.LevelPack })
        {
            foreach (MtpInstance instance in pack.Instances)
            {
                // Instances whose model does not load are left out of the join entirely, so any
                // task naming them counts as unresolved later.
                if (pack.TryGetModel(instance, out MefModel? model) && model is not null)
                {
                    byName[instance.Name] = (instance, pack, model);
                }
            }
        }

        var byHost = new Dictionary<GameTask, List<(string Set, WorldObject Object)>>();
        if (magic is not null)
        {
            // Without a magic registry no host receives lightmap bindings, so every placement gets
            // an empty set and a lightmap index of -1.
            BindLightmapSets(levelRoot, mission, magic, byHost);
        }
        var placed = new List<WorldPlacement>();
        var ladders = new List<LadderPlacement>();
        int unresolved = 0;
        int unplaced = 0;
        int attached = 0;
        var trains = new TrainPlacementBuilder(byName);
        foreach (GameTask task in levelRoot.Descendants())
        {
            if (task is not DeclaredTask declared)
            {
                continue;
            }
            // Waypoints are skipped here even though PlacedModelNames yields their segment model,
            // so a segment is never placed twice.
            if (string.Equals(declared.Type.Name, SplineWaypointType, StringComparison.Ordinal))
            {
                // A spline waypoint's segments are placed by the spline-segment pass after this loop.
                continue;
            }
            byHost.TryGetValue(task, out List<(string Set, WorldObject Object)>? bindings);
            // The names are materialised once because the index i is used both to pick a lightmap
            // binding and to tell a camera's holder from its lens.
            string[] names = PlacedModelNames(declared).ToArray();
            TrainPlacementState? chassisState = null;
            if (string.Equals(declared.Type.Name, "Train", StringComparison.Ordinal))
            {
                // A train's position and orientation come from its carriage chain (docs/formats.md "Trains").
                TrainPlacementState? state = trains.Place(declared, names);
                // A null state leaves the train to fall back on its authored position or its
                // railroad path below.
                if (state is not null)
                {
                    chassisState = state;
                }
            }
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (!byName.TryGetValue(name, out (MtpInstance Instance, LoadedPack Pack, MefModel Model) source))
                {
                    unresolved++;
                    continue;
                }

                // A wire that cannot build a transform falls through to ordinary placement; only a
                // wire whose stretch fails is counted as unplaced.
                if (string.Equals(declared.Type.Name, "Wire", StringComparison.Ordinal) &&
                    WireTransform.TryCreate(declared, source.Model, out WireTransform wire))
                {
                    MeshGeometry? bent = wire.Stretch(source.Model);
                    if (bent is null)
                    {
                        unplaced++;
                        continue;
                    }
                    // The identifier includes the running placement count so several wires under
                    // one task still get distinct names.
                    placed.Add(new WorldPlacement(
                        wire.PositionMetres, wire.Orientation,
                        source.Instance, source.Pack, source.Model,
                        $"wire:{task.Id}:{placed.Count}", task)
                    { BentGeometry = bent });
                    continue;
                }

                Vector3d position;
                if (chassisState is not null)
                {
                    // The chassis state is in mission units, so it is divided down to metres here
                    // like any authored position.
                    position = chassisState.Position / UnitsPerMetre;
                }
                else if (!TryGetPosition(declared, out position))
                {
                    // Only a Train with no position parameter tries its railroad; any other type
                    // with no position is counted as unplaced.
                    RailroadPath? railroad = string.Equals(declared.Type.Name, "Train", StringComparison.Ordinal)
                        ? RailroadPath.FromTrain(declared) : null;
                    var walked = new Vector3d[1];
                    if (railroad is null || !railroad.TryWalk(railroad.InitialPosition, ReadOnlySpan<float>.Empty, walked))
                    {
                        unplaced++;
                        continue;
                    }
                    // The walked point is in mission units; for example a walked X of 8192 places
                    // at 2 metres.
                    position = walked[0] / UnitsPerMetre;
                }
                Matrix3f orientation = chassisState is not null
                    ? chassisState.Orientation
                    : WorldPlacementOrientation.PlacementOrientation(declared, i);

                // Index 1 is the camera model, since the holder is always yielded first for a
                // security camera.
                if (string.Equals(declared.Type.Name, SecurityCameraType, StringComparison.Ordinal) && i == 1)
                {
                    position = WorldPlacementOrientation.CameraLensPosition(declared, position, byName);
                }

                bool characterPose = IsCharacterPlacement(declared);
                var terrain = mission.Terrain;
                // The ground query works in mission units, so the metre position is scaled back up
                // and the resulting height scaled down again; only the height changes, X and Y
                // stay as placed.
                if (characterPose && terrain is not null && terrain.IsUsable &&
                    TerrainHeightQuery.TryGetGround(
                        terrain, position.X * UnitsPerMetre, position.Y * UnitsPerMetre,
                        position.Z * UnitsPerMetre, out TerrainGround contact))
                {
                    position = new(
                        position.X, position.Y, contact.Height / UnitsPerMetre);
                }

                (string? Set, WorldObject? Object) bound =
                    i < (bindings?.Count ?? 0) ? bindings![i] : default;
                var worldObject = new WorldPlacement(
                    position, orientation, source.Instance, source.Pack, source.Model,
                    task.Name, task, bound.Set ?? string.Empty, bound.Object?.LightmapIndex ?? -1);
                WorldSceneDiagnostics.LogPlacementVerification(
                    logger, mission, declared, source.Instance.Name, position, orientation, i,
                    chassisState is not null, characterPose,
                    string.Equals(declared.Type.Name, SecurityCameraType, StringComparison.Ordinal) && i == 1);
                // The camera's destroyed model attaches only to the lens, not to the holder.
                if (string.Equals(declared.Type.Name, SecurityCameraType, StringComparison.Ordinal) && i == 1 &&
                    declared.TryGetValue(SecurityCameraDestroyedModelParameter, out object? destroyed) &&
                    destroyed is string destroyedModel && destroyedModel.Length > 0 &&
                    TryResolveDestroyedBinding(destroyedModel, worldObject, mission, byName,
                        destroyedModelArchiveName, out WorldModelBinding? destroyedBinding))
                {
                    worldObject = worldObject with { DestroyedReplacement = destroyedBinding };
                }
                if (string.Equals(declared.Type.Name, SwitchType, StringComparison.Ordinal))
                {
                    // The array keeps one slot per SwitchModelParameters entry in the same order,
                    // with null for any variant that is absent or fails to resolve.
                    WorldModelBinding?[] variants = new WorldModelBinding?[SwitchModelParameters.Length];
                    bool any = false;
                    for (int letter = 0; letter < variants.Length; letter++)
                    {
                        if (!declared.TryGetValue(SwitchModelParameters[letter], out object? value) ||
                            value is not string variantName || variantName.Length == 0 ||
                            !TryResolveDestroyedBinding(variantName, worldObject, mission, byName,
                                destroyedModelArchiveName, out WorldModelBinding? binding))
                        {
                            continue;
                        }
                        variants[letter] = binding;
                        any = true;
                    }
                    // Variants stay unset when no switch variant resolved, so callers can tell a
                    // switch with none from one with some.
                    if (any)
                    {
                        worldObject = worldObject with { Variants = variants };
                    }
                }
                if (string.Equals(declared.Type.Name, AlarmLightType, StringComparison.Ordinal))
                {
                    WorldModelBinding?[] variants = new WorldModelBinding?[AlarmLightModelParameters.Length];
                    for (int phase = 0; phase < variants.Length; phase++)
                    {
                        if (!declared.TryGetValue(AlarmLightModelParameters[phase], out object? value) ||
                            value is not string variantName || variantName.Length == 0 ||
                            !TryResolveDestroyedBinding(variantName, worldObject, mission, byName,
                                destroyedModelArchiveName, out WorldModelBinding? binding))
                        {
                            continue;
                        }
                        variants[phase] = binding;
                    }
                    // Unlike switches, an alarm light always gets a variants array, even if every
                    // slot is null.
                    worldObject = worldObject with { Variants = variants };
                    if (declared.TryGetValue(AlarmLightDeadModelParameter, out object? dead) &&
                        dead is string deadName && deadName.Length > 0 &&
                        TryResolveDestroyedBinding(deadName, worldObject, mission, byName,
                            destroyedModelArchiveName, out WorldModelBinding? deadBinding))
                    {
                        worldObject = worldObject with { DestroyedReplacement = deadBinding };
                    }
                }
                // This generic parameter applies only when no type-specific destroyed model
                // already resolved, so the camera and alarm-light choices take precedence.
                if (worldObject.DestroyedReplacement is null &&
                    declared.TryGetValue("Destroyed model", out object? genericDestroyed) &&
                    genericDestroyed is string genericName && genericName.Length > 0 &&
                    TryResolveDestroyedBinding(genericName, worldObject, mission, byName,
                        destroyedModelArchiveName, out WorldModelBinding? genericBinding))
                {
                    worldObject = worldObject with { DestroyedReplacement = genericBinding };
                }
                // A car's destroyed model comes from its vehicle physics definition, keyed by its
                // instance name.
                if (worldObject.DestroyedReplacement is null &&
                    string.Equals(declared.Type.Name, "Car", StringComparison.Ordinal) &&
                    vehiclePhysics is not null &&
                    vehiclePhysics.TryGetCar(worldObject.Instance.Name, out CarPhysicsDefinition carPhysics) &&
                    carPhysics.DestroyedModel.Length > 0 &&
                    TryResolveDestroyedBinding(carPhysics.DestroyedModel, worldObject, mission, byName,
                        destroyedModelArchiveName, out WorldModelBinding? carDestroyedBinding))
                {
                    worldObject = worldObject with { DestroyedReplacement = carDestroyedBinding };
                }

                // The placement is added before its attachments so attached children follow their
                // parent in the list.
                placed.Add(worldObject);
                if (bound.Object is { } p)
                {
                    // Rotation is passed twice because the host's orientation also serves as the
                    // initial parent orientation for the walk.
                    attached += WorldAttachmentWalker.AddAttached(
                        mission, logger, p, position, orientation, orientation, bound.Set ?? string.Empty,
                        declared.Name, declared, byName, magic, placed, ladders);
                }
                else if (magic is not null && WorldObject.TryBuild(
                             name, new ModelResolver(mission.TryGetModel),
                             magic, out WorldObject? own) && own is not null)
                {
                    // This model name is also one of the level's own declared magics — its own
                    // MagicPart render children attach.
                    attached += WorldAttachmentWalker.AddAttached(
                        mission, logger, own, position, orientation, orientation,
                        string.Empty, declared.Name, declared, byName, magic, placed, ladders);
                }
            }
        }
        // Spline segments are added after every other placement, so they come last in the list
        // regardless of declaration order.
        int splineSegments = TrainPlacementBuilder.AddSplineSegments(
            mission, levelRoot, byName, placed, logger);

        FentaTecLoggerExtensions.Information(logger, LogCategory,
            $"Scene: {placed.Count} placement(s) over {byName.Count} bound instance(s)" +
            $", {attached} attached" +
            (splineSegments > 0 ? $", {splineSegments} spline segment(s)" : string.Empty) +
            (unresolved > 0 ? $", {unresolved} unresolved" : string.Empty) +
            (unplaced > 0 ? $", {unplaced} with no position" : string.Empty) + ".");
        return new WorldScene(
            mission, new ReadOnlyCollection<WorldPlacement>(placed),
            new ReadOnlyCollection<LadderPlacement>(ladders), unresolved, unplaced, attached);
    }

    /// <summary>
    /// Resolves a declared destroyed-state model to an independent render binding — through the
    /// bound instances first, then the level and common packs' own archives (<c>documented.md</c>
    /// "the camera's own destroyed-state model path is not a pure rename").
    /// </summary>
    private static bool TryResolveDestroyedBinding(
        string modelName, WorldPlacement intact,
        LoadedMission mission, Dictionary<string, (MtpInstance Instance, LoadedPack Pack, MefModel Model)> byName,
        Func<int, string, string?>? archiveName, out WorldModelBinding? binding)
    {
        // A bound instance is preferred because it carries its own instance and pack, not a
        // renamed copy of the intact one.
        if (byName.TryGetValue(modelName, out (MtpInstance Instance, LoadedPack Pack, MefModel Model) destroyed))
        {
            binding = new WorldModelBinding(destroyed.Instance, destroyed.Pack, destroyed.Model);
            return true;
        }
        // The level pack is searched before the common pack here, the reverse of the join order,
        // so a level archive model wins.
        foreach (LoadedPack pack in new[] { mission.LevelPack, mission.CommonPack })
        {
            if (TryGetDestroyedArchiveModel(mission.Descriptor.Id, pack, modelName, archiveName, out MefModel? model) &&
                model is not null)
            {
                // An archive-only model has no instance of its own, so the intact instance is
                // copied under the destroyed name and its pack is kept.
                MtpInstance destroyedInstance = intact.Instance with { Name = modelName };
                binding = new WorldModelBinding(destroyedInstance, intact.Pack, model);
                return true;
            }
        }
        binding = null;
        return false;
    }

    /// <summary>
    /// The pack's archive model under the declared name as spelled, then under the archive name the
    /// caller maps this mission and model to, when one is known (<c>documented.md</c>).
    /// </summary>
    private static bool TryGetDestroyedArchiveModel(
        int missionId, LoadedPack pack, string modelName,
        Func<int, string, string?>? archiveName, out MefModel? model)
    {
        if (pack.TryGetArchiveModel(modelName, out model))
        {
            return true;
        }
        // The mapped name is tried only after the spelled name misses, and a null mapping or
        // missing callback gives up.
        string? archivedName = archiveName?.Invoke(missionId, modelName);
        return archivedName is not null && pack.TryGetArchiveModel(archivedName, out model);
    }

    /// <summary>
    /// The train carriage coupling distance in metres (see docs/formats.md "Train carriage coupling").
    /// </summary>
    public static float TrainCouplingDistance(MefModel model)
        => TrainPlacementBuilder.TrainCouplingDistance(model);

    /// <summary>Car wheel roll radius in metres (see docs/formats.md "Vehicle wheel roll radius contract").</summary>
    public static float WheelRadius(MefModel model)
        => TrainPlacementBuilder.WheelRadius(model);

    /// <summary>Train carriage coupling pivot fraction (see docs/formats.md "Train carriage coupling pivot fraction").</summary>
    public static float TrainCouplingPivotFraction(MefModel model)
        => TrainPlacementBuilder.TrainCouplingPivotFraction(model);

    /// <summary>
    /// Attaches each lightmapped instance's textured object to its own host
    /// (<c>docs/formats.md</c> §4, <c>igiInstanceManager::LightmapTexturingInit</c>), binding each object
    /// in the instance's own magic order so it renders its own atlas set.
    /// </summary>
    private static void BindLightmapSets(
        GameTask levelRoot, LoadedMission mission, MagicObjectRegistry magic,
        Dictionary<GameTask, List<(string Set, WorldObject Object)>> bound)
    {
        foreach (GameTask host in levelRoot.Descendants())
        {
            if (!TryGetLightmapSet(host, out string set))
            {
                continue;
            }
            var hosts = new List<GameTask>();
            var names = new List<string>();
            // The host itself is included, so a host that also places models is bound before its
            // descendants.
            foreach (GameTask under in Subtree(host))
            {
                if (under is not DeclaredTask declared)
                {
                    continue;
                }
                foreach (string name in LightmapModelNames(declared))
                {
                    // hosts and names grow together, one entry per model name, so index i in the
                    // built objects maps back to its task.
                    hosts.Add(under);
                    names.Add(name);
                }
            }
            IReadOnlyList<WorldObject?> objects = WorldObject.BuildAll(
                names, new ModelResolver(mission.TryGetModel), magic);
            for (int i = 0; i < objects.Count; i++)
            {
                WorldObject? textured = objects[i];
                if (!bound.TryGetValue(hosts[i], out List<(string Set, WorldObject Object)>? list))
                {
                    bound[hosts[i]] = list = new List<(string Set, WorldObject Object)>();
                }
                // A name that builds no object keeps its position with an empty binding, so later
                // bindings for that task stay at their own positions.
                if (textured is null)
                {
                    list.Add(default);
                    continue;
                }
                list.Add((set, textured));
            }
        }
    }

    /// <summary>The atlas base name a <see cref="LightmapInfoType"/> task child of <paramref name="task"/> declares, if any.</summary>
    private static bool TryGetLightmapSet(GameTask task, out string set)
    {
        // The first LightmapInfo child with a non-empty filename wins; later ones are ignored.
        foreach (GameTask child in task.Children)
        {
            if (child is DeclaredTask declared &&
                string.Equals(declared.Type.Name, LightmapInfoType, StringComparison.Ordinal) &&
                declared.TryGetValue(LightmapFilenameParameter, out object? filename) &&
                filename is string name && name.Length > 0)
            {
                set = name;
                return true;
            }
        }
        set = string.Empty;
        return false;
    }

    private static IEnumerable<GameTask> Subtree(GameTask task)
    {
        yield return task;
        foreach (GameTask child in task.Descendants())
        {
            yield return child;
        }
    }

    /// <summary>
    /// Where <paramref name="task"/>'s instance sits, in metres, from its own authored position
    /// (<see cref="PositionParameters"/>).
    /// </summary>
    /// <remarks>
    /// <c>Position</c>, <c>Position start</c>, <c>Start Position</c> and <c>Holder Position</c> are each a
    /// script author's own hand- or editor-written coordinates (documented.md "Exported authored
    /// positions"); the first one present wins.
    /// </remarks>
    /// <returns>True when a position parameter carried a position; false otherwise.</returns>
    public static bool TryGetPosition(DeclaredTask task, out Vector3d position)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The order of PositionParameters is the precedence; the first parameter holding a
        // Vector3d wins and any with another value type is passed over.
        foreach (string parameter in PositionParameters)
        {
            if (task.TryGetValue(parameter, out object? value) && value is Vector3d units)
            {
                position = ToMetres(units);
                return true;
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Angles in a map file are degrees, stored as a float 3-vector (<c>docs/formats.md</c> "Common
    /// instance parameters"); this reads them as engine/M4 euler degrees XYZ extrinsic
    /// <c>Rz(Z)·Ry(Y)·Rx(X)</c>, row-major <c>[r0,r1,r2]</c> = <c>[m11,m12,m13]</c>,
    /// <c>[m21,m22,m23]</c>, <c>[m31,m32,m33]</c> — the same matrix
    /// <see cref="Matrix3f.FromEngineEulerAngles"/> builds.
    /// </summary>
    public static Matrix3f ToOrientation(Vector3f angles) =>
        Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z);
}
