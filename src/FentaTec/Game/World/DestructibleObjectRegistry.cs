using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.World;

/// <summary>
/// The destructible-object registry: the live state of regular TaskObjects.
/// Construction turns every regular-TaskObject definition carrying a damage scale and
/// either a "Destroyed model" or an ExplodeObject-family type into a
/// <see cref="DestructibleObject"/>, adds every car definition as a vehicle, and adds
/// the magic glass and explode-object placements. Placements of a definition are
/// bound to it. Each frame <see cref="Tick"/> evaluates the objects' explosion
/// expressions and countdowns and collects the fresh explosions for
/// <see cref="ConsumeReadyExplosions"/>; vehicles run their own dying and blast steps.
/// </summary>
public sealed class DestructibleObjectRegistry : ILevelReset, FentaTec.Game.Saves.ISavedStateSource
{
    public const int CarDestroyingWeaponId = 12;
    public const int CarSingleBlastTicks = 10;
    public const int CarPointBlastTicks = 30;
    public const float GlassThresholdBase = 0.75f;
    public const float GlassThresholdSpan = 0.75f;

    private const string DestroyedModelParameter = "Destroyed model";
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

    private static readonly HashSet<string> ExplodeObjectFamily =
        new(StringComparer.Ordinal)
        {
            ExplodeObjectType, "Generator", "Terminal", "Radio", "SCameraControl",
            "AlarmControl", "Siren",
        };

    private readonly LevelExpressionRuntime _expressions;
    private readonly IgiRandom _random;
    private readonly DestructibleVehicleBlasts _vehicleBlasts;
    private readonly HashSet<DestructibleObject> _walked =
        new(ReferenceEqualityComparer.Instance);

    private readonly List<DestructibleObject> _objects = new();
    private readonly Dictionary<GameTask, List<DestructibleObject>> _byOwner =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<WorldPlacement, DestructibleObject> _byPlacement =
        new(ReferenceEqualityComparer.Instance);
    private readonly List<DestructibleObject> _readyExplosions = new();

    private DestructibleObjectRegistry(LevelExpressionRuntime expressions, IgiRandom random)
    {
        _expressions = expressions;
        _random = random;
        _vehicleBlasts = new DestructibleVehicleBlasts(_objects, random);
    }

    public IReadOnlyList<DestructibleObject> Objects
        => _objects;

