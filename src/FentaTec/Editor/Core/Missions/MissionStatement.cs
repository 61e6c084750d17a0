using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>A statement found between mission tasks.</summary>
public abstract class MissionStatement
{
    /// <summary>
    /// Only this assembly can derive from this type, so these three statement kinds are the
    /// complete set a switch over it needs to handle.
    /// </summary>
    private protected MissionStatement() { }
}

/// <summary>A declaration preserved in its original position.</summary>
public sealed class MissionDeclarationStatement : MissionStatement
{
    public MissionDeclarationStatement(TaskDeclaration declaration) => Declaration = declaration;
    public TaskDeclaration Declaration { get; }
}

/// <summary>A task presented by the mission editor.</summary>
public sealed class MissionTaskStatement : MissionStatement
{
    public MissionTaskStatement(MissionTask task) => Task = task;
    public MissionTask Task { get; }
}

/// <summary>A scripting statement the mission editor does not currently parse.</summary>
public sealed class MissionScriptStatement : MissionStatement
{
    public MissionScriptStatement(QscStatement statement) => Statement = statement;
    public QscStatement Statement { get; }
}
