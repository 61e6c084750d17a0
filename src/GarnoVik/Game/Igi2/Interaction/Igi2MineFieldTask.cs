/*
 * Spawns an explosion at another task, picked by id, once a script condition evaluates non-zero,
 * then waits a set number of ticks before it can fire again. Run hands the condition to a pause
 * helper, whose tick count is the only state written to saves. Explode finds the target through
 * TaskById, takes its position and can snap it onto the nearest floor or ceiling. It turns seconds
 * into ticks (×30) and metres into world units (×4096) before calling the explosion world. Script
 * parameters are read in table order and can also be read or set by name.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Game.Igi2.Collision;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Physics;
using GarnoVik.Game.World;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Game.Igi2.Interaction;

/// <summary>
/// clsMineField, the IGI-2 level-editor object that explodes the fragment model "1009_01_1"
/// when a dynamically evaluated script expression becomes TRUE.
/// </summary>
public sealed class Igi2MineFieldTask : Igi2Task, IIgi2Serialized
{
    /// <summary>clsMineField::GetName().</summary>
    public const string TypeName = "MineField";

    /// <summary>CLevelFragmentInstance::GetFragmentModelInstance().</summary>
    public const string FragmentModel = "1009_01_1";

    /// <summary>Tests the Explode script expression before exploding and pausing.</summary>
    private readonly MineFieldPause _pause = new();
    /// <summary>
    /// Built from ExplodeExpression on first use and then kept, so the expression text is parsed
    /// only once per task instance and is not saved.
    /// </summary>
    private LevelExpression _explode;

    /// <summary>"Position", V3 of doubles in metres.</summary>
    [ScriptParam(ScriptParamType.Position3D_Absolute, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>"Explode", the script condition that triggers the explosion.</summary>
    [ScriptParam(ScriptParamType.String, "Explode")]
    public string ExplodeExpression { get; set; } = string.Empty;

    /// <summary>"Explosion radius (meter)", multiplied by 4096 into world units.</summary>
    [ScriptParam(ScriptParamType.Real32Box, "Explosion radius (meter)")]
    public float Radius { get; set; } = 3.0f;

    /// <summary>"Explosion falloff radius (meter)".</summary>
    [ScriptParam(ScriptParamType.Real32Box, "Explosion falloff radius (meter)")]
    public float FalloffRadius { get; set; } = 1.5f;

    /// <summary>"Explosion damage scale".</summary>
    [ScriptParam(ScriptParamType.Real32Box, "Explosion damage scale")]
    public float DamageScale { get; set; } = 3.0f;

    /// <summary>"Explosion delay (seconds)", multiplied by 30 into ticks.</summary>
    [ScriptParam(ScriptParamType.Real32Box, "Explosion delay (seconds)")]
    public float Delay { get; set; }

    /// <summary>"Explosion fragments".</summary>
    [ScriptParam(ScriptParamType.Integer32Box, "Explosion fragments")]
    public int Fragments { get; set; } = 3;

    /// <summary>"Explosion fireballs".</summary>
    [ScriptParam(ScriptParamType.Integer32Box, "Explosion fireballs")]
    public int Fireballs { get; set; } = 3;

    /// <summary>"Explosion sound".</summary>
    [ScriptParam(ScriptParamType.String8, "Explosion sound")]
    public string Sound { get; set; } = string.Empty;

    /// <summary>"Explode close to task ID".</summary>
    [ScriptParam(ScriptParamType.Integer32Box, "Explode close to task ID")]
    public int TargetId { get; set; }

    /// <summary>"Explosion delay between explosions (seconds)". -1 explodes once.</summary>
    [ScriptParam(ScriptParamType.Real32Box, "Explosion delay between explosions (seconds) -1: explode once")]
    public float DelayBetween { get; set; } = 5.0f;

    /// <summary>"Snap explosion to ground", true snaps the explosion to the floor.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Snap explosion to ground")]
    public bool SnapToGround { get; set; } = true;

    /// <summary>FG080_mineField's ticks_to_pause.</summary>
    public int Pause { get => _pause.Ticks; private set => _pause.Ticks = value; }

    /// <summary>
    /// Called each tick; the condition lambda goes to _pause, which decides whether it is evaluated
    /// on this tick.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        if (_pause.Due(() =>
            {
                _explode ??= Igi2LevelExpressions.Create(ExplodeExpression, Name, level.Natives);
                // An empty expression never fires; otherwise any non-zero result counts as TRUE.
                return !_explode.IsEmpty && level.Evaluate(_explode) != 0;
            }))
        {
            Explode();
            // The re-arm pause is DelayBetween seconds at 30 ticks per second, e.g. 5.0 gives 150
            // ticks; a value of -1 gives -30, and how that is handled rests with MineFieldPause.
            Pause = X87Single.ToInt32((X87Single)DelayBetween * (X87Single)30.0);
        }
    }

    /// <summary>CObjectBox::GetValue(TargetInstance) followed by CLevelFragmentInstance::InstanceExplode.</summary>
    [LevelService]
    public Igi2ExplosionWorld Explosions { get; set; }
    public Igi2CollisionWorld Collision { get; set; }

    /// <summary>
    /// Until the level assigns a lookup, every id resolves to null and Explode returns without
    /// effect.
    /// </summary>
    public Func<int, object> TaskById { get; set; } = _ => null;

    /// <summary>
    /// The explosion goes to the target's position, not to this task's own Position, and Explosions
    /// being null skips it silently.
    /// </summary>
    public void Explode()
    {
        // Only ids 0 to 4095 are looked up; anything else, including the default 0 when unset,
        // goes no further than this range check.
        if (TargetId is < 0 or >= 4096)
            return;
        var target = TaskById(TargetId);
        if (target is Igi2Human { IsDead: true })
            return;
        // Targets with no known position, including a null lookup result, produce no explosion.
        if (TargetPosition(target) is not { } at)
            return;
        if (SnapToGround)
            at = Ground(at, target);
        // Delay becomes ticks (0.5 s → 15) and radii become world units (3.0 m → 12288, 1.5 m →
        // 6144); poison radius and trigger range are fixed values.
        Explosions?.New(
            at, clientId: 1, ticksToExplode: X87Single.ToInt32((X87Single)Delay * (X87Single)30.0),
            damageScale: DamageScale, radiusUnits: ((X87Single)Radius * (X87Single)4096.0).F,
            falloffRadiusUnits: ((X87Single)FalloffRadius * (X87Single)4096.0).F,
            poisonRadiusUnits: 6144.0f, fragments: Fragments, fireballs: Fireballs,
            triggerId: null, fragmentModel: FragmentModel, sound: Sound,
            selfObject: -1, poisonDamage: 0, triggerRange: 307200.0f,
            parentFragment: null, parentTask: null, Igi2ExplosionFalloff.Linear);
    }

    /// <summary>CHumanInstance has a position; CTaskTemplate looks Position up as a script value.</summary>
    private static Vector3d? TargetPosition(object target) => target switch
    {
        Flow.IIgi2CameraTarget camera => camera.CameraTargetPosition,
        Igi2Human human => human.Position,
        Engine.Tasks.GameTask task when task.TryGetScriptValue("Position", out var value) && value is Vector3d position => position,
        _ => null,
    };

    /// <summary>
    /// Traces 1,638,400 units (400 m × 4096) downward first, then upward, ignoring the target
    /// itself so the trace does not stop on it. The first hit replaces only Z, and with no
    /// collision world or no hit the point is returned unchanged.
    /// </summary>
    private Vector3d Ground(Vector3d at, object target)
    {
        var collision = Collision;
        if (collision is null)
            return at;
        var trace = new WorldLineTrace(1) { Includes = owner => !ReferenceEquals(owner, target) };
        foreach (var direction in new[] { -(double)(float)((X87Single)4096.0 * (X87Single)400.0), (double)(float)((X87Single)4096.0 * (X87Single)400.0) })
        {
            // The start is reset before each direction because the same trace object is reused for
            // both passes.
            trace.Starts[0] = at;
            collision.NextZ(trace, new[] { direction });
            if (trace.Intersections[0].IsHit)
                return new Vector3d(at.X, at.Y, trace.Intersections[0].Position.Z);
        }
        return at;
    }

    /// <summary>
    /// Only the pause counter is saved; ReadState must read the same single int in the same order.
    /// </summary>
    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Int(Pause);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Pause = reader.Int();
    }

    /// <summary>
    /// Explosions is replaced only when the catalog offers one, so a value assigned earlier
    /// survives otherwise; Collision is not bound here.
    /// </summary>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Igi2ExplosionWorld>(out var explosions))
            Explosions = explosions;
    }

    /// <summary>
    /// The order of this table must match the read order in BindScriptParameters, and its names
    /// must match the cases in TryGetScriptValue and TrySetScriptValue.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Position", ScriptParamType.Position3D_Absolute),
        new("Explode", ScriptParamType.String),
        new("Explosion radius (meter)", ScriptParamType.Real32Box),
        new("Explosion falloff radius (meter)", ScriptParamType.Real32Box),
        new("Explosion damage scale", ScriptParamType.Real32Box),
        new("Explosion delay (seconds)", ScriptParamType.Real32Box),
        new("Explosion fragments", ScriptParamType.Integer32Box),
        new("Explosion fireballs", ScriptParamType.Integer32Box),
        new("Explosion sound", ScriptParamType.String8),
        new("Explode close to task ID", ScriptParamType.Integer32Box),
        new("Explosion delay between explosions (seconds) -1: explode once", ScriptParamType.Real32Box),
        new("Snap explosion to ground", ScriptParamType.Bool8),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Arguments are positional: each read consumes the next value, so reordering a line shifts
    /// every later parameter.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        ExplodeExpression = reader.ReadString();
        Radius = reader.ReadReal32();
        FalloffRadius = reader.ReadReal32();
        DamageScale = reader.ReadReal32();
        Delay = reader.ReadReal32();
        Fragments = reader.ReadInt32();
        Fireballs = reader.ReadInt32();
        // The String8 parameter is read with ReadString like the plain String one.
        Sound = reader.ReadString();
        TargetId = reader.ReadInt32();
        DelayBetween = reader.ReadReal32();
        SnapToGround = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Explode": value = ExplodeExpression; return true;
            case "Explosion radius (meter)": value = Radius; return true;
            case "Explosion falloff radius (meter)": value = FalloffRadius; return true;
            case "Explosion damage scale": value = DamageScale; return true;
            case "Explosion delay (seconds)": value = Delay; return true;
            case "Explosion fragments": value = Fragments; return true;
            case "Explosion fireballs": value = Fireballs; return true;
            case "Explosion sound": value = Sound; return true;
            case "Explode close to task ID": value = TargetId; return true;
            case "Explosion delay between explosions (seconds) -1: explode once": value = DelayBetween; return true;
            case "Snap explosion to ground": value = SnapToGround; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// The boxed value must already be the exact type: a double for a float field, or a long for an
    /// int field, is rejected with false rather than converted.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d position) { Position = position; return true; } return false;
            case "Explode": if (value is string explode) { ExplodeExpression = explode; return true; } return false;
            case "Explosion radius (meter)": if (value is float radius) { Radius = radius; return true; } return false;
            case "Explosion falloff radius (meter)": if (value is float falloff) { FalloffRadius = falloff; return true; } return false;
            case "Explosion damage scale": if (value is float scale) { DamageScale = scale; return true; } return false;
            case "Explosion delay (seconds)": if (value is float delay) { Delay = delay; return true; } return false;
            case "Explosion fragments": if (value is int fragments) { Fragments = fragments; return true; } return false;
            case "Explosion fireballs": if (value is int fireballs) { Fireballs = fireballs; return true; } return false;
            case "Explosion sound": if (value is string sound) { Sound = sound; return true; } return false;
            case "Explode close to task ID": if (value is int target) { TargetId = target; return true; } return false;
            case "Explosion delay between explosions (seconds) -1: explode once": if (value is float between) { DelayBetween = between; return true; } return false;
            case "Snap explosion to ground": if (value is bool snap) { SnapToGround = snap; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
