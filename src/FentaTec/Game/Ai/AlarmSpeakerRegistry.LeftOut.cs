using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Ai;

/// <summary>
/// Alarm bulbs and sirens: the level tasks that flip between a lit and an unlit
/// state as the alert raises, and that can be shot out.
/// </summary>
public sealed class AlarmSpeakerRegistry : ILevelReset
{
    /// <summary>
    /// Kept in tree order by Collect; the lights, bursts and nearest-hit search all walk this list.
    /// </summary>
    private readonly List<AlarmSpeaker> _speakers = new();
    /// <summary>
    /// One speaker per task; a task reached twice keeps the later speaker here while both stay in
    /// the list.
    /// </summary>
    private readonly Dictionary<GameTask, AlarmSpeaker> _byTask = new();
    private readonly LevelExpressionRuntime _expressions;
    private readonly Func<bool>? _anyAlarmOn;
    private readonly List<AlarmLightReflector> _reflectors = new();
    /// <summary>
    /// Filled only from free-standing bulbs and cleared on each BindScene, so a rebind never keeps
    /// a stale orientation.
    /// </summary>
    private readonly Dictionary<AlarmSpeaker, Matrix3f> _lightOrientations = new();

    /// <summary>How close a shot has to land to an alarm to knock it out.</summary>
    public const float HitRadiusUnits = 3276.8f;

    private const string ReflectorTaskType = "TASKTYPE_ALARMLIGHTREFLECTOR";

    /// <summary>The accumulated damage that destroys a security camera.</summary>
    public const float CameraDestroyThreshold = 0.5f;

    /// <summary>The accumulated damage that destroys a siren.</summary>
    public const float SirenDestroyThreshold = 1f;

    private AlarmSpeakerRegistry(
        LevelExpressionRuntime expressions, Func<bool>? anyAlarmOn)
    {
        _expressions = expressions;
        _anyAlarmOn = anyAlarmOn;
    }

    /// <summary>The level's speakers.</summary>
    public IReadOnlyList<AlarmSpeaker> Speakers => _speakers;

    /// <summary>
    /// Implements <see cref="ILevelReset.MarkLevelStart"/>.
    /// </summary>
    public void MarkLevelStart()
    {
        // Each speaker snapshots its own state; the registry keeps nothing of its own to store.
        foreach (AlarmSpeaker speaker in _speakers)
        {
            speaker.MarkLevelStart();
        }
    }