    /// <summary>
    /// Builds the registry from the decoded level: the regular-TaskObject definitions
    /// that can explode, the car definitions, every placement of them (the level
    /// area's object lists and the map's own), and the magic glass and explode-object
    /// placements. Every placement carrying a magic task type is reported through
    /// <paramref name="made"/>.
    /// </summary>
    public static DestructibleObjectRegistry Build(GameTask root, IEnumerable<WorldPlacement> placements, ScriptVarRegistry variables, VehiclePhysicsRegistry? vehiclePhysics = null, IgiRandom? random = null, Action<WorldPlacement>? made = null, LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(variables);
        var registry = new DestructibleObjectRegistry(
            expressions
            ?? new LevelExpressionRuntime(variables), random ?? new IgiRandom(1));
        var all = placements.ToArray();
        foreach (var task in root.DescendantsAndSelf().OfType<DeclaredTask>())
        {
            // The explodable objects: a "Destroyed model" definition, plus the
            // ExplodeObject family (Generator, Terminal, Radio, the camera/alarm
            // controls, Siren), which keep their model when destroyed; both need the
            // damage scale for the explosion's power.
            var hasDestroyedModel = task.TryGetValue(DestroyedModelParameter, out var modelValue)
                && modelValue is string model && model.Length > 0;
            if (task.TryGetValue(ExplosionDamageScaleParameter, out _)
                && (hasDestroyedModel || ExplodesWithoutDestroyedModel(task)))
            {
                // Explode objects match only placements owned directly by the definition, while
                // cars below also match placements of descendant tasks.
                var definitionPlacements = all
                    .Where(candidate => candidate.Owner == task)
                    .ToArray();
                var placement = definitionPlacements.FirstOrDefault();
                var item = registry.Add(new DestructibleObject(
                    DestructibleObjectKind.ExplodeObject, task, placement,
                    task.Type.Name, PositionOf(task, placement)));
                foreach (var definitionPlacement in definitionPlacements)
                {
                    registry.RegisterPlacement(item, definitionPlacement);
                }

                ReadExplodeParameters(task, item);
                item.KeepsModelWhenDestroyed = !hasDestroyedModel;
                item.ExplodesOnCountdown = ExplodesWithoutDestroyedModel(task);
                variables.BindBool(task, "isExploded",
                    () => item.IsDestroyed,
                    value =>
                    {
                        // Set-only: an explicit false can't clear a destroyed object.
                        if (value)
                            item.IsDestroyed = true;
                    });
                // The current tick's pre-write value.
                variables.BindBool(task, "isLastExploded",
                    () => item.IsLastDestroyed,
                    _ => { });
            }
        }

        foreach (var task in root.DescendantsAndSelf().OfType<DeclaredTask>())
        {
            if (!string.Equals(task.Type.Name, CarType, StringComparison.Ordinal)) continue;

            var model = task.TryGetValue("Model", out var modelValue)
                && modelValue is string value ? value : string.Empty;
            var physics = new CarPhysicsDefinition();
            var hasPhysics = model.Length > 0
                && (vehiclePhysics?.TryGetCar(model, out physics) ?? false);
            var definitionPlacements = all
                .Where(candidate => IsOwnedBy(candidate.Owner, task))
                .ToArray();
            // Prefers the car's direct placement whose instance name equals its model, then any
            // direct placement; descendant placements are registered but never become the main
            // one.
            var placement = definitionPlacements
                               .FirstOrDefault(candidate => candidate.Owner == task
                                    && string.Equals(candidate.Instance.Name, model, StringComparison.OrdinalIgnoreCase))
                           ?? definitionPlacements.FirstOrDefault(candidate => candidate.Owner == task);
            var item = registry.Add(new DestructibleObject(
                DestructibleObjectKind.Vehicle,
                task,
                placement,
                CarType,
                PositionOf(task, placement))
            { DestroyedModelName = hasPhysics ? physics.DestroyedModel : string.Empty,
              ExplosionPoints = hasPhysics ? physics.ExplosionPoints : Array.Empty<int>(),
              Orientation = placement?.Orientation ?? Matrix3f.Identity });
            foreach (var definitionPlacement in definitionPlacements)
            {
                registry.RegisterPlacement(item, definitionPlacement);
            }
            variables.BindBool(task, "isExploded",
                () => item.IsDestroyed,
                value => item.IsDestroyed = value);
        }

        foreach (var placement in all)
        {
            if (placement.MagicTaskTypeName.Length == 0) continue;
            // Every magic-typed placement is reported, including types that do not become
            // destructible objects.
            made?.Invoke(placement);
            if (!TryMagicKind(placement.MagicTaskTypeName, out var kind)) continue;

            var item = registry.Add(new DestructibleObject(
                kind, placement.Owner, placement, placement.MagicTaskTypeName,
                placement.Position * 4096d));
            // The glass's hit-point maximum: a fraction in [0.75, 1.5).
            if (kind == DestructibleObjectKind.Glass)
                item.ExplosionDamageThreshold = GlassThresholdBase + registry._random.NextSingle() * GlassThresholdSpan;
            if (kind == DestructibleObjectKind.ExplodeObject)
            {
                // A radius of zero or less falls back to 20480 units; the threshold likewise falls
                // back to 1 and the delay and damage factor are clamped to zero or more.
                item.ExplosionRadiusUnits = placement.MagicExplosionRadiusMetres > 0f
                    ? ExplosionDamageDefaults.ToUnits(placement.MagicExplosionRadiusMetres) : 20480f;
                item.ExplosionFalloffUnits = ExplosionDamageDefaults.ToUnits(placement.MagicExplosionFalloffMetres);
                item.ExplosionDamageFactor = Math.Max(0f, placement.MagicExplosionDamageFactor);
                item.ExplosionDamageThreshold = placement.MagicExplosionDamageThreshold > 0f
                    ? placement.MagicExplosionDamageThreshold : 1f;
                item.ExplosionDelayTicks = Math.Max(0, placement.MagicExplosionDelayTicks);
                item.ExplosionFireballs = placement.MagicExplosionFireballs;
                item.ExplosionFragments = placement.MagicExplosionFragments;
                item.ExplosionSound = placement.MagicExplosionSound;
                item.DestroyedModelName = placement.MagicDestroyedModel;
            }
        }
        // Records the built state as the level-start state that ResetToLevelStart returns to; it
        // must come after all objects and their parameters are set.
        registry.MarkLevelStart();
        return registry;
    }

