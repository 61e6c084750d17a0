/*
 * Runs an abstract task that explodes on a timer. Each run counts a shared tick pause down. When
 * the pause reaches zero, the task evaluates a level expression it compiled once, and a nonzero
 * result calls the subclass's Explode. The pause then reloads from DelayBetween at 30 ticks per
 * second. Script arguments are bound by position in the order of the parameter table, and they are
 * read and written by their full labels. Only the pause is exchanged as saved state.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.World;

// The shared ticked wait for the mine-style tasks. A positive pause counts down
// by one and waits; at zero the condition is evaluated and, when due, the owner
// fires and reloads the pause. A negative pause never evaluates.
public sealed class MineFieldPause
{
    // A negative pause never evaluates, so -1 is the dead state.
    public int Ticks { get; set; } = 0;

    // True on the tick the owner should fire.
    public bool Due(Func<bool> condition)
    {
        ArgumentNullException.ThrowIfNull(condition);
        // Only exactly -1 returns here. Other negative values fall through to the decrement below,
        // which moves them further from zero each tick rather than toward it.
        if (Ticks == -1)
            return false;
        if (Ticks != 0)
        {
            // Example: a pause of 150 returns false on the next 150 calls and reaches 0, so the
            // 151st call evaluates the condition.
            Ticks--;
            return false;
        }
        // At zero the pause is left unchanged here, so a false condition is evaluated again on
        // every tick until it holds. Reloading the pause is the owner's job.
        return condition();
    }
}

// The shared payload of the mine-style tasks: where the explosion goes, the
// condition that sets it off, its strength and the pause between explosions.
public abstract class MineFieldTask : TickedTask, IExchangedState
{
    /// <summary>
    /// Called by Run only when the pause is due and the expression evaluated nonzero. The pause is
    /// reloaded after this returns.
    /// </summary>
    public abstract void Explode();

    public const string TypeName = "MineField";

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    // The explosion fragment model.
    public const string FragmentModel = "1009_01_1";

    // Level expression evaluated against the level environment each update; an
    // empty expression never fires.
    [ScriptParam(ScriptParamType.LevelExpression, "Explode")]
    public string ExplodeExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Explosion radius (meter)")]
    public float Radius { get; set; } = 3.0f;

    [ScriptParam(ScriptParamType.Real32, "Explosion falloff radius (meter)")]
    public float FalloffRadius { get; set; } = 1.5f;

    [ScriptParam(ScriptParamType.Real32, "Explosion damage scale")]
    public float DamageScale { get; set; } = 3.0f;

    [ScriptParam(ScriptParamType.Int32, "Explosion fragments")]
    public int Fragments { get; set; } = 3;

    [ScriptParam(ScriptParamType.Int32, "Explosion fireballs")]
    public int Fireballs { get; set; } = 3;

    [ScriptParam(ScriptParamType.VarString, "Explosion sound")]
    public string Sound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Explode close to task ID")]
    public int TargetId { get; set; } = 0;

    [ScriptParam(ScriptParamType.Real32, "Explosion delay (seconds)")]
    public float Delay { get; set; }

    // The waiting pause in ticks; this is the saved field.
    public int Pause
    {
        get => _pause.Ticks;
        set => _pause.Ticks = value;
    }

    /// <summary>
    /// Created once and never replaced. Pause reads and writes its tick count, so the countdown and
    /// the saved value are the same number.
    /// </summary>
    private readonly MineFieldPause _pause = new MineFieldPause();

    // A negative delay reloads a negative pause, so the mine explodes once.
    [ScriptParam(ScriptParamType.Real32, "Explosion delay between explosions (seconds) -1: explode once")]
    public float DelayBetween { get; set; } = 5.0f;

    [ScriptParam(ScriptParamType.Bool8, "Snap explosion to ground")]
    public bool SnapToGround { get; set; } = true;

    // Counts the pause down and, when the expression evaluates nonzero,
    // explodes and reloads the pause.
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // When the level is not evaluating expressions, the task returns before touching the
        // pause, so the countdown freezes instead of advancing.
        if (!level.EvaluatesExpressions)
            return;
        if (_pause.Due(() =>
        {
            // Compiled once against this task.
            _explode ??= level.Compile(ExplodeExpression, this);
            // An empty compiled expression makes the due tick report false, which leaves the pause
            // at zero.
            if (_explode.IsEmpty)
                return false;
            double value = level.Evaluate(_explode);
            // Any nonzero value fires. Zero does not, and a NaN result fails both comparisons, so
            // it does not fire either.
            return value < 0 || value > 0;
        }))
        {
            Explode();
            // Example: the default 5 seconds reloads 150 ticks. A delay of -1 reloads -30, a
            // negative pause that the countdown drives away from zero, so no second explosion
            // follows.
            Pause = DelayBetweenTicks;
        }
    }

    /// <summary>
    /// Filled on the first evaluation through ??=, so an ExplodeExpression changed afterwards is
    /// not compiled again for this task.
    /// </summary>
    private LevelExpression? _explode;

    // 30 ticks per second.
    protected virtual int DelayBetweenTicks => (int)(DelayBetween * 30f);

    public void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // Pause is the only field exchanged. Its current value is passed in, and the value the
        // exchange returns replaces it.
        Pause = exchange.Int(Pause);
    }

    // The script parameter table and its bindings.
    private static readonly FentaTec.Engine.Tasks.TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Explode", ScriptParamType.LevelExpression),
        new("Explosion radius (meter)", ScriptParamType.Real32),
        new("Explosion falloff radius (meter)", ScriptParamType.Real32),
        new("Explosion damage scale", ScriptParamType.Real32),
        new("Explosion delay (seconds)", ScriptParamType.Real32),
        new("Explosion fragments", ScriptParamType.Int32),
        new("Explosion fireballs", ScriptParamType.Int32),
        new("Explosion sound", ScriptParamType.VarString),
        new("Explode close to task ID", ScriptParamType.Int32),
        new("Explosion delay between explosions (seconds) -1: explode once", ScriptParamType.Real32),
        new("Snap explosion to ground", ScriptParamType.Bool8),
    ];

    /// <summary>
    /// This table's order is the binding order. BindScriptParameters reads arguments in exactly
    /// this sequence, which differs from the order the properties are declared in (Delay sits
    /// before the fragment count here), so the two must change together.
    /// </summary>
    protected override IReadOnlyList<FentaTec.Engine.Tasks.TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(FentaTec.Engine.Tasks.ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Each reader call consumes the next argument positionally, so this sequence must match
        // GeneratedScriptParameters entry for entry.
        Position = reader.ReadReal64x3();
        ExplodeExpression = reader.ReadString();
        Radius = reader.ReadReal32();
        FalloffRadius = reader.ReadReal32();
        DamageScale = reader.ReadReal32();
        Delay = reader.ReadReal32();
        Fragments = reader.ReadInt32();
        Fireballs = reader.ReadInt32();
        Sound = reader.ReadString();
        TargetId = reader.ReadInt32();
        DelayBetween = reader.ReadReal32();
        SnapToGround = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names are the full display labels from the parameter table, matched exactly; any other
        // name goes to the base task.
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
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Each case accepts only the exact boxed type of its property. For example, a double
            // given for the radius returns false and leaves Radius unchanged.
            case "Position":
                if (value is Vector3d position) { Position = position; return true; }
                return false;
            case "Explode":
                if (value is string explode) { ExplodeExpression = explode; return true; }
                return false;
            case "Explosion radius (meter)":
                if (value is float radius) { Radius = radius; return true; }
                return false;
            case "Explosion falloff radius (meter)":
                if (value is float falloff) { FalloffRadius = falloff; return true; }
                return false;
            case "Explosion damage scale":
                if (value is float damage) { DamageScale = damage; return true; }
                return false;
            case "Explosion delay (seconds)":
                if (value is float delay) { Delay = delay; return true; }
                return false;
            case "Explosion fragments":
                if (value is int fragments) { Fragments = fragments; return true; }
                return false;
            case "Explosion fireballs":
                if (value is int fireballs) { Fireballs = fireballs; return true; }
                return false;
            case "Explosion sound":
                if (value is string sound) { Sound = sound; return true; }
                return false;
            case "Explode close to task ID":
                if (value is int targetId) { TargetId = targetId; return true; }
                return false;
            case "Explosion delay between explosions (seconds) -1: explode once":
                if (value is float delayBetween) { DelayBetween = delayBetween; return true; }
                return false;
            case "Snap explosion to ground":
                if (value is bool snapToGround) { SnapToGround = snapToGround; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Protected so that only derived tasks, which supply Explode, can be constructed. Defaults
    /// come from the property initializers.
    /// </summary>
    protected MineFieldTask()
    {
    }
}
