/*
 * Holds eight objective slots for an Igi2Computer. When run, it either hands itself to the
 * computer as the inactive objective set, or publishes itself as the active set and re-evaluates
 * each slot's complete and failed flags. Script arguments arrive in two ways: through
 * BindScriptParameters in a fixed order, and through the name-keyed get and set switches. The
 * numbered properties only forward to the matching slot in Objectives, so both routes write the
 * same state. Expression strings are compiled lazily on the first Run and cached on the task or
 * slot, so that first Run needs the level's natives.
 */
using System.Collections.Generic;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Game.Igi2.Computer;

/// <summary>
/// The parameter table, the bind order, the attributes and the two name switches all repeat the
/// same 33 names (one gate plus four per objective). Adding or renaming a parameter means changing
/// every one of these places together, or reading and lookup fall out of step.
/// </summary>
public sealed class Igi2DefineComputerObjectiveTask : Igi2Task
{
    public const string TypeName = "DefineComputerObjective";
    /// <summary>
    /// Sets how many slots Objectives creates, but the numbered properties and parameter tables
    /// hard-code eight. Raising it alone adds slots no script can reach, and lowering it below
    /// eight makes the higher-numbered properties throw on access.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// Filled once when the object is created. The list itself never changes, only the fields of
    /// each slot, so the index-based properties below always reach the same instances.
    /// </summary>
    public IReadOnlyList<Igi2ComputerObjective> Objectives { get; } = System.Linq.Enumerable.Range(0, Count).Select(static _ => new Igi2ComputerObjective()).ToArray();

    /// <summary>
    /// Compiled form of ValidExpression, null until the first Run builds it and reused on every Run
    /// after that.
    /// </summary>
    private LevelExpression? _valid;

    /// <summary>
    /// Receiver that Run reports to; when it is null, Run still evaluates the slots on the active
    /// path but informs no computer.
    /// </summary>
    public Igi2Computer? Computer { get; set; }

    /// <summary>
    /// When the compiled expression is non-empty and evaluates to zero, Run treats the whole
    /// objective set as inactive; an empty expression counts as valid.
    /// </summary>
    [ScriptParam(ScriptParamType.Expression, "Objectives Valid")]
    public string? ValidExpression { get; set; }

    /// <summary>
    /// Each numbered property passes straight through to one slot, with objective N mapping to
    /// Objectives[N - 1]; the task keeps no copy of its own.
    /// </summary>
    [ScriptParam(ScriptParamType.String, "Objective 1 Text Resource")]
    public string? Text1 { get => Objectives[0].TextResource; set => Objectives[0].TextResource = value; }

    /// <summary>
    /// The value is stored on the slot as given; nothing here checks its range.
    /// </summary>
    [ScriptParam(ScriptParamType.Int, "Objective 1 Link To Position")]
    public int Link1 { get => Objectives[0].LinkToPosition; set => Objectives[0].LinkToPosition = value; }

    /// <summary>
    /// Changing this after the slot's first Run has no effect on evaluation, because Run compiles
    /// Complete only while it is still null.
    /// </summary>
    [ScriptParam(ScriptParamType.Expression, "Objective 1 Complete Expression")]
    public string? Complete1 { get => Objectives[0].CompleteExpression; set => Objectives[0].CompleteExpression = value; }