    public void MarkLevelStart()
    {
        foreach (var item in _objects)
            item.MarkLevelStart();
    }

    /// <summary>
    /// ILevelReset: every object takes back its level-start state, the pending
    /// explosions are dropped and the vehicle blasts are reset.
    /// </summary>
    /// <param name="solids">Unused.</param>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (var item in _objects)
            item.ResetToLevelStart();

        _readyExplosions.Clear();
        _vehicleBlasts.ResetToLevelStart();
    }

    /// <summary>
    /// Save/restore encoding: the objects of each owning task, grouped under that task.
    /// </summary>
    public IEnumerable<KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>> SavedStates(ObjectCollisionIndex solids)
    {
        return _byOwner.Select(static pair => new KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>(
            pair.Key,
            new FentaTec.Game.Saves.SavedStateGroup(pair.Value)));
    }

    public bool IsDestroyed(WorldPlacement placement)
        => placement is not null && _byPlacement.TryGetValue(placement, out var item) && item.IsDestroyed
            && !item.KeepsModelWhenDestroyed;

    public bool IsDestroyed(GameTask task)
        => task is not null && _byOwner.TryGetValue(task, out var items) && items.Any(item => item.IsDestroyed);

    /// <summary>
    /// Writes the owner's objects' position (and, for vehicles, their orientation)
    /// so the queries see the current pose.
    /// </summary>
    public bool UpdatePosition(GameTask owner, Vector3d positionUnits, Matrix3f? orientation = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (!_byOwner.TryGetValue(owner, out var items))
            return false;
        foreach (var item in items)
        {
            item.PositionUnits = positionUnits;
            if (orientation is { } matrix && item.Kind == DestructibleObjectKind.Vehicle)
                item.Orientation = matrix;
        }

        return true;
    }

    /// <summary>
    /// One-shot pull (owned by <see cref="DestructibleVehicleBlasts.ConsumeVehicleBlasts"/>).
    /// </summary>
    public IReadOnlyList<VehicleBlast> ConsumeVehicleBlasts()
    {
        return _vehicleBlasts.ConsumeVehicleBlasts();
    }

    /// <summary>
    /// One-shot pull of the vehicles that exploded since the last call.
    /// </summary>
    public IReadOnlyList<DestructibleObject> ConsumeExplodedVehicles()
    {
        return _vehicleBlasts.ConsumeExplodedVehicles();
    }

    /// <summary>
    /// Every placement this object answers to — its own plus, for a vehicle, every
    /// registered placement owned by its task or a task beneath it.
    /// </summary>
    public IEnumerable<WorldPlacement> PlacementsOf(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        foreach (var pair in _byPlacement)
        {
            var (placement, owner) = pair;
            if (owner == item || (item.Kind == DestructibleObjectKind.Vehicle
                    && IsOwnedBy(placement.Owner, item.Owner)))
            {
                yield return placement;
            }
        }
    }
    /// <summary>
    /// One pass over the registry: every object not attached to the walk
    /// (<see cref="AttachToWalk"/>) takes its tick, then the vehicle blasts advance.
    /// The fresh explosions accumulate for the host's
    /// <see cref="ConsumeReadyExplosions"/> pass.
    /// </summary>
    public void Tick()
    {
        foreach (var item in _objects)
        {
            // Objects attached to a task's own update are run through RunFromWalk instead; ticking
            // them here too would advance their countdowns and delays twice per frame.
            if (!_walked.Contains(item))
                TickObject(item);
        }

        _vehicleBlasts.TickVehicleBlasts();
    }

    /// <summary>
    /// Hands the explode objects and vehicles to their owning tasks' own update: an
    /// explode-object task gets an <see cref="ExplodeObjectUpdate"/>, a vehicle task a
    /// dying callback into <see cref="RunFromWalk"/>. Each attached object is then
    /// skipped by <see cref="Tick"/>.
    /// </summary>
    public void AttachToWalk()
    {
        // Only the first object of each owning task is attached, because the task holds a single
        // Explosion or Dying slot; further objects of the same task stay in the registry's own
        // Tick.
        var attached = new HashSet<GameTask>(ReferenceEqualityComparer.Instance);
        // Cleared first so a repeated attach rebuilds the skip set from scratch rather than
        // keeping objects from an earlier walk.
        _walked.Clear();
        foreach (var item in _objects)
        {
            if (item.Kind == DestructibleObjectKind.ExplodeObject
                && item.Owner is IExplodeObjectTask exploding
                && attached.Add(item.Owner))
            {
                exploding.Explosion = new ExplodeObjectUpdate(this, item);
                _walked.Add(item);
            }
            else if (item.Kind == DestructibleObjectKind.Vehicle
                && item.Owner is VehicleTask vehicle
                && attached.Add(item.Owner))
            {
                // Copied into a local so each vehicle's callback keeps its own object.
                var corpse = item;
                vehicle.Dying = () => RunFromWalk(corpse);
                _walked.Add(item);
            }
        }
    }

    internal void RunFromWalk(DestructibleObject item)
    {
        TickObject(item);
    }

    private void TickObject(DestructibleObject item)
    {
        // Taken before any state change, so "isLastExploded" reads the value from before this
        // tick's writes; moving it later would make both bindings agree and hide the edge.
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
            // Setting IsDestroyed here means the next tick fails this branch's !IsDestroyed test,
            // so an object whose expression holds is queued exactly once, not every frame.
            item.IsDestroyed = true;
            _readyExplosions.Add(item);
        }
        else if (item.PendingExplosionTicks > 0 && --item.PendingExplosionTicks == 0)
        {
            _readyExplosions.Add(item);
        }
    }

    private void TickCountdown(DestructibleObject item)
    {
        // A countdown blast is raised one tick and queued the next, so the object reads as
        // destroyed for a whole tick before the explosion is handed out.
        if (item.BlastDue)
        {
            item.BlastDue = false;
            _readyExplosions.Add(item);
            return;
        }

        // A destroyed countdown object with no blast pending has already been queued; returning
        // here keeps it from triggering again or counting on.
        if (item.IsDestroyed)
            return;

        // && binds tighter than ||, so this is (expression set and true) or countdown reached 0; a
        // countdown of -1 never reaches 0 by decrement and only the expression or Strike can fire
        // it.
        if (item.ExplosionExpression.Length > 0
            && ExplosionEnabled(item)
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
    /// <summary>Takes the explosions that came due this tick, in registry order.</summary>
    public IReadOnlyList<DestructibleObject> ConsumeReadyExplosions()
    {
        if (_readyExplosions.Count == 0)
            return Array.Empty<DestructibleObject>();

        // Copied before clearing so the returned list is unaffected by objects queued afterwards;
        // each taken object is marked ready for ScheduleExplosion to pick up.
        var ready = _readyExplosions.ToArray();
        _readyExplosions.Clear();
        foreach (var item in ready)
            item.ExplosionReady = true;

        return ready;
    }

    /// <summary>
    /// Applies <paramref name="damage"/> to one level object: the object registered for
    /// <paramref name="placement"/> (which must belong to <paramref name="owner"/> when
    /// one is given), or else the owner's single object, or its first placement-less
    /// object that is not destroyed yet.
    /// </summary>
    public DestructibleObject? TryDestroy(GameTask owner, WorldPlacement? placement = null, float damage = 1f)
    {
        if (placement is not null)
        {
            // A placement that belongs to another owner than the one given is refused instead of
            // damaging the wrong object.
            if (!_byPlacement.TryGetValue(placement, out var byPlacement)
                || (owner is not null && byPlacement.Owner != owner))
            {
                return null;
            }

            return DestructibleDamage.ApplyDamage(byPlacement, damage, false);
        }

        if (owner is null || !_byOwner.TryGetValue(owner, out var items))
            return null;

        // With several objects the single-object fallback would be ambiguous, so only an
        // undestroyed object without a placement is taken; null when none is left.
        var item = items.Count == 1
            ? items[0]
            : items.FirstOrDefault(candidate => candidate.Placement is null && !candidate.IsDestroyed);

        if (item is null)
            return null;

        return DestructibleDamage.ApplyDamage(item, damage, false);
    }

    /// <summary>
    /// True once the object is destroyed, dying, counting down, waiting on its
    /// explosion delay or already exploding.
    /// </summary>
    public static bool IsStruck(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.IsDestroyed || item.IsDying || item.Countdown >= 0
            || item.PendingExplosionTicks > 0 || item.ExplosionStarted;
    }

    /// <summary>
    /// Strikes an object that is not struck yet: a vehicle starts dying, a countdown
    /// object's countdown runs out, any other object is destroyed and returned.
    /// </summary>
    public static DestructibleObject? Strike(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (IsStruck(item))
            return null;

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

    public bool ShouldExplode(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Kind == DestructibleObjectKind.ExplodeObject && ExplosionEnabled(item);
    }

    /// <summary>
    /// One-shot check whether an explodable object's explosion fires this frame: true
    /// once when an ExplodeObject's expression holds — immediately at delay 0, else
    /// after the delay, when the explosion reports ready.
    /// </summary>
    public bool ScheduleExplosion(DestructibleObject item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.ExplodesOnCountdown)
            return ScheduleCountdownExplosion(item);

        // An explosion that has started or is still counting its delay is not scheduled again,
        // which makes the call safe to repeat every frame.
        if (!ShouldExplode(item) || item.ExplosionStarted || item.PendingExplosionTicks > 0)
            return false;

        // Set by ConsumeReadyExplosions once a pending delay ran out in TickObject; this is the
        // second half of a delayed explosion.
        if (item.ExplosionReady)
        {
            item.ExplosionReady = false;
            item.ExplosionStarted = true;
            return true;
        }

        // No delay starts now, else the timer counts from here.
        if (item.ExplosionDelayTicks <= 0)
        {
            item.ExplosionStarted = true;
            return true;
        }

        // TickObject counts this down and queues the object when it hits zero, e.g. a delay of 30
        // ticks fires 30 registry ticks later.
        item.PendingExplosionTicks = item.ExplosionDelayTicks;
        return false;
    }

    private static bool ScheduleCountdownExplosion(DestructibleObject item)
    {
        // Countdown objects only fire after TickCountdown queued them and ConsumeReadyExplosions
        // marked them ready, and only once.
        if (!item.ExplosionReady || item.ExplosionStarted)
            return false;

        item.ExplosionReady = false;
        item.ExplosionStarted = true;
        return true;
    }

    public IReadOnlyList<DestructibleObject> ApplyExplosionHits(DestructibleObject source, Vector3d originUnits, float radiusUnits, float falloffUnits = 0f, float damageFactor = 1f, Func<DestructibleObject, bool>? canContact = null, int sourceWeaponId = 0)
    {
        var hits = new List<DestructibleObject>();
        foreach (var item in _objects)
        {
            var hit = ExplosionHit(
                item,
                source,
                originUnits,
                radiusUnits,
                falloffUnits,
                damageFactor,
                canContact,
                sourceWeaponId);
            if (hit is not null)
                hits.Add(hit);
        }

        return hits;
    }

    public static DestructibleObject? ExplosionHit(
        DestructibleObject item,
        DestructibleObject? source,
        Vector3d originUnits,
        float radiusUnits,
        float falloffUnits = 0f,
        float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null,
        int sourceWeaponId = 0)
        => DestructibleDamage.ExplosionHit(
            item, source, originUnits, radiusUnits, falloffUnits,
            damageFactor, canContact, sourceWeaponId);

    private DestructibleObject Add(DestructibleObject item)
    {
        _objects.Add(item);
        // An owner can hold several objects; the owner lists keep registration order, which
        // TryDestroy and the saved state follow.
        if (!_byOwner.TryGetValue(item.Owner, out var items))
        {
            items = new List<DestructibleObject>();
            _byOwner.Add(item.Owner, items);
        }

        items.Add(item);
        // A later object on the same placement replaces the earlier entry, so placement lookups
        // return the last object registered.
        if (item.Placement is not null)
            _byPlacement[item.Placement] = item;

        return item;
    }

    /// <summary>Registers a level-area or map-level placement of a task-bound object.</summary>
    private void RegisterPlacement(DestructibleObject item, WorldPlacement placement)
    {
        _byPlacement[placement] = item;
    }

    private static bool TryMagicKind(string typeName, out DestructibleObjectKind kind)
    {
        if (string.Equals(typeName, GlassType, StringComparison.Ordinal))
        {
            kind = DestructibleObjectKind.Glass;
            return true;
        }

        if (string.Equals(typeName, ExplodeMagicType, StringComparison.Ordinal))
        {
            kind = DestructibleObjectKind.ExplodeObject;
            return true;
        }

        kind = DestructibleObjectKind.Glass;
        return false;
    }

    private static bool ExplodesWithoutDestroyedModel(DeclaredTask task)
    {
        return ExplodeObjectFamily.Contains(task.Type.Name);
    }

    private static Vector3d PositionOf(DeclaredTask task, WorldPlacement? placement)
    {
        if (placement is not null)
            return placement.Position * 4096d;

        return task.TryGetValue("Position", out var value) && value is Vector3d position
            ? position
            : default;
    }

    private static void ReadExplodeParameters(DeclaredTask task, DestructibleObject item)
    {
        item.DestroyedModelName = DeclaredTaskValues.TextTrimmed(task, DestroyedModelParameter);
        item.ExplosionRadiusUnits = ExplosionDamageDefaults.ToUnits(
            DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion radius", 0f));
        item.ExplosionFalloffUnits = ExplosionDamageDefaults.ToUnits(
            DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion falloff radius", 0f));
        item.ExplosionDamageFactor = DeclaredTaskValues.RealFromNumberOrShort(
            task, "Explosion damage scale", 1f);
        // "Damage scale" wins when present; "Max damage before explosion" is only the fallback,
        // and 1 is used when neither exists.
        item.ExplosionDamageThreshold = DeclaredTaskValues.RealFromNumberOrShort(
            task,
            ExplosionDamageScaleParameter,
            DeclaredTaskValues.RealFromNumberOrShort(task, "Max damage before explosion", 1f));
        // The delay is read in seconds and turned into ticks at 30 per second, truncated and
        // clamped, e.g. 0.5 becomes 15 and -1 becomes 0.
        item.ExplosionDelayTicks = Math.Max(0, (int)(
            DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion delay", 0f) * 30f));
        item.ExplosionSound = DeclaredTaskValues.TextTrimmed(task, "Explosion sound");
        item.ExplosionFireballs = DeclaredTaskValues.RealFromNumberOrShort(task, "Explosion fireballs", 0f);
        item.ExplosionFragments = DeclaredTaskValues.IntStrict(task, "Explosion fragments", 0);
        item.HasExplosionSmoke = true;
        item.ExplosionExpression = DeclaredTaskValues.TextTrimmed(task, "Explosion expression");
    }

    private bool ExplosionEnabled(DestructibleObject item)
    {
        // An empty expression counts as enabled, so a countdown object with no expression still
        // fires once its countdown reaches 0.
        return item.ExplosionExpression.Length == 0
            || _expressions.EvaluateCondition(item.ExplosionExpression, false, item.Owner);
    }

    /// <summary>
    /// Walks the parent chain from the task itself, so a task counts as owned by itself.
    /// </summary>
    internal static bool IsOwnedBy(GameTask task, GameTask ancestor)
    {
        for (var current = task; current is not null; current = current.Parent)
        {
            if (current == ancestor)
                return true;
        }

        return false;
    }
}
