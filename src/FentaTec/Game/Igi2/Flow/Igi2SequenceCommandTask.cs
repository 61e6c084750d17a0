namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

/// <summary>The command sequencer (<c>TCmdSequence</c>): its relevant children are <c>SequenceCommand</c> tasks, and the one it runs each tick is the current
/// one, not every child in turn.</summary>
public sealed partial class Igi2SequenceCommandTask : Igi2Task, ISavedState
{
    public const string TypeName = "SequenceCommand";

    /// <summary>The script's move to another command — the native a <c>SequenceCommand</c> holds as its sole delegate.</summary>
    public const string SetCommandNative = "SequenceCommand_SetCommand";

    /// <summary>The relative move: the command after the current one among its siblings.</summary>
    public const int NextStep = -2;

    /// <summary>
    /// Compiled on the first Step and then kept, so script text changed after that is never
    /// recompiled.
    /// </summary>
    private LevelExpression _isRun;
    private LevelExpression _run;
    private LevelExpression _isNext;
    private LevelExpression _next;

    [ScriptParam(ScriptParamType.LevelExpression, "IsRun Expression")]
    public string IsRunScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Run Expression")]
    public string RunScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "IsNext Expression")]
    public string IsNextScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Next Expression")]
    public string NextScript { get; set; } = string.Empty;

    /// <summary>Registers the native a level script moves a sequence to another command through.</summary>
    public static void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        // The single argument is optional; a call with none moves to the next command.
        functions.Register(natives, SetCommandNative, call =>
        {
            // The sequencer is the call's context, set while it runs.
            if (call.Context as Igi2SequenceCommandTask is { } command)
                command.SetCommand(call.Count > 0 ? call.GetInt32(0) : NextStep);

            // The native always yields zero, whether or not a sequencer was current.
            return QvmValue.Zero;
        }, 1);
    }

    /// <summary>The command the sequencer points at — itself, the one <see cref="Run"/> steps, or the one its scripted <c>SetCommand</c>
    /// delegate moved it to.</summary>
    public Igi2SequenceCommandTask Current { get; private set; }

    /// <summary>Whether the sequencer stopped — set by a move to an id that names no command.</summary>
    public bool IsStopped { get; private set; }

    /// <summary>
    /// Steps at most one command per tick, and only while the sequencer is not stopped.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Only the sequence's first command child runs the sequencer; running every child would step each command in turn.
        if (Parent is not { } parent || !ReferenceEquals(FirstStep(parent), this) || IsStopped)
            return;

        // A fresh sequencer, or one whose command was deleted, starts on itself.
        if (Current is null || Current.IsDeleted)
            Current = this;

        // The current command's scripts reach SetCommand through this sequencer.
        level.Natives.SetSymbolContext(SetCommandNative, this);
        try
        {
            Current.Step(level);
        }
        finally
        {
            // Cleared in finally so a SetCommand call outside a running sequencer, or after a
            // throw, finds no context and does nothing.
            level.Natives.SetSymbolContext(SetCommandNative, null);
        }
    }

    private static Igi2SequenceCommandTask FirstStep(GameTask parent)
        => parent.Children.OfType<Igi2SequenceCommandTask>().FirstOrDefault();

    private void Step(Igi2LevelRun level)
    {
        _isRun ??= Igi2LevelExpressions.Create(IsRunScript, Name, level.Natives);
        _run ??= Igi2LevelExpressions.Create(RunScript, Name, level.Natives);
        _isNext ??= Igi2LevelExpressions.Create(IsNextScript, Name, level.Natives);
        _next ??= Igi2LevelExpressions.Create(NextScript, Name, level.Natives);

        // An empty IsRun expression means the command never runs; the float result is truncated
        // toward zero, so 0.9 counts as false.
        if (_isRun.IsEmpty || (int)LevelExpression.Truncate(level.Evaluate(_isRun)) == 0)
            return;

        if (!_run.IsEmpty)
            level.Evaluate(_run);

        // Next runs only when IsNext is present and nonzero; a Run script may already have moved
        // Current through SetCommand.
        if (!_isNext.IsEmpty && (int)LevelExpression.Truncate(level.Evaluate(_isNext)) != 0 && !_next.IsEmpty)
            level.Evaluate(_next);
    }

    /// <summary>The sequencer's <c>SetCommand</c>: moves to the command with the given id, or to the next command for
    /// <see cref="NextStep"/>; any other id, or one that names no command, stops the sequencer.</summary>
    private void SetCommand(int id)
    {
        switch (id)
        {
            // Ids from 0 to 4095 are looked up in the tree; an id naming a task that is not a
            // command stops the sequencer.
            case >= 0 and < 4096:
                if (Tree.FromId(id) is Igi2SequenceCommandTask command)
                    Current = command;
                else
                    IsStopped = true;

                break;

            case NextStep:
                var next = Current?.NextSibling;
                // Siblings that are not commands are skipped, so a command after them is the next one.
                while (next is not null and not Igi2SequenceCommandTask)
                    next = next.NextSibling;

                // Running off the last command leaves Current null, which the next Run resets to
                // the first command rather than stopping.
                Current = next as Igi2SequenceCommandTask;
                break;

            default:
                IsStopped = true;
                break;
        }
    }

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Read back by ReadState in the same order: flag first, then the task reference.
        writer.Bool(IsStopped);
        writer.TaskReference(Current);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        IsStopped = reader.Bool();
        // A reference that no longer resolves to a command reads as null and restarts on the first
        // command.
        Current = reader.TaskReference() as Igi2SequenceCommandTask;
    }
}
