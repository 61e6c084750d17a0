using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
#pragma warning disable IDE1006 // retained from ported World InteractionCollector declarations.

namespace FentaTec.Game.World;

internal static partial class WorldInteractionCollector
{
    // Recursively lift declared interaction tasks into simulation records. Mission scene assembly
    // requests this collector explicitly after spawning task bodies.
    internal static void Collect(GameTask task, WorldInteractionRegistry registry, IReadOnlyDictionary<string, MefModel> models, DoorRegistry doors, ScriptVarRegistry variables, LevelExpressionRuntime expressions, ElevatorRegistry? elevators = null)
    {
        if (task is DeclaredTask declared && TypeOf(task.Type.Name) is { } type)
        {
            var position = PositionOf(declared, type);
            var taskPosition = position;
            // stopPosition is taken before the magic-vertex offset below, so for non-wire tasks it
            // stays the unshifted authored point.
            var stopPosition = (declared as WireTask)?.StopPosition ?? taskPosition;
            float facing = FacingOf(declared);
            var orientation = OrientationOf(declared);
            bool wired = type is InteractionActivateType.Terminal or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive;
            // Wired kinds (terminal, timed target, place-explosive) read magic vertex 1, and every
            // other kind reads vertex 0.
            int magic = wired ? 1 : 0;
            string modelName = ModelNameOf(declared, type);
            WireTransform? wireTransform = null;
            // A Wire's authored endpoints orient it. The model's rest wire is local Y, so the
            // course is transformed by the endpoint frame before gameplay records it.
            if (type == InteractionActivateType.Wire && models.TryGetValue(modelName, out var wireModel)
                && WireTransform.TryCreate(declared, wireModel, out var wire))
            {
                wireTransform = wire;
                // With a model, both cable endpoints replace the authored start and stop points.
                taskPosition = wire.CableStart;
                stopPosition = wire.CableEnd;
            }
            else if (type == InteractionActivateType.Wire && WireTransform.TryCreate(declared, out var authoredWire))
            {
                // Without a model, the frame is kept for the cable metrics, but the positions stay
                // as authored.
                wireTransform = authoredWire;
            }
            // Tasks other than wires and fences are offset by the model's magic vertex:
            // vertex 1 for terminals and timed actions, vertex 0 for the rest.
            if (type != InteractionActivateType.Wire && type != InteractionActivateType.Fence
                && models.TryGetValue(modelName, out var taskModel)
                && taskModel.TryGetMagicVertex(magic, out var magicVertex))
            {
                // V obj = taskposition + orientationMatrix * vertex; the transposed authored
                // matrix is the model/world rotation for these engine-space vectors.
                var rotation = orientation.Transposed().Transform(magicVertex);
                // Wires and fences skip this offset, so only the other kinds' taskPosition differs
                // from the authored position. A model without the requested magic vertex leaves
                // the task at its authored position.
                taskPosition += new Vector3d(rotation.X, rotation.Y, rotation.Z);
            }
            // Takes the first registered door whose task is this task, and is null when none
            // matches. Door variables are bound only when it is found.
            var door = type == InteractionActivateType.Door
                ? doors.Doors.FirstOrDefault(candidate => candidate.Task == task) : null;
            // The gun is built from the authored position, not from the vertex-offset
            // taskPosition.
            var stationary = declared is StationaryGunTask gun ?
                new AiStationaryGun(declared.Id, position, orientation,
                    gun.MaxUpAngle, gun.MaxDownAngle, gun.MaxSidewaysAngle,
                    gun.WeaponId, gun.Ammo) : null;
            // Store both authored mount points: vertex 1 is the mount, vertex 0 the seat.
            if (stationary is not null && models.TryGetValue(modelName, out var gunMount) && gunMount.MagicVertexCount >= 2 &&
                gunMount.TryGetMagicVertex(1, out var mountVertex))
                stationary.MountVertex = mountVertex;
            // The seat is looked up on its own, so a model with a single magic vertex still gets a
            // seat but no mount.
            if (stationary is not null && models.TryGetValue(modelName, out var seatModel) && seatModel.MagicVertexCount >= 1 &&
                seatModel.TryGetMagicVertex(0, out var seatVertex)) stationary.SeatVertex = seatVertex;
            // Only fences carry model bounds into their interaction record.
            (Vector3d ModelBoundsMinimum, Vector3d ModelBoundsMaximum, bool ModelBounds) bounds =
                type == InteractionActivateType.Fence && models.TryGetValue(modelName, out var fenceModel)
                    ? BoundsOf(fenceModel) : (default, default, false);
            // The marker falls back to the offset taskPosition, but a model-based marker is placed
            // relative to the raw authored position.
            var (flamePoint, metersCenter) = MarkerOf(position, orientation, taskPosition, models, modelName);
            // The record gets the offset taskPosition here, while the initializer below sets
            // TaskPosition to the raw authored position. Both values are carried.
            var item = new WorldInteraction(declared, type, taskPosition, stopPosition, orientation, facing, DurationOf(declared), SpriteOf(declared, type), door,
                (declared as DoorTask)?.IsPickable == true, stationary, bounds.ModelBoundsMinimum, bounds.ModelBoundsMaximum,
                bounds.ModelBounds, markerPoint: flamePoint, markerLocal: metersCenter,
                placedTaskId: (declared as PlaceExplosiveTbaTask)?.TaskIdToPlace ?? -1,
                activateAnimation: (declared as TimedActionTask)?.ActivateAnimation ?? -1)
            {
                IsDestructable = (declared as SwitchTask)?.IsDestructable == true,
                // `isExplodable` is a normal Boolean row; 0 or absent are both false.
                IsExplodable = (declared as TimedActionTask)?.IsExplodable == true,
                TaskPosition = position,
                // The cable metrics come from the wire frame when one exists, and
                // otherwise center on the midpoint between the two task points.
                WireOriginAuthored = wireTransform?.PositionUnits ?? Vector3d.Lerp(taskPosition, stopPosition, 0.5),
                WireStartLocalY = wireTransform?.CableStartLocalY ?? -(stopPosition - taskPosition).Length * 0.5,
                WireEndLocalY = wireTransform?.CableEndLocalY ?? (stopPosition - taskPosition).Length * 0.5,
                // Fences span from the X of magic vertex 0 to the X of magic vertex 1;
                // fences without both points draw nothing.
                FenceSpan = type == InteractionActivateType.Fence && models.TryGetValue(modelName, out var fenceMarkers) &&
                    fenceMarkers.TryGetMagicVertex(0, out var start) && fenceMarkers.TryGetMagicVertex(1, out var end) ? (start.X, end.X) : null
            };
            // registry.Sounds is read at each call rather than captured now, so a handler assigned
            // after collection is still used.
            item.Sounds = sound => registry.Sounds?.Invoke(sound);
            if (elevators is not null)
            {
                // Displacement is queried each time, so the record follows the elevator as it
                // moves.
                item.SetDynamicOffset(() => elevators.GetCurrentDisplacementInUnits(item.Task));
                // An integer displacement at the given blend is scaled by 4096. For example, 2
                // becomes 8192. When none is available, the current unit displacement is used
                // unscaled.
                item.SetPresentedOffset(blend => elevators.TryGetDisplacement(
                    item.Task, blend, smooth: true, out var units)
                    ? units * 4096d
                    : elevators.GetCurrentDisplacementInUnits(item.Task));
                // A switch only gets an elevator press handler when an elevator registry is
                // supplied.
                if (type == InteractionActivateType.Switch)
                    item.SetPressHandler(() => elevators.RequestFromSwitch(item.Task));
            }
            string onExpression = (declared as WorldInteractionTask)?.OnExpression ?? string.Empty;
            var doorTask = declared as DoorTask;
            string lockedExpression = doorTask?.LockedExpression ?? string.Empty;
            string openExpression = doorTask?.OpenExpression ?? string.Empty;
            string closeExpression = doorTask?.CloseExpression ?? string.Empty;
            var fenceTask = declared as FenceTask;
            string electricExpression = fenceTask?.ElectricExpression ?? string.Empty;
            // An exploded terminal or timed action reports itself as off,
            // whatever its on-expression says.
            string explodedSymbol = declared.Name + ".isExploded";
            // The symbol is read at evaluation time. Any nonzero integer counts as exploded, and a
            // missing variable counts as not exploded.
            Func<bool> exploded = () => variables.TryRead(explodedSymbol, out var value) && value.ToInt32() != 0;
            // This is null for an empty on-expression, in which case the wired condition also
            // yields null.
            var on = ByteSlot(expressions, onExpression, declared);
            item.SetConditions(
                wired ? () => exploded() ? false : on?.Invoke() : type == InteractionActivateType.Switch ? on : null,
                // The lock expression is kept as a real value for the pick-lock comparison.
                type == InteractionActivateType.Door ? RealSlot(expressions, lockedExpression, declared) : null,
                // Omitted open/close expressions leave the door explicit-only.
                type == InteractionActivateType.Door && !string.IsNullOrWhiteSpace(openExpression)
                    ? () => expressions.EvaluateCondition(openExpression, false, declared) : null,
                type == InteractionActivateType.Door && !string.IsNullOrWhiteSpace(closeExpression)
                    ? () => expressions.EvaluateCondition(closeExpression, false, declared) : null,
                type == InteractionActivateType.Fence ? ByteSlot(expressions, electricExpression, declared) : null);
            // The clock reads registry.Now lazily, so it always reports the registry's current
            // time.
            item.Clock = () => registry.Now;
            registry.Add(item);
            // Variables are bound after the record is added.
            Bind(item, variables);
        }
        // Children are visited whether or not this task is an interaction, so interactions nested
        // under any task are still found.
        foreach (var child in task.Children) Collect(child, registry, models, doors, variables, expressions, elevators);
    }

