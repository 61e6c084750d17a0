/*
 * Each test parses a short mission script into a MissionDocument, runs edit commands through an
 * EditHistory, then undoes and redoes them and checks the document by printing its arguments back
 * to script text. The history's IsDirty, UndoName and CanUndo are read after each step, so the
 * order of the Execute, Undo and Redo calls matters to every assertion.
 */
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Tests.EditorCore;

/// <summary>Mission edits done, undone and redone through the history the mission editor executes them on.</summary>
public class EditorCommandTests
{
    /// <summary>
    /// Parses the source under QvmProgram.IgiVersion and reads the result into a document, so each
    /// test starts from a fresh, unedited document.
    /// </summary>
    internal static MissionDocument Mission(string source) =>
        MissionDocument.Read(QscParser.ParseScript(source, QvmProgram.IgiVersion));

    /// <summary>
    /// Declares two parameters for the Marker type, a three-number Position and an Int32 Team, then
    /// creates task 7. Its trailing arguments 10, 20.5, 30 and 1 fill those parameters in that
    /// order, as the printed checks below show.
    /// </summary>
    private const string Guard =
        """
        Task_DeclareParameters("Marker", "Position", "Real64x3", "Team", "Int32");
        Task_New(7, "Marker", "Guard", 10, 20.5, 30, 1);
        """;

    /// <summary>
    /// Prints each argument back to script text and joins them with ", ", so "10, 20.5, 30" keeps
    /// the integer and real forms as they were written.
    /// </summary>
    private static string Printed(MissionParameter parameter) =>
        string.Join(", ", parameter.Arguments.Select(QscPrinter.Print));

    [Fact]
    public void ParameterEditIsUndoneAndRedoneKeepingTheWrittenShapes()
    {
        MissionDocument document = Mission(Guard);
        MissionTask guard = document.RootTasks.Single();
        MissionParameter position = guard.FindParameter("Position")!;
        EditHistory history = new();

        // Sets Position to 10, 22, 33.25, so only the first value matches what the script wrote.
        history.Execute(SetParameterCommand.Numbers(document, guard, "Position", 10, 22, 33.25));

        // A value left as it was keeps the form the script wrote it in.
        Assert.IsType<QscIntLiteral>(position.Arguments[0]);
        Assert.Equal([10, 22, 33.25], position.TryGetNumbers(out double[] values) ? values : []);
        Assert.True(history.IsDirty);

        // Undoing the only command brings back the original printed text and clears IsDirty,
        // because the history is back at the loaded state.
        Assert.True(history.Undo());
        Assert.Equal("10, 20.5, 30", Printed(position));
        Assert.False(history.IsDirty);

        Assert.True(history.Redo());
        // After the redo, the command is back on the undo side under its name.
        Assert.Equal("Set Position", history.UndoName);
        Assert.True(position.TryGetNumbers(out values) && values[2] == 33.25);
    }

    [Fact]
    public void TransactionUndoesAsOneStep()
    {
        MissionDocument document = Mission(Guard);
        MissionTask guard = document.RootTasks.Single();
        EditHistory history = new();

        // Commands executed while the transaction is open are grouped under its name when the
        // using block disposes it.
        using (history.BeginTransaction("Move and rejoin"))
        {
            history.Execute(SetParameterCommand.Numbers(document, guard, "Position", 0, 0, 0));
            history.Execute(SetParameterCommand.Numbers(document, guard, "Team", 2));
        }

        Assert.Equal("Move and rejoin", history.UndoName);
        // A single undo reverts both the Position and Team edits and leaves nothing more to undo.
        Assert.True(history.Undo());
        Assert.False(history.CanUndo);
        Assert.Equal("10, 20.5, 30", Printed(guard.FindParameter("Position")!));
        Assert.Equal("1", Printed(guard.FindParameter("Team")!));
    }

    [Fact]
    public void DeletedTaskReturnsToItsPlaceOnUndo()
    {
        // Tasks 2 and 3 are passed as arguments of task 1, so they become its children A and B in
        // that order.
        MissionDocument document = Mission(
            """
            Task_New(1, "Container", "Root", Task_New(2, "Container", "A"), Task_New(3, "Container", "B"));
            """);
        MissionTask root = document.RootTasks.Single();
        MissionTask first = root.Children[0];
        EditHistory history = new();

        history.Execute(new RemoveTaskCommand(document, first));
        Assert.Equal(["B"], root.Children.Select(c => c.Label));

        // Undo puts A back at index 0, ahead of B, and restores its Parent link to the root.
        history.Undo();
        Assert.Equal(["A", "B"], root.Children.Select(c => c.Label));
        Assert.Same(root, first.Parent);
    }
}
