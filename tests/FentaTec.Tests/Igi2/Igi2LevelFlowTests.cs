using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Igi2;

/// <summary>
/// A level's flow, run tick by tick by the level: it counts its ticks and the time of day, and its
/// Complete and Failed conditions, read against the level's script variables, decide the mission.
/// </summary>
public sealed class Igi2LevelFlowTests
{
    /// <summary>A level holding one flow task with the given conditions, its variables exported.</summary>
    private static (Igi2LevelRun Run, Igi2LevelFlowTask Flow) Level(string complete, string failed)
    {
        var types = new TaskTypeRegistry(null);
        var tree = new TaskTree(types, new LevelTask());
        var flow = (Igi2LevelFlowTask)tree.New(tree.Root, types.Register<Igi2LevelFlowTask>("LevelFlow"));
        // The level's script id names the flow's variables: LevelFlow_1.nTick.
        tree.TryBindId(1, flow);
        flow.CompleteExpression = complete;
        flow.FailedExpression = failed;
        flow.StartTime = 6f;
        var natives = new NativeRegistry();
        new ScriptVarRegistry(natives).Export(flow);
        return (new Igi2LevelRun(tree.Root, natives, new Igi2ScriptFunctions()), flow);
    }

    [Fact]
    public void TheFlowCountsItsTicksAndCompletesTheMissionOnceItsConditionHolds()
    {
        var (run, flow) = Level("this.nTick >= 2", string.Empty);

        run.Tick();
        run.Tick();

        Assert.Equal(2, flow.Tick);
        Assert.Equal(2, run.Ticks);
        Assert.False(flow.IsComplete);

        // The condition reads the count the tick began with, so the third tick completes it.
        run.Tick();

        Assert.True(flow.IsComplete);
        Assert.False(flow.IsFailed);
        Assert.Equal(3, flow.TimeOfDayTick);
        // Thirty ticks a second: three ticks past six o'clock.
        Assert.Equal(6f + 3f / (30f * 60f * 60f), flow.CameraTime, 1e-6f);
    }

    [Fact]
    public void AMissionThatIsBothCompleteAndFailedHasFailed()
    {
        var (run, flow) = Level("1", "this.nTick >= 1");

        run.Tick();

        Assert.True(flow.IsComplete);

        run.Tick();

        Assert.True(flow.IsFailed);
        Assert.False(flow.IsComplete);
    }

    [Fact]
    public void AnAlarmAScriptRaisesBetweenTicksIsRaisedOnTheNextTick()
    {
        var types = new TaskTypeRegistry(null);
        var tree = new TaskTree(types, new LevelTask());
        var alarm = (Igi2AlarmControlTask)tree.New(tree.Root, types.Register<Igi2AlarmControlTask>(Igi2AlarmControlTask.TypeName));
        tree.TryBindId(1, alarm);
        var natives = new NativeRegistry();
        var variables = new ScriptVarRegistry(natives);
        variables.Export(alarm);
        var run = new Igi2LevelRun(tree.Root, natives, new Igi2ScriptFunctions());
        int raised = 0;
        alarm.AlarmRaised = () => raised++;
        run.Tick();

        // With no alarm expression the alarm is the scripts' to set.
        Assert.True(variables.TryWrite("AlarmControl_1.isAlarm", QvmValue.FromInt32(1)));
        run.Tick();

        Assert.Equal(1, raised);
    }
}
