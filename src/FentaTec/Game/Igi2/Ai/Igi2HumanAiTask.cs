/*
 * Holds the AI type and animation type expressions and the graph id that a script supplies for a
 * HumanAI task, and turns the expressions into integers. BindScriptParameters reads the three
 * values in the order of GeneratedScriptParameters. ResolveTypes must run afterwards, with the
 * natives and functions, to evaluate the two strings into AiType and AnimType; until then those
 * keep their defaults of 0 and 2. The optional Mind backs both the exported isDetection variable
 * and the saved state.
 */
using System.Globalization;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>Retail HumanAI task with the original script-backed behavior selectors.</summary>
public sealed class Igi2HumanAiTask : Igi2Task, ISavedState
{
    public const string TypeName = "HumanAI";

    [ScriptParam(ScriptParamType.VarString, "AI Type")]
    public string AiTypeName { get; set; } = Igi2AiConstants.AiTypes[0];

    [ScriptParam(ScriptParamType.VarString, "Anim Type")]
    public string AnimTypeName { get; set; } = Igi2AiConstants.AnimTypes[2];

    [ScriptParam(ScriptParamType.Int32, "Graph ID")]
    public int GraphId { get; set; } = -1;
    /// <summary>
    /// Starts at 2, the same index used for the AnimTypeName default, so the two agree before
    /// ResolveTypes runs.
    /// </summary>
    public int AnimType { get; private set; } = 2;

    /// <summary>
    /// The order here must match the read order in BindScriptParameters, because the reader is
    /// positional.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
[
        new("AI Type", ScriptParamType.VarString),
        new("Anim Type", ScriptParamType.VarString),
        new("Graph ID", ScriptParamType.Int32)
    ];
    public int AiType { get; private set; }

    public string ScriptName => ScriptNameFor(Id);

    /// <summary>
    /// For example, task id 42 gives "MISSION:AI/42.qsc"; the invariant culture keeps the digits
    /// independent of the current locale.
    /// </summary>
    public static string ScriptNameFor(int taskId)
        => string.Create(CultureInfo.InvariantCulture, $"MISSION:AI/{taskId}.qsc");

    public Igi2HumanAi? Mind { get; set; }
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // Without a Mind, reads give 0 and writes are dropped; any nonzero write sets detection to
        // true.
        variables.BindInt(this, "isDetection",
            () => Mind is { IsDetection: true } ? 1 : 0,
            value => { if (Mind is not null) Mind.IsDetection = value != 0; },
            size: 1);
    }public void ResolveTypes(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        AiType = Igi2LineScript.Evaluate(AiTypeName, natives, functions);
        AnimType = Igi2LineScript.Evaluate(AnimTypeName, natives, functions);
    }

    /// <summary>
    /// Nothing is written when Mind is null, so the matching ReadState must see the same Mind
    /// presence for the stream positions to line up.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        Mind?.WriteState(writer);
    }

    public void ReadState(StateReader reader)
    {
        Mind?.ReadState(reader);
    }
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        AiTypeName = reader.ReadString();
        AnimTypeName = reader.ReadString();
        GraphId = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "AI Type": value = AiTypeName; return true;
            case "Anim Type": value = AnimTypeName; return true;
            case "Graph ID": value = GraphId; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Each key accepts only its exact runtime type; a mismatched value returns false and
            // leaves the property unchanged.
            case "AI Type" when value is string typedValue: AiTypeName = typedValue; return true;
            case "AI Type": return false;
            case "Anim Type" when value is string typedValue: AnimTypeName = typedValue; return true;
            case "Anim Type": return false;
            case "Graph ID" when value is int typedValue: GraphId = typedValue; return true;
            case "Graph ID": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
