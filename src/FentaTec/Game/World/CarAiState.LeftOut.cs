using System.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

// Original carAi is a per-vehicle mission method that owns patrol scan, command
// normalization, and part-motion counters. Its resumable state belongs with its VM
// thread/program so a tick can perform only the original loops' actual work while
// a waiting vehicle remains parked until resumed.
internal sealed class CarAiState
{
    /// <summary>
    /// Task, car, transform, graph and route are fixed at construction; everything else is mutable
    /// tick state that persists while the vehicle waits.
    /// </summary>
    public CarAiState(DeclaredTask task, DeclaredTask car, CutsceneTransformState transform,
        GraphFile graph, AiPatrolRoute route)
    {
        Task = task;
        Car = car;
        Transform = transform;
        Graph = graph;
        Route = route;
    }

    public DeclaredTask Task { get; }
    public DeclaredTask Car { get; }
    public CutsceneTransformState Transform { get; }
    public GraphFile Graph { get; }
    public AiPatrolRoute Route { get; }
    /// <summary>
    /// While Stopped is set the vehicle stays parked until resumed.
    /// </summary>
    public bool Stopped { get; set; }
    public GraphNode? TargetNode { get; set; }
    public float CommandSpeedKmh { get; set; }
    public float Halt { get; set; }
    public float RouteSpeedKmh { get; set; }
    public float DesiredSpeedKmh { get; set; }
    public float Throttle { get; set; }
    public float Steering { get; set; }
    public float Brake { get; set; }
    /// <summary>
    /// Counters such as WaitTicks, Packets and ChaseRetention carry over between ticks rather than
    /// being rebuilt each tick.
    /// </summary>
    public int WaitTicks { get; set; }
    public int Packets { get; set; }
    public bool ChaseHeld { get; set; }
    public int ChaseRetention { get; set; }
}
