/*
 * Holds the editor settings of an AI squad task and moves them between positional script
 * arguments, named script lookups and the task's properties. BindScriptParameters fills the
 * properties in the order GeneratedScriptParameters lists them, and OnParsed then clamps the
 * formation distance. The runtime Squad object is optional and shared by several paths: Run, the
 * exported isDead variable and save state all go through it, and each path quietly does less when
 * Squad is null. Run lets the squad act before its child tasks, such as soldiers, are run.
 */
using System.Globalization;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>Retail squad lifecycle; shared FSM state lives in its script and per-human AI in children.</summary>
public sealed class Igi2AiSquadTask : Igi2Task, ISavedState
{
    public const string TypeName = "AISquad";

    [ScriptParam(ScriptParamType.Real32, "Formation Distance")]
    public float FormationDistance { get; set; } = 2f;

    [ScriptParam(ScriptParamType.Int32, "SquadType")]
    public int SquadType { get; set; } = 1;

    [ScriptParam(ScriptParamType.Int32, "AlarmTriggerID")]
    public int AlarmTriggerId { get; set; } = -1;

    [ScriptParam(ScriptParamType.Int32, "AlarmControlID")]
    public int AlarmControlId { get; set; } = -1;

    [ScriptParam(ScriptParamType.Int32, "StationaryGunID")]
    public int StationaryGunId { get; set; } = -1;

    [ScriptParam(ScriptParamType.Real32, "Max Run Distance Alarm/Gun (m)")]
    public float MaxRunDistance { get; set; } = 30f;

    [ScriptParam(ScriptParamType.Int32, "TargetTimeout (sec)")]
    public int TargetTimeout { get; set; } = 5;

    [ScriptParam(ScriptParamType.Int32, "TenseTimeout (sec)")]
    public int TenseTimeout { get; set; } = 60;

    /// <summary>
    /// The order of this list is the order in which BindScriptParameters reads arguments. The names
    /// must also match the ScriptParam attributes and the switch keys in TryGetScriptValue and
    /// TrySetScriptValue, so a parameter added or renamed in one place has to be changed in all of
    /// them.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
[
        new("Formation Distance", ScriptParamType.Real32),
        new("SquadType", ScriptParamType.Int32),
        new("AlarmTriggerID", ScriptParamType.Int32),
        new("AlarmControlID", ScriptParamType.Int32),
        new("StationaryGunID", ScriptParamType.Int32),
        new("Max Run Distance Alarm/Gun (m)", ScriptParamType.Real32),
        new("TargetTimeout (sec)", ScriptParamType.Int32),
        new("TenseTimeout (sec)", ScriptParamType.Int32)
    ];
    public float OverrideFormationDistance { get; set; }

    /// <summary>
    /// The name is built from the task Id with invariant formatting; task 7, for example, gives
    /// "MISSION:AI/Squad_7.qsc".
    /// </summary>
    public string ScriptName => string.Create(CultureInfo.InvariantCulture, $"MISSION:AI/Squad_{Id}.qsc");

    /// <summary>
    /// Soldiers is evaluated lazily from direct children only, so each enumeration reads Children
    /// again and sees soldiers added since the last one.
    /// </summary>
    public IEnumerable<Igi2HumanSoldierTask> Soldiers => Children.OfType<Igi2HumanSoldierTask>();

    /// <summary>
    /// When Squad is null, isDead reads as 0 and writes to it are dropped, Run only runs the
    /// children, and no save state is written or read.
    /// </summary>
    public Igi2AiSquad? Squad { get; set; }
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // The getter returns 1 only when a Squad exists and is dead. Any nonzero write marks the
        // squad dead, so a script that writes 5 sets IsDead to true, and a write of 0 clears it.
        variables.BindInt(this, "isDead",
            () => Squad is { IsDead: true } ? 1 : 0,
            value => { if (Squad is not null) Squad.IsDead = value != 0; },
            size: 1);
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // The squad runs its own logic before its child tasks, such as soldiers, are run.
        Squad?.Run();
        level.RunChildren(this);
    }
    protected override void OnParsed()
    {
        var value = FormationDistance;
        // Clamps the editor value to the range 0 to 10, so 12.5 becomes 10 and -1 becomes 0. A NaN
        // fails the first test and becomes 0.
        FormationDistance = value >= 0f ? (value <= 10f ? value : 10f) : 0f;
    }

    public void WriteState(StateWriter writer)
    {
        // Nothing is written when Squad is null, so ReadState must also find Squad null to keep
        // the save stream aligned.
        Squad?.WriteState(writer);
    }

    public void ReadState(StateReader reader)
    {
        Squad?.ReadState(reader);
    }
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The read order must match GeneratedScriptParameters, because the arguments are
        // positional.
        FormationDistance = reader.ReadReal32();
        SquadType = reader.ReadInt32();
        AlarmTriggerId = reader.ReadInt32();
        AlarmControlId = reader.ReadInt32();
        StationaryGunId = reader.ReadInt32();
        MaxRunDistance = reader.ReadReal32();
        TargetTimeout = reader.ReadInt32();
        TenseTimeout = reader.ReadInt32();
    }

    /// <summary>
    /// Keys are the editor parameter names, not the property names. Values come back boxed as float
    /// or int, and any other name is passed to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Formation Distance": value = FormationDistance; return true;
            case "SquadType": value = SquadType; return true;
            case "AlarmTriggerID": value = AlarmTriggerId; return true;
            case "AlarmControlID": value = AlarmControlId; return true;
            case "StationaryGunID": value = StationaryGunId; return true;
            case "Max Run Distance Alarm/Gun (m)": value = MaxRunDistance; return true;
            case "TargetTimeout (sec)": value = TargetTimeout; return true;
            case "TenseTimeout (sec)": value = TenseTimeout; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A known name with the wrong boxed type returns false and is not passed to the base task; for
    /// example, a boxed double for "Formation Distance" fails. A value set here is assigned
    /// directly, so it skips the 0 to 10 clamp that OnParsed applies, and 12.5 stays 12.5.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Formation Distance" when value is float typedValue: FormationDistance = typedValue; return true;
            case "Formation Distance": return false;
            case "SquadType" when value is int typedValue: SquadType = typedValue; return true;
            case "SquadType": return false;
            case "AlarmTriggerID" when value is int typedValue: AlarmTriggerId = typedValue; return true;
            case "AlarmTriggerID": return false;
            case "AlarmControlID" when value is int typedValue: AlarmControlId = typedValue; return true;
            case "AlarmControlID": return false;
            case "StationaryGunID" when value is int typedValue: StationaryGunId = typedValue; return true;
            case "StationaryGunID": return false;
            case "Max Run Distance Alarm/Gun (m)" when value is float typedValue: MaxRunDistance = typedValue; return true;
            case "Max Run Distance Alarm/Gun (m)": return false;
            case "TargetTimeout (sec)" when value is int typedValue: TargetTimeout = typedValue; return true;
            case "TargetTimeout (sec)": return false;
            case "TenseTimeout (sec)" when value is int typedValue: TenseTimeout = typedValue; return true;
            case "TenseTimeout (sec)": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
