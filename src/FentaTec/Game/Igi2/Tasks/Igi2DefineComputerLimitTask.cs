namespace FentaTec.Game.Igi2.Tasks;

using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi2.Computer;

/// <summary>
/// The “DefineComputerLimit” task: defines the computer map's limiting box for the level,
/// from a center position and a quadrant size.
/// </summary>
public sealed class Igi2DefineComputerLimitTask : Igi2Task
{
    /// <summary>The mission script's name for the task.</summary>
    public const string TypeName = "DefineComputerLimit";

    /// <summary>
    /// The name "Position" is also the key used by the get, set and parameter table below, and all
    /// of them must agree.
    /// </summary>
    [FentaTec.Engine.Tasks.ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>
    /// The unit suffix is part of the script key, so the get and set cases must use the full string
    /// "Quadrant Size (m)".
    /// </summary>
    [FentaTec.Engine.Tasks.ScriptParam(ScriptParamType.Real32, "Quadrant Size (m)")]
    public float QuadrantSize { get; set; } = 0f;

    /// <summary>The box the task defines.</summary>
    public ComputerMapLimit Limit => new ComputerMapLimit(this.Position, this.QuadrantSize);

    /// <summary>Attaches the task to the computer as its map limit.</summary>
    /// <param name="computer">The computer to attach to.</param>
    public void Attach(Igi2Computer computer)
    {
        System.ArgumentNullException.ThrowIfNull(computer);

        // The task itself is stored rather than a copied Limit, so the box follows edits made
        // after attaching.
        computer.Limit = this;
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        System.ArgumentNullException.ThrowIfNull(reader);

        // The read order, a 64-bit triple and then a 32-bit real, must match
        // GeneratedScriptParameters.
        this.Position = reader.ReadReal64x3();
        QuadrantSize = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Quadrant Size (m)": value = QuadrantSize; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d position) { this.Position = position; return true; } break;
            // Only a boxed float is accepted; a double such as 2.0 is refused and the method falls
            // through to return false.
            case "Quadrant Size (m)": if (value is float quadrantSize) { QuadrantSize = quadrantSize; return true; } break;
            default: return base.TrySetScriptValue(name, value);
        }
        // Reached only when a known name got a value of the wrong type; unknown names return from
        // the base call.
        return false;
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
        [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Quadrant Size (m)", ScriptParamType.Real32),
        ];
}