    /// <summary>
    /// Implements <see cref="ILevelReset.ResetToLevelStart"/>.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        // The collision index goes unused here: speakers are restored from their own snapshots
        // alone.
        foreach (AlarmSpeaker speaker in _speakers)
        {
            speaker.ResetToLevelStart();
        }
    }

    /// <summary>Builds the registry from the engine's variable store.</summary>
    /// <param name="root">The declared task tree.</param>
    /// <param name="variables">The script-variable store to bind the outputs to.</param>
    /// <param name="anyAlarmOn">
    /// The level's common alarm expression, evaluated against the level VM: a
    /// speaker flagged to <see cref="AlarmSpeaker.FollowsAnyAlarm"/> asks it
    /// instead of owning one.
    /// </param>
    public static AlarmSpeakerRegistry Build(
        GameTask root, ScriptVarRegistry variables,
        Func<bool>? anyAlarmOn = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);

        AlarmSpeakerRegistry registry = new(
            new LevelExpressionRuntime(variables, null), anyAlarmOn);
        // The whole tree is walked once here; speakers are never added afterwards.
        registry.Collect(root);
        return registry;
    }

    /// <summary>Whether the speaker is lit this frame.</summary>
    public bool IsOn(AlarmSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (speaker.IsDestroyed)
        {
            return false;
        }

        // A speaker that follows the common alarm has no answer of its own; with no common
        // expression supplied it stays dark.
        if (speaker.FollowsAnyAlarm)
        {
            return _anyAlarmOn?.Invoke() ?? false;
        }

        // A blank expression counts as off rather than asking the runtime, and a condition that
        // fails to evaluate also reads as off.
        return !string.IsNullOrWhiteSpace(speaker.AlarmExpression)
            && _expressions.EvaluateCondition(speaker.AlarmExpression, fallback: false,
                context: speaker.Task);
    }

    /// <summary>
    /// The sound a speaker carries this instant: its working sound while the
    /// alarm is on, and once it is destroyed its faulty sound while its alarm
    /// condition still holds; otherwise nothing.
    /// </summary>
    public string SoundNow(AlarmSpeaker speaker)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (speaker.IsDestroyed)
        {
            // A destroyed speaker gives no working sound; it sounds faulty only while it has a
            // faulty sound and its own condition still holds. The common alarm is not consulted
            // here.
            return speaker.FaultySound.Length > 0
                && !string.IsNullOrWhiteSpace(speaker.AlarmExpression)
                && _expressions.EvaluateCondition(speaker.AlarmExpression, fallback: false,
                    context: speaker.Task)
                    ? speaker.FaultySound
                    : string.Empty;
        }

        return IsOn(speaker) ? speaker.SirenSound : string.Empty;
    }

    /// <summary>The spinning and orbiting sirens, driven off the speaker roster.</summary>
    public IReadOnlyList<AlarmLightReflector> Reflectors => _reflectors;

    /// <summary>
    /// Drives the lights: a siren's spin and orbit, and a bulb's two scene
    /// states. Called once a fixed tick, whatever the frame rate.
    /// </summary>
    public void RunLights()
    {
        foreach (AlarmLightReflector reflector in _reflectors)
        {
            // Reflectors run first and are told false once their light is gone, so a shot-out
            // siren stops turning.
            reflector.Run(!reflector.Light.IsDestroyed && IsOn(reflector.Light));
        }

        foreach (AlarmSpeaker speaker in _speakers)
        {
            if (speaker.IsDestroyed)
            {
                continue;
            }

            // Only bulbs have two scene states; sirens and cameras are driven elsewhere or not at
            // all.
            if (string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal))
            {
                bool on = IsOn(speaker);
                // The shown state changes only on an edge, so ShowsOff keeps its value while the
                // condition stays steady. A destroyed bulb is skipped and keeps the last state it
                // showed.
                if (speaker.WasOn && !on)
                {
                    speaker.ShowsOff = true;
                }
                else if (!speaker.WasOn && on)
                {
                    speaker.ShowsOff = false;
                }

                speaker.WasOn = on;
            }
        }
    }

    /// <summary>
    /// Whether the instance is a siren's reflector, which the siren's own
    /// run owns.
    /// </summary>
    public bool ClaimsReflector(WorldPlacement placement)
    {
        foreach (AlarmLightReflector reflector in _reflectors)
        {
            // Placements are matched by reference, so only the instance read in BindScene is
            // claimed, not an equal copy.
            if (ReferenceEquals(reflector.Placement, placement))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A siren's reflector turned to this instant, where that instance is
    /// one; otherwise <see langword="false"/> and the level's own orientation
    /// stands.
    /// </summary>
    public bool TryGetReflectorOrientation(
        WorldPlacement placement, float alpha, out Matrix3f orientation)
    {
        foreach (AlarmLightReflector reflector in _reflectors)
        {
            if (ReferenceEquals(reflector.Placement, placement))
            {
                // The fraction between fixed ticks goes straight to the reflector, which turns it
                // for rendering.
                orientation = reflector.Orientation(alpha);
                return true;
            }
        }

        orientation = default;
        return false;
    }

    /// <summary>
    /// The halos of the siren reflectors that show from the eye this instant.
    /// </summary>
    public IReadOnlyList<WorldGlow> ReflectorFlares(Vector3d eyeUnits, float alpha)
    {
        // A fresh list on each call, so a caller may keep it across frames.
        List<WorldGlow> flares = new();
        foreach (AlarmLightReflector reflector in _reflectors)
        {
            if (reflector.TryGetFlare(eyeUnits, alpha, out WorldGlow flare))
            {
                flares.Add(flare);
            }
        }

        return flares;
    }

    /// <summary>
    /// The variant slot an alarm bulb's instance shows: slot 0 lit, slot 1 unlit;
    /// -1 where the instance is no alarm bulb with variants.
    /// </summary>
    public int LightVariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Slot 0 lit, slot 1 unlit: ShowsOff false gives 0. An instance without variants gets -1
        // even when it belongs to a bulb.
        if (placement.Variants is not null
            && _byTask.TryGetValue(placement.Owner, out AlarmSpeaker? speaker)
            && string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal))
        {
            return speaker.ShowsOff ? 1 : 0;
        }

        return -1;
    }

    /// <summary>Whether the task is an alarm light that has been destroyed.</summary>
    public bool IsLightGone(GameTask task) =>
        _byTask.TryGetValue(task, out AlarmSpeaker? speaker) && speaker.IsDestroyed
        && string.Equals(speaker.Task.Type.Name, "AlarmLight", StringComparison.Ordinal);

    /// <summary>Whether the task's speaker or camera is already destroyed.</summary>
    public bool IsDestroyed(GameTask task) =>
        _byTask.TryGetValue(task, out AlarmSpeaker? speaker) && speaker.IsDestroyed;

    /// <summary>
    /// Reads each bound speaker's placements: an alarm light's reflector becomes
    /// a driven reflector, its bulb lends its orientation and its reach for a
    /// burst, and a security camera's housing sets the camera's position and
    /// its reach for a burst.
    /// </summary>
    /// <param name="placements">The level scene triplet's placements.</param>
    public void BindScene(IEnumerable<WorldPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        // Reflectors are rebuilt from scratch, so binding the same scene twice does not double
        // them.
        _reflectors.Clear();
        // Claims are announced as changed before the roster refills, so anyone caching
        // ClaimsReflector answers asks again.
        PlacementClaims.Changed();
        _lightOrientations.Clear();
        foreach (WorldPlacement placement in placements)
        {
            if (!_byTask.TryGetValue(placement.Owner, out AlarmSpeaker? speaker))
            {
                continue;
            }

            if (string.Equals(speaker.Task.Type.Name, "AlarmLight",
                StringComparison.Ordinal))
            {
                if (string.Equals(placement.MagicTaskTypeName, ReflectorTaskType,
                    StringComparison.Ordinal))
                {
                    _reflectors.Add(new AlarmLightReflector(placement, speaker));
                }
                else
                {
                    // A free-standing bulb lends its orientation to the light's reflectors.
                    if (!placement.IsAttached)
                    {
                        // Only a free-standing bulb counts; with several, the last one read wins.
                        _lightOrientations[speaker] = placement.Orientation;
                    }

                    // The bulb's model bound is its reach for a burst.
                    if (placement.Model is { NativeMarkerBound: > 0f and var bound } && float.IsFinite(bound))
                    {
                        speaker.ExplosionContactRadiusUnits = bound;
                    }
                }
            }
            else if (string.Equals(speaker.Task.Type.Name, "SCamera", StringComparison.Ordinal)
                && string.Equals(placement.Instance.Name, CameraModelName(speaker.Task),
                    StringComparison.OrdinalIgnoreCase))
            {
                // The housing placement gives the camera its position; the head
                // is a second instance of the same task, told apart by its file.
                speaker.PositionUnits = placement.Position * 4096.0;

                // The housing's model bound is the camera's reach for a burst.
                if (placement.Model is { NativeMarkerBound: > 0f and var bound } && float.IsFinite(bound))
                {
                    speaker.ExplosionContactRadiusUnits = bound;
                }
            }
        }

        // Applied after the loop, so a reflector gets its bulb's orientation whichever of the two
        // comes first in the placements.
        foreach (AlarmLightReflector reflector in _reflectors)
        {
            if (_lightOrientations.TryGetValue(reflector.Light, out Matrix3f angles))
            {
                reflector.LightOrientation = angles;
            }
        }
    }

    /// <summary>
    /// Applies a shot to the bulb or siren the player is aiming at, if any.
    /// </summary>
    /// <param name="owner">What the raycast hit.</param>
    /// <param name="damage">
    /// The dose the shot deals; only a speaker whose damage accumulates counts it.
    /// </param>
    /// <returns>The speaker the shot put out, or <see langword="null"/>.</returns>
    public AlarmSpeaker? TryDestroy(GameTask? owner, float damage = float.PositiveInfinity)
    {
        // The default infinite dose takes out even an accumulating speaker in one shot. A speaker
        // already destroyed, or one that cannot be destroyed, returns null.
        return owner is not null && _byTask.TryGetValue(owner, out AlarmSpeaker? speaker)
            && !speaker.IsDestroyed && speaker.CanBeDestroyed && Damage(speaker, damage)
            ? speaker
            : null;
    }

    /// <summary>
    /// Applies a burst to every speaker: each one within its reach takes the
    /// burst's dose.
    /// </summary>
    /// <returns>The speakers the burst destroyed.</returns>
    public IReadOnlyList<AlarmSpeaker> ApplyExplosion(
        Vector3d impactUnits, float radiusUnits, float falloffUnits, float damageFactor)
    {
        List<AlarmSpeaker> destroyed = new();
        foreach (AlarmSpeaker speaker in _speakers)
        {
            if (ExplosionHit(speaker, impactUnits, radiusUnits, falloffUnits, damageFactor))
            {
                destroyed.Add(speaker);
            }
        }

        return destroyed;
    }

    /// <summary>
    /// Whether the burst reaches the speaker and, where its damage accumulates,
    /// whether the dose crossed its threshold.
    /// </summary>
    public static bool ExplosionHit(
        AlarmSpeaker speaker, Vector3d impactUnits, float radiusUnits,
        float falloffUnits, float damageFactor)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        if (speaker.IsDestroyed || !speaker.CanBeDestroyed)
        {
            return false;
        }

        Vector3d toSpeaker = speaker.PositionUnits - impactUnits;
        // The distance is measured to the speaker's position, and its contact radius widens its
        // reach beyond that point.
        float dose = ExplosionDamage.Dose(
            (float)toSpeaker.Length, speaker.ExplosionContactRadiusUnits,
            radiusUnits, falloffUnits, damageFactor);
        // A dose of exactly zero means out of reach, and it never reaches Damage, which would
        // destroy a one-shot speaker outright.
        return dose != 0f && Damage(speaker, dose);
    }

    /// <summary>
    /// Destroys the nearest speaker within reach of an impact whose damage does
    /// not accumulate.
    /// </summary>
    public AlarmSpeaker? TryDestroyAt(Vector3d impactUnits, float radiusUnits = HitRadiusUnits)
    {
        AlarmSpeaker? destroyed = null;
        // The range shrinks to each hit found, so the nearest speaker wins; on a tie the later one
        // in the list wins because of <=.
        double range = radiusUnits;
        foreach (AlarmSpeaker speaker in _speakers)
        {
            // Accumulating speakers are left to the dose paths so they are never knocked out by
            // proximity alone.
            if (speaker.IsDestroyed || !speaker.CanBeDestroyed || speaker.AccumulatesDamage)
            {
                continue;
            }

            Vector3d toSpeaker = speaker.PositionUnits - impactUnits;
            double near = toSpeaker.Length;
            if (near <= range)
            {
                range = near;
                destroyed = speaker;
            }
        }

        if (destroyed is not null)
        {
            // Set directly here; only one-shot speakers reach this point, so there is no damage to
            // add up.
            destroyed.IsDestroyed = true;
        }

        return destroyed;
    }

    /// <summary>
    /// Books a dose to a speaker if its damage accumulates, and names whether
    /// that takes it out. A one-shot speaker ignores the dose.
    /// </summary>
    private static bool Damage(AlarmSpeaker speaker, float damage)
    {
        if (speaker.AccumulatesDamage)
        {
            speaker.Damage += damage;
            // Example: a camera at threshold 0.5 takes 0.3 and survives, then takes another 0.3
            // and reaches 0.6, which destroys it.
            if (speaker.Damage < speaker.DestroyThreshold)
            {
                return false;
            }
        }

        // A speaker that does not accumulate damage is destroyed by any dose that reaches it.
        speaker.IsDestroyed = true;
        return true;
    }

    private void Add(AlarmSpeaker speaker)
    {
        _speakers.Add(speaker);
        // An indexer rather than Add, so a duplicate task overwrites instead of throwing.
        _byTask[speaker.Task] = speaker;
    }

    private void Collect(GameTask task)
    {
        if (task is DeclaredTask siren && string.Equals(
            task.Type.Name, "Siren", StringComparison.Ordinal))
        {
            Add(new AlarmSpeaker(
                siren, FirstPosition(siren),
                DeclaredTaskValues.FirstNonBlankTextNamed(siren, "on expression"),
                DeclaredTaskValues.FirstNonBlankTextNamed(siren, "working sound"),
                DeclaredTaskValues.FirstNonBlankTextNamed(siren, "explosion sound"),
                false, true,
                DeclaredTaskValues.FirstNonBlankTextNamed(siren, "faulty sound")));
        }
        else if (task is DeclaredTask alarmLight && string.Equals(
            task.Type.Name, "AlarmLight", StringComparison.Ordinal))
        {
            string expression = DeclaredTaskValues.FirstNonBlankTextNamed(alarmLight, "expression");
            (string workingSound, string faultySound) = SoundPair(alarmLight);
            Add(new AlarmSpeaker(alarmLight, FirstPosition(alarmLight),
                expression, workingSound, faultySound, false, true, string.Empty));
        }
        else if (task is DeclaredTask camera && string.Equals(
            task.Type.Name, "SCamera", StringComparison.Ordinal))
        {
            // A camera has no alarm of its own; only its explosion sound is named.
            Add(new AlarmSpeaker(camera, FirstPosition(camera), string.Empty, string.Empty,
                "explo_camera", false, true, string.Empty));
        }
        else if (task is DeclaredTask conditionalSound && string.Equals(
            task.Type.Name, "ConditionalSound", StringComparison.Ordinal))
        {
            // A standalone speaker with no model and no light: its condition gates a
            // sound alone. Only sounds named "alarm" take part.
            string condition = DeclaredTaskValues.FirstNonBlankTextNamed(conditionalSound, "condition");
            string sound = DeclaredTaskValues.FirstNonBlankTextNamed(conditionalSound, "sound");
            // A sound with no condition is never added, so it cannot gate anything.
            if (condition.Length > 0 && sound.Contains("alarm", StringComparison.OrdinalIgnoreCase))
            {
                Add(new AlarmSpeaker(conditionalSound, FirstPosition(conditionalSound),
                    condition, sound, string.Empty, false, false, string.Empty));
            }
        }

        // Children are walked after their parent, keeping the list in pre-order.
        foreach (GameTask child in task.Children)
        {
            Collect(child);
        }
    }

    private static Vector3d FirstPosition(DeclaredTask task)
    {
        IReadOnlyList<TaskParameter> parameters = task.Type.Parameters;
        for (int index = 0; index < parameters.Count; index++)
        {
            if (parameters[index].Name.Contains("position", StringComparison.OrdinalIgnoreCase)
                && task.GetValue(index) is Vector3d position)
            {
                return position;
            }
        }

        return default;
    }

    /// <summary>A security camera's housing model, as its task names it.</summary>
    private static string CameraModelName(DeclaredTask task) =>
        task.TryGetValue(WorldScene.SecurityCameraModelParameters[1], out object? value)
        && value is string model && model.Length > 0
            ? model
            : WorldScene.SecurityCameraModels[1];

    /// <summary>
    /// The first two non-blank sound parameters of an AlarmLight task, in order:
    /// its working sound and its faulty sound.
    /// </summary>
    private static (string WorkingSound, string FaultySound) SoundPair(DeclaredTask task)
    {
        string working = string.Empty;
        string faulty = string.Empty;
        IReadOnlyList<TaskParameter> parameters = task.Type.Parameters;
        for (int index = 0; index < parameters.Count; index++)
        {
            if (parameters[index].Name.Contains("sound", StringComparison.OrdinalIgnoreCase)
                && task.GetValue(index) is string sound && !string.IsNullOrWhiteSpace(sound))
            {
                // The first non-blank sound becomes the working sound and the second the faulty
                // one; any further sound is ignored.
                if (working.Length == 0)
                {
                    working = sound;
                }
                else
                {
                    faulty = sound;
                    break;
                }
            }
        }

        return (working, faulty);
    }
}
