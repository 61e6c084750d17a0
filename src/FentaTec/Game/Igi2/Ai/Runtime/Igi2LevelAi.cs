using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The immutable inputs for one level's AI scripts.
/// </summary>
public sealed record Igi2LevelAiSetup(
    GameTask Root,
    ResourceRegistry Resources,
    NativeRegistry Natives,
    Igi2ScriptFunctions Functions,
    IAiPlayer Player,
    IReadOnlyList<Igi2Human> Humans,
    IgiRandom Random,
    Func<int> LevelTick)
{
    /// <summary>
    /// Gets or initializes the detection world consulted by the AI.
    /// </summary>
    public Igi2DetectionWorld? Detection { get; init; }

    /// <summary>
    /// Gets or initializes the global fire-at-target mode, or <see langword="null"/> to keep the script default.
    /// </summary>
    public Igi2FireTaskTypes? FireTaskTypes { get; init; }

    /// <summary>
    /// Gets or initializes the skill configuration the humans read their tweaks from.
    /// </summary>
    public Igi2HumanAiConfig? Config { get; init; }

    /// <summary>
    /// Gets or initializes the chosen difficulty.
    /// </summary>
    public int Difficulty { get; init; } = 1;

    /// <summary>
    /// Gets or initializes the log sink.
    /// </summary>
    public IFentaTecLogger? Logger { get; init; }

    /// <summary>
    /// Gets or initializes the world built from the level media.
    /// </summary>
    public Igi2AiWorld? World { get; init; }

    /// <summary>
    /// Gets or initializes the footstep noise map.
    /// </summary>
    public Func<Vector3d, float>? NoiseAt { get; init; }

    /// <summary>
    /// Gets or initializes the built navigation graphs.
    /// </summary>
    public Igi2AiGraphs? Graphs { get; init; }

    /// <summary>
    /// Gets or initializes the world sector a position belongs to, or <see langword="null"/> where there is none.
    /// </summary>
    public Func<Vector3d, object?>? SectorAt { get; init; }
}

/// <summary>
/// Builds one level's runnable AI from the level tree its media named.
/// </summary>
public static class Igi2LevelAi
{
    /// <summary>
    /// Writes the world sector every node stands in onto the node itself, from where the trackers and the level-end
    /// tests turn it into zone names.
    /// </summary>
    /// <param name="graphs">The built navigation graphs.</param>
    /// <param name="sectorAt">The world sector at a position, or <see langword="null"/> where there is none.</param>
    public static void AssignNodeSectors(Igi2AiGraphs graphs, Func<Vector3d, object?> sectorAt)
    {
        ArgumentNullException.ThrowIfNull(graphs);
        ArgumentNullException.ThrowIfNull(sectorAt);

        foreach (var graph in graphs.Graphs.Values)
        {
            foreach (var node in graph.Nodes.Values)
            {
                // Every node gets the sector at its position, whatever its terrain.
                node.Sector = sectorAt(node.Position);
            }
        }
    }