    // Generators advance once per running World Update and create their own
    // Lights parent. Keeping them outside the activatable interaction list lets
    // T_WIREDCONTAINER/TimedTarget still resolve their ordinary markers.
    internal static void CollectGenerators(GameTask task, WorldInteractionRegistry registry,
        ScriptVarRegistry variables, LevelExpressionRuntime expressions)
    {
        if (task is GeneratorTask declared)
        {
            string onExpression = declared.OnExpression;
            string explodedSymbol = declared.Name + ".isExploded";
            var state = new GeneratorPowerState(
                declared,
                declared.RunSound,
                declared.ShutdownSound,
                soundEvent => registry.Sounds?.Invoke(soundEvent),
                ByteSlot(expressions, onExpression, declared),
                () => variables.TryRead(explodedSymbol, out var exploded) && exploded.ToInt32() != 0,
                declared.UsesBackupTimer,
                declared.BackupSeconds,
                () => ConditionalContainerGate.IsTaskActive(declared));
            registry.AddGenerator(state);
            variables.BindBool(declared, "isOn", () => state.IsOn,
                value => state.IsOn = value);
            variables.BindInt(declared, "nBackupTimer", () => state.BackupTimer,
                value => state.BackupTimer = value);
            // Only generators whose container is currently active start in their initial state.
            if (ConditionalContainerGate.IsTaskActive(declared)) state.Initialize();
        }
        foreach (var child in task.Children) CollectGenerators(child, registry, variables, expressions);
    }

