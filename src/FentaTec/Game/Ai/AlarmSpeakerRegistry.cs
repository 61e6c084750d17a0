using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

/// <summary>
/// The level's alarm speakers (<c>Siren</c>), alarm lights (<c>AlarmLight</c>), security cameras
/// (<c>SCamera</c>) and alarm sounds (<c>ConditionalSound</c>). Build once per level.
/// </summary>
public sealed class AlarmSpeakerRegistry : ILevelReset, ISavedStateSource
{
    /// <summary>Evaluates the speakers' on expressions.</summary>
    private readonly LevelExpressionRuntime _expressions;

    private readonly Func<bool>? _anyAlarmOn;

    /// <summary>The default radius, in level units, within which <see cref="TryDestroyAt"/> reaches a speaker.</summary>
    public const float HitRadiusUnits = 3276.8f;

    /// <summary>The magic task type of the placements that are an alarm light's reflector strips.</summary>
    private const string ReflectorTaskType = "TASKTYPE_ALARMLIGHTREFLECTOR";

    private readonly List<AlarmSpeaker> _speakers = [];
    private readonly Dictionary<GameTask, AlarmSpeaker> _byTask = new();
    private readonly List<AlarmLightReflector> _reflectors = [];

    private readonly HashSet<AlarmSpeaker> _walkedLights =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The resting orientation of each alarm light's unattached placement, handed to its reflector strips.
    /// </summary>
    private readonly Dictionary<AlarmSpeaker, Matrix3f> _lightOrientations = new();

    private AlarmSpeakerRegistry(LevelExpressionRuntime expressions, Func<bool>? anyAlarmOn)
    {
        _expressions = expressions;
        _anyAlarmOn = anyAlarmOn;
    }

    /// <summary>Every speaker the level declares, in tree order.</summary>
    public IReadOnlyList<AlarmSpeaker> Speakers => _speakers;