    /// <summary>
    /// Builds the runnable AI, in the order the AI dir sets depend on: the natives, the resources, the setup, the
    /// clocks, the graphs, the squads, the humans, then the AfterLoad pass.
    /// </summary>
    /// <param name="setup">The level's setup.</param>
    /// <returns>The built world.</returns>
    public static Igi2AiWorld Build(Igi2LevelAiSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        // The id table is built from the tree before anything else, so every lookup closure below
        // reads the same snapshot of the tasks.
        var tasksById = TasksById(setup.Root, setup.Player);
        var world = setup.World ?? new Igi2AiWorld();

        world.Natives = setup.Natives;
        // The natives are registered before any script is loaded, because the loaded scripts and
        // the graph build below call into them.
        Igi2AiConstants.Register(setup.Natives);
        new Igi2HumanAiNatives(world).Register(setup.Natives);
        new Igi2AiSquadNatives(world).Register(setup.Natives);

        // Scripts are loaded only once per world, so a world handed in through the setup that
        // already has them keeps its loaded copy.
        if (world.Default is null)
        {
            world.LoadScripts(setup.Resources);
        }

        // Before the clocks move on: ClearAll bumps the session once more, and that end must be the live one.
        world.BeginLevel();
        world.Resources = setup.Resources;
        world.Random = setup.Random;
        world.Humans = setup.Humans;
        world.LevelTick = setup.LevelTick;
        world.Difficulty = setup.Difficulty;
        world.Detection = setup.Detection;
        world.Players.Set(setup.Player);
        // Graphs handed in through the setup are used as they are, and only a missing set is built
        // from the tree with the same natives and functions.
        world.Graphs = setup.Graphs ?? Igi2AiGraphs.Build(
            setup.Root,
            setup.Resources,
            setup.Natives,
            setup.Functions,
            setup.Logger);

        if (setup.SectorAt is not null)
        {
            // Sectors are written after the graphs exist, whether they were handed in or built
            // here, and are skipped entirely when no sector lookup is given.
            AssignNodeSectors(world.Graphs, setup.SectorAt);
        }

        // An unknown id yields null from each of these lookups rather than throwing.
        world.TaskById = id => tasksById.GetValueOrDefault(id);
        world.TaskPosition = id => PositionOf(tasksById.GetValueOrDefault(id));
        world.PatrolPath = id => tasksById.GetValueOrDefault(id) as Igi2PatrolPathTask;
        // A command counts as true when its script expression evaluates to anything other than
        // zero.
        world.EvaluateCommand = command => Igi2LineScript.Evaluate(command.Expression, setup.Natives, setup.Functions) != 0;
        world.Doors = [.. setup.Root.Descendants().OfType<Igi2DoorTask>()];
        // With no noise map every position reads as silent.
        world.NoiseAt = setup.NoiseAt ?? (_ => 0.0f);

        if (setup.FireTaskTypes is { } fireTaskTypes)
        {
            world.FireTaskTypes = fireTaskTypes;
        }

        // Squads are declared after the humans, though they index into them, so the squads go in first...
        foreach (var squadTask in setup.Root.Descendants().OfType<Igi2AiSquadTask>())
        {
            // A squad's Index is its position in world.Squads, so the first squad gets 0, the
            // second 1, and so on.
            var squad = new Igi2AiSquad(world, squadTask)
            {
                Index = world.Squads.Count
            };

            squadTask.Squad = squad;
            world.Squads.Add(squad);
            squad.UpdateInternalData();
        }

        var ais = new List<Igi2HumanAi>();

        foreach (var soldier in setup.Root.Descendants().OfType<Igi2HumanSoldierTask>())
        {
            // A soldier lacking either a body or an AI block gets no human AI object and is left
            // out of every squad team.
            if (soldier.Body is not { } body || soldier.Ai is not { } ai)
            {
                continue;
            }

            var human = new Igi2HumanAi(world, ai, body);
            human.UpdateInternalData();
            ais.Add(human);
        }

        // ...and the squads' teams are filled from those objects.
        foreach (var squad in world.Squads)
        {
            // Team members are reached through each body's Mind, so only soldiers that got an AI
            // object in the loop above end up in a team.
            squad.BuildTeam(squad.Task.Soldiers.Select(soldier => soldier.Body?.Mind).OfType<Igi2HumanAi>());
        }

        foreach (var ai in ais)
        {
            // AfterLoad runs only once every squad has its team, and a missing config passes null
            // tweaks.
            ai.AfterLoad(setup.Config?.Tweaks(ai.Task.AiType, setup.Difficulty));
        }

        // The AIClass natives fall back to drawing its state from the running script when a member function is
        // called outside its own execution.
        world.Current = null;
        return world;
    }

    // Every id anything in the world log can carry, under the name a task log's TaskId line uses. Each object is
    // stored under its task's logical task: the player script logs HumanPlayerTask while the running player is
    // the task itself, and an enemy's script reads its own body, its stand-in and itself under one id.
    private static Dictionary<int, object> TasksById(GameTask root, IAiPlayer player)
    {
        var tasksById = new Dictionary<int, object>();

        // A task that never got an id cannot be named in a log, so it is not listed.
        foreach (var task in root.Descendants().Where(task => task.Id != -1))
        {
            var value = task switch
            {
                Igi2HumanSoldierTask soldier => (object?)soldier.Body ?? (object?)soldier.StandIn ?? task,
                Igi2HumanPlayerTask => player,
                _ => task,
            };

            // When two tasks share an id, the first one met in the tree walk wins.
            tasksById.TryAdd(task.Id, value!);
        }

        return tasksById;
    }

    // The world surface's task positions, an object's Position when it has one and its main mover's for the
    // placements.
    private static Vector3d? PositionOf(object? thing) => thing switch
    {
        IAiHuman human => human.Position,
        IIgi2PlacedTask placed when placed.TryGetValue("Position", out var position) && position is Vector3d placedPosition => placedPosition,
        _ => null,
    };
}
