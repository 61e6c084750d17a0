namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>What a node of an execution graph is.</summary>
public enum ExecNodeKind
{
    OnBecomesTrue,
    Delay,
    Branch,
    Call,
    Drive,
    Macro,
    /// <summary>
    /// Where a macro's inner graph begins and ends.
    /// </summary>
    MacroEntry,
    MacroExit,
}
