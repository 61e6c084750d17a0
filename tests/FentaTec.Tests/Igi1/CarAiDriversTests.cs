using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Flow;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A level's AI-driven car as the mission's cut-scene runtime drives it: its CarAI task names the
/// car, a graph and a patrol route, and the route's speed is what the car is asked to keep.
/// </summary>
public sealed class CarAiDriversTests
{
    [Fact]
    public void A_car_facing_the_far_node_of_its_route_is_asked_its_full_speed()
    {
        GameLoop loop = new(new ManualTimeSource());
        Igi1LevelTaskTypes.RegisterFlow(loop.Types);
        TaskType car = loop.Types.Declare(CarTask.TypeName, [new TaskParameter("Position", ScriptParamType.Real64x3)]);
        TaskType driver = loop.Types.Declare(CarAiTask.TypeName, [new TaskParameter("Car ID", ScriptParamType.Int32),
            new TaskParameter("Graph ID", ScriptParamType.Int32), new TaskParameter("Route ID", ScriptParamType.Int32)]);
        TaskType command = loop.Types.Declare("PatrolPathCommand", [new TaskParameter(AiPatrolCommand.KindParameter, ScriptParamType.Int32),
            new TaskParameter(AiPatrolCommand.OperandParameter, ScriptParamType.Int32)]);
        GameTask level = loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        loop.Tasks.TryBindId(1, loop.Tasks.New(level, car, new Dictionary<string, object> { ["Position"] = Vector3d.Zero }));
        loop.Tasks.New(level, driver, new Dictionary<string, object> { ["Car ID"] = 1, ["Graph ID"] = 2, ["Route ID"] = 3 });
        // The route: keep 50 km/h, then drive to node 1, 20 m straight ahead along the car's +Y.
        GameTask route = loop.Tasks.New(level, loop.Types.Declare("PatrolPath", []));
        loop.Tasks.TryBindId(3, route);
        foreach ((AiPatrolCommandKind kind, int operand) in new[] { (AiPatrolCommandKind.SetSpeed, 50), (AiPatrolCommandKind.Walk, 1) })
            loop.Tasks.New(route, command, new Dictionary<string, object> { [AiPatrolCommand.KindParameter] = (int)kind, [AiPatrolCommand.OperandParameter] = operand });
        GraphFile graph = GraphFile.Read(GraphFileWriter.Write(2, [new(0, Vector3d.Zero), new(1, new Vector3d(0, 81920, 0))],
            [new(0, 1, GraphFileWriter.WalkLink)]));
        var runtime = new CutsceneRuntime(level, new ScriptVarRegistry(new NativeRegistry()));
        runtime.Vehicles.ConfigureCarAi(new Dictionary<int, GraphFile> { [2] = graph });
        CarAiState state = Assert.Single(runtime.Vehicles.CarAisForTesting);

        // The first walk takes the speed, the second heads for the node.
        runtime.Vehicles.RunCarAi(state);
        runtime.Vehicles.RunCarAi(state);

        Assert.Equal(1, state.TargetNode?.Id);
        Assert.Equal(50f, state.DesiredSpeedKmh, 3);
    }

    [Fact]
    public void A_route_past_its_last_command_repeats_the_commands_after_its_End()
    {
        var path = new AiPatrolPath(3, [new(AiPatrolCommandKind.Walk, 1), new(AiPatrolCommandKind.End, 0),
            new(AiPatrolCommandKind.Walk, 2), new(AiPatrolCommandKind.Walk, 3)]);
        AiPatrolRoute route = AiPatrolRoute.Start(path)!;

        Assert.Equal([true, true, true, true], new[] { route.Advance(), route.Advance(), route.Advance(), route.Advance() });
        Assert.Equal(3, route.Current?.Operand);
    }

    [Fact]
    public void A_route_started_on_its_End_wraps_back_to_that_End()
    {
        var path = new AiPatrolPath(3, [new(AiPatrolCommandKind.Walk, 1), new(AiPatrolCommandKind.End, 0),
            new(AiPatrolCommandKind.Walk, 2), new(AiPatrolCommandKind.Walk, 3)]);
        AiPatrolRoute route = AiPatrolRoute.Start(path, 1)!;

        Assert.Equal([true, true], new[] { route.Advance(), route.Advance() });
        Assert.Equal(2, route.Current?.Operand);
    }

    [Fact]
    public void A_car_reaching_a_wait_after_travelling_cuts_its_throttle_and_brakes()
    {
        GameLoop loop = new(new ManualTimeSource());
        Igi1LevelTaskTypes.RegisterFlow(loop.Types);
        TaskType car = loop.Types.Declare(CarTask.TypeName, [new TaskParameter("Position", ScriptParamType.Real64x3)]);
        TaskType driver = loop.Types.Declare(CarAiTask.TypeName, [new TaskParameter("Car ID", ScriptParamType.Int32),
            new TaskParameter("Graph ID", ScriptParamType.Int32), new TaskParameter("Route ID", ScriptParamType.Int32)]);
        TaskType command = loop.Types.Declare("PatrolPathCommand", [new TaskParameter(AiPatrolCommand.KindParameter, ScriptParamType.Int32),
            new TaskParameter(AiPatrolCommand.OperandParameter, ScriptParamType.Int32)]);
        GameTask level = loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        loop.Tasks.TryBindId(1, loop.Tasks.New(level, car, new Dictionary<string, object> { ["Position"] = Vector3d.Zero }));
        loop.Tasks.New(level, driver, new Dictionary<string, object> { ["Car ID"] = 1, ["Graph ID"] = 2, ["Route ID"] = 3 });
        // Keep 50 km/h, drive to node 1, then wait there.
        GameTask route = loop.Tasks.New(level, loop.Types.Declare("PatrolPath", []));
        loop.Tasks.TryBindId(3, route);
        foreach ((AiPatrolCommandKind kind, int operand) in new[] { (AiPatrolCommandKind.SetSpeed, 50), (AiPatrolCommandKind.Walk, 1), (AiPatrolCommandKind.Wait, 100) })
            loop.Tasks.New(route, command, new Dictionary<string, object> { [AiPatrolCommand.KindParameter] = (int)kind, [AiPatrolCommand.OperandParameter] = operand });
        GraphFile graph = GraphFile.Read(GraphFileWriter.Write(2, [new(0, Vector3d.Zero), new(1, new Vector3d(0, 81920, 0))],
            [new(0, 1, GraphFileWriter.WalkLink)]));
        var runtime = new CutsceneRuntime(level, new ScriptVarRegistry(new NativeRegistry()));
        runtime.Vehicles.ConfigureCarAi(new Dictionary<int, GraphFile> { [2] = graph });
        CarAiState state = Assert.Single(runtime.Vehicles.CarAisForTesting);
        runtime.Vehicles.RunCarAi(state);
        runtime.Vehicles.RunCarAi(state);

        // Put at node 1: the walk is done, and the next packet runs the wait.
        state.Transform.Position = new Vector3d(0, 81920, 0);
        runtime.Vehicles.RunCarAi(state);
        runtime.Vehicles.RunCarAi(state);

        Assert.Equal((0f, 1f), (state.Throttle, state.Brake));
    }
}
