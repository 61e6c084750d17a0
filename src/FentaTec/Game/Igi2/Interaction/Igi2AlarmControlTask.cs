/*
 * An alarm console combines an embedded explosive, a hackable terminal, and an alarm predicate
 * that is checked once per tick. Run first steps the terminal and then RunAlarm. RunAlarm
 * evaluates the trigger and alarm expressions and sends AI events when the alarm turns on or off.
 * Level scripts share the team, trigger, alarm and trigger-tick fields through exported variables,
 * so those fields can change between ticks. Saving writes the explosive, then the terminal, then
 * the alarm fields, and loading must read them back in that same order. Script parameters are
 * bound by position, in the order listed by GeneratedScriptParameters.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Tasks;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>Classic AlarmControl task, backed by native explosive, worked-interactive, and alarm behaviour.</summary>
public sealed class Igi2AlarmControlTask : Igi2Task, IIgi2PlacedTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IWeaponHitTarget, IIgi2ExplodingTask, IIgi2Destructible, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2WorkedActivatable, IIgi2Activatable, IIgi2TerminalOwner, ISavedState
{
    /// <summary>Classic script task type name.</summary>
    public const string TypeName = "AlarmControl";

    /// <summary>AI alarm-on event.</summary>
    public const int AlarmOnEvent = 7;

    /// <summary>AI alarm-off/reset event.</summary>
    public const int AlarmOffEvent = 8;

    /// <summary>
    /// Scripts can read and write this field as "nTeam". WriteState does not include it, so it is
    /// not saved with the rest of the state.
    /// </summary>
    private int _team;
    /// <summary>
    /// The flags are stored as ints so BindInt can expose them to scripts. Zero means false and any
    /// other value means true.
    /// </summary>
    private int _isTrigger;
    private int _isAlarm;
    /// <summary>
    /// Holds the alarm value RunAlarm left on its last run. Scripts cannot reach it, so a script
    /// writing "isAlarm" cannot fake or hide an alarm edge.
    /// </summary>
    private int _isLastAlarm;
    /// <summary>
    /// Starts at -10_000. It changes only on a tick when the trigger is nonzero, when a script
    /// writes "nTriggerLastTick", or when state is loaded.
    /// </summary>
    private int _triggerLastTick = -10_000;
    /// <summary>
    /// Both expressions are built on the first RunAlarm that gets past the exploded/inactive check,
    /// and are then reused. Changing TriggerScript or AlarmScript after that point does not affect
    /// the cached expressions.
    /// </summary>
    private LevelExpression? _triggerExpression;
    private LevelExpression? _alarmExpression;

    /// <summary>Source model name.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>Optional replacement model when exploded.</summary>
    [ScriptParam(ScriptParamType.VarString, "Destroyed model")]
    public string DestroyedModel { get; set; } = string.Empty;

    /// <summary>Native damage input scale.</summary>
    [ScriptParam(ScriptParamType.Real32, "Damage scale")]
    public float DamageScale { get; set; } = 1;

    /// <summary>Native explosion radius.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion radius")]
    public float ExplosionRadius { get; set; } = 0.5f;

    /// <summary>Native explosion falloff radius.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion falloff radius")]
    public float ExplosionFalloffRadius { get; set; } = 0.5f;

    /// <summary>Native explosion damage scale.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion damage scale")]
    public float ExplosionDamageScale { get; set; } = 1;

    /// <summary>Native explosion fragment count.</summary>
    [ScriptParam(ScriptParamType.Int32, "Explosion fragments")]
    public int ExplosionFragments { get; set; } = 5;

    /// <summary>Native explosion fireball count.</summary>
    [ScriptParam(ScriptParamType.Int32, "Explosion fireballs")]
    public int ExplosionFireballs { get; set; } = 4;

    /// <summary>Optional explosion expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Explosion expression")]
    public string ExplosionScript { get; set; } = string.Empty;

    /// <summary>Native explosion sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Explosion sound")]
    public string ExplosionSound { get; set; } = "explo_02_m";

    /// <summary>Optional active expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Active")]
    public string ActiveScript { get; set; } = string.Empty;

    /// <summary>Client-worked activation duration.</summary>
    [ScriptParam(ScriptParamType.Real32, "Hack Time (s)")]
    public float HackTime { get; set; } = 4;

    /// <summary>Work sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Activate Sound")]
    public string ActivateSound { get; set; } = "tba_hackcomp";

    /// <summary>Optional trigger expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Trigger Expression")]
    public string TriggerScript { get; set; } = string.Empty;

    /// <summary>Optional alarm expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Alarm Expression")]
    public string AlarmScript { get; set; } = string.Empty;

    /// <summary>Creates an alarm-control task.</summary>
    public Igi2AlarmControlTask()
    {
        // Both parts are created here and are getter-only. Every delegating member can therefore
        // use them without a null check.
        Explosive = new Igi2Explosive(this, this);
        Terminal = new Igi2Terminal(this);
    }

    /// <summary>Native embedded explosive implementation.</summary>
    public Igi2Explosive Explosive { get; }

    /// <summary>Native client-worked activation implementation.</summary>
    public Igi2Terminal Terminal { get; }

    /// <summary>Raised when the native alarm predicate transitions false to true.</summary>
    public Action? AlarmRaised { get; set; }

    /// <summary>Native AI event sink.</summary>
    public Action<Igi2AiEvent>? AiEvents { get; set; }

    /// <summary>Native spawn position.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>Native spawn orientation.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>Native pending explosion delay in seconds.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion delay")]
    public float ExplosionDelay { get; set; }

    /// <summary>Gets whether the worked-interactive flag is set.</summary>
    public bool IsActive => Terminal.IsActive;

    /// <summary>Gets whether a client attempt is active.</summary>
    public bool IsInUse => Terminal.IsInUse;

    /// <summary>Gets whether the task is permanently secured.</summary>
    public bool IsHacked => Terminal.IsHacked;

    /// <summary>Gets whether completion happened on the current native tick.</summary>
    public bool IsHackedThisTick => Terminal.IsHackedThisTick;

    /// <summary>Gets the native secured tick.</summary>
    public int HackedTick => Terminal.HackedTick;

    /// <summary>Gets whether trigger is currently true.</summary>
    public bool IsTrigger => _isTrigger != 0;

    /// <summary>Gets whether alarm is currently true.</summary>
    public bool IsAlarm => _isAlarm != 0;

    /// <summary>Gets the last-tick alarm slot.</summary>
    public bool IsLastAlarm => _isLastAlarm != 0;

    /// <summary>Gets the level tick when trigger was last true.</summary>
    public int TriggerLastTick => _triggerLastTick;

    /// <summary>Gets whether the source object is exploded.</summary>
    public bool IsDestroyed => Explosive.IsExploded;

    /// <summary>Native centre/range accessor.</summary>
    public Vector3d Centre => Position;

    /// <inheritdoc />
    public float Radius => Terminal.Radius;

    /// <inheritdoc />
    public Igi2ActivateKind Kind => Igi2ActivateKind.Terminal;

    /// <inheritdoc />
    public float ActivateTime => HackTime;

    /// <inheritdoc />
    public Vector3d MagicVertex => Terminal.MagicVertex;

    /// <summary>Native current explosive orientation reference.</summary>
    public IReadOnlyList<float> CurrentOrientation => Explosive.Frame;

    /// <inheritdoc />
    public override void Run(Igi2LevelRun level)
    {
        // The terminal runs first, so the IsActive check in RunAlarm sees this tick's terminal
        // state rather than last tick's.
        ArgumentNullException.ThrowIfNull(level);
        Terminal.Run(level);
        RunAlarm(level);
    }

    /// <inheritdoc />
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        // The task passes itself so the terminal can read its range, kind and activation time
        // through the IIgi2Activatable members.
        Terminal.EvaluateActivate(context, this);
    }

    /// <inheritdoc />
    public void Activate(int activateTime)
    {
        Terminal.Activate();
    }

    /// <inheritdoc />
    public void Finish()
    {
        Terminal.Hacked(0);
    }

    /// <inheritdoc />
    public void WeaponHit(in Igi2WeaponHit hit)
    {
        // The task passes itself as the hit target, so the explosive can report back to this
        // object.
        Explosive.WeaponHit(in hit, this);
    }

    /// <inheritdoc />
    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        Explosive.ExplosionHit(in hit);
    }

    /// <summary>Resolves native alarm-control source fields.</summary>
    public bool TryGetValue(string name, out object? value)
    {
        // Only these four names resolve here; any other name yields null and a false result. The
        // parameter names "Destroyed model" and "Model" use the script spelling, not the property
        // name.
        value = name switch
        {
            nameof(Position) => Position,
            nameof(Orientation) => Orientation,
            nameof(Model) => Model,
            "Destroyed model" => DestroyedModel,
            _ => null
        };
        // Position and Orientation are boxed structs, so they always succeed. Model and
        // DestroyedModel fail only if they hold null.
        return value is not null;
    }

    /// <inheritdoc />
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        // Terminal variables are exported first, then the alarm fields. Each binding uses getter
        // and setter lambdas over the live fields, so script reads and writes take effect
        // immediately, with no copy.
        Terminal.ExportVars(variables, this);
        variables.BindInt(this, "nTeam", () => _team, value => _team = value);
        variables.BindInt(this, "isTrigger", () => _isTrigger, value => _isTrigger = value);
        variables.BindInt(this, "isAlarm", () => _isAlarm, value => _isAlarm = value);
        variables.BindInt(this, "nTriggerLastTick", () => _triggerLastTick, value => _triggerLastTick = value);
    }

    /// <inheritdoc />
    protected override void OnParsed()
    {
        Explosive.Reset();
    }

    /// <summary>
    /// Runs once per tick after the terminal has run. The last-alarm slot holds the alarm this
    /// method left on its previous run, so the edge is measured against it, and it takes the new
    /// alarm on either way out.
    /// </summary>
    private void RunAlarm(Igi2LevelRun level)
    {
        // The previous value is the one last tick left, not the current one, which a script may
        // already have overwritten through the exported "isAlarm" variable.
        int wasAlarm = _isLastAlarm;
        // An exploded or inactive console forces trigger and alarm to zero and returns without
        // raising AlarmOffEvent. A running alarm therefore goes silent here with no off event to
        // the AI.
        if (Explosive.IsExploded || !Terminal.IsActive)
        {
            _isTrigger = 0;
            _isAlarm = 0;
            _isLastAlarm = 0;
            return;
        }

        // If the trigger expression is empty, _isTrigger keeps whatever value it already had. That
        // value may have been written by a script through "isTrigger" and can still update the
        // last trigger tick below.
        _triggerExpression ??= Igi2LevelExpressions.Create(TriggerScript, Name, level.Natives);
        if (!_triggerExpression.IsEmpty)
        {
            // The truncated result is narrowed to sbyte before it is stored, so the flag stays
            // within sbyte range.
            _isTrigger = (sbyte)LevelExpression.Truncate(level.Evaluate(_triggerExpression));
        }
        if (_isTrigger != 0)
        {
            // The tick is updated on every tick the trigger holds, so it records the latest such
            // tick. For example, a trigger that is true on ticks 10, 11 and 12 leaves 12 here.
            _triggerLastTick = level.Ticks;
        }

        // If the alarm expression is empty, the alarm value comes only from scripts writing
        // "isAlarm". Edges are still detected against the last-alarm slot.
        _alarmExpression ??= Igi2LevelExpressions.Create(AlarmScript, Name, level.Natives);
        if (!_alarmExpression.IsEmpty)
        {
            _isAlarm = (sbyte)LevelExpression.Truncate(level.Evaluate(_alarmExpression));
        }
        // The slot is updated before any events fire. The next tick therefore compares against the
        // value evaluated on this tick, even if an event handler or a script changes "isAlarm"
        // afterwards.
        _isLastAlarm = _isAlarm;

        // Only transitions raise events. Going from 0 to 1 sends the on event, then calls
        // AlarmRaised. Staying at 1 sends nothing. Going from 1 to 0 sends the off event. Any
        // nonzero value counts as 1 here.
        if (wasAlarm == 0 && _isAlarm != 0)
        {
            // The AI sink is called before AlarmRaised, so AI listeners see the alarm before any
            // other subscriber reacts.
            AiEvents?.Invoke(new Igi2AiEvent(AlarmOnEvent, 0, 0, 0f, null, default, null));
            AlarmRaised?.Invoke();
        }
        else if (wasAlarm != 0 && _isAlarm == 0)
        {
            // There is no AlarmRaised counterpart for reset; only the AI sink is told about the
            // alarm going off.
            AiEvents?.Invoke(new Igi2AiEvent(AlarmOffEvent, 0, 0, 0f, null, default, null));
        }
    }

    /// <summary>Writes alarm and worked activation state.</summary>
    public void WriteState(StateWriter writer)
    {
        // The write order is explosive, terminal, trigger, alarm, last alarm, then trigger tick.
        // ReadState consumes the same sequence, so both methods must change together.
        ArgumentNullException.ThrowIfNull(writer);
        Explosive.WriteState(writer);
        Terminal.WriteState(writer);
        // The flags are saved as bools, so a nonzero value such as -1 comes back as 1 after
        // loading. Its truth value is kept, but the exact value is not.
        writer.Bool(_isTrigger != 0);
        writer.Bool(_isAlarm != 0);
        writer.Bool(_isLastAlarm != 0);
        writer.Int(_triggerLastTick);
    }

    /// <summary>Restores alarm and worked activation state.</summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Explosive.ReadState(reader);
        Terminal.ReadState(reader);
        // The flags are restored as 0 or 1. Because the last-alarm slot is restored too, a loaded
        // game does not raise a new alarm edge if the alarm was already on when it was saved.
        _isTrigger = reader.Bool() ? 1 : 0;
        _isAlarm = reader.Bool() ? 1 : 0;
        _isLastAlarm = reader.Bool() ? 1 : 0;
        _triggerLastTick = reader.Int();
    }

    /// <summary>
    /// This list defines the positional order that BindScriptParameters reads. It differs from the
    /// order the properties are declared in; for example, "Explosion delay" comes after "Explosion
    /// damage scale" here.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("Model", ScriptParamType.VarString),
        new TaskParameter("Destroyed model", ScriptParamType.VarString),
        new TaskParameter("Damage scale", ScriptParamType.Real32),
        new TaskParameter("Explosion radius", ScriptParamType.Real32),
        new TaskParameter("Explosion falloff radius", ScriptParamType.Real32),
        new TaskParameter("Explosion damage scale", ScriptParamType.Real32),
        new TaskParameter("Explosion delay", ScriptParamType.Real32),
        new TaskParameter("Explosion fragments", ScriptParamType.Int32),
        new TaskParameter("Explosion fireballs", ScriptParamType.Int32),
        new TaskParameter("Explosion expression", ScriptParamType.LevelExpression),
        new TaskParameter("Explosion sound", ScriptParamType.VarString),
        new TaskParameter("Active", ScriptParamType.LevelExpression),
        new TaskParameter("Hack Time (s)", ScriptParamType.Real32),
        new TaskParameter("Activate Sound", ScriptParamType.VarString),
        new TaskParameter("Trigger Expression", ScriptParamType.LevelExpression),
        new TaskParameter("Alarm Expression", ScriptParamType.LevelExpression)
    ];

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Every read consumes the next argument in sequence. Reordering or adding a read without
        // updating GeneratedScriptParameters shifts every later value into the wrong property.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        DestroyedModel = reader.ReadString();
        DamageScale = reader.ReadReal32();
        ExplosionRadius = reader.ReadReal32();
        ExplosionFalloffRadius = reader.ReadReal32();
        ExplosionDamageScale = reader.ReadReal32();
        ExplosionDelay = reader.ReadReal32();
        ExplosionFragments = reader.ReadInt32();
        ExplosionFireballs = reader.ReadInt32();
        ExplosionScript = reader.ReadString();
        ExplosionSound = reader.ReadString();
        ActiveScript = reader.ReadString();
        HackTime = reader.ReadReal32();
        ActivateSound = reader.ReadString();
        TriggerScript = reader.ReadString();
        AlarmScript = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Lookups use the script display names, including spaces and units such as "Hack Time
        // (s)". Any name not listed falls through to the base task.
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Destroyed model":
                value = DestroyedModel;
                return true;
            case "Damage scale":
                value = DamageScale;
                return true;
            case "Explosion radius":
                value = ExplosionRadius;
                return true;
            case "Explosion falloff radius":
                value = ExplosionFalloffRadius;
                return true;
            case "Explosion damage scale":
                value = ExplosionDamageScale;
                return true;
            case "Explosion delay":
                value = ExplosionDelay;
                return true;
            case "Explosion fragments":
                value = ExplosionFragments;
                return true;
            case "Explosion fireballs":
                value = ExplosionFireballs;
                return true;
            case "Explosion expression":
                value = ExplosionScript;
                return true;
            case "Explosion sound":
                value = ExplosionSound;
                return true;
            case "Active":
                value = ActiveScript;
                return true;
            case "Hack Time (s)":
                value = HackTime;
                return true;
            case "Activate Sound":
                value = ActivateSound;
                return true;
            case "Trigger Expression":
                value = TriggerScript;
                return true;
            case "Alarm Expression":
                value = AlarmScript;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each value must have exactly the property's type, and null is rejected. For example,
        // setting "Hack Time (s)" to a boxed int 4 returns false and leaves HackTime unchanged,
        // because only a boxed float matches.
        switch (name)
        {
            case "Position":
                if (value is Vector3d parameter0) { Position = parameter0; return true; }
                return false;
            case "Orientation":
                if (value is Vector3f parameter1) { Orientation = parameter1; return true; }
                return false;
            case "Model":
                if (value is string parameter2) { Model = parameter2; return true; }
                return false;
            case "Destroyed model":
                if (value is string parameter3) { DestroyedModel = parameter3; return true; }
                return false;
            case "Damage scale":
                if (value is float parameter4) { DamageScale = parameter4; return true; }
                return false;
            case "Explosion radius":
                if (value is float parameter5) { ExplosionRadius = parameter5; return true; }
                return false;
            case "Explosion falloff radius":
                if (value is float parameter6) { ExplosionFalloffRadius = parameter6; return true; }
                return false;
            case "Explosion damage scale":
                if (value is float parameter7) { ExplosionDamageScale = parameter7; return true; }
                return false;
            case "Explosion delay":
                if (value is float parameter8) { ExplosionDelay = parameter8; return true; }
                return false;
            case "Explosion fragments":
                if (value is int parameter9) { ExplosionFragments = parameter9; return true; }
                return false;
            case "Explosion fireballs":
                if (value is int parameter10) { ExplosionFireballs = parameter10; return true; }
                return false;
            case "Explosion expression":
                if (value is string parameter11) { ExplosionScript = parameter11; return true; }
                return false;
            case "Explosion sound":
                if (value is string parameter12) { ExplosionSound = parameter12; return true; }
                return false;
            case "Active":
                if (value is string parameter13) { ActiveScript = parameter13; return true; }
                return false;
            case "Hack Time (s)":
                if (value is float parameter14) { HackTime = parameter14; return true; }
                return false;
            case "Activate Sound":
                if (value is string parameter15) { ActivateSound = parameter15; return true; }
                return false;
            case "Trigger Expression":
                // A new trigger string is stored but has no effect on RunAlarm once the trigger
                // expression has been built and cached.
                if (value is string parameter16) { TriggerScript = parameter16; return true; }
                return false;
            case "Alarm Expression":
                if (value is string parameter17) { AlarmScript = parameter17; return true; }
                return false;
            default:
                // Names not listed here, and names unknown to this task, are handled by the base
                // task.
                return base.TrySetScriptValue(name, value);
        }
    }
}
