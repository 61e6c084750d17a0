using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

// CarPassAIRoutine's bookkeeping (CarAI data +4/+8), advanced once per
// complete walk packet.
internal sealed class CarAiState
{
    public CarAiState(
        DeclaredTask task,
        DeclaredTask car,
        TaskTransformState transform,
        GraphFile graph,
        AiPatrolRoute route)
    {
        Task = task;
        Car = car;
        Transform = transform;
        Graph = graph;
        Route = route;
    }

    public DeclaredTask Task { get; }

    public DeclaredTask Car { get; }

    public TaskTransformState Transform { get; }

    public GraphFile Graph { get; }

    public AiPatrolRoute Route { get; }

    /// <summary>
    /// Set only on a destroyed car, and cleared nowhere shown; it blocks route commands but not
    /// chases.
    /// </summary>
    public bool Stopped { get; set; }

    // CarAI data +0x0C: the next-hop graph node toward the current
    // destination.
    public GraphNode? TargetNode { get; set; }

    // CarAI data +0x10: the commanded speed.
    public float CommandSpeedKmh { get; set; }

    // CarAI data +0x1F: the halt flag.
    public float Halt { get; set; }

    public float RouteSpeedKmh { get; set; }

    public float DesiredSpeedKmh { get; set; }

    public float Throttle { get; set; }

    public float Steering { get; set; }

    // General brake mask (0 clear, 1 stop-gated).
    public float Brake { get; set; }

    /// <summary>
    /// Packets spent in the current Wait command; reset on each advance past it.
    /// </summary>
    public int WaitTicks { get; set; }

    /// <summary>
    /// Zero means the next packet is the reset packet, not a drive.
    /// </summary>
    public int Packets { get; set; }

    // The chase latch and its retention: a sighting holds the chase and
    // resets the retention to 600; each miss counts it down, and at zero
    // the chase drops.
    public bool ChaseHeld { get; set; }

    /// <summary>
    /// Packets of missed sightings left before the chase drops.
    /// </summary>
    public int ChaseRetention { get; set; }
}
