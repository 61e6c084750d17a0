using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// Every descriptor-driven spinner of a placed level. A <c>RotatingObject</c> task is a plain script
/// entity with per-axis angular velocity and acceleration, gated by an "On expression"; the
/// <c>TASKTYPE_RADARDISH</c> magic object spins at its descriptor's rate (90°/s by default) and carries its own
/// spin sound, and the manually placed radar dishes are known models with measured rates.
/// The task wins where it exists.
///
/// A task that is bound to the level's update walker is advanced there; every other spinner is advanced by
/// <see cref="Tick" />. The dispatch is a type test over one collection, not two implementations.
public sealed class RotatingObjectRegistry : ILevelReset
{
    /// <summary>
    /// Keyed by reference, so two placements with equal contents stay separate entries; draw and
    /// hit lookups must pass the very instance that was added.
    /// </summary>
    private readonly Dictionary<WorldPlacement, PlacedRotatingObject> _byPlacement = new(
        ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Falls back from a task to its placement by model name; a later object with the same owner
    /// and model replaces the earlier one here.
    /// </summary>
    private readonly Dictionary<(GameTask Owner, string Model), PlacedRotatingObject> _byOwnerAndModel = [];
    /// <summary>
    /// The first object added for a task wins, because Add uses TryAdd; later objects of the same
    /// task are only reachable by placement or model.
    /// </summary>
    private readonly Dictionary<GameTask, PlacedRotatingObject> _byTask = [];

    private const string RadarDishTaskType = "TASKTYPE_RADARDISH";
    private const string RotatingObjectTaskType = "RotatingObject";

    // The known radar dishes with their rotation speeds and accelerations, for dishes that arrive as plain models
    // with no task or magic-object type.

    /// <summary>Whether a model is one of the known radar dishes (its spin arrives without a task or type).</summary>
    public static bool IsKnownRadarDishModel(string? modelName) =>
        !string.IsNullOrEmpty(modelName) && KnownRadarDishes.ContainsKey(modelName);
    /// <summary>
    /// Matched ignoring case; used only when no magic-object descriptor exists for the model, since
    /// a descriptor takes precedence in Build.
    /// </summary>
    private static readonly Dictionary<string, (float Speed, float Acceleration)> KnownRadarDishes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["436_02_1"] = (90f, 15f),
            ["241_02_1"] = (35f, 15f),
            ["433_03_1"] = (320f, 15f),
            ["451_03_1"] = (520f, 12f),
            ["243_02_1"] = (999f, 900f),
        };

    private readonly LevelExpressionRuntime? _expressions;
    private readonly List<PlacedRotatingObject> _objects = [];
    private readonly HashSet<PlacedRotatingObject> _walked = [];

    public RotatingObjectRegistry(LevelExpressionRuntime? expressions = null)
    {
        _expressions = expressions;
    }

    public int Count => _objects.Count;

    public IReadOnlyList<PlacedRotatingObject> Objects => _objects;

    public IEnumerable<VehicleSoundSource> SoundSources()
    {
        foreach (PlacedRotatingObject obj in _objects)
        {
            // A spinner without a sound, or whose owning task is inactive, contributes no source.
            if (obj.Sound.Length == 0 || !ConditionalContainerGate.IsTaskActive(obj.Placement.Owner))
            {
                continue;
            }

            // Position is scaled by 4096 into the sound system's units, e.g. 1.5 becomes 6144.
            yield return new(
                obj.Placement.Owner, obj.Sound, obj.Placement.Position * 4096d, obj.SoundLevel, 0f, 0f, true, obj);
        }
    }