    public void MarkLevelStart()
    {
        foreach (var speaker in _speakers) speaker.MarkLevelStart();
    }

    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (var speaker in _speakers) speaker.ResetToLevelStart();
    }

    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex solids)
        => _speakers.Select(speaker => new KeyValuePair<GameTask, ISavedState>(speaker.Task, speaker));

    /// <summary>
    /// Walks a task tree for its <c>Siren</c> speakers, <c>AlarmLight</c> beacons, <c>SCamera</c> cameras and
    /// alarm <c>ConditionalSound</c>s. Nothing is subscribed: the on expressions are evaluated at the moment
    /// they are asked.
    /// </summary>
    public static AlarmSpeakerRegistry Build(
        GameTask root,
        ScriptVarRegistry variables,
        Func<bool>? anyAlarmOn = null,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        var registry = new AlarmSpeakerRegistry(
            expressions ?? new LevelExpressionRuntime(variables), anyAlarmOn);
        registry.Collect(root);
        return registry;
    }

    /// <summary>Whether the speaker is on this instant.</summary>
    public bool IsOn(AlarmSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (IsOut(speaker)) return false;
        // A speaker that follows any alarm ignores its own expression. With no anyAlarmOn callback
        // it is always off.
        if (speaker.FollowsAnyAlarm) return _anyAlarmOn?.Invoke() ?? false;
        // A blank expression means never on; EvaluateCondition is not called for it. The false
        // argument is the fallback passed along with the expression.
        return !string.IsNullOrWhiteSpace(speaker.AlarmExpression)
               && _expressions.EvaluateCondition(speaker.AlarmExpression, false, speaker.Task);
    }

    /// <summary>
    /// The speaker's sound this instant: its working sound while it is on; once it is out, its faulty sound
    /// while its expression still holds; otherwise empty.
    /// </summary>
    public string SoundNow(AlarmSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (IsOut(speaker))
        {
            // An out speaker never plays its working sound. It plays its faulty sound only while
            // the on expression would still hold, so a destroyed siren sounds broken only during
            // an alarm.
            return speaker.FaultySound.Length > 0
                   && !string.IsNullOrWhiteSpace(speaker.AlarmExpression)
                   && _expressions.EvaluateCondition(speaker.AlarmExpression, false, speaker.Task)
                ? speaker.FaultySound
                : string.Empty;
        }

        return IsOn(speaker) ? speaker.SirenSound : string.Empty;
    }

    /// <summary>Whether a placed <c>Siren</c>'s model was brought down by a shot; such a speaker counts as out.</summary>
    public Func<GameTask, bool>? Exploded { get; set; }

    /// <summary>Receives a speaker and the sound it should play now.</summary>
    public Action<AlarmSpeaker, string>? Sound { get; set; }

    internal void SoundSiren(AlarmSpeaker siren) => Sound?.Invoke(siren, SoundNow(siren));

    /// <summary>
    /// A light's sound follows its last settled state, WasOn, and not a fresh evaluation. So it
    /// trails the expression by one settle, because AlarmLightTask sounds the light before RunLight
    /// updates WasOn.
    /// </summary>
    internal void SoundLight(AlarmSpeaker light) => Sound?.Invoke(
        light, light.WasOn && !light.IsDestroyed ? light.SirenSound : string.Empty);

    /// <summary>
    /// Whether a speaker is gone from the level: destroyed, or — for a <c>Siren</c> — one a shot brought down.
    /// </summary>
    public bool IsOut(AlarmSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        // Only Siren speakers can be out through the Exploded callback. Other types are out only
        // when IsDestroyed is set.
        return speaker.IsDestroyed
               || string.Equals(speaker.Task.Type.Name, "Siren", StringComparison.Ordinal)
                   && (Exploded?.Invoke(speaker.Task) ?? false);
    }

    /// <summary>
    /// The level's alarm light reflector strips. Empty until <see cref="BindScene"/> matches claimed
    /// placements to their tasks.
    /// </summary>
    public IReadOnlyList<AlarmLightReflector> Reflectors => _reflectors;

    /// <summary>
    /// Runs every reflector whose light no walked task drives, then settles every undestroyed alarm light
    /// that no walked task drives.
    /// </summary>
    public void RunLights()
    {
        // Lights that a walked AlarmLightTask drives run their own strips in that task's Run.
        // Driving them here as well would run their strips twice in one tick.
        foreach (var reflector in _reflectors)
            if (!_walkedLights.Contains(reflector.Light))
                reflector.Run(!reflector.Light.IsDestroyed && IsOn(reflector.Light));
        foreach (var speaker in _speakers)
            if (!speaker.IsDestroyed && !_walkedLights.Contains(speaker)
                && string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal))
                RunLight(speaker);
    }

    /// <summary>
    /// Hands this registry to the walked level's own <c>AlarmLightTask</c>s and <c>SirenTask</c>s, so their
    /// own runs drive their speakers.
    /// </summary>
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);
        // This is cleared first so that attaching to a new walker drops lights driven by a
        // previous one. Until this is called, RunLights settles every light itself.
        _walkedLights.Clear();
        foreach (var speaker in _speakers)
        {
            // The AlarmLight check runs before the SirenTask test. An AlarmLight that TryAs cannot
            // resolve is left to RunLights.
            if (string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal)
                && LevelTaskClass.TryAs<AlarmLightTask>(speaker.Task, walker, out var light))
            {
                light.Light = speaker;
                light.Speakers = this;
                _walkedLights.Add(speaker);
            }
            else if (speaker.Task is SirenTask siren)
            {
                siren.Speaker = speaker;
                siren.Speakers = this;
            }
        }
    }

    /// <summary>
    /// One settle of a light: marks it showing off when it turns off, and not when it turns on.
    /// </summary>
    internal void RunLight(AlarmSpeaker light)
    {
        var on = IsOn(light);
        // ShowsOff changes only on a transition, so a light that was never on keeps its initial
        // value. LightVariantOf treats that value as showing, unless it is false.
        if (light.WasOn && !on) light.ShowsOff = true;
        else if (!light.WasOn && on) light.ShowsOff = false;
        light.WasOn = on;
    }

    /// <summary>Runs the reflector strips that belong to one light.</summary>
    internal void RunReflectors(AlarmSpeaker light)
    {
        foreach (var reflector in _reflectors)
            if (ReferenceEquals(reflector.Light, light)) reflector.Run(light.WasOn);
    }

    /// <summary>Whether the placement is one of the claimed reflector strips.</summary>
    public bool ClaimsReflector(WorldPlacement placement)
    {
        foreach (var reflector in _reflectors)
            if (ReferenceEquals(reflector.Placement, placement)) return true;
        return false;
    }

    /// <summary>Resolves a claimed strip's own orientation at an alpha.</summary>
    public bool TryGetReflectorOrientation(WorldPlacement placement, float alpha, out Matrix3f orientation)
    {
        foreach (var reflector in _reflectors)
            if (ReferenceEquals(reflector.Placement, placement))
            {
                orientation = reflector.Orientation(alpha);

                return true;
            }

        orientation = default;
        return false;
    }

    /// <summary>The flares of every reflector strip visible from the eye, in strip order.</summary>
    public IReadOnlyList<WorldGlow> ReflectorFlares(Vector3d eyeUnits, float alpha)
    {
        var dims = new List<WorldGlow>();
        foreach (var reflector in _reflectors)
            if (reflector.TryGetFlare(eyeUnits, alpha, out var flare)) dims.Add(flare);
        return dims;
    }

    /// <summary>
    /// Which drawing of an alarm light the placement shows: 1 unless the light is known not to be showing
    /// off, 0 while it is; -1 for a placement without variants or not owned by an alarm light.
    /// </summary>
    public int LightVariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return placement.Variants is not null
               && _byTask.TryGetValue(placement.Owner, out var speaker)
               && string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal)
            ? speaker.ShowsOff != false ? 1 : 0
            : -1;
    }

    /// <summary>Whether the owning task is a destroyed <c>AlarmLight</c> beacon.</summary>
    public bool IsLightGone(GameTask task)
        => _byTask.TryGetValue(task, out var speaker) && speaker.IsDestroyed
           && string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal);

    /// <summary>Whether the owning task is a destroyed speaker.</summary>
    public bool IsDestroyed(GameTask task)
        => _byTask.TryGetValue(task, out var speaker) && speaker.IsDestroyed;

    /// <summary>
    /// Binds the level's placements to the speakers: an alarm light's <see cref="ReflectorTaskType"/>
    /// placements become its reflector strips, its other placements give its resting orientation and
    /// contact radius, and a camera's own model gives its position and contact radius.
    /// </summary>
    public void BindScene(IEnumerable<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        _reflectors.Clear();
        // The placements are about to be rebound, so the tasks are told before any strips are
        // rebuilt. One notification through the first speaker's task is all this sends, and an
        // empty registry sends none.
        if (_speakers.Count > 0) _speakers[0].Task?.PlacementsChanged();
        _lightOrientations.Clear();
        foreach (var placement in placements)
            if (_byTask.TryGetValue(placement.Owner, out var speaker))
            {
                if (string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal))
                {
                    if (string.Equals(placement.MagicTaskTypeName, ReflectorTaskType, StringComparison.Ordinal))
                    {
                        _reflectors.Add(new AlarmLightReflector(placement, speaker));
                    }
                    else
                    {
                        if (!placement.IsAttached)
                        {
                            _lightOrientations[speaker] = placement.Orientation;
                        }

                        // Only a positive, finite marker bound replaces the contact radius. A
                        // zero, negative, NaN or infinite bound keeps the speaker's previous
                        // radius.
                        if (placement.Model is { } model && model.NativeMarkerBound > 0f
                                                         && float.IsFinite(model.NativeMarkerBound))
                        {
                            speaker.ExplosionContactRadiusUnits = model.NativeMarkerBound;
                        }
                    }
                }
                else if (string.Equals(speaker.Task.Type.Name, "SCamera", StringComparison.Ordinal)
                         && string.Equals(placement.Instance.Name, CameraModelName(speaker.Task),
                             StringComparison.OrdinalIgnoreCase))
                {
                    // Placement positions are scaled by 4096 into level units. For example, 1.5
                    // becomes 6144 units.
                    speaker.PositionUnits = placement.Position * 4096d;
                    if (placement.Model is { } model && model.NativeMarkerBound > 0f
                                                     && float.IsFinite(model.NativeMarkerBound))
                    {
                        speaker.ExplosionContactRadiusUnits = model.NativeMarkerBound;
                    }
                }
            }

        // Runs after the whole placement loop, so a strip receives its light's resting orientation
        // however the placements are ordered. A light with no unattached placement leaves its
        // strips' orientation untouched.
        foreach (var reflector in _reflectors)
            if (_lightOrientations.TryGetValue(reflector.Light, out var orientation))
                reflector.LightOrientation = orientation;
    }

    /// <summary>
    /// Damages the speaker a task owns; returns it when that destroyed it. <paramref name="damage"/> is one
    /// blast's dose (<see cref="Weapons.ExplosionDamage.Dose"/>); a speaker that
    /// <see cref="AlarmSpeaker.AccumulatesDamage"/> is destroyed only once its banked damage reaches its
    /// threshold. A speaker that cannot be destroyed declines.
    /// </summary>
    public AlarmSpeaker? TryDestroy(GameTask? owner, float damage = float.PositiveInfinity)
    {
        // The default dose of infinity destroys even an accumulating speaker in one call, because
        // any finite threshold is reached.
        if (owner is null || !_byTask.TryGetValue(owner, out var speaker)
                          || speaker.IsDestroyed || !speaker.CanBeDestroyed) return null;
        return Damage(speaker, damage) ? speaker : null;
    }

    /// <summary>
    /// Applies an explosion to every speaker; returns the speakers it destroyed.
    /// </summary>
    public IReadOnlyList<AlarmSpeaker> ApplyExplosion(
        Vector3d impactUnits, float radiusUnits, float falloffUnits, float damageFactor)
    {
        var hit = new List<AlarmSpeaker>();
        foreach (var speaker in _speakers)
            if (ExplosionHit(speaker, impactUnits, radiusUnits, falloffUnits, damageFactor))
                hit.Add(speaker);
        return hit;
    }

    /// <summary>
    /// One speaker's share of <see cref="ApplyExplosion"/>: the dose at its distance from the impact
    /// (<see cref="Weapons.ExplosionDamage"/>), and whether that destroyed it.
    /// </summary>
    public static bool ExplosionHit(
        AlarmSpeaker speaker, Vector3d impactUnits, float radiusUnits, float falloffUnits, float damageFactor)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (speaker.IsDestroyed || !speaker.CanBeDestroyed) return false;
        var damage = Weapons.ExplosionDamage.Dose(
            (float)(speaker.PositionUnits - impactUnits).Length,
            speaker.ExplosionContactRadiusUnits, radiusUnits, falloffUnits, damageFactor);
        // A zero dose leaves an accumulating speaker's bank unchanged. For a non-accumulating
        // speaker it avoids a destroy, since Damage destroys it on any other dose.
        return damage != 0f && Damage(speaker, damage);
    }

    /// <summary>
    /// The nearest destroyable, non-accumulating speaker within the radius of the impact is destroyed.
    /// </summary>
    public AlarmSpeaker? TryDestroyAt(Vector3d impactUnits, float radiusUnits = HitRadiusUnits)
    {
        AlarmSpeaker? nearest = null;
        var best = (double)radiusUnits;
        foreach (var speaker in _speakers)
        {
            // Accumulating speakers are skipped because this path destroys outright, with no dose
            // to bank.
            if (speaker.IsDestroyed || !speaker.CanBeDestroyed || speaker.AccumulatesDamage) continue;
            var distance = (speaker.PositionUnits - impactUnits).Length;
            // Because the test uses greater-than, an equal-distance later speaker replaces the
            // earlier one, so ties go to the last in tree order. A speaker exactly at the radius
            // still counts.
            if (distance > best) continue;
            best = distance;
            nearest = speaker;
        }

        if (nearest is not null) nearest.IsDestroyed = true;
        return nearest;
    }

    /// <summary>
    /// A speaker that <see cref="AlarmSpeaker.AccumulatesDamage"/> is destroyed only once its total reaches
    /// <see cref="AlarmSpeaker.DestroyThreshold"/>; any other is destroyed by any damage.
    /// </summary>
    private static bool Damage(AlarmSpeaker speaker, float damage)
    {
        // The damage is banked before the comparison, so partial doses carry over between blasts.
        // For example, with a threshold of 100, doses of 60 and then 50 destroy the speaker on the
        // second blast.
        if (speaker.AccumulatesDamage
            && (speaker.Damage += damage) < speaker.DestroyThreshold)
        {
            return false;
        }

        speaker.IsDestroyed = true;
        return true;
    }

    private void Add(AlarmSpeaker speaker)
    {
        _speakers.Add(speaker);
        // Tree order is kept in _speakers. A task met twice maps to its later speaker here but
        // appears twice in the list.
        _byTask[speaker.Task] = speaker;
    }

    private void Collect(GameTask task)
    {
        // This matches on the declared type name, not on the task's CLR class. Only DeclaredTasks
        // are collected, and the recursion below still visits the children of every kind of task.
        if (task is DeclaredTask declared && string.Equals(task.Type.Name, "Siren", StringComparison.Ordinal))
        {
            Add(new AlarmSpeaker(
                declared,
                FirstPosition(declared),
                DeclaredTaskValues.FirstNonBlankTextNamed(declared, "on expression"),
                DeclaredTaskValues.FirstNonBlankTextNamed(declared, "working sound"),
                DeclaredTaskValues.FirstNonBlankTextNamed(declared, "explosion sound"),
                false, false,
                DeclaredTaskValues.FirstNonBlankTextNamed(declared, "faulty sound")));
        }
        else if (task is DeclaredTask beacon
                 && string.Equals(task.Type.Name, "AlarmLight", StringComparison.Ordinal))
        {
            var sign = DeclaredTaskValues.FirstNonBlankTextNamed(beacon, "expression");
            var (working, dying) = SoundPair(beacon);
            Add(new AlarmSpeaker(beacon, FirstPosition(beacon), sign, working, dying, false, true, ""));
        }
        else if (task is DeclaredTask camera
                 && string.Equals(task.Type.Name, "SCamera", StringComparison.Ordinal))
        {
            Add(new AlarmSpeaker(camera, FirstPosition(camera), string.Empty, string.Empty, "explo_camera",
                false, true, ""));
        }
        else if (task is DeclaredTask launchGenerator
                 && string.Equals(task.Type.Name, "ConditionalSound", StringComparison.Ordinal))
        {
            var sign = DeclaredTaskValues.FirstNonBlankTextNamed(launchGenerator, "condition");
            var sound = DeclaredTaskValues.FirstNonBlankTextNamed(launchGenerator, "sound");
            // A ConditionalSound counts as an alarm speaker only when it has a condition and its
            // sound name contains "alarm", in any case.
            if (sign.Length > 0 && sound.Contains("alarm", StringComparison.OrdinalIgnoreCase))
                Add(new AlarmSpeaker(launchGenerator, FirstPosition(launchGenerator), sign, sound,
                    string.Empty, false, false, ""));
        }

        foreach (var child in task.Children) Collect(child);
    }

    private static Vector3d FirstPosition(DeclaredTask task)
    {
        var parameters = task.Type.Parameters;
        for (var index = 0; index < parameters.Count; index++)
            if (parameters[index].Name.Contains("position", StringComparison.OrdinalIgnoreCase)
                && task.GetValue(index) is Vector3d position) return position;
        // A task with no position parameter sits at the origin, which affects explosion distances
        // and TryDestroyAt.
        return default;
    }

    /// <summary>The camera's declared model name, or the default security camera model.</summary>
    private static string CameraModelName(DeclaredTask task)
        => task.TryGetValue(WorldScene.SecurityCameraModelParameters[1], out var value)
           && value is string name && name.Length > 0
            ? name
            : WorldScene.SecurityCameraModels[1];

    /// <summary>
    /// The first two non-blank sound parameter values a speaker declares, in declaration order.
    /// </summary>
    private static (string First, string Second) SoundPair(DeclaredTask task)
    {
        var first = string.Empty;
        var second = string.Empty;
        var parameters = task.Type.Parameters;
        for (var index = 0; index < parameters.Count; index++)
            if (parameters[index].Name.Contains("sound", StringComparison.OrdinalIgnoreCase)
                && task.GetValue(index) is string value && !string.IsNullOrWhiteSpace(value))
            {
                // Values after the second are ignored. With one sound the second is empty, so the
                // light has no dying sound.
                if (first.Length == 0) first = value;
                else { second = value; break; }
            }

        return (first, second);
    }
}

