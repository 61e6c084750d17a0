/*
 * Lowers an action layer into generated mission tasks and packages them as one undoable edit.
 * Lower starts a chain at each OnBecomesTrue node, and a Lowering object walks the wires
 * recursively, creating tasks and collecting expressions for the task pins they drive. Each
 * generated task reuses the id stored for its slot in layer.Generated when one exists; otherwise
 * it takes a free id. ToCommand consumes the LoweredLayer from Lower. It replaces any earlier
 * "Blueprint" container, writes the driven parameters and swaps in the new id map, which undo
 * restores.
 */
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// Turns the blueprint into generated mission tasks: every event and branch becomes an
/// EditVariable latch, every delay a LevelTimer, and the calls behind a pin run from one
/// ConditionalContainer. The result is placed in a single container and applied as one edit.
/// </summary>
public static class ExecLayerCompiler
{
    /// <summary>
    /// ToCommand finds the previous output by this label and the type "Container"; a container with
    /// another label would be left in place beside the new one.
    /// </summary>
    public const string ContainerLabel = "Blueprint";

    private const string EditVariable = "EditVariable";
    private const string LevelTimer = "LevelTimer";
    private const string Conditional = "ConditionalContainer";

    public static LoweredLayer Lower(ExecLayer layer, MissionDocument document, MissionGraph graph)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(graph);