    public static RotatingObjectRegistry Build(
        GameTask root,
        IEnumerable<WorldPlacement> placements,
        ScriptVarRegistry? variables = null,
        MagicObjectRegistry? magic = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(placements);

        // The expression runtime exists only when variables are supplied; without it every On
        // expression is ignored and spinners fall back to their stored active flag.
        RotatingObjectRegistry registry = new(variables is null
            ? null
            : new LevelExpressionRuntime(variables, magic: null));
        foreach (WorldPlacement placement in placements)
        {
            // Only a standalone RotatingObject task is read here; an attached placement of that
            // type falls through to the radar-dish tests below.
            if (!placement.IsAttached
                && string.Equals(placement.Owner.Type.Name, RotatingObjectTaskType, StringComparison.Ordinal)
                && placement.Owner is DeclaredTask task)
            {
                // A missing axis value defaults to 0, so an axis with no entry does not spin.
                float velocityX = DeclaredTaskValues.RealFromNumberOrShort(task, "Degrees per second X-axis", 0f);
                float velocityY = DeclaredTaskValues.RealFromNumberOrShort(task, "Degrees per second Y-axis", 0f);
                float velocityZ = DeclaredTaskValues.RealFromNumberOrShort(task, "Degrees per second Z-axis", 0f);
                float accelerationX =
                    DeclaredTaskValues.RealFromNumberOrShort(task, "Acceleration, degrees per second X-axis", 0f);
                float accelerationY =
                    DeclaredTaskValues.RealFromNumberOrShort(task, "Acceleration, degrees per second Y-axis", 0f);
                float accelerationZ =
                    DeclaredTaskValues.RealFromNumberOrShort(task, "Acceleration, degrees per second Z-axis", 0f);
                string onExpression = DeclaredTaskValues.TextTrimmed(task, "On expression");
                string sound = DeclaredTaskValues.TextTrimmed(task, "Rotate sound");

                registry.Add(new(
                    placement,
                    velocityX,
                    velocityY,
                    velocityZ,
                    accelerationX,
                    accelerationY,
                    accelerationZ,
                    onExpression,
                    isActive: true,
                    sound)
                {
                    IsRotatingObjectTask = true,
                    IsDestructable =
                        task.TryGetValue("Destructable", out object? destructable)
                        && destructable is bool destructableFlag
                        && destructableFlag,
                });
                // A task-driven spinner is never also registered as a radar dish.
                continue;
            }

            // Three tests in order: the placement's own magic type, then the descriptor's type,
            // then the known-model table.
            bool isRadarDish =
                string.Equals(placement.MagicTaskTypeName, RadarDishTaskType, StringComparison.Ordinal);
            if (!isRadarDish && magic is not null && magic.TryGet(placement.Instance.Name, out MagicObjectDefinition definition))
            {
                isRadarDish = string.Equals(
                    magic.TaskTypeName(definition.TaskType), RadarDishTaskType, StringComparison.Ordinal);
            }

            if (!isRadarDish && IsKnownRadarDishModel(placement.Instance.Name))
            {
                isRadarDish = true;
            }

            if (isRadarDish)
            {
                // Defaults used when neither a descriptor nor the known table gives a value.
                float speed = 90f;
                float acceleration = 15f;
                string loop = "radardishsounds";
                if (magic is not null && magic.TryGet(placement.Instance.Name, out MagicObjectDefinition radarDish))
                {
                    // A zero or negative descriptor rate keeps the default rather than stopping
                    // the dish.
                    if (radarDish.Speed > 0f)
                    {
                        speed = radarDish.Speed;
                    }

                    if (radarDish.Acceleration > 0f)
                    {
                        acceleration = radarDish.Acceleration;
                    }

                    if (!string.IsNullOrEmpty(radarDish.Sound))
                    {
                        loop = radarDish.Sound; // radardishsounds is the default, overridden by the descriptor
                    }
                }
                else if (KnownRadarDishes.TryGetValue(placement.Instance.Name, out (float KnownSpeed, float KnownAcceleration) known))
                {
                    speed = known.KnownSpeed;
                    acceleration = known.KnownAcceleration;
                }

                // Dishes spin about Z only and have no On expression, so they are always active.
                PlacedRotatingObject dish = new(placement, 0f, 0f, speed, 0f, 0f, acceleration, string.Empty, true, loop);
                registry.Add(dish);
            }
        }

        return registry;
    }

    public void Add(PlacedRotatingObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        _objects.Add(obj);
        // Every index is updated on each Add, so the three lookups stay consistent with the list.
        _byPlacement[obj.Placement] = obj;
        _byOwnerAndModel[(obj.Owner, obj.Placement.Instance.Name)] = obj;
        _byTask.TryAdd(obj.Owner, obj);
        // Placement ownership has changed, so listeners must recheck Claims.
        PlacementClaims.Changed();
    }

    /// <summary>Whether this registry owns a placement's transform, either through the placement itself or through
    /// its owning task.</summary>
    public bool Claims(WorldPlacement placement) => _byPlacement.ContainsKey(placement) || _byTask.ContainsKey(placement.Owner);

    /// <summary>A weapon hit on a placement: a registered placement takes the hit; otherwise a
    /// <c>RotatingObject</c> task registered for the owner does.</summary>
    public void WeaponHit(GameTask owner, WorldPlacement? placement)
    {
        // A direct placement match takes priority; the task fallback applies only to
        // RotatingObject tasks, so a radar dish is hit only through its own placement.
        if (placement is not null && _byPlacement.TryGetValue(placement, out PlacedRotatingObject? obj))
        {
            obj.WeaponHit();
            return;
        }

        if (owner is not null && _byTask.TryGetValue(owner, out obj) && obj.IsRotatingObjectTask)
        {
            obj.WeaponHit();
        }
    }