/// <summary>
/// The alarm light's level task: while bound to the <see cref="AlarmSpeakerRegistry"/> it sounds the light,
/// settles it, runs its children and then its reflector strips; a destroyed light only runs its strips.
/// </summary>
public sealed class AlarmLightTask : DeclaredLevelTask
{
    /// <summary>The type name the declarations use.</summary>
    public const string TypeName = "AlarmLight";

    /// <summary>
    /// The registry's speaker, assigned by <see cref="AlarmSpeakerRegistry.AttachTo"/>.
    /// </summary>
    internal AlarmSpeaker? Light { get; set; }

    internal AlarmSpeakerRegistry? Speakers { get; set; }

    /// <summary>
    /// One live tick: the light's sound, then its settle, its children and its reflector strips.
    /// </summary>
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Light is { } light && Speakers is { } speakers)
        {
            speakers.SoundLight(light);
            // A destroyed light still sounds, which gives silence, and it still runs its strips
            // with its last WasOn. Its settle and children no longer run.
            if (light.IsDestroyed)
            {
                speakers.RunReflectors(light);
                return;
            }

            // The settle runs before the children and the strips, so both see this tick's WasOn.
            speakers.RunLight(light);
            level.RunChildren(this);
            speakers.RunReflectors(light);
        }
        else level.RunChildren(this);
    }
}

/// <summary>
/// The alarm siren's level task: runs its children, its explosion update, and then sounds its speaker.
/// </summary>
public sealed class SirenTask : DeclaredLevelTask, IExplodeObjectTask
{
    /// <summary>The type name the declarations use.</summary>
    public const string TypeName = "Siren";

    /// <summary>The explosion update run on each tick after the children.</summary>
    public ExplodeObjectUpdate? Explosion { get; set; }

    /// <summary>
    /// The registry's speaker, assigned by <see cref="AlarmSpeakerRegistry.AttachTo"/>.
    /// </summary>
    internal AlarmSpeaker? Speaker { get; set; }

    internal AlarmSpeakerRegistry? Speakers { get; set; }

    /// <summary>
    /// One live tick: the children, then the explosion update, then the speaker's current sound.
    /// </summary>
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        // The explosion update runs before the sound, so a siren brought down this tick already
        // sounds as out.
        Explosion?.Run();
        if (Speaker is { } speaker) Speakers?.SoundSiren(speaker);
    }
}
