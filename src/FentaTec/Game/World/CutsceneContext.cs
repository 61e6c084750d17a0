/*
 * Holds the shared state of a cutscene run: the task root, expression runtime, vehicle physics,
 * optional terrain and logger, and transform maps keyed by task and by id. It also carries task
 * ordering, the current tick, optional collision and destructible registries, and a capped
 * diagnostic log.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

internal sealed class CutsceneContext
{
    private readonly List<string> _diagnostics = new();

    public CutsceneContext(
        GameTask root,
        LevelExpressionRuntime expressions,
        VehiclePhysicsRegistry vehiclePhysics,
        TerrainData? terrain,
        IFentaTecLogger logger)
    {
        Root = root;
        Expressions = expressions;
        VehiclePhysics = vehiclePhysics;
        Terrain = terrain;
        Logger = logger;
        Transforms = new Dictionary<int, CutsceneTransformState>();
        TaskTransforms = new Dictionary<GameTask, CutsceneTransformState>();
        TaskOrder = new Dictionary<GameTask, int>();
    }

    public GameTask Root { get; }
    public LevelExpressionRuntime Expressions { get; }
    public VehiclePhysicsRegistry VehiclePhysics { get; }
    public TerrainData? Terrain { get; }
    public IFentaTecLogger Logger { get; }
    public Dictionary<int, CutsceneTransformState> Transforms { get; }
    public Dictionary<GameTask, CutsceneTransformState> TaskTransforms { get; }
    public Dictionary<GameTask, int> TaskOrder { get; }
    public int SimulationTick { get; set; }
    // Shared level-wide world inputs: collision volumes for every placed
    // object/vehicle, and the destructible-object registry.
    public ObjectCollisionIndex? CollisionIndex { get; set; }
    public DestructibleObjectRegistry? Destructibles { get; set; }
    public IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>
    /// A new task key also signals PlacementClaims; a task with Id -1 goes only into the task-keyed
    /// map.
    /// </summary>
    public void Remember(GameTask task, CutsceneTransformState state)
    {
        if (!TaskTransforms.ContainsKey(task))
        {
            PlacementClaims.Changed();
        }

        TaskTransforms[task] = state;
        if (task.Id != -1)
        {
            Transforms[task.Id] = state;
        }
    }

    public void Note(string message)
    {
        // Keeps at most 256 messages, each prefixed with the current tick; later messages are
        // dropped silently.
        if (_diagnostics.Count >= 256)
        {
            return;
        }

        _diagnostics.Add($"tick={SimulationTick} {message}");
    }
}
