/*
 * Walks a tree of mission tasks and turns declared tasks of recognised kinds into registered world
 * interactions, generators and radios. Each collector recurses through task.Children. Collect maps
 * the task's type name to an interaction kind, derives anchor, stop point, marker, orientation and
 * per-kind data from authored fields and loaded models, then wires live callbacks to elevators,
 * expressions and script variables. The registry, variable store and expression runtime are
 * captured in closures, so the values they supply are read whenever the game later invokes those
 * callbacks, not during collection. ModelsByName builds the case-insensitive model lookup that
 * Collect takes.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Scripting.Runtime;
using Ai = FentaTec.Game.Ai;

namespace FentaTec.Game.World;

internal static partial class WorldInteractionCollector
{
    /// <summary>
    /// Recurses into every child whether or not the current task produced an interaction, so
    /// interactions nested under unrecognised tasks are still found; elevators may be null, in
    /// which case no elevator offsets or switch press handler are attached.
    /// </summary>
    internal static void Collect(
        GameTask task,
        WorldInteractionRegistry registry,
        IReadOnlyDictionary<string, MefModel> models,
        DoorRegistry doors,
        ScriptVarRegistry variables,
        LevelExpressionRuntime expressions,
        ElevatorRegistry? elevators)
    {
        if (task is DeclaredTask declared &&
            TypeOf(task.Type.Name) is { } type)
        {
            // The authored task position, kept separately because anchor may later be shifted by a
            // model vertex or replaced by wire endpoints while TaskPosition and the marker still
            // use this value.
            var position = PositionOf(declared, type);
            var anchor = position;
            // Without a "Stop position" field the stop point equals the unshifted anchor, which
            // gives a zero-length wire span below.
            var stopPosition = DeclaredTaskValues.Vector(declared, "Stop position", anchor);
            var facing = FacingOf(declared);
            var orientation = OrientationOf(declared);
            // Terminal-style kinds read their anchor from magic vertex 1 of the model, every other
            // kind from vertex 0.
            var magicIndex = type is InteractionActivateType.Terminal or
                InteractionActivateType.SafehouseTerminal or
                InteractionActivateType.SafehouseDiary
                ? 1
                : 0;
            var modelName = ModelNameOf(declared, type);
            WireTransform? authoredWire = null;
            // A wire whose model is loaded and fits takes its anchor and stop from the fitted
            // cable ends; otherwise an editor-only fit is tried, which records the transform but
            // leaves anchor and stop at the authored start and stop positions.
            if (type == InteractionActivateType.Wire &&
                models.TryGetValue(modelName, out var wireModel) &&
                WireTransform.TryCreate(declared, wireModel, out var fittedWire))
            {
                authoredWire = fittedWire;
                anchor = fittedWire.CableStart;
                stopPosition = fittedWire.CableEnd;
            }
            else if (type == InteractionActivateType.Wire &&
                WireTransform.TryCreate(declared, out var editorWire))
            {
                authoredWire = editorWire;
            }
            // Wires and fences skip the vertex shift because their geometry comes from the wire
            // fit or the fence bounds instead.
            if (type is not InteractionActivateType.Wire and
                not InteractionActivateType.Fence &&
                models.TryGetValue(modelName, out var model) &&
                model.TryGetMagicVertex(magicIndex, out var magic))
            {
                // The model-local magic vertex is rotated by the transposed orientation into world
                // axes before being added, so a rotated model still anchors on the same point of
                // its mesh.
                var orientedMagic = orientation.Transposed().Transform(magic);
                anchor += new Vector3d(
                    orientedMagic.X,
                    orientedMagic.Y,
                    orientedMagic.Z);
            }
            // Finds the first placed door whose Task equals this task; a door task with no
            // matching entry gets null and, in BindVariables, no door variables.
            PlacedDoor? door = type == InteractionActivateType.Door
                ? doors.Doors.FirstOrDefault(candidate => candidate.Task == task)
                : null;
            // Authored angles default to 25 up, -25 down and 90 sideways; the ammo count is
            // truncated toward zero by the int cast, and -1 is used when unset.
            var gun = type == InteractionActivateType.StationaryGun
                ? new Ai.AiStationaryGun(
                    task.Id,
                    position,
                    orientation,
                    DeclaredTaskValues.RealFromNumber(declared, "Max up angle", 25f),
                    DeclaredTaskValues.RealFromNumber(declared, "Max down angle", -25f),
                    DeclaredTaskValues.RealFromNumber(declared, "Max sideways angle", 90f),
                    DeclaredTaskValues.TextOrFallback(declared, "Weapon ID", "WEAPON_ID_M2HB"),
                    (int)DeclaredTaskValues.RealFromNumber(declared, "Ammo", -1f))
                : null;
            // The mount point needs at least two magic vertices and comes from index 1, while the
            // seat below needs only one and comes from index 0, so a one-vertex model gets a seat
            // but no mount.
            if (gun is not null &&
                models.TryGetValue(modelName, out var gunModel) &&
                gunModel.MagicVertexCount >= 2 &&
                gunModel.TryGetMagicVertex(1, out var mountVertex))
            {
                gun.MountVertex = mountVertex;
            }
            if (gun is not null &&
                models.TryGetValue(modelName, out var gunPivotModel) &&
                gunPivotModel.MagicVertexCount >= 1 &&
                gunPivotModel.TryGetMagicVertex(0, out var seatVertex))
            {
                gun.SeatVertex = seatVertex;
            }
            // Non-fence kinds, and fences whose model is missing, get the default value, so the
            // min, max and valid flag passed on come from that default.
            var fenceBounds = type == InteractionActivateType.Fence &&
                models.TryGetValue(modelName, out var fenceModel)
                    ? BoundsOf(fenceModel)
                    : default;
            // The marker is computed from the authored position, not the shifted anchor; the
            // anchor is only its fallback when there is no model or no valid bounds.
            var (markerPosition, markerOffset) =
                MarkerOf(position, orientation, anchor, models, modelName);
            // Trailing arguments are -1 for kinds that do not use the "Task ID to place" or
            // "Activate Anim" fields.
            var item = new WorldInteraction(
                declared,
                type,
                anchor,
                stopPosition,
                orientation,
                facing,
                DurationOf(declared, type),
                SpriteOf(declared, type),
                door,
                DeclaredTaskValues.BoolStrict(declared, "Pickable"),
                gun,
                fenceBounds.Min,
                fenceBounds.Max,
                fenceBounds.Valid,
                markerPosition,
                markerOffset,
                type == InteractionActivateType.PlaceExplosive
                    ? DeclaredTaskValues.IntTruncating(declared, "Task ID to place", -1)
                    : -1,
                type is InteractionActivateType.SafehouseTerminal or
                    InteractionActivateType.SafehouseDiary
                    ? DeclaredTaskValues.IntTruncating(declared, "Activate Anim", -1)
                    : -1)
            {
                IsDestructable = type == InteractionActivateType.Switch &&
                    DeclaredTaskValues.BoolStrict(declared, "Destructable"),
                IsExplodable = type is InteractionActivateType.SafehouseTerminal or
                    InteractionActivateType.SafehouseDiary &&
                    DeclaredTaskValues.BoolStrict(declared, "Explodable"),
                TaskPosition = position,
                WireOriginAuthored = authoredWire?.PositionUnits ?? Vector3d.Lerp(anchor, stopPosition, 0.5),
                WireStartLocalY = authoredWire?.CableStartLocalY ?? -(stopPosition - anchor).Length * 0.5,
                WireEndLocalY = authoredWire?.CableEndLocalY ?? (stopPosition - anchor).Length * 0.5,
                FenceSpan = type == InteractionActivateType.Fence &&
                    models.TryGetValue(modelName, out var spanModel) &&
                    spanModel.TryGetMagicVertex(0, out var left) &&
                    spanModel.TryGetMagicVertex(1, out var right)
                        ? (left.X, right.X)
                        : null
            };
            // Reads registry.Sounds at each call through a null-conditional, so sounds are dropped
            // while no handler is set and a handler assigned later is still used.
            item.Sounds = sound => registry.Sounds?.Invoke(sound);
            if (elevators is not null)
            {
                // The dynamic offset is asked for on every call, letting the interaction follow a
                // moving elevator rather than a snapshot taken at load.
                item.SetDynamicOffset(() =>
                    elevators.GetCurrentDisplacementInUnits(item.Task));
                // When a blended displacement is available it is scaled by 4096; otherwise the
                // unblended current displacement in units is used.
                item.SetPresentedOffset(blend =>
                    elevators.TryGetDisplacement(item.Task, blend, true, out var offset)
                        ? offset * 4096d
                        : elevators.GetCurrentDisplacementInUnits(item.Task));
                if (type == InteractionActivateType.Switch)
                    item.SetPressHandler(() => elevators.RequestFromSwitch(item.Task));
            }
            // "On Expression" takes precedence, then "On", then an empty string, which ByteSlot
            // turns into a null condition.
            var onExpression = DeclaredTaskValues.TextOrFallback(
                declared,
                "On Expression",
                DeclaredTaskValues.TextOrFallback(declared, "On", string.Empty));
            var lockedExpression = DeclaredTaskValues.TextOrFallback(declared, "Locked expression", string.Empty);
            var openExpression = DeclaredTaskValues.TextOrFallback(declared, "Open door expression", string.Empty);
            var closeExpression = DeclaredTaskValues.TextOrFallback(declared, "Close door expression", string.Empty);
            var fenceExpression = DeclaredTaskValues.TextOrFallback(declared, "Electric Expression", string.Empty);
            // The exploded flag is looked up by the task's name plus ".isExploded" each time; a
            // missing variable or a value of zero counts as not exploded.
            var explodedSymbol = task.Name + ".isExploded";
            Func<bool> exploded = () =>
                variables.TryRead(explodedSymbol, out var parameterValue) &&
                parameterValue.ToInt32() != 0;
            var on = ByteSlot(expressions, onExpression, declared);
            // Terminal-style kinds report false once exploded and otherwise the on condition's
            // result, or null when there is none; switches use the on condition directly; only
            // doors get lock, open and close conditions, and only fences get the electric
            // condition.
            item.SetConditions(type == InteractionActivateType.Terminal ||
                type == InteractionActivateType.SafehouseTerminal ||
                type == InteractionActivateType.SafehouseDiary
                ? () => exploded() ? false : on?.Invoke()
                : type == InteractionActivateType.Switch ? on : null,
                type == InteractionActivateType.Door
                    ? RealSlot(expressions, lockedExpression, declared) : null,
                type == InteractionActivateType.Door &&
                !string.IsNullOrWhiteSpace(openExpression)
                    ? () => expressions.EvaluateCondition(openExpression, false, declared)
                    : null,
                type == InteractionActivateType.Door &&
                !string.IsNullOrWhiteSpace(closeExpression)
                    ? () => expressions.EvaluateCondition(closeExpression, false, declared)
                    : null,
                type == InteractionActivateType.Fence ? ByteSlot(expressions, fenceExpression, declared) : null);
            // The clock reads registry.Now when called, so the item follows the registry's current
            // time.
            item.Clock = () => registry.Now;
            // The item is registered only after all conditions and callbacks are attached, and its
            // script variables are bound after it is in the registry.
            registry.Add(item);
            BindVariables(item, variables);
        }
        foreach (var child in task.Children)
            Collect(child, registry, models, doors, variables, expressions, elevators);
    }

    /// <summary>
    /// Generator tasks are matched by exact, case-sensitive type name; like Collect, the walk
    /// always continues into children.
    /// </summary>
    internal static void CollectGenerators(
        GameTask task,
        WorldInteractionRegistry registry,
        ScriptVarRegistry variables,
        LevelExpressionRuntime expressions)
    {
        if (task is DeclaredTask declared &&
            string.Equals(task.Type.Name, "Generator", StringComparison.Ordinal))
        {
            // Note the field precedence here is "On expression" first and "On Expression" second.
            var onExpression = DeclaredTaskValues.TextOrFallback(
                declared,
                "On expression",
                DeclaredTaskValues.TextOrFallback(declared, "On Expression", string.Empty));
            var explodedSymbol = task.Name + ".isExploded";
            // The backup delay defaults to 10 seconds, and the state receives a callback that
            // re-checks whether the task's conditional container is active.
            var state = new GeneratorPowerState(
                declared,
                DeclaredTaskValues.TextOrFallback(declared, "Run sound", string.Empty),
                DeclaredTaskValues.TextOrFallback(
                    declared,
                    "Shutdown sound",
                    string.Empty),
                sound => registry.Sounds?.Invoke(sound),
                ByteSlot(expressions, onExpression, declared),
                () => variables.TryRead(explodedSymbol, out var exploded) &&
                    exploded.ToInt32() != 0,
                DeclaredTaskValues.BoolStrict(declared, "Use backup timer"),
                DeclaredTaskValues.RealFromNumber(
                    declared,
                    "Seconds until power backup",
                    10f),
                () => ConditionalContainerGate.IsTaskActive(declared));
            registry.AddGenerator(state);
            // Both variables are read-write, so scripts can switch the generator and change its
            // backup timer directly.
            variables.BindBool(declared, "isOn",
                () => state.IsOn,
                value => state.IsOn = value);
            variables.BindInt(declared, "nBackupTimer",
                () => state.BackupTimer,
                value => state.BackupTimer = value);
            // Initialize runs only when the conditional container is active at collection time; an
            // inactive generator is still registered and bound, just not initialized.
            var conditionalActive = ConditionalContainerGate.IsTaskActive(declared);
            if (conditionalActive) state.Initialize();
        }
        foreach (var child in task.Children)
            CollectGenerators(child, registry, variables, expressions);
    }

    internal static void CollectRadios(
        GameTask task,
        WorldInteractionRegistry registry,
        ScriptVarRegistry variables,
        LevelExpressionRuntime expressions,
        IgiRandom random)
    {
        // A dormant task ends the walk for its whole subtree, so no radio beneath it is created.
        if (ConditionalContainerGate.IsDormant(task)) return;
        if (task is DeclaredTask declared &&
            string.Equals(task.Type.Name, "Radio", StringComparison.Ordinal))
        {
            var radio = RadioRuntime.Create(declared, expressions, variables, random);
            registry.AddRadio(radio);
            variables.BindBool(
                declared,
                "isOn",
                () => radio.IsOn,
                value => radio.IsOn = value);
        }
        foreach (var child in task.Children)
            CollectRadios(child, registry, variables, expressions, random);
    }

    /// <summary>
    /// Type names are matched exactly and case-sensitively; "SCameraControl" is treated as a
    /// terminal, and any unlisted name yields null so Collect creates nothing for that task.
    /// </summary>
    private static InteractionActivateType? TypeOf(string name) => name switch
    {
        "Switch" => InteractionActivateType.Switch,
        "Door" => InteractionActivateType.Door,
        "Cabinet" => InteractionActivateType.Cabinet,
        "Terminal" => InteractionActivateType.Terminal,
        "SCameraControl" => InteractionActivateType.Terminal,
        "StationaryGun" => InteractionActivateType.StationaryGun,
        "Wire" => InteractionActivateType.Wire,
        "Fence" => InteractionActivateType.Fence,
        "GenericTBA" => InteractionActivateType.Generic,
        "PlaceExplosiveTBA" => InteractionActivateType.PlaceExplosive,
        _ => null
    };

    /// <summary>
    /// A blank source gives no condition at all; otherwise each call evaluates the expression,
    /// returns null when evaluation fails, and keeps only the low byte of the truncated value, so
    /// 2.7 gives true, 0.5 gives false and, in an unchecked context, 256 gives false.
    /// </summary>
    private static Func<bool?>? ByteSlot(
        LevelExpressionRuntime expressions,
        string source,
        GameTask owner) =>
        string.IsNullOrWhiteSpace(source)
            ? null
            : () => expressions.TryEvaluateReal(source, owner, out var value)
                ? ((byte)(long)value) != 0 : null;

    /// <summary>
    /// Also null when the source parses to an empty expression; a failed evaluation yields 0.0
    /// rather than null.
    /// </summary>
    private static Func<double>? RealSlot(
        LevelExpressionRuntime expressions,
        string source,
        GameTask owner) =>
        string.IsNullOrWhiteSpace(source) || LevelExpressionRuntime.Create(source, owner).IsEmpty
            ? null
            : () => expressions.TryEvaluateReal(source, owner, out var value) ? value : 0.0;

    /// <summary>
    /// Exposes the item's state to scripts under per-kind names; setters written as discards make a
    /// variable read-only, so script writes to it are ignored.
    /// </summary>
    private static void BindVariables(
        WorldInteraction item,
        ScriptVarRegistry variables)
    {
        switch (item.Type)
        {
            case InteractionActivateType.Switch:
                variables.BindBool(item.Task, "isOn", () => item.IsOn, value => item.IsOn = value);
                variables.BindBool(item.Task, "isLastOn", () => item.LastOn, value => item.LastOn = value);
                variables.BindFlag(item.Task, "isPressed", item.Pressed);
                variables.BindBool(item.Task, "isDestroyed", () => item.IsDestroyed, value => item.IsDestroyed = value);
                variables.BindBool(item.Task, "isLastDestroyed", () => item.LastDestroyed, value => item.LastDestroyed = value);
                break;
            case InteractionActivateType.Cabinet:
                variables.BindFlag(item.Task, "isInUse", item.InUse);
                variables.BindBool(item.Task, "isSearched", () => item.IsSearched, value => item.IsSearched = value);
                break;
            case InteractionActivateType.Terminal:
                variables.BindFlag(item.Task, "isInUse", item.InUse);
                variables.BindBool(item.Task, "isOn", () => item.IsOn, value => item.IsOn = value);
                // The hacked flags mirror the generic completion state and cannot be written by
                // scripts.
                variables.BindBool(item.Task, "isHacked", () => item.IsCompleted, _ => { });
                variables.BindBool(item.Task, "isHackedThisTick", () => item.CompletedThisTick, _ => { });
                break;
            case InteractionActivateType.Door:
                if (item.Door is { } door)
                {
                    // Each door state except the open-tick count reads false until the door has
                    // ticked once, so scripts do not see stale or default door state at load.
                    variables.BindBool(item.Task, "isLocked", () => door.HasTicked && item.IsLocked, _ => { });
                    variables.BindBool(item.Task, "isOpen", () => door.HasTicked && door.IsFullyOpen, _ => { });
                    variables.BindBool(item.Task, "isClosed", () => door.HasTicked && door.IsFullyClosed, _ => { });
                    variables.BindBool(item.Task, "isLastOpen", () => door.HasTicked && door.WasFullyOpen, _ => { });
                    variables.BindBool(item.Task, "isLastClosed", () => door.HasTicked && door.WasFullyClosed, _ => { });
                    variables.BindBool(item.Task, "isPicked", () => item.IsPicked, _ => { });
                    variables.BindInt(item.Task, "nDoorOpenTicks", () => door.TicksOpen, _ => { });
                }
                break;
            case InteractionActivateType.SafehouseTerminal:
            case InteractionActivateType.SafehouseDiary:
            {
                variables.BindFlag(item.Task, "isInUse", item.InUse);
                variables.BindBool(item.Task, "isOn", () => item.IsOn, value => item.IsOn = value);
                variables.BindBool(item.Task, "isFinished", () => item.IsCompleted, _ => { });
                variables.BindBool(item.Task, "isFinishedThisTick", () => item.CompletedThisTick, _ => { });
                break;
            }
            default:
                break;
        }
    }

    /// <summary>
    /// Returns a duration of the authored seconds times 30, at least 1; for example the 4-second
    /// default gives 120 and 0.01 seconds gives 1. Fences always get 180, and kinds without a time
    /// field get 0.
    /// </summary>
    private static int DurationOf(DeclaredTask task, InteractionActivateType type)
    {
        var field = type switch
        {
            InteractionActivateType.Door => "Pick lock time (s)",
            InteractionActivateType.Cabinet => "Search Time (s)",
            InteractionActivateType.Terminal => "Hack Time (s)",
            InteractionActivateType.SafehouseTerminal or InteractionActivateType.SafehouseDiary => "Activate Time (s)",
            InteractionActivateType.Fence => null,
            _ => string.Empty
        };
        // A null field selects the fixed fence value, while an empty field name selects zero
        // without reading the task.
        return field is null
            ? 180
            : field.Length == 0 ? 0 :
                Math.Max(1, (int)(DeclaredTaskValues.RealFromNumber(task, field, 4) * 30));
    }

    /// <summary>
    /// Generic and explosive-placement interactions use their authored sprite, defaulting to
    /// "a_c4.spr", with every "STATUSSCREEN:" occurrence removed regardless of case; kinds not
    /// listed get an empty name.
    /// </summary>
    private static string SpriteOf(DeclaredTask task, InteractionActivateType type) => type switch
    {
        InteractionActivateType.Switch => "action_pressbutton.spr",
        InteractionActivateType.Door => "a_door.spr",
        InteractionActivateType.Cabinet => "action_searchcab.spr",
        InteractionActivateType.Terminal => "action_comput.spr",
        InteractionActivateType.StationaryGun => "stationary.spr",
        InteractionActivateType.Wire => "a_wire.spr",
        InteractionActivateType.Fence => "a_fence.spr",
        InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive =>
            DeclaredTaskValues.TextOrFallback(task, "Click to select sprite", "a_c4.spr")
                .Replace("STATUSSCREEN:", string.Empty, StringComparison.OrdinalIgnoreCase),
        _ => string.Empty
    };

    /// <summary>
    /// Returns the world position of the model's bounding-box centre together with that centre in
    /// model space, or the anchor with a zero offset when the model or its bounds are unusable.
    /// </summary>
    private static (Vector3d Position, Vector3d Offset) MarkerOf(
        Vector3d taskPosition,
        Matrix3f orientation,
        Vector3d anchor,
        IReadOnlyDictionary<string, MefModel> models,
        string modelName)
    {
        if (!models.TryGetValue(modelName, out var model))
            return (anchor, default);
        var bounds = BoundsOf(model);
        if (!bounds.Valid)
            return (anchor, default);
        // The centre is rotated by the transposed orientation, matching how magic vertices are
        // placed in Collect, then added to the authored task position.
        var localCentre = (bounds.Min + bounds.Max) * 0.5;
        var worldOffset = orientation.Transposed().Transform(
            new Vector3f(
                (float)localCentre.X,
                (float)localCentre.Y,
                (float)localCentre.Z));
        return (new Vector3d(
                taskPosition.X + worldOffset.X,
                taskPosition.Y + worldOffset.Y,
                taskPosition.Z + worldOffset.Z),
            localCentre);
    }


    /// <summary>
    /// Wires start from "Start position"; other kinds use "Position", then "Position start", then
    /// the zero vector.
    /// </summary>
    private static Vector3d PositionOf(DeclaredTask task, InteractionActivateType type) =>
        type == InteractionActivateType.Wire
            ? DeclaredTaskValues.Vector(task, "Start position", default)
            : DeclaredTaskValues.Vector(
                task,
                "Position",
                DeclaredTaskValues.Vector(task, "Position start", default));

    private static string ModelNameOf(DeclaredTask task, InteractionActivateType type) =>
        type == InteractionActivateType.Switch
            ? WorldScene.SwitchModelNameOf(task)
            : DeclaredTaskValues.TextOrFallback(task, "Model", string.Empty);

    /// <summary>
    /// A float orientation is used as is and a vector contributes its Z component; "Gamma" is read
    /// only when "Orientation" is absent, so an orientation of any other type gives 0 without
    /// consulting it.
    /// </summary>
    private static float FacingOf(DeclaredTask task) =>
        task.TryGetValue("Orientation", out var value)
            ? value is float turn ? turn
                : value is Vector3f euler ? euler.Z
                : 0f
        : task.TryGetValue("Gamma", out var yaw) && yaw is float value2 ? value2
        : 0f;

    /// <summary>
    /// Doors with a vector orientation and fences with a float "Gamma" use the retail Euler matrix,
    /// fences with yaw only; every other case, including a door lacking a vector, falls through to
    /// the editor conversion, a Z rotation from a float orientation or "Gamma", or identity.
    /// </summary>
    private static Matrix3f OrientationOf(DeclaredTask task)
    {
        return string.Equals(task.Type.Name, "Door", StringComparison.Ordinal) &&
            task.TryGetValue("Orientation", out var attitude) && attitude is Vector3f euler
            ? RetailOrientation.EulerMatrix(euler.X, euler.Y, euler.Z)
            : string.Equals(task.Type.Name, "Fence", StringComparison.Ordinal) &&
                task.TryGetValue("Gamma", out var fenceYaw) && fenceYaw is float yaw
                ? RetailOrientation.EulerMatrix(0f, 0f, yaw)
                : task.TryGetValue("Orientation", out var editor)
                    ? editor is Vector3f euler2
                        ? WorldScene.ToOrientation(euler2)
                        : editor is float turn
                            ? Matrix3f.RotationZ(turn)
                            : Matrix3f.Identity
                    : task.TryGetValue("Gamma", out var yaw2) && yaw2 is float heading
                        ? Matrix3f.RotationZ(heading)
                        : Matrix3f.Identity;
    }

    /// <summary>
    /// Keys are instance names compared case-insensitively; the level pack is read after the common
    /// pack, so a level instance replaces a common one with the same name, and instances without a
    /// model are skipped.
    /// </summary>
    internal static Dictionary<string, MefModel> ModelsByName(LoadedMission mission)
    {
        var result = new Dictionary<string, MefModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in new[]
        {
            mission.CommonPack,
            mission.LevelPack
        })
        foreach (var instance in pack.Instances)
            if (pack.TryGetModel(instance, out var model) && model is not null)
                result[instance.Name] = model;
        return result;
    }
}
