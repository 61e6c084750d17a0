/*
 * Builds the set of destructible objects for a level from its task tree and world placements, then
 * advances their destruction state once per tick. Build makes three passes: declared explode tasks
 * become explosives, Car tasks become vehicles, and placements tagged with the glass or
 * magic-explode task type become glass or explosives. Each object is indexed by its owner task and
 * by every placement mapped to it, both compared by reference. Tick moves countdowns, expression
 * gates and delays forward and queues explosions; callers drain them with ConsumeReadyExplosions
 * and then call ScheduleExplosion to start them. Vehicle death and multi-point blasts go to
 * DestructibleVehicleBlasts, which shares this registry's object list and random source.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

public sealed class DestructibleObjectRegistry : ILevelReset
{
    /// <summary>
    /// A declared task only gets a replacement model when this parameter holds a non-empty string;
    /// a value of any other type counts as absent.
    /// </summary>
    private const string DestroyedModelParameter = "Destroyed model";
    /// <summary>
    /// A declared task must have this parameter to be registered at all, and its value also becomes
    /// the damage threshold.
    /// </summary>
    private const string ExplosionDamageScaleParameter = "Damage scale";
    private const string GlassType = "TASKTYPE_GLASS";
    private const string CarType = "Car";
    private const string ExplodeObjectType = "ExplodeObject";
    private const string GeneratorType = "Generator";
    private const string TerminalType = "Terminal";
    private const string RadioType = "Radio";
    private const string SecurityCameraControlType = "SCameraControl";
    private const string AlarmControlType = "AlarmControl";
    private const string ExplodeMagicType = "TASKTYPE_EXPLODEMAGICOBJ";
    private readonly LevelExpressionRuntime _expressions;
    private readonly FentaTec.Core.Numerics.IgiRandom _random;
    private readonly DestructibleVehicleBlasts _vehicleBlasts;
    /// <summary>
    /// Public tuning value exposed with the vehicle blast timings.
    /// </summary>
    public const int CarDestroyingWeaponId = 12;
    /// <summary>
    /// Ticks between the start of a car's death and its destruction when the car has no explosion
    /// points; CarPointBlastTicks applies when it has points.
    /// </summary>
    public const int CarSingleBlastTicks = 10;
    public const int CarPointBlastTicks = 30;

    // Glass break threshold range: 0.75 + random()*0.75
    public const float GlassThresholdBase = 0.75f;
    public const float GlassThresholdSpan = 0.75f;
    /// <summary>
    /// The same list instance is handed to DestructibleVehicleBlasts, so objects added later in
    /// Build are visible there too.
    /// </summary>
    private readonly List<DestructibleObject> _objects = [];
    /// <summary>
    /// One owner task can own several objects, for example an explode task and a magic placement
    /// under it.
    /// </summary>
    private readonly Dictionary<GameTask, List<DestructibleObject>> _byOwner
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Each placement maps to a single object. A later registration overwrites an earlier one, so
    /// the vehicle pass takes over placements that the explosive pass already mapped.
    /// </summary>
    private readonly Dictionary<WorldPlacement, DestructibleObject> _byPlacement
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Filled by Tick and emptied only by ConsumeReadyExplosions or a reset.
    /// </summary>
    private readonly List<DestructibleObject> _readyExplosions = [];

    /// <summary>
    /// Instances come only from Build, which fills every index before taking the level-start
    /// snapshot.
    /// </summary>
    private DestructibleObjectRegistry(
        LevelExpressionRuntime expressions,
        FentaTec.Core.Numerics.IgiRandom random)
    {
        (_expressions, _random) = (expressions, random);
        _vehicleBlasts = new DestructibleVehicleBlasts(_objects, random);
    }

    public IReadOnlyList<DestructibleObject> Objects => _objects;

    public static DestructibleObjectRegistry Build(
        GameTask root,
        IEnumerable<WorldPlacement> placements,
        ScriptVarRegistry variables,
        VehiclePhysicsRegistry? vehiclePhysics = null,
        FentaTec.Core.Numerics.IgiRandom? random = null,
        Action<WorldPlacement>? made = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(variables);
        random ??= new FentaTec.Core.Numerics.IgiRandom(1u);
        // Conditions in explosion expressions are evaluated against the same script variables that
        // Build binds below.
        DestructibleObjectRegistry registry = new(new(variables, null), random);
        // Materialised once because every pass and every task scans all placements.
        WorldPlacement[] objects = [.. placements];
        // Explosive pass. A task qualifies if it has a damage scale and either a destroyed model
        // or a type from the ExplodeObject family; a Generator without a destroyed model still
        // qualifies.
        foreach (DeclaredTask task in root.DescendantsAndSelf().OfType<DeclaredTask>())
        {
            bool hasDestroyed = task.TryGetValue(DestroyedModelParameter, out object?
                destroyedValue)
                && destroyedValue is string { Length: > 0 };
            if (!task.TryGetValue(ExplosionDamageScaleParameter, out _)
                || !hasDestroyed && !ExplodesWithoutDestroyedModel(task))
            {
                continue;
            }

            // Only placements owned directly by this task count. The first one becomes the primary
            // placement, and all of them map to the same object.
            var candidates = objects.Where(candidate => candidate.Owner == task)
                .ToArray();
            WorldPlacement? placement = candidates.FirstOrDefault();
            DestructibleObject item = registry.Add(
                new(DestructibleObjectKind.Explosive, task, placement,
                    task.Type.Name, PositionOf(task, placement)));
            foreach (WorldPlacement candidate in candidates)
            {
                registry.RegisterPlacement(item, candidate);
            }
            ReadExplodeParameters(task, item);
            // With no replacement model, IsDestroyed(placement) keeps reporting false, so the
            // placement stays drawn.
            item.KeepsModelWhenDestroyed = !hasDestroyed;
            // Family members use the two-step countdown in TickCountdown even when they also have
            // a destroyed model.
            item.ExplodesOnCountdown = ExplodesWithoutDestroyedModel(task);
            // Scripts can set isExploded to true but cannot clear it; writing false is ignored.
            variables.BindBool(
                task,
                "isExploded",
                () => item.IsDestroyed,
                value =>
                {
                    if (value)
                    {
                        item.IsDestroyed = true;
                    }
                });
            // Read-only to scripts; Tick copies IsDestroyed into IsLastDestroyed as it reaches
            // each object.
            variables.BindBool(
                task,
                "isLastExploded",
                () => item.IsLastDestroyed,
                _ =>
                {
                });
        }

        // Vehicle pass, run after the explosive pass so that vehicle mappings overwrite placement
        // mappings from the explosive pass.
        foreach (DeclaredTask task in root.DescendantsAndSelf().OfType<DeclaredTask>())
        {
            if (!string.Equals(task.Type.Name, CarType, StringComparison.Ordinal))
            {
                continue;
            }
            string model = task.TryGetValue("Model", out object? value)
                ? value as string ?? string.Empty
                : string.Empty;
            CarPhysicsDefinition physics = default;
            // Physics is looked up only when a model name exists and a physics registry was
            // supplied. Otherwise the car has no destroyed model and no explosion points, and dies
            // with a single central blast.
            bool hasPhysics = model.Length > 0
                && vehiclePhysics?.TryGetCar(model, out physics) == true;
            // IsOwnedBy walks the parent chain, so this includes placements owned by descendant
            // tasks of the car, such as attached parts.
            WorldPlacement[] candidates = objects.Where(candidate =>
                    IsOwnedBy(candidate.Owner, task)).ToArray();
            // Primary placement is the directly owned placement whose instance name matches the
            // model (case-insensitive), falling back to the first directly owned one. A
            // descendant's placement is never primary, and the result may be null.
            WorldPlacement? placement = candidates.FirstOrDefault(candidate =>
                    candidate.Owner == task
                    && string.Equals(candidate.Instance.Name, model,
                        StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(candidate => candidate.Owner == task);
            DestructibleObject item = registry.Add(new(
                DestructibleObjectKind.Vehicle,
                task,
                placement,
                CarType,
                PositionOf(task, placement))
            {
                DestroyedModelName = hasPhysics
                    ? physics.DestroyedModel
                    : string.Empty,
                ExplosionPoints = hasPhysics
                    ? physics.ExplosionPoints
                    : [],
                Orientation = placement?.Orientation ?? FentaTec.Core.Numerics.Matrix3f.Identity
            });
            // Maps descendants' placements to the vehicle as well, replacing any mapping an
            // explosive child made in the first pass; that child still remains in _byOwner.
            foreach (WorldPlacement candidate in candidates)
            {
                registry.RegisterPlacement(item, candidate);
            }
            // Unlike explosives, a car's isExploded can be set both ways by scripts.
            variables.BindBool(
                task,
                "isExploded",
                () => item.IsDestroyed,
                value =>
                {
                    item.IsDestroyed = value;
                });
        }

        // Magic pass, over placements that carry a magic task type name.
        foreach (WorldPlacement placement in objects)
        {
            if (placement.MagicTaskTypeName.Length == 0)
            {
                continue;
            }
            // The callback runs for every tagged placement, including those whose type is not
            // recognised below.
            made?.Invoke(placement);
            if (!TryMagicKind(placement.MagicTaskTypeName, out DestructibleObjectKind kind))
            {
                continue;
            }
            DestructibleObject item = registry.Add(new(kind,
                placement.Owner,
                placement,
                placement.MagicTaskTypeName,
                placement.Position * 4096d));
            if (kind == DestructibleObjectKind.Glass)
            {
                // Each glass pane draws its own threshold from the shared random source in
                // placement order, so reordering placements changes which pane gets which
                // threshold.
                item.ExplosionDamageThreshold = GlassThresholdBase
                    + registry._random.NextSingle() * GlassThresholdSpan;
            }
            if (kind == DestructibleObjectKind.Explosive)
            {
                // Non-positive values fall back to defaults: radius 20480 units and threshold 1.
                // The damage factor and delay are clamped to at least 0.
                item.ExplosionRadiusUnits = placement.MagicExplosionRadiusMetres > 0f
                    ? ExplosionDamageDefaults.ToUnits(placement.MagicExplosionRadiusMetres)
                    : 20480f;
                item.ExplosionFalloffUnits = ExplosionDamageDefaults.ToUnits(
                    placement.MagicExplosionFalloffMetres);
                item.ExplosionDamageFactor = Math.Max(0f,
                    placement.MagicExplosionDamageFactor);
                item.ExplosionDamageThreshold = placement.MagicExplosionDamageThreshold > 0f
                    ? placement.MagicExplosionDamageThreshold
                    : 1f;
                item.ExplosionDelayTicks = Math.Max(0,
                    placement.MagicExplosionDelayTicks);
                item.ExplosionFireballs = placement.MagicExplosionFireballs;
                item.ExplosionFragments = placement.MagicExplosionFragments;
                item.ExplosionSound = placement.MagicExplosionSound;
                item.DestroyedModelName = placement.MagicDestroyedModel;
            }
        }

        // Snapshot taken after every property is set, so ResetToLevelStart returns to this state.
        registry.MarkLevelStart();
        return registry;
    }

    public void MarkLevelStart()
    {
        foreach (DestructibleObject item in _objects)
        {
            item.MarkLevelStart();
        }
    }

    /// <summary>
    /// Restores every object and drops queued explosions and vehicle blasts, so nothing triggered
    /// before the reset fires afterwards.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (DestructibleObject item in _objects)
        {
            item.ResetToLevelStart();
        }
        _readyExplosions.Clear();
        _vehicleBlasts.ResetToLevelStart();
    }

    /// <summary>
    /// True only for a registered placement whose object is destroyed and swaps to a destroyed
    /// model; an explosive that keeps its model returns false.
    /// </summary>
    public bool IsDestroyed(WorldPlacement? placement)
    {
        DestructibleObject? item;
        return placement is not null
            && _byPlacement.TryGetValue(placement, out item)
            && item.IsDestroyed
            && !item.KeepsModelWhenDestroyed;
    }

    /// <summary>
    /// Unlike the placement overload, this ignores KeepsModelWhenDestroyed and is true if any
    /// object of the task is destroyed.
    /// </summary>
    public bool IsDestroyed(GameTask? task) =>
        task is not null
        && _byOwner.TryGetValue(task, out List<DestructibleObject>? items)
        && items.Any(item => item.IsDestroyed);

    /// <summary>
    /// Moves every object of the owner to the same position, but applies the orientation only to
    /// vehicles. Returns false when the task owns no objects.
    /// </summary>
    public bool UpdatePosition(
        GameTask owner,
        FentaTec.Core.Numerics.Vector3d positionUnits,
        FentaTec.Core.Numerics.Matrix3f? orientation = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (!_byOwner.TryGetValue(owner, out List<DestructibleObject>? items))
        {
            return false;
        }
        foreach (DestructibleObject item in items)
        {
            item.PositionUnits = positionUnits;
            if (orientation is { } value && item.Kind == DestructibleObjectKind.Vehicle)
            {
                item.Orientation = value;
            }
        }
        return true;
    }

    public IReadOnlyList<VehicleBlast> ConsumeVehicleBlasts() =>
        _vehicleBlasts.ConsumeVehicleBlasts();

    public IReadOnlyList<DestructibleObject> ConsumeExplodedVehicles() =>
        _vehicleBlasts.ConsumeExplodedVehicles();

    /// <summary>
    /// Linear scan over all mapped placements. Vehicles also claim any mapped placement owned at or
    /// below their task, even one now mapped to another object.
    /// </summary>
    public IEnumerable<WorldPlacement> PlacementsOf(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        foreach ((WorldPlacement placement, DestructibleObject owner) in _byPlacement)
        {
            if (ReferenceEquals(owner, item)
                || item.Kind == DestructibleObjectKind.Vehicle
                && IsOwnedBy(placement.Owner, item.Owner))
            {
                yield return placement;
            }
        }
    }

    /// <summary>
    /// Per object, IsLastDestroyed is copied first; then exactly one branch runs: vehicle death,
    /// countdown, expression trigger, or delay countdown. Blast timers advance after all objects,
    /// so blasts created this tick with no delay are ready in the same tick.
    /// </summary>
    public void Tick()
    {
        foreach (DestructibleObject item in _objects)
        {
            item.IsLastDestroyed = item.IsDestroyed;
            if (item.Kind == DestructibleObjectKind.Vehicle)
            {
                _vehicleBlasts.TickDyingVehicle(item);
            }
            else if (item.ExplodesOnCountdown)
            {
                TickCountdown(item);
            }
            else if (!item.IsDestroyed && item.ExplosionExpression.Length > 0
                && ExplosionEnabled(item))
            {
                item.IsDestroyed = true;
                _readyExplosions.Add(item);
            }
            else if (item.PendingExplosionTicks > 0
                && --item.PendingExplosionTicks == 0)
            {
                _readyExplosions.Add(item);
            }
        }
        _vehicleBlasts.TickVehicleBlasts();
    }

    /// <summary>
    /// Works in two steps: the tick that triggers marks the object destroyed and sets BlastDue, and
    /// the next tick queues it. With Countdown 2, ticks go 2→1, 1→0, then destroyed, then queued on
    /// the fourth tick. A negative Countdown never triggers on its own.
    /// </summary>
    private void TickCountdown(DestructibleObject item)
    {
        if (item.BlastDue)
        {
            item.BlastDue = false;
            _readyExplosions.Add(item);
            return;
        }
        if (item.IsDestroyed)
        {
            return;
        }
        // && binds tighter, so this is (enabled expression) or (countdown at zero).
        if (item.ExplosionExpression.Length > 0 && ExplosionEnabled(item)
            || item.Countdown == 0)
        {
            item.IsDestroyed = true;
            item.BlastDue = true;
        }
        else if (item.Countdown > 0)
        {
            item.Countdown--;
        }
    }

    /// <summary>
    /// Returns a copy and empties the queue. Each returned object is flagged ExplosionReady so that
    /// the next ScheduleExplosion call starts it.
    /// </summary>
    public IReadOnlyList<DestructibleObject> ConsumeReadyExplosions()
    {
        if (_readyExplosions.Count == 0)
        {
            return [];
        }
        DestructibleObject[] values = [.. _readyExplosions];
        _readyExplosions.Clear();
        foreach (DestructibleObject item in values)
        {
            item.ExplosionReady = true;
        }
        return values;
    }

    /// <summary>
    /// When a placement is given, it must be registered and, if an owner is also given, belong to
    /// that owner. Otherwise the owner's only object is used, or, when it has several, its first
    /// object that has no placement and is not yet destroyed.
    /// </summary>
    public DestructibleObject? TryDestroy(
        GameTask? owner,
        WorldPlacement? placement = null,
        float damage = 1f)
    {
        if (placement is { })
        {
            return _byPlacement.TryGetValue(placement, out DestructibleObject? item)
                && (owner is null || ReferenceEquals(item.Owner, owner))
                ? DestructibleDamage.ApplyDamage(item, damage, false)
                : null;
        }
        if (owner is null || !_byOwner.TryGetValue(owner, out List<DestructibleObject>? items))
        {
            return null;
        }
        DestructibleObject? target = items.Count == 1
            ? items[0]
            : items.FirstOrDefault(item => item.Placement is null && !item.IsDestroyed);
        return target is null ? null : DestructibleDamage.ApplyDamage(target, damage, false);
    }

    /// <summary>
    /// Countdown &gt;= 0 means a countdown is already running, so a struck object ignores further
    /// strikes.
    /// </summary>
    public static bool IsStruck(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.IsDestroyed || item.IsDying || item.Countdown >= 0
            || item.PendingExplosionTicks > 0
            || item.ExplosionStarted;
    }

    /// <summary>
    /// Returns the object only when it is destroyed at once. Vehicles start dying, and countdown
    /// types get Countdown 0 so that their next TickCountdown triggers; both return null.
    /// </summary>
    public static DestructibleObject? Strike(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (IsStruck(item))
        {
            return null;
        }
        if (item.Kind == DestructibleObjectKind.Vehicle)
        {
            item.IsDying = true;
            return null;
        }
        if (item.ExplodesOnCountdown)
        {
            item.Countdown = 0;
            return null;
        }
        item.IsDestroyed = true;
        return item;
    }

    /// <summary>
    /// Tests every registered object against one explosion and returns the non-null hits in
    /// registration order.
    /// </summary>
    public IReadOnlyList<DestructibleObject> ApplyExplosionHits(
        DestructibleObject source,
        FentaTec.Core.Numerics.Vector3d originUnits,
        float radiusUnits,
        float falloffUnits = 0f,
        float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null,
        int sourceWeaponId = 0)
    {
        List<DestructibleObject> hit = [];
        foreach (DestructibleObject item in _objects)
        {
            DestructibleObject? value = ExplosionHit(item, source, originUnits,
                radiusUnits, falloffUnits, damageFactor, canContact, sourceWeaponId);
            if (value is not null)
            {
                hit.Add(value);
            }
        }
        return hit;
    }

    public static DestructibleObject? ExplosionHit(
        DestructibleObject item,
        DestructibleObject? source,
        FentaTec.Core.Numerics.Vector3d originUnits,
        float radiusUnits,
        float falloffUnits = 0f,
        float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null,
        int sourceWeaponId = 0) =>
        DestructibleDamage.ExplosionHit(item, source, originUnits, radiusUnits, falloffUnits, damageFactor, canContact, sourceWeaponId);

    /// <summary>
    /// Adds the object to the list, its owner's bucket and, if it has one, its primary placement.
    /// </summary>
    private DestructibleObject Add(DestructibleObject item)
    {
        _objects.Add(item);
        if (!_byOwner.TryGetValue(item.Owner, out List<DestructibleObject>? items))
        {
            items = [];
            _byOwner.Add(item.Owner, items);
        }
        items.Add(item);
        if (item.Placement is { } placement)
        {
            _byPlacement[placement] = item;
        }
        return item;
    }

    private void RegisterPlacement(
        DestructibleObject item,
        WorldPlacement placement) => _byPlacement[placement] = item;

    /// <summary>
    /// Only the glass and magic-explode type names are recognised; on false, callers ignore the
    /// kind value.
    /// </summary>
    private static bool TryMagicKind(
        string typeName,
        out DestructibleObjectKind kind)
    {
        if (string.Equals(typeName, GlassType, StringComparison.Ordinal))
        {
            kind = DestructibleObjectKind.Glass;
            return true;
        }
        if (string.Equals(typeName, ExplodeMagicType, StringComparison.Ordinal))
        {
            kind = DestructibleObjectKind.Explosive;
            return true;
        }
        kind = DestructibleObjectKind.Glass;
        return false;
    }

    // The ExplodeObject family of task types.
    private static readonly HashSet<string> ExplodeObjectFamily = new(StringComparer.Ordinal)
    {
        ExplodeObjectType,
        GeneratorType,
        TerminalType,
        RadioType,
        SecurityCameraControlType,
        AlarmControlType
    };

    private static bool ExplodesWithoutDestroyedModel(DeclaredTask task) =>
        ExplodeObjectFamily.Contains(task.Type.Name);

    /// <summary>
    /// A placement position is scaled into units. A task's Position parameter is used only if it is
    /// a Vector3d and is taken unscaled; otherwise the result is the zero vector.
    /// </summary>
    private static FentaTec.Core.Numerics.Vector3d PositionOf(
        DeclaredTask task,
        WorldPlacement? placement)
    {
        if (placement is not null)
        {
            return placement.Position * 4096d;
        }
        return task.TryGetValue("Position", out object? value)
            && value is FentaTec.Core.Numerics.Vector3d position
                ? position
                : default;
    }

    private static void ReadExplodeParameters(
        DeclaredTask task, DestructibleObject item)
    {
        item.DestroyedModelName = DeclaredTaskValues.TextTrimmed(
            task, DestroyedModelParameter);
        item.ExplosionRadiusUnits = ExplosionDamageDefaults.ToUnits(
            DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion radius", 0f));
        item.ExplosionFalloffUnits = ExplosionDamageDefaults.ToUnits(
            DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion falloff radius", 0f));
        item.ExplosionDamageFactor = DeclaredTaskValues.RealFromNumberOrShort(
            task, "Explosion damage scale", 1f);
        // The damage scale parameter takes precedence, then "Max damage before explosion", then 1.
        item.ExplosionDamageThreshold = DeclaredTaskValues.RealFromNumberOrShort(
            task, ExplosionDamageScaleParameter,
            DeclaredTaskValues.RealFromNumberOrShort(
                task, "Max damage before explosion", 1f));
        // Multiplied by 30 and truncated into ticks, so 1.5 becomes 45 ticks; negative results
        // clamp to 0.
        item.ExplosionDelayTicks = Math.Max(0, (int)(
            DeclaredTaskValues.RealFromNumberOrShort(
                task, "Explosion delay", 0f)
            * 30f));
        item.ExplosionSound = DeclaredTaskValues.TextTrimmed(task, "Explosion sound");
        item.ExplosionFireballs = DeclaredTaskValues.RealFromNumberOrShort(
            task, "Explosion fireballs", 0f);
        item.ExplosionFragments = DeclaredTaskValues.IntStrict(
            task, "Explosion fragments", 0);
        // Every explode task leaves a smoke blob when it goes off; the
        // per-level params carry no knob for it
        item.HasExplosionSmoke = true;
        // ExplodeObject's "Explosion expression" Calc/Bool gate
        item.ExplosionExpression = DeclaredTaskValues.TextTrimmed(
            task, "Explosion expression");
    }

    /// <summary>
    /// An empty expression always counts as enabled; otherwise the condition is evaluated with
    /// false as its fallback, in the owner task's context.
    /// </summary>
    private bool ExplosionEnabled(DestructibleObject item) =>
        item.ExplosionExpression.Length == 0
        || _expressions.EvaluateCondition(
            item.ExplosionExpression, false, item.Owner);

    public bool ShouldExplode(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Kind == DestructibleObjectKind.Explosive
            && ExplosionEnabled(item);
    }

    /// <summary>
    /// Returns true when the explosion should start now. A non-countdown explosive with no delay
    /// starts at once. With a delay, the first call sets PendingExplosionTicks and returns false;
    /// Tick later queues the object, ConsumeReadyExplosions marks it ready, and the next call
    /// returns true. ExplosionStarted prevents a second start.
    /// </summary>
    public bool ScheduleExplosion(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.ExplodesOnCountdown)
        {
            return ScheduleCountdownExplosion(item);
        }
        if (!ShouldExplode(item) || item.ExplosionStarted || item.PendingExplosionTicks > 0)
        {
            return false;
        }
        if (item.ExplosionReady)
        {
            item.ExplosionReady = false;
            item.ExplosionStarted = true;
            return true;
        }
        if (item.ExplosionDelayTicks <= 0)
        {
            item.ExplosionStarted = true;
            return true;
        }
        item.PendingExplosionTicks = item.ExplosionDelayTicks;
        return false;
    }

    /// <summary>
    /// Countdown objects start only after ConsumeReadyExplosions has flagged them, and only once.
    /// </summary>
    private static bool ScheduleCountdownExplosion(DestructibleObject item)
    {
        if (!item.ExplosionReady || item.ExplosionStarted)
        {
            return false;
        }
        item.ExplosionReady = false;
        item.ExplosionStarted = true;
        return true;
    }

    /// <summary>
    /// True when the task is the ancestor itself or lies anywhere below it; a null task returns
    /// false.
    /// </summary>
    internal static bool IsOwnedBy(GameTask? task, GameTask ancestor)
    {
        for (GameTask? current = task; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }
        return false;
    }
}
