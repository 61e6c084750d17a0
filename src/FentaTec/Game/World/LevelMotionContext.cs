/*
 * Per-tick working state passed between target and motion tasks while one stock tick is simulated.
 * It holds the level root, the expression runtime, vehicle physics, terrain and logger for those
 * tasks. It also gathers each task's transform by task and by ID, plus a capped list of
 * diagnostics stamped with the tick.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Mutable state shared by target and motion tasks while one stock tick is
/// simulated.
/// </summary>
internal sealed class LevelMotionContext
{
    private readonly List<string> _diagnostics;

    public LevelMotionContext(GameTask root, LevelExpressionRuntime expressions,
        VehiclePhysicsRegistry vehiclePhysics, TerrainData terrain, IFentaTecLogger logger)
    {
        _diagnostics = [];
        Root = root;
        Expressions = expressions;
        VehiclePhysics = vehiclePhysics;
        Terrain = terrain;
        Logger = logger;
        Transforms = [];
        TaskTransforms = [];
        TaskOrder = [];
    }

    public GameTask Root { get; }
    public LevelExpressionRuntime Expressions { get; }
    public VehiclePhysicsRegistry VehiclePhysics { get; }
    public TerrainData Terrain { get; }
    public IFentaTecLogger Logger { get; }
    public Dictionary<int, TaskTransformState> Transforms { get; }
    public Dictionary<GameTask, TaskTransformState> TaskTransforms { get; }
    public Dictionary<GameTask, int> TaskOrder { get; }
    public int SimulationTick { get; set; }
    public ObjectCollisionIndex? CollisionIndex { get; set; }
    public DestructibleObjectRegistry? Destructibles { get; set; }
    public IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>
    /// The first time a task is remembered, it is told its placements changed. Later updates for
    /// the same task are not reported. A task whose ID is -1 is kept only by reference, never in
    /// Transforms.
    /// </summary>
    public void Remember(GameTask task, TaskTransformState state)
    {
        if (!TaskTransforms.ContainsKey(task))
        {
            task.PlacementsChanged();
        }

        TaskTransforms[task] = state;
        if (task.Id != -1)
        {
            Transforms[task.Id] = state;
        }
    }

    public void Note(string message)
    {
        // The list is capped at 256 entries. Further notes are dropped silently, so only the
        // earliest messages are kept.
        if (_diagnostics.Count >= 256)
        {
            return;
        }

        _diagnostics.Add($"tick={SimulationTick} {message}");
    }
}
