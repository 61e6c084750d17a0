using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>
/// The mission editor on a mission that loads, driven by console commands on set frames: an
/// object moved, the move undone and redone, another deleted, the project saved, the level
/// reloaded from it, and exported.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed class EditorMissionProgramTests(XDisplay display) : IDisposable
{
    [Fact]
    public void Edits_made_in_the_editor_are_saved_to_the_project_played_from_it_and_exported()
    {
        _game.AddMission();
        // A level with the player start and two conditional containers, one inside the other, their
        // layouts declared as levels declare them.
        File.WriteAllBytes(Path.Combine(_game.Folder, "missions", "location0", "level1", "objects.qvm"), QscCompiler.Compile(QscParser.ParseScript(
            """
            Task_DeclareParameters("HumanPlayer", "Position", "ObjectPos", "Gamma", "Angle", "Model", "VarString", "Team", "Int32");
            Task_DeclareParameters("ConditionalContainer", "Condition", "LevelExpression", "Run at start", "LevelExpression", "Run at stop", "LevelExpression");
            Task_New(-1, "Container", "Level", Task_New(0, "HumanPlayer", "Player", 409600, 0, 0, 0, "000_01_1", 0),
                Task_New(5, "ConditionalContainer", "Gate", "1", "", "", Task_New(6, "ConditionalContainer", "Inner", "1", "", "")));
            """, QvmProgram.IgiVersion)));

        string log = _game.Run(display, "-lockstep", "-frames", "40",
            "-runat", "2", "editor 1", "-runat", "3", "editor select Player", "-runat", "4", "editor move 1 0 0",
            "-runat", "5", "editor do edit.undo", "-runat", "6", "editor do edit.redo",
            "-runat", "7", "editor select Inner", "-runat", "8", "editor do edit.delete",
            "-runat", "9", "editor do file.reload", "-runat", "10", "editor do file.export");

        Assert.Contains("Ran edit.undo.", log);
        Assert.Contains("Ran edit.redo.", log);
        // Save and Reload saves the project and starts the level again from its files.
        Assert.Contains("Level: 2 conditional container(s)", log);
        Assert.Contains("Level: 1 conditional container(s)", log);
        string editor = Path.Combine(_game.Folder, ".config", "FentaTec", "editor");
        string project = Path.Combine(editor, "projects", "igi1", "default");
        Assert.Contains("\"igi1\"", File.ReadAllText(Path.Combine(project, "project.json")));
        // The saved level holds the player a metre (4096 units) along from where it stood.
        byte[] saved = File.ReadAllBytes(Path.Combine(project, "files", "missions", "location0", "level1", "objects.qvm"));
        MissionDocument level = MissionDocument.Read(saved);
        Assert.DoesNotContain(level.EnumerateTasks(), task => task.Label == "Inner");
        MissionTask player = level.EnumerateTasks().Single(task => task.TypeName == "HumanPlayer");
        Assert.True(player.FindParameter("Position")!.TryGetNumbers(out double[] position), log);
        Assert.Equal([409600 + 4096, 0, 0], position);
        Assert.Equal(saved, File.ReadAllBytes(Path.Combine(editor, "exports", "igi1", "default", "missions", "location0", "level1", "objects.qvm")));
    }

    private readonly ToolJobsProgramTests.GameFolder _game = new();

    public void Dispose() => Directory.Delete(_game.Folder, recursive: true);
}
