/*
 * Holds the plan picture's file name as the task's one script parameter and hands the task to a
 * computer through RegisterPlan when attached. Scripts fill the name in order at bind time, or by
 * name through the value accessors, which pass every other name on to the base task.
 */
namespace FentaTec.Game.Igi2.Tasks;

using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Computer;

/// <summary>
/// The “ComputerPlan” task: names the plan picture file the computer shows.
/// </summary>
public sealed class Igi2ComputerPlanTask : Igi2Task
{
    /// <summary>The mission script's name for the task.</summary>
    public const string TypeName = "ComputerPlan";

    /// <summary>Registers the task's plan with the computer.</summary>
    public void Attach(Igi2Computer computer)
    {
        ArgumentNullException.ThrowIfNull(computer);

        computer.RegisterPlan(this);
    }

    [FentaTec.Engine.Tasks.ScriptParam(ScriptParamType.VarString, "Picture filename")]
    public string PictureFile { get; set; } = string.Empty;

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        PictureFile = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        if (name == "Picture filename") { value = PictureFile; return true; }

        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        // A value that is not a string is refused with false and leaves PictureFile unchanged,
        // without reaching the base class.
        if (name == "Picture filename") { if (value is string typedValue) { PictureFile = typedValue; return true; } return false; }

        return base.TrySetScriptValue(name, value);
    }

    /// <summary>
    /// These names must match the literals the accessors compare against exactly, or lookups by
    /// name miss.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
        [
        new TaskParameter("Picture filename", ScriptParamType.VarString),
        ];
}
