/*
 * Writes a compiled objects script into a temporary mission folder, loads it through LevelLoader
 * into a level on a manual-time loop with the AI task types registered, and checks that task 7
 * became a GuardGeneratorTask holding the script's condition string and spawn ceiling, with task 8
 * as its child. Each test instance gets its own folder, removed on Dispose.
 */
using FentaTec.Engine.Flow;
using FentaTec.Engine.Level;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Tests.Igi1;

/// <summary>A guard generator built by a mission's objects script takes its script arguments.</summary>
public sealed class GuardGeneratorScriptTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test's
    /// folder is deleted recursively once the test ends.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-guardgen-");

    public void Dispose() => _root.Delete(recursive: true);

    [Fact]
    public void ObjectsScriptGivesTheGeneratorItsConditionAndSpawnCeiling()
    {
        string mission = Path.Combine(_root.FullName, "missions", "m1");
        Directory.CreateDirectory(mission);
        // The inner Task_New(8, ...) call is the outer call's last argument; the script is
        // compiled for QvmProgram.IgiVersion before being written under LevelLoader's objects
        // script name.
        File.WriteAllBytes(Path.Combine(mission, LevelLoader.ObjectsScriptName), QscCompiler.Compile(QscParser.ParseScript(
            """Task_New(7, "GuardGenerator", "Reinforcements", "alarm == 1", 3, Task_New(8, "Container", "Guard"));""",
            QvmProgram.IgiVersion)));

        GameLoop loop = new(new ManualTimeSource());
        AiTaskTypes.RegisterAll(loop.Types);
        var level = (LevelTask)loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName));
        // "LOCAL:missions/m1" names the folder written above through the device registered over
        // _root.
        new LevelLoader(level, loop.TaskCommands, loop.Natives, new ResourceRegistry(files)).LoadMission("LOCAL:missions/m1");

        var generator = Assert.IsType<GuardGeneratorTask>(loop.Tasks.FromId(7));
        Assert.Equal(("alarm == 1", 3), (generator.GenerateGuards, generator.MaxSpawns));
        // The nested guard is built after the generator's two arguments, beneath it.
        Assert.Same(generator, loop.Tasks.FromId(8)?.Parent);
    }
}