        Lowering lower = new(layer, document, graph);
        foreach (ExecNode root in layer.Nodes.Where(n => n.Kind == ExecNodeKind.OnBecomesTrue))
        {
            // The latch tests its own value against 0. For id 4095 the text reads
            // EditVariable_4095.nValue == 0 && (cond), and every later stage on this chain is
            // conditioned on that latch's nValue.
            MissionTask trigger = lower.Latch(root, id => $"{EditVariable}_{id}.nValue == 0 && ({root.Condition})");
            lower.Chain(root, "then", Stage(trigger));
        }
        return lower.Result();
    }

    public static IEditorCommand ToCommand(MissionDocument document, ExecLayer layer, LoweredLayer lowered)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(lowered);

        List<IEditorCommand> all = [];

        // Only the first matching container is replaced.
        MissionTask? existing = document.EnumerateTasks()
            .FirstOrDefault(t => t.TypeName == "Container" && t.Label == ContainerLabel);

        MissionTask? root = document.RootTasks.FirstOrDefault();
        // The new container takes the old one's place; failing that, it goes after the last child
        // of the first root task, or gets a null parent when the document has no root tasks.
        TaskLocation at = existing != null
            ? document.Locate(existing)
            : new TaskLocation(root, root?.Children.Count ?? 0);

        if (existing != null)
        {
            all.Add(new RemoveTaskCommand(document, existing));
        }

        // The id of -1 keeps the container out of Used, which only collects ids of zero or more.
        MissionTask container = new("Container", ContainerLabel, id: -1);
        foreach (MissionTask task in lowered.Tasks)
        {
            container.AddChild(task, index: -1);
        }
        all.Add(new InsertTaskCommand(document, container, at));

        // Each driven pin gets a single string literal; several stages driving the same pin were
        // already joined with " || " in Result.
        foreach (KeyValuePair<(MissionTask Task, string Pin), string> driven in lowered.Drives)
        {
            (MissionTask task, string parameter, string text) = (driven.Key.Task, driven.Key.Pin, driven.Value);
            all.Add(new SetParameterCommand(
                document, task, parameter, [new QscStringLiteral(text)]));
        }

        // This shallow copy of the old map is restored on undo; Replace copies each list, so the
        // two maps never share lists.
        Dictionary<string, List<int>> before = new(layer.Generated);
        all.Add(new DelegateCommand("Keep generated ids", () =>
        {
            Replace(layer.Generated, lowered.Generated);
        }, () =>
        {
            Replace(layer.Generated, before);
        }));

        return new CompositeCommand("Compile actions", all);
    }

    /// <summary>
    /// A latch's nValue is the stage expression that the tasks downstream of it use as their
    /// condition.
    /// </summary>
    private static string Stage(MissionTask latch) => $"{EditVariable}_{latch.Id}.nValue";

    private static void Replace(Dictionary<string, List<int>> target, IReadOnlyDictionary<string, List<int>> source)
    {
        target.Clear();
        foreach ((string slot, List<int> ids) in source)
        {
            target[slot] = ids.ToList();
        }
    }

    private sealed class Lowering
    {
        private readonly ExecLayer _source;
        private readonly MissionDocument _document;
        private readonly MissionGraph _graph;

        /// <summary>
        /// Free counts down from this bound to 1, so new ids come from the top of the range.
        /// </summary>
        private const int MaxId = 4095;

        private readonly List<MissionTask> _tasks = [];
        private readonly Dictionary<(MissionTask Task, string Pin), List<string>> _drives = [];
        /// <summary>
        /// Ids handed out per slot, in order, which become layer.Generated when the command
        /// applies.
        /// </summary>
        private readonly Dictionary<string, List<int>> _generated = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds ids of document tasks that this layer did not generate, plus every id handed out
        /// during this run.
        /// </summary>
        private readonly HashSet<int> _used;
        /// <summary>
        /// Counts the tasks generated per slot so that the nth one reuses the nth stored id.
        /// </summary>
        private readonly Dictionary<string, int> _cursor = new(StringComparer.Ordinal);

        public Lowering(ExecLayer layer, MissionDocument document, MissionGraph graph)
        {
            _source = layer;
            _document = document;
            _graph = graph;
            _used = Used(document, layer);
        }

        /// <summary>
        /// Calls reached from this pin are gathered into one ConditionalContainer guarded by stage.
        /// Drives record stage against their target pin. Delays and branches start new stages for
        /// what follows them.
        /// </summary>
        public void Chain(ExecNode from, string pin, string stage)
        {
            List<string> actions = new();

            foreach (ExecNode to in _source.Next(from, pin))
            {
                switch (to.Kind)
                {
                    case ExecNodeKind.Call:
                        actions.Add(to.Call);
                        // The call's own then pin is chained as a separate origin, so calls after
                        // it land in a second container under the slot "callId:then".
                        Chain(to, "then", stage);
                        break;

                    case ExecNodeKind.Drive when to.Target is { } target &&
                                                 _graph.Nodes.GetValueOrDefault(target) is TaskGraphNode driven:
                        Drive(driven.Task, to.TargetPin, stage);
                        Chain(to, "then", stage);
                        break;

                    case ExecNodeKind.Delay:
                        {
                            MissionTask timer = Generate(to, LevelTimer);
                            Set(timer, "On", stage);
                            Set(timer, "Initial run", ScriptValues.Bool(false));

                            // Seconds become ticks at 30 per second, formatted with at most three
                            // decimals, so 1.5 s gives "45" and 0.01 s gives "0.3".
                            string threshold = (to.Seconds * 30.0).ToString(
                                "0.###", System.Globalization.CultureInfo.InvariantCulture);

                            Chain(to, "then", $"{LevelTimer}_{timer.Id}.nTick > {threshold}");
                            break;
                        }

                    case ExecNodeKind.Branch:
                        {
                            // Each of the two latches requires the other to be zero or false, so
                            // at most one outcome fires; pass tests the condition and bar tests
                            // its negation.
                            MissionTask pass = Generate(to, EditVariable);
                            MissionTask bar = Generate(to, EditVariable);
                            Set(pass, "Add",
                                $"{EditVariable}_{pass.Id}.nValue == 0 && !{EditVariable}_{bar.Id}.nValue && ({stage}) && ({to.Condition})");
                            Set(bar, "Add",
                                $"{EditVariable}_{bar.Id}.nValue == 0 && !{EditVariable}_{pass.Id}.nValue && ({stage}) && !({to.Condition})");

                            Chain(to, "true", Stage(pass));
                            Chain(to, "false", Stage(bar));
                            break;
                        }

                    case ExecNodeKind.OnBecomesTrue:
                        throw new ExecLayerException("An event starts a chain; nothing can run into it.");
                }
            }

            if (actions.Count > 0)
            {
                // A slot such as "7:then" keeps the containers for different pins of one node on
                // separate stored ids.
                MissionTask run = Generate(from, Conditional, slot: from.Id + ":" + pin);
                Set(run, "Condition", stage);
                Set(run, "Run at start", string.Join(", ", actions));
            }
        }

        public MissionTask Latch(ExecNode node, Func<int, string> add)
        {
            MissionTask trigger = Generate(node, EditVariable);
            Set(trigger, "Add", add(trigger.Id));
            return trigger;
        }

        /// <summary>
        /// Stages ["a","b"] on one pin become "(a) || (b)".
        /// </summary>
        public LoweredLayer Result() =>
            new(_tasks,
                _drives.ToDictionary(d => d.Key, d => string.Join(" || ", d.Value.Select(s => "(" + s + ")"))),
                _generated);

        private void Drive(MissionTask task, string pin, string stage)
        {
            if (!_drives.TryGetValue((task, pin), out List<string>? stages))
            {
                _drives[(task, pin)] = stages = [];
            }

            stages.Add(stage);
        }

        private MissionTask Generate(ExecNode node, string type, string? slot = null)
        {
            string name = slot ?? node.Id;
            // A branch generates two EditVariables under its node id, so they take stored ids[0]
            // and ids[1] in that order.
            int nth = _cursor.GetValueOrDefault(name);
            _cursor[name] = nth + 1;

            int id;
            // Reusing stored ids keeps task ids stable across recompiles; a slot that now needs
            // more tasks than before gets free ids for the extra ones.
            if (_source.Generated.TryGetValue(name, out List<int>? ids) && nth < ids.Count)
            {
                id = ids[nth];
            }
            else
            {
                id = Free();
            }

            _used.Add(id);
            if (!_generated.TryGetValue(name, out List<int>? kept))
            {
                _generated[name] = kept = [];
            }
            kept.Add(id);

            MissionTask task = new(type, string.Empty, id);
            // The task is created with an empty label and must match a declaration in the level;
            // otherwise compiling stops.
            if (!_document.ApplyDeclaration(task))
            {
                throw new ExecLayerException($"This level does not declare {type}, which an action needs.");
            }

            _tasks.Add(task);
            return task;
        }

        private int Free()
        {
            for (int id = MaxId; id > 0; id--)
            {
                // Ids stored under any slot are skipped, so a new task never takes an id that
                // another slot may reuse later in the same run.
                if (!_used.Contains(id) && !_source.Generated.Values.Any(kept => kept.Contains(id)))
                {
                    return id;
                }
            }

            throw new ExecLayerException("Every task id is taken.");
        }

        private static void Set(MissionTask task, string parameter, string text) =>
            Set(task, parameter, new QscStringLiteral(text));

        private static void Set(MissionTask task, string parameter, QscExpression value)
        {
            MissionParameter found = task.FindParameter(parameter) ??
                                     throw new ExecLayerException($"{task.TypeName} has no {parameter} in this level's declaration.");
            // The parameter keeps only the new value; any earlier arguments are dropped.
            found.Arguments.Clear();
            found.Arguments.Add(value);
        }

        /// <summary>
        /// Ids the layer generated before are left out because that container is replaced, which
        /// frees them for reuse.
        /// </summary>
        private static HashSet<int> Used(MissionDocument document, ExecLayer layer)
        {
            HashSet<int> ids = [];
            foreach (int id in layer.Generated.Values.SelectMany(ids => ids)) ids.Add(id);

            HashSet<int> kept = [];
            foreach (int id in document.EnumerateTasks().Select(t => t.Id).Where(id => id >= 0 && !ids.Contains(id)))
            {
                kept.Add(id);
            }

            return kept;
        }
    }
}