    /// <summary>Binds every <c>RotatingObject</c> task's spin to the level's update walker; those objects are then
    /// skipped by <see cref="Tick" />.</summary>
    public void AttachTo(LevelUpdateWalker walker, Action<PlacedRotatingObject>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        foreach (PlacedRotatingObject obj in _objects)
        {
            if (!obj.IsRotatingObjectTask)
            {
                continue;
            }

            // Marked before binding, so Tick skips this object from now on and it is not stepped
            // twice per frame.
            _walked.Add(obj);
            walker.Bind(obj.Owner, _ =>
            {
                StepRotatingObject(obj);
                ticked?.Invoke(obj);
            });
        }
    }

    public void Tick()
    {
        foreach (PlacedRotatingObject obj in _objects)
        {
            if (_walked.Contains(obj))
            {
                continue;
            }

            // Only reached for task spinners when AttachTo was not called; they are then stepped
            // here instead.
            if (obj.IsRotatingObjectTask)
            {
                StepRotatingObject(obj);
                continue;
            }

            bool active = true;
            if (!string.IsNullOrEmpty(obj.OnExpression) && _expressions is not null)
            {
                // The condition result is used when both an expression and a runtime exist;
                // otherwise the stored flag is used.
                active = _expressions.EvaluateCondition(obj.OnExpression, true, obj.Owner);
            }
            else
            {
                active = obj.IsActive;
            }

            obj.Tick(active);
        }
    }

    /// <summary>The rendered pose (interpolated with <paramref name="tickFraction" /> when
    /// <paramref name="smooth" />), for the draw: the registry owns this placement's transform, so its spin must be
    /// what is drawn. False for an unclaimed placement.</summary>
    public bool TryGetDrawTransform(
        WorldPlacement placement,
        float tickFraction,
        bool smooth,
        out Vector3d position,
        out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // The owner fallback needs both a task registration and an exact owner-and-model match, so
        // sibling models of a claimed task are not drawn with another model's spin.
        if (_byPlacement.TryGetValue(placement, out PlacedRotatingObject? obj)
            || (_byTask.ContainsKey(placement.Owner)
                && _byOwnerAndModel.TryGetValue((placement.Owner, placement.Instance.Name), out obj)))
        {
            position = obj.Position;
            orientation = obj.PresentedOrientation(tickFraction, smooth);
            return true;
        }

        position = default;
        orientation = default;
        return false;
    }

    public bool TryGetDrawTransform(
        GameTask task,
        float tickFraction,
        bool smooth,
        out Vector3d position,
        out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (_byTask.TryGetValue(task, out PlacedRotatingObject? obj))
        {
            position = obj.Position;
            orientation = obj.PresentedOrientation(tickFraction, smooth);
            return true;
        }

        position = default;
        orientation = default;
        return false;
    }

    private void StepRotatingObject(PlacedRotatingObject obj)
    {
        // True only when the On expression exists and evaluates false; with no expression or no
        // runtime the value is false. This is the reverse of Tick's flag, so the two paths must
        // not be swapped without changing TickRotatingObject's meaning.
        bool active =
            _expressions is not null
                && !string.IsNullOrWhiteSpace(obj.OnExpression)
                && !_expressions.EvaluateCondition(obj.OnExpression, true, obj.Owner);

        obj.TickRotatingObject(active);
    }

    /// <summary>Records each spinner's current pose as the level's starting pose.</summary>
    public void MarkLevelStart()
    {
        foreach (PlacedRotatingObject obj in _objects)
        {
            obj.MarkLevelStart();
        }
    }

    public void ResetToLevelStart(ObjectCollisionIndex? solids)
    {
        foreach (PlacedRotatingObject obj in _objects)
        {
            obj.ResetToLevelStart();
        }

        // Collision is refitted only when an index is given; otherwise boxes keep their last
        // transform until ApplyCollision runs.
        if (solids is not null)
        {
            ApplyCollision(solids);
        }
    }

    /// <summary>
    /// Refits this object's world-space collision boxes to its current transform.
    /// </summary>
    public static bool ApplyCollision(ObjectCollisionIndex solids, PlacedRotatingObject obj)
    {
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(obj);
        return solids.UpdateTransform(obj.Placement, obj.Position, obj.CurrentOrientation);
    }

    /// <summary>Refits every object's world-space collision boxes to its current transform.</summary>
    public int ApplyCollision(ObjectCollisionIndex solids)
    {
        ArgumentNullException.ThrowIfNull(solids);
        // Counts only objects whose transform the index reported as updated.
        int moved = 0;
        foreach (PlacedRotatingObject obj in _objects)
        {
            if (solids.UpdateTransform(obj.Placement, obj.Position, obj.CurrentOrientation))
            {
                moved++;
            }
        }

        return moved;
    }
}