    /// <summary>
    /// An empty failed expression leaves the slot's IsFailed false, since Run checks IsEmpty before
    /// evaluating.
    /// </summary>
    [ScriptParam(ScriptParamType.Expression, "Objective 1 Failed Expression")]
    public string? Failed1 { get => Objectives[0].FailedExpression; set => Objectives[0].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 2 Text Resource")]
    public string? Text2 { get => Objectives[1].TextResource; set => Objectives[1].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 2 Link To Position")]
    public int Link2 { get => Objectives[1].LinkToPosition; set => Objectives[1].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 2 Complete Expression")]
    public string? Complete2 { get => Objectives[1].CompleteExpression; set => Objectives[1].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 2 Failed Expression")]
    public string? Failed2 { get => Objectives[1].FailedExpression; set => Objectives[1].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 3 Text Resource")]
    public string? Text3 { get => Objectives[2].TextResource; set => Objectives[2].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 3 Link To Position")]
    public int Link3 { get => Objectives[2].LinkToPosition; set => Objectives[2].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 3 Complete Expression")]
    public string? Complete3 { get => Objectives[2].CompleteExpression; set => Objectives[2].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 3 Failed Expression")]
    public string? Failed3 { get => Objectives[2].FailedExpression; set => Objectives[2].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 4 Text Resource")]
    public string? Text4 { get => Objectives[3].TextResource; set => Objectives[3].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 4 Link To Position")]
    public int Link4 { get => Objectives[3].LinkToPosition; set => Objectives[3].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 4 Complete Expression")]
    public string? Complete4 { get => Objectives[3].CompleteExpression; set => Objectives[3].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 4 Failed Expression")]
    public string? Failed4 { get => Objectives[3].FailedExpression; set => Objectives[3].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 5 Text Resource")]
    public string? Text5 { get => Objectives[4].TextResource; set => Objectives[4].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 5 Link To Position")]
    public int Link5 { get => Objectives[4].LinkToPosition; set => Objectives[4].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 5 Complete Expression")]
    public string? Complete5 { get => Objectives[4].CompleteExpression; set => Objectives[4].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 5 Failed Expression")]
    public string? Failed5 { get => Objectives[4].FailedExpression; set => Objectives[4].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 6 Text Resource")]
    public string? Text6 { get => Objectives[5].TextResource; set => Objectives[5].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 6 Link To Position")]
    public int Link6 { get => Objectives[5].LinkToPosition; set => Objectives[5].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 6 Complete Expression")]
    public string? Complete6 { get => Objectives[5].CompleteExpression; set => Objectives[5].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 6 Failed Expression")]
    public string? Failed6 { get => Objectives[5].FailedExpression; set => Objectives[5].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 7 Text Resource")]
    public string? Text7 { get => Objectives[6].TextResource; set => Objectives[6].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 7 Link To Position")]
    public int Link7 { get => Objectives[6].LinkToPosition; set => Objectives[6].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 7 Complete Expression")]
    public string? Complete7 { get => Objectives[6].CompleteExpression; set => Objectives[6].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 7 Failed Expression")]
    public string? Failed7 { get => Objectives[6].FailedExpression; set => Objectives[6].FailedExpression = value; }

    [ScriptParam(ScriptParamType.String, "Objective 8 Text Resource")]
    public string? Text8 { get => Objectives[7].TextResource; set => Objectives[7].TextResource = value; }

    [ScriptParam(ScriptParamType.Int, "Objective 8 Link To Position")]
    public int Link8 { get => Objectives[7].LinkToPosition; set => Objectives[7].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 8 Complete Expression")]
    public string? Complete8 { get => Objectives[7].CompleteExpression; set => Objectives[7].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.Expression, "Objective 8 Failed Expression")]
    public string? Failed8 { get => Objectives[7].FailedExpression; set => Objectives[7].FailedExpression = value; }

    /// <summary>
    /// The validity gate is checked before any slot is touched. An inactive set therefore keeps
    /// whatever IsComplete and IsFailed values the last active Run left on its slots.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Compiled with the task's Name and the level's natives only on the first call. Later Runs
        // reuse this result, even against a different level or after ValidExpression changes.
        _valid ??= Igi2LevelExpressions.Create(ValidExpression, Name, level.Natives);
        // Example: a gate evaluating to 0 makes the set inactive and Run returns early. A result
        // of 1, -1 or any other non-zero value, or an empty gate, takes the active path.
        if (!_valid.IsEmpty && level.Evaluate(_valid) == 0)
        {
            if (Computer is not null)
            {
                // This branch assigns only InactiveObjectives and does not assign
                // Computer.Objectives.
                Computer.InactiveObjectives = this;
            }
            return;
        }
        // The set becomes the computer's active objectives whenever the gate passes, even if every
        // slot is empty.
        if (Computer is not null) Computer.Objectives = this;
        // All eight slots are evaluated, including slots with no text or expressions; such slots
        // simply end with both flags false.
        foreach (var objective in Objectives)
        {
            // Caching works as it does for _valid: each expression is compiled once under the
            // task's name and never rebuilt from later string changes.
            objective.Complete ??= Igi2LevelExpressions.Create(objective.CompleteExpression, Name, level.Natives);
            objective.Failed ??= Igi2LevelExpressions.Create(objective.FailedExpression, Name, level.Natives);
            // The two flags are computed independently, so a slot can be complete and failed at
            // once. For example, if Complete evaluates to 1 and Failed to 2, both flags are set
            // true.
            objective.IsComplete = !objective.Complete.IsEmpty && level.Evaluate(objective.Complete) != 0;
            objective.IsFailed = !objective.Failed.IsEmpty && level.Evaluate(objective.Failed) != 0;
        }
    }

    /// <summary>
    /// Exposes the static table, shared by every instance, as this task's declared parameter list.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the arguments by position, in the same order as GeneratedScriptParameters: first the
    /// gate, then for each objective its text, link, complete and failed values. Expression and
    /// text parameters are read with ReadString and links with ReadInt32, so a read out of order
    /// shifts every later field.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The first argument is read as the gate whether or not a script leaves it empty.
        ValidExpression = reader.ReadString();
        Text1 = reader.ReadString();
        Link1 = reader.ReadInt32();
        Complete1 = reader.ReadString();
        Failed1 = reader.ReadString();
        Text2 = reader.ReadString();
        Link2 = reader.ReadInt32();
        Complete2 = reader.ReadString();
        Failed2 = reader.ReadString();
        Text3 = reader.ReadString();
        Link3 = reader.ReadInt32();
        Complete3 = reader.ReadString();
        Failed3 = reader.ReadString();
        Text4 = reader.ReadString();
        Link4 = reader.ReadInt32();
        Complete4 = reader.ReadString();
        Failed4 = reader.ReadString();
        Text5 = reader.ReadString();
        Link5 = reader.ReadInt32();
        Complete5 = reader.ReadString();
        Failed5 = reader.ReadString();
        Text6 = reader.ReadString();
        Link6 = reader.ReadInt32();
        Complete6 = reader.ReadString();
        Failed6 = reader.ReadString();
        Text7 = reader.ReadString();
        Link7 = reader.ReadInt32();
        Complete7 = reader.ReadString();
        Failed7 = reader.ReadString();
        Text8 = reader.ReadString();
        Link8 = reader.ReadInt32();
        Complete8 = reader.ReadString();
        Failed8 = reader.ReadString();
    }

    /// <summary>
    /// Returns true for every listed name, whether the stored value is null or not; the conditional
    /// exists only to carry out the assignment to value inside the expression. Links come back as
    /// boxed ints, and unknown names are passed on to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value) => (name) switch
    {
        "Objectives Valid" => ((value = ValidExpression) is not null ? true : true),
        "Objective 1 Text Resource" => ((value = Text1) is not null ? true : true),
        "Objective 1 Link To Position" => ((value = Link1) is not null ? true : true),
        "Objective 1 Complete Expression" => ((value = Complete1) is not null ? true : true),
        "Objective 1 Failed Expression" => ((value = Failed1) is not null ? true : true),
        "Objective 2 Text Resource" => ((value = Text2) is not null ? true : true),
        "Objective 2 Link To Position" => ((value = Link2) is not null ? true : true),
        "Objective 2 Complete Expression" => ((value = Complete2) is not null ? true : true),
        "Objective 2 Failed Expression" => ((value = Failed2) is not null ? true : true),
        "Objective 3 Text Resource" => ((value = Text3) is not null ? true : true),
        "Objective 3 Link To Position" => ((value = Link3) is not null ? true : true),
        "Objective 3 Complete Expression" => ((value = Complete3) is not null ? true : true),
        "Objective 3 Failed Expression" => ((value = Failed3) is not null ? true : true),
        "Objective 4 Text Resource" => ((value = Text4) is not null ? true : true),
        "Objective 4 Link To Position" => ((value = Link4) is not null ? true : true),
        "Objective 4 Complete Expression" => ((value = Complete4) is not null ? true : true),
        "Objective 4 Failed Expression" => ((value = Failed4) is not null ? true : true),
        "Objective 5 Text Resource" => ((value = Text5) is not null ? true : true),
        "Objective 5 Link To Position" => ((value = Link5) is not null ? true : true),
        "Objective 5 Complete Expression" => ((value = Complete5) is not null ? true : true),
        "Objective 5 Failed Expression" => ((value = Failed5) is not null ? true : true),
        "Objective 6 Text Resource" => ((value = Text6) is not null ? true : true),
        "Objective 6 Link To Position" => ((value = Link6) is not null ? true : true),
        "Objective 6 Complete Expression" => ((value = Complete6) is not null ? true : true),
        "Objective 6 Failed Expression" => ((value = Failed6) is not null ? true : true),
        "Objective 7 Text Resource" => ((value = Text7) is not null ? true : true),
        "Objective 7 Link To Position" => ((value = Link7) is not null ? true : true),
        "Objective 7 Complete Expression" => ((value = Complete7) is not null ? true : true),
        "Objective 7 Failed Expression" => ((value = Failed7) is not null ? true : true),
        "Objective 8 Text Resource" => ((value = Text8) is not null ? true : true),
        "Objective 8 Link To Position" => ((value = Link8) is not null ? true : true),
        "Objective 8 Complete Expression" => ((value = Complete8) is not null ? true : true),
        "Objective 8 Failed Expression" => ((value = Failed8) is not null ? true : true),
        _ => base.TryGetScriptValue(name, out value),
    };

    /// <summary>
    /// Accepts a value only when its runtime type matches: string for text and expression
    /// parameters, int for links. A null or mismatched value returns false and leaves the property
    /// unchanged. A match assigns the value and returns true, because the trailing "|| true"
    /// satisfies the condition whatever the comparison gives. Unknown names are passed on to the
    /// base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value) => (name) switch
    {
        "Objectives Valid" => value is string Validv && ((ValidExpression = Validv) == Validv || true),
        "Objective 1 Text Resource" => value is string Text1v && ((Text1 = Text1v) == Text1v || true),
        "Objective 1 Link To Position" => value is int Link1v && ((Link1 = Link1v) == Link1v || true),
        "Objective 1 Complete Expression" => value is string Complete1v && ((Complete1 = Complete1v) == Complete1v || true),
        "Objective 1 Failed Expression" => value is string Failed1v && ((Failed1 = Failed1v) == Failed1v || true),
        "Objective 2 Text Resource" => value is string Text2v && ((Text2 = Text2v) == Text2v || true),
        "Objective 2 Link To Position" => value is int Link2v && ((Link2 = Link2v) == Link2v || true),
        "Objective 2 Complete Expression" => value is string Complete2v && ((Complete2 = Complete2v) == Complete2v || true),
        "Objective 2 Failed Expression" => value is string Failed2v && ((Failed2 = Failed2v) == Failed2v || true),
        "Objective 3 Text Resource" => value is string Text3v && ((Text3 = Text3v) == Text3v || true),
        "Objective 3 Link To Position" => value is int Link3v && ((Link3 = Link3v) == Link3v || true),
        "Objective 3 Complete Expression" => value is string Complete3v && ((Complete3 = Complete3v) == Complete3v || true),
        "Objective 3 Failed Expression" => value is string Failed3v && ((Failed3 = Failed3v) == Failed3v || true),
        "Objective 4 Text Resource" => value is string Text4v && ((Text4 = Text4v) == Text4v || true),
        "Objective 4 Link To Position" => value is int Link4v && ((Link4 = Link4v) == Link4v || true),
        "Objective 4 Complete Expression" => value is string Complete4v && ((Complete4 = Complete4v) == Complete4v || true),
        "Objective 4 Failed Expression" => value is string Failed4v && ((Failed4 = Failed4v) == Failed4v || true),
        "Objective 5 Text Resource" => value is string Text5v && ((Text5 = Text5v) == Text5v || true),
        "Objective 5 Link To Position" => value is int Link5v && ((Link5 = Link5v) == Link5v || true),
        "Objective 5 Complete Expression" => value is string Complete5v && ((Complete5 = Complete5v) == Complete5v || true),
        "Objective 5 Failed Expression" => value is string Failed5v && ((Failed5 = Failed5v) == Failed5v || true),
        "Objective 6 Text Resource" => value is string Text6v && ((Text6 = Text6v) == Text6v || true),
        "Objective 6 Link To Position" => value is int Link6v && ((Link6 = Link6v) == Link6v || true),
        "Objective 6 Complete Expression" => value is string Complete6v && ((Complete6 = Complete6v) == Complete6v || true),
        "Objective 6 Failed Expression" => value is string Failed6v && ((Failed6 = Failed6v) == Failed6v || true),
        "Objective 7 Text Resource" => value is string Text7v && ((Text7 = Text7v) == Text7v || true),
        "Objective 7 Link To Position" => value is int Link7v && ((Link7 = Link7v) == Link7v || true),
        "Objective 7 Complete Expression" => value is string Complete7v && ((Complete7 = Complete7v) == Complete7v || true),
        "Objective 7 Failed Expression" => value is string Failed7v && ((Failed7 = Failed7v) == Failed7v || true),
        "Objective 8 Text Resource" => value is string Text8v && ((Text8 = Text8v) == Text8v || true),
        "Objective 8 Link To Position" => value is int Link8v && ((Link8 = Link8v) == Link8v || true),
        "Objective 8 Complete Expression" => value is string Complete8v && ((Complete8 = Complete8v) == Complete8v || true),
        "Objective 8 Failed Expression" => value is string Failed8v && ((Failed8 = Failed8v) == Failed8v || true),
        _ => base.TrySetScriptValue(name, value),
    };

    /// <summary>
    /// The declared order is the positional order BindScriptParameters reads in. Each name must
    /// match the keys of the get and set switches and the ScriptParam attributes exactly, including
    /// spelling and spaces.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Objectives Valid", ScriptParamType.Expression),
        new("Objective 1 Text Resource", ScriptParamType.String),
        new("Objective 1 Link To Position", ScriptParamType.Int),
        new("Objective 1 Complete Expression", ScriptParamType.Expression),
        new("Objective 1 Failed Expression", ScriptParamType.Expression),
        new("Objective 2 Text Resource", ScriptParamType.String),
        new("Objective 2 Link To Position", ScriptParamType.Int),
        new("Objective 2 Complete Expression", ScriptParamType.Expression),
        new("Objective 2 Failed Expression", ScriptParamType.Expression),
        new("Objective 3 Text Resource", ScriptParamType.String),
        new("Objective 3 Link To Position", ScriptParamType.Int),
        new("Objective 3 Complete Expression", ScriptParamType.Expression),
        new("Objective 3 Failed Expression", ScriptParamType.Expression),
        new("Objective 4 Text Resource", ScriptParamType.String),
        new("Objective 4 Link To Position", ScriptParamType.Int),
        new("Objective 4 Complete Expression", ScriptParamType.Expression),
        new("Objective 4 Failed Expression", ScriptParamType.Expression),
        new("Objective 5 Text Resource", ScriptParamType.String),
        new("Objective 5 Link To Position", ScriptParamType.Int),
        new("Objective 5 Complete Expression", ScriptParamType.Expression),
        new("Objective 5 Failed Expression", ScriptParamType.Expression),
        new("Objective 6 Text Resource", ScriptParamType.String),
        new("Objective 6 Link To Position", ScriptParamType.Int),
        new("Objective 6 Complete Expression", ScriptParamType.Expression),
        new("Objective 6 Failed Expression", ScriptParamType.Expression),
        new("Objective 7 Text Resource", ScriptParamType.String),
        new("Objective 7 Link To Position", ScriptParamType.Int),
        new("Objective 7 Complete Expression", ScriptParamType.Expression),
        new("Objective 7 Failed Expression", ScriptParamType.Expression),
        new("Objective 8 Text Resource", ScriptParamType.String),
        new("Objective 8 Link To Position", ScriptParamType.Int),
        new("Objective 8 Complete Expression", ScriptParamType.Expression),
        new("Objective 8 Failed Expression", ScriptParamType.Expression),
    ];
}
