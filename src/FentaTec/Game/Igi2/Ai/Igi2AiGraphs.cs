using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;


namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Все AI-графы уровня по id их задачи.
/// </summary>
public sealed class Igi2AiGraphs
{
    /// <summary>Категория журнала для предупреждений о графах.</summary>
    private const string LogCategory = "AI";
    private readonly Dictionary<int, Igi2AiGraph> _graphs;

    private Igi2AiGraphs(Dictionary<int, Igi2AiGraph> graphs) => _graphs = graphs;

    /// <summary>
    /// Набор из готовых графов; ключ — id графа.
    /// </summary>
    public static Igi2AiGraphs Of(IEnumerable<Igi2AiGraph> graphs)
    {
        ArgumentNullException.ThrowIfNull(graphs);
        // ToDictionary throws if two graphs share an id.
        return new Igi2AiGraphs(graphs.ToDictionary(g => g.Id));
    }

    /// <summary>Все графы уровня по id.</summary>
    public IReadOnlyDictionary<int, Igi2AiGraph> Graphs => _graphs;

    /// <summary>
    /// Граф с этим id или <c>null</c>, если его нет.
    /// </summary>
    public Igi2AiGraph? Graph(int id) =>
        _graphs.GetValueOrDefault(id);

    /// <summary>
    /// Графы уровня в формате графов первой игры.
    ///
    /// <para>Ресурс каждого графа читается заново, ноды ставятся на позиции из графа,
    /// маршруты строятся по связям. Граф без ресурса или с нечитаемым ресурсом
    /// пропускается; о нодах за пределом id пишется предупреждение.</para>
    /// </summary>
    /// <param name="logger">Куда писать предупреждения; без него — молча.</param>
    public IReadOnlyDictionary<int, GraphFile> ToGraphFiles(
        ResourceRegistry resources, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(resources);
        logger ??= NullLogger.Instance;
        var files = new Dictionary<int, GraphFile>();
        // Each graph's resource is loaded again here; the stored graph only supplies node
        // positions.
        foreach (var (id, graph) in _graphs)
        {
            string name = Igi2AiGraphTask.ResourceNameFor(id);
            ReadOnlyMemory<byte> bytes = default;
            if (!resources.TryLoad(name, out bytes))
            {
                logger.Warning(LogCategory, $"AIGraph {id} has no '{name}'.");
                continue;
            }
            GraphFile file;
            try
            {
                // Only a format error skips this graph; any other exception from Read stops the
                // whole conversion.
                file = GraphFile.Read(bytes, 2000);
            }
            catch (GraphFormatException e)
            {
                logger.Warning(LogCategory, $"AIGraph {id} cannot be read as the first game's graph: {e.Message}");
                continue;
            }
            // A node id missing from the graph gives a null position, which is passed on to
            // PlaceNodes as is.
            file.PlaceNodes(node => graph.Node(node)?.Position);
            file.RouteFromLinks();
            // Dropped nodes do not stop the graph from being added; they are only reported.
            if (file.DiscardedNodeIds.Count > 0)
                logger.Warning(LogCategory,
                    $"AIGraph {id} has {file.DiscardedNodeIds.Count} node(s) past the id limit, which are dropped.");
            files[id] = file;
        }
        return files;
    }

    /// <summary>
    /// Собирает все AI-графы по дереву задач уровня: каждый читается из ресурса
    /// своей задачи с её посадкой, укрытия — из отдельного ресурса, если он есть.
    /// </summary>
    /// <param name="natives">Среда скриптов для вычисления строковых выражений в данных графа.</param>
    /// <param name="functions">Функции скриптов игры для того же вычисления.</param>
    /// <param name="logger">Куда писать предупреждения; без него — молча.</param>
    public static Igi2AiGraphs Build(
        GameTask levelRoot,
        ResourceRegistry resources,
        NativeRegistry natives,
        Igi2ScriptFunctions functions,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        logger ??= NullLogger.Instance;

        var graphs = new Dictionary<int, Igi2AiGraph>();
        foreach (var task in levelRoot.Descendants())
        {
            // A task id of -1 would give a resource name and dictionary key shared by every task
            // without an id.
            if (task is not Igi2AiGraphTask aiGraph || task.Id == -1)
                continue; // -1 — у задачи нет id
            string name = Igi2AiGraphTask.ResourceNameFor(task.Id);
            ReadOnlyMemory<byte> bytes = default;
            if (!resources.TryLoad(name, out bytes))
            {
                logger.Warning(LogCategory, $"AIGraph {task.Id} has no '{name}'.");
                continue;
            }

            var graph = Igi2AiGraph.Read(
                bytes,
                aiGraph.Placement,
                text => Igi2LineScript.Evaluate(text, natives, functions));
            // The id comes from the task, not from the resource data.
            graph.Id = task.Id;
            // Укрытия нод — из отдельного ресурса, если он есть
            if (resources.TryLoad(Igi2AiGraph.CoverResourceNameFor(task.Id), out bytes))
                graph.LoadCover(bytes);
            // A later task with the same id replaces the earlier graph; Of throws on that case
            // instead.
            graphs[task.Id] = graph;
        }
        return new Igi2AiGraphs(graphs);
    }
}
