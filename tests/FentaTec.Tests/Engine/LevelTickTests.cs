/*
 * Compiles a one-line level script to bytecode and writes it where LevelLoader looks. It then
 * loads the script through the virtual file system into a LevelTask and runs GameLoop frames on a
 * manual clock, counting ticks. The clock tests drive GameClock directly, calling Decide,
 * CompleteTick and CompleteRender in the order a frame would, because tick timing depends on which
 * of those calls have happened. Each test instance gets its own temporary directory, which Dispose
 * removes.
 */
using FentaTec.Engine.Flow;
using FentaTec.Engine.Level;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Tests.Engine;

/// <summary>A level's task graph, built by its script and ticked by the game loop's clock.</summary>
public sealed class LevelTickTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-level-");

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>
    /// Counts its own updates, then passes the update message on to its children, so the test can
    /// compare counts at both levels of the graph.
    /// </summary>
    private sealed class Counter : GameTask
    {
        public int Updates { get; private set; }

        protected override void OnUpdate()
        {
            Updates++;
            ForwardToChildren(TaskMessage.Update);
        }
    }

    [Fact]
    public void LevelScriptBuildsATaskGraphThatTicksWithTheClock()
    {
        string mission = Path.Combine(_root.FullName, "missions", "m1");
        Directory.CreateDirectory(mission);
        File.WriteAllBytes(Path.Combine(mission, LevelLoader.ObjectsScriptName), QscCompiler.Compile(QscParser.ParseScript(
            """Task_New(1, "Counter", "outer", Task_New(2, "Counter", "inner"));""", QvmProgram.IgiVersion)));

        ManualTimeSource time = new(1000);
        GameLoop loop = new(time);
        loop.Types.Register<Counter>("Counter");
        // The level task is built from its registered type; LoadMission then attaches the script's
        // top task beneath it, as the Parent checks below confirm.
        var level = (LevelTask)loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName));
        new LevelLoader(level, loop.TaskCommands, loop.Natives, new ResourceRegistry(files)).LoadMission("LOCAL:missions/m1");

        var outer = Assert.IsType<Counter>(loop.Tasks.FromId(1));
        var inner = Assert.IsType<Counter>(loop.Tasks.FromId(2));
        Assert.Same(level, outer.Parent);
        Assert.Same(outer, inner.Parent);

        // One second of 5 ms frames at 30 Hz: a tick is due strictly after 1000 + k * 1000/30 ms.
        for (int frame = 0; frame < 200; frame++)
        {
            time.Advance(5);
            loop.RunFrame();
        }

        // The last frame lands at 2000 ms. Ticks k = 0 to 29 are due after 1000 through 1966.7 ms,
        // while k = 30 would need a time strictly after 2000, so exactly 30 run.
        Assert.Equal(30, loop.Clock.TickCount);
        Assert.Equal(30, level.TickCount);
        // Each tick adds 33 whole milliseconds to the level's elapsed time, giving 990 rather than
        // 1000.
        Assert.Equal(30 * 33, level.ElapsedMilliseconds);
        Assert.Equal((30, 30), (outer.Updates, inner.Updates));
    }

    [Fact]
    public void ExcludedTimePushesTheNextTickLater()
    {
        ManualTimeSource time = new();
        GameClock clock = new(time);
        time.Advance(1);
        // On a fresh clock the first tick is due once any time has passed, and completing it and
        // its render starts the wait for the next one.
        Assert.Equal(FrameAction.Tick, clock.Decide(time.Milliseconds));
        clock.CompleteTick();
        clock.CompleteRender();

        // A menu held open for half a second does not count toward the next tick (due at 33 ms).
        using (clock.ExcludeTime())
        {
            time.Advance(500);
        }

        // The 500 excluded milliseconds move the next due time from 33.3 to 533.3 ms, so 520 is
        // too early and 534 is the first whole millisecond past it.
        Assert.False(clock.IsTickDue(520));
        Assert.True(clock.IsTickDue(534));
    }

    [Fact]
    public void TicksStopBeingDueAfterTheCatchUpCapUntilAFrameIsRendered()
    {
        ManualTimeSource time = new();
        GameClock clock = new(time);
        // Past the opening ticks, which each wait for a render.
        for (int opening = 0; opening < GameClock.GuardedStartupTicks; opening++)
        {
            clock.CompleteTick();
            clock.CompleteRender();
        }

        // Ten seconds behind would owe hundreds of ticks, so the loop counts how many ticks Decide
        // grants back to back with no render in between.
        time.Advance(10_000);
        int ticks = 0;
        while (clock.Decide(time.Milliseconds) == FrameAction.Tick)
        {
            clock.CompleteTick();
            ticks++;
        }

        Assert.Equal(GameClock.MaxCatchUpTicks + 1, ticks);
        // After a render, Decide grants a tick again at the same, unchanged time.
        clock.CompleteRender();
        Assert.Equal(FrameAction.Tick, clock.Decide(time.Milliseconds));
    }
}