    // Radio tasks outside dormant containers become runtime radios with a bound isOn variable.
    internal static void CollectRadios(GameTask task, WorldInteractionRegistry registry,
        ScriptVarRegistry variables, LevelExpressionRuntime expressions, IgiRandom random)
    {
        // A dormant container cuts off its whole subtree, so radios beneath it are never created.
        if (ConditionalContainerGate.IsDormant(task))
            return;
        // The type name match is case-sensitive.
        if (task is DeclaredTask declared && string.Equals(task.Type.Name, "Radio", StringComparison.Ordinal))
        {
            var radio = RadioRuntime.Create(declared, expressions, variables, random);
            registry.AddRadio(radio);
            variables.BindBool(declared, "isOn", () => radio.IsOn, value => radio.IsOn = value);
        }
        foreach (var child in task.Children) CollectRadios(child, registry, variables, expressions, random);
    }

    // Maps a declared task type name onto its interaction kind; other types are not interactions.
    private static InteractionActivateType? TypeOf(string name) => name switch
    {
        "Switch" => InteractionActivateType.Switch,
        "Door" => InteractionActivateType.Door,
        "Cabinet" => InteractionActivateType.Cabinet,
        // SCameraControl behaves as a terminal.
        "Terminal" => InteractionActivateType.Terminal,
        "SCameraControl" => InteractionActivateType.Terminal,
        "StationaryGun" => InteractionActivateType.StationaryGun,
        "Wire" => InteractionActivateType.Wire,
        "Fence" => InteractionActivateType.Fence,
        "GenericTBA" => InteractionActivateType.Generic,
        "PlaceExplosiveTBA" => InteractionActivateType.PlaceExplosive,
        _ => null,
    };

    // Evaluates the expression and tests its low byte; an empty source yields no slot,
    // and a failed evaluation yields no value.
    private static System.Func<bool?>? ByteSlot(LevelExpressionRuntime expressions, string source, GameTask owner)
        => string.IsNullOrWhiteSpace(source) ? null :
            () => expressions.TryEvaluateReal(source, owner, out var value) ? (byte)(long)value != 0 : null;

