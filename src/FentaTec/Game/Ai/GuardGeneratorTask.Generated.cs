using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

public partial class GuardGeneratorTask
{
    /// <summary>
    /// The script's argument list, in the order of the <see cref="ScriptParamAttribute"/>
    /// properties: the expression that switches generation on, and the spawn ceiling.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Generate guards", ScriptParamType.VarString),
        new TaskParameter("Max spawns", ScriptParamType.Int32),
    ];

    /// <inheritdoc/>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        GenerateGuards = reader.ReadString();
        MaxSpawns = reader.ReadInt32();
    }
}
