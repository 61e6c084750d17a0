/*
 * Plain data for the computer screen: an objective with its text and its completion and failure
 * expression sources, a save-screen state enum and a save-slot record.
 */
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Computer;

public sealed class Igi2ComputerObjective
{
    public string TextResource { get; set; } = string.Empty;
    public string CompleteExpression { get; set; } = string.Empty;
    public string FailedExpression { get; set; } = string.Empty;
    public int LinkToPosition { get; set; }
    public bool IsComplete { get; internal set; }
    public bool IsFailed { get; internal set; }

    /// <summary>
    /// Compiled forms of the two expression strings, null until assigned from within the assembly.
    /// </summary>
    internal LevelExpression? Complete { get; set; }
    internal LevelExpression? Failed { get; set; }
}

public enum Igi2ComputerSaveState
{
    None,
    Main,
    Upload,
    Download,
    Overwrite,
    Uploading,
    Complete,
}

public readonly record struct Igi2ComputerSaveSlot(
    int Slot,
    bool IsFree,
    string When);
