using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.Ai;

/// <summary>
/// The <c>HumanAI</c> placed task — a guard, a civilian, an animal, or any other character of an AI type. Its
/// fields are read straight from the placed task; the type name is resolved against the scripting constants on
/// demand.
/// </summary>
public class HumanAiTask : GameTask, ILevelTicked
{
    private static readonly TaskParameter[] ParameterTable =
    [
        new TaskParameter("AI Type", ScriptParamType.VarString),
        new TaskParameter("Graph ID", ScriptParamType.Int32),
    ];

    /// <inheritdoc />
    public ITaskRun<HumanAiTask>? Runner { get; set; }

    /// <inheritdoc />
    public void Run(LevelRun level)
    {
        // The level is checked even when a runner exists, so a null level always throws.
        ArgumentNullException.ThrowIfNull(level);

        if (Runner is { } runner)
        {
            runner.Run(this, level);
        }
        else
        {
            // A task with no runner is still handed to the level, never silently skipped.
            level.RunWithoutHandler(this);
        }
    }

    /// <summary>
    /// Gets or sets the name of the AI type constant the task was placed with.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "AI Type")]
    public string AiTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the navigation graph the character belongs to.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Graph ID")]
    public int GraphId { get; set; }

    /// <summary>
    /// Gets the AI type the type name names, or null where it names none.
    /// </summary>
    public AiType? ResolvedType =>
        AiScriptApi.Constants.TryGetValue(AiTypeName, out int value) && Enum.IsDefined((AiType)value)
            ? (AiType)value
            : null;

    /// <summary>
    /// Gets the archetype of the resolved AI type, or null where the type did not resolve.
    /// </summary>
    public AiArchetype? Archetype =>
        ResolvedType is { } type ? AiScriptApi.ArchetypeOf(type) : null;

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => ParameterTable;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Values are read in ParameterTable order; reordering either one breaks binding.
        AiTypeName = reader.ReadString();
        GraphId = reader.ReadInt32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "AI Type":
                value = AiTypeName;
                return true;
            case "Graph ID":
                value = GraphId;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "AI Type":
                // A value of the wrong type is rejected with false and the field is left
                // unchanged. Ints are not converted from strings.
                if (value is string aiTypeName)
                {
                    AiTypeName = aiTypeName;
                    return true;
                }

                return false;
            case "Graph ID":
                if (value is int graphId)
                {
                    GraphId = graphId;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