    // Evaluates the expression as a real value, falling back to zero when evaluation fails;
    // empty sources yield no slot.
    private static System.Func<double>? RealSlot(LevelExpressionRuntime expressions, string source, GameTask owner)
        => string.IsNullOrWhiteSpace(source) || LevelExpressionRuntime.Create(source, owner).IsEmpty
            ? null : () => expressions.TryEvaluateReal(source, owner, out var value) ? value : 0d;

    // VarsHandler::Add binds the same selfvariable symbols to Switch, Door,
    // and the terminal task types.
    private static void Bind(WorldInteraction item, ScriptVarRegistry variables)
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
                // Writes to the completion flags are ignored, and scripts can only read them.
                variables.BindBool(item.Task, "isHacked", () => item.IsCompleted, _ => { });
                variables.BindBool(item.Task, "isHackedThisTick", () => item.CompletedThisTick, _ => { });
                break;
            case InteractionActivateType.Door when item.Door is { } door:
                // Every door flag reads false until the door has ticked at least once.
                static bool LockedThisTick(DoorState door, WorldInteraction item) =>
                    door.HasTicked && item.IsLocked;
                static bool Opened(DoorState door) => door.HasTicked && door.IsFullyOpen;
                static bool Closed(DoorState door) => door.HasTicked && door.IsFullyClosed;
                // The door variables are all read-only, and writes from scripts are discarded.
                variables.BindBool(item.Task, "isLocked", () => LockedThisTick(door, item), _ => { });
                variables.BindBool(item.Task, "isOpen", () => Opened(door), _ => { });
                variables.BindBool(item.Task, "isClosed", () => Closed(door), _ => { });
                variables.BindBool(item.Task, "isLastOpen", () => door.HasTicked && door.WasFullyOpen, _ => { });
                variables.BindBool(item.Task, "isLastClosed", () => door.HasTicked && door.WasFullyClosed, _ => { });
                variables.BindBool(item.Task, "isPicked", () => item.IsPicked, _ => { });
                variables.BindInt(item.Task, "nDoorOpenTicks", () => door.TicksOpen, _ => { });
                break;
            case InteractionActivateType.PlaceExplosive or InteractionActivateType.Generic:
                variables.BindFlag(item.Task, "isInUse", item.InUse);
                variables.BindBool(item.Task, "isOn", () => item.IsOn, value => item.IsOn = value);
                variables.BindBool(item.Task, "isFinished", () => item.IsCompleted, _ => { });
                variables.BindBool(item.Task, "isFinishedThisTick", () => item.CompletedThisTick, _ => { });
                break;
        }
    }

    // Authored seconds become 30 Hz ticks (at least one); fences always take six seconds.
    private static int DurationOf(DeclaredTask task)
    {
        float? seconds = task switch
        {
            DoorTask d => d.PickLockSeconds,
            CabinetTask c => c.SearchSeconds,
            TerminalTask t => t.HackSeconds,
            TimedActionTask action => action.ActivateSeconds,
            _ => null,
        };
        // The fence check runs before the seconds test, so a fence always gets 180 ticks, which is
        // six seconds at 30 Hz.
        if (task is FenceTask)
            return 180;
        // 2.5 s becomes 75 ticks. 0.01 s truncates to 0 and is raised to 1, as is any negative
        // value. A type with no duration field gets 0.
        return seconds is { } value ? Math.Max(1, (int)(value * 30f)) : 0;
    }

    private static string SpriteOf(DeclaredTask task, InteractionActivateType type)
    {
        // Timed actions that are not TimedActionTask, or that have no ActionSprite, fall back to
        // the C4 sprite.
        var sprite = type switch
        {
            InteractionActivateType.Switch => "action_pressbutton.spr",
            InteractionActivateType.Door => "a_door.spr",
            InteractionActivateType.Cabinet => "action_searchcab.spr",
            InteractionActivateType.Terminal => "action_comput.spr",
            InteractionActivateType.StationaryGun => "stationary.spr",
            InteractionActivateType.Wire => "a_wire.spr",
            InteractionActivateType.Fence => "a_fence.spr",
            InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive => (task as TimedActionTask)?.ActionSprite ?? "a_c4.spr",
            _ => string.Empty,
        };
        // Authored action sprites may carry a "STATUSSCREEN:" prefix, which is stripped.
        return sprite.Replace("STATUSSCREEN:", string.Empty,
            StringComparison.OrdinalIgnoreCase);
    }

    // The model's local box over every vertex; a model without vertices has no bounds.
    private static (Vector3d Minimum, Vector3d Maximum, bool Valid) BoundsOf(MefModel model)
    {
        if (model.IsEmpty)
            return (default, default, false);
        var minimum = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var maximum = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        foreach (var vertex in model.Vertices)
        {
            minimum = new Vector3d(Math.Min(minimum.X, vertex.Position.X),
                Math.Min(minimum.Y, vertex.Position.Y), Math.Min(minimum.Z, vertex.Position.Z));
            maximum = new Vector3d(Math.Max(maximum.X, vertex.Position.X),
                Math.Max(maximum.Y, vertex.Position.Y), Math.Max(maximum.Z, vertex.Position.Z));
        }
        return (minimum, maximum, true);
    }

    // The marker sits at the centre of the model's bounds, rotated into the
    // task frame; without a model or bounds it falls back to the anchor.
    private static (Vector3d FlamePoint, Vector3d MetersCenter)
        MarkerOf(Vector3d position, Matrix3f orientation, Vector3d anchor,
            IReadOnlyDictionary<string, MefModel> models, string model)
    {
        // The second tuple value is the unrotated bounds centre, or zero when there is no model or
        // bounds.
        if (!models.TryGetValue(model, out var mef))
            return (anchor, default);
        var (minimum, maximum, bounds) = BoundsOf(mef);
        if (!bounds)
            return (anchor, default);
        var centre = (minimum + maximum) * 0.5;
        // The centre is narrowed to float for the rotation, then added to the double-precision
        // position.
        var box = orientation.Transposed().Transform(new Vector3f((float)centre.X, (float)centre.Y, (float)centre.Z));
        return (new Vector3d(
            position.X + box.X, position.Y + box.Y, position.Z + box.Z), centre);
    }

    // Wires start at their authored start position; other tasks read Position,
    // falling back to "Position start".
    private static Vector3d PositionOf(DeclaredTask task, InteractionActivateType type)
        => type == InteractionActivateType.Wire
            ? DeclaredTaskValues.Vector(task, "Start position")
            : DeclaredTaskValues.Vector(task, "Position", DeclaredTaskValues.Vector(task, "Position start"));

    private static string ModelNameOf(DeclaredTask task, InteractionActivateType type)
        => type == InteractionActivateType.Switch ? WorldScene.SwitchModelNameOf(task)
            : DeclaredTaskValues.TextOrFallback(task, "Model", string.Empty);

    // The existence of the authored Orientation key, not a nonzero value, decides
    // which source supplies the facing.
    private static float FacingOf(DeclaredTask task)
    {
        // The key's presence decides the source. An Orientation value that is neither a float nor
        // a vector gives 0, and Gamma is not consulted.
        if (task.TryGetValue("Orientation", out var value))
            return value switch { float degrees => degrees, Vector3f euler => euler.Z, _ => 0f };
        return task.TryGetValue("Gamma", out var gamma) && gamma is float angle ? angle : 0f;
    }

    /// <summary>
    /// A door whose Orientation is a single float falls through to the generic branch and rotates
    /// about Z. A fence without a float Gamma does the same.
    /// </summary>
    private static Matrix3f OrientationOf(DeclaredTask task) =>
        task.Type.Name == "Door" && task.TryGetValue("Orientation", out var euler) && euler is Vector3f rotation
            ? RetailOrientation.EulerMatrix(rotation.X, rotation.Y, rotation.Z) :
            // Fences rotate only about Z by their authored Gamma.
            task.Type.Name == "Fence" && task.TryGetValue("Gamma", out var gamma)
                && gamma is float angle ? RetailOrientation.EulerMatrix(0f, 0f, angle) :
            task.TryGetValue("Orientation", out var value)
                ? (value is Vector3f authored ? WorldScene.ToOrientation(authored)
                    : value is float yaw ? Matrix3f.RotationZ(yaw) : Matrix3f.Identity) :
            task.TryGetValue("Gamma", out value) && value is float fallbackYaw
                ? Matrix3f.RotationZ(fallbackYaw) : Matrix3f.Identity;

    // g_mefs retains one parse per model text, including body 0 for every
    // rigid BASE_MTP. Common and level packs share MTP generation ids.
    internal static Dictionary<string, MefModel> ModelsByName(LoadedMission mission)
    {
        // Names match case-insensitively. The level pack is read second, so its model replaces a
        // common-pack model with the same instance name.
        var models = new Dictionary<string, MefModel>(StringComparer.OrdinalIgnoreCase);
        // Instances whose model is missing or null are skipped, and any earlier entry under that
        // name is kept.
        foreach (var pack in new[] { mission.CommonPack, mission.LevelPack })
        foreach (var instance in pack.Instances)
            if (pack.TryGetModel(instance, out var model) && model is not null)
                models[instance.Name] = model;
        return models;
    }
}
