using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Applies the original <c>cConditionalContainerTask</c> gate to a parsed level tree, before the
/// tree is started: a container whose have-run latch reads zero has its whole subtree kept out of
/// the world and start asleep.
/// </summary>
public sealed class ConditionalContainerGate
{
    private const string LogCategory = "Level";

    private readonly VariablesContext _context;
    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<(string Text, ConditionalContainerTask Owner), LevelExpression> _expressions = [];

    // Diagnostic container overrides from IGI_DIAG_FORCE_CC=<id>[:expr][,…]: an id alone forces its
    // container open, an id with an expression evaluates that expression instead of the condition.
    private readonly Dictionary<int, string?> _forcedContainers = Environment.GetEnvironmentVariable("IGI_DIAG_FORCE_CC") is { Length: > 0 } variable
        ? variable.Split(',')
            .Where(static entry => int.TryParse(entry.Split(':', 2)[0], out _))
            .GroupBy(static entry => int.Parse(entry.Split(':', 2)[0], CultureInfo.InvariantCulture))
            .ToDictionary(static group => group.Key, static group => group.Last().Split(':', 2) is [_, { Length: > 0 } expression] ? expression : null)
        : [];
    /// <summary>Creates the gate over <paramref name="variables"/>.</summary>
    /// <param name="variables">The level script-variable registry the conditions read.</param>
    /// <param name="logger">The sink for diagnostics; the <see cref="NullLogger.Instance"/> when omitted.</param>
    public ConditionalContainerGate(ScriptVarRegistry variables, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(variables);
        _context = new VariablesContext(variables);
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary><see langword="true"/> when <paramref name="task"/> is a container that is not active.</summary>
    public static bool IsDormant(GameTask task)
        => task is ConditionalContainerTask { IsActive: false };

    /// <summary>
    /// Whether <paramref name="task"/> is in the world: neither it nor any ancestor is an inactive
    /// <see cref="ConditionalContainerTask"/>, a human out of the world or a guard generator that has
    /// not spawned.
    /// </summary>
    public static bool IsTaskActive(GameTask task)
    {
        // Walks to the root, so any closed ancestor keeps the whole subtree out of the world.
        for (GameTask? node = task; node is not null; node = node.Parent)
        {
            if (node is ConditionalContainerTask { IsActive: false })
            {
                return false;
            }

            if (node is HumanTask { IsOutOfWorld: true } ||
                node is GuardGeneratorTask { IsSpawned: false })
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Gives every container in <paramref name="levelRoot"/> its <see cref="ConditionalContainerTask.ConditionResolver"/>
    /// and wakes exactly the containers whose latch reads set. Call it once on the tree the level
    /// loader returned, before registering that tree.
    /// </summary>
    /// <returns>The number of containers that start closed.</returns>
    public int Prepare(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        List<ConditionalContainerTask> containers = [];
        Collect(levelRoot, containers);

        foreach (ConditionalContainerTask container in containers)
        {
            container.ConditionResolver = Resolve;
        }

        int closed = 0;
        foreach (ConditionalContainerTask container in containers)
        {
            // Reading IsRun resolves an unset latch through the resolver, which is why the
            // resolvers are all assigned in the pass above first.
            if (!container.IsRun)
            {
                closed++;
            }
        }

        // A container whose latch reads closed starts asleep.
        foreach (ConditionalContainerTask container in containers)
        {
            // The awake-iff-latched rule that Settle later restores.
            container.IsActive = container.IsRun;
        }

        if (containers.Count > 0)
        {
            _logger.Information(LogCategory,
                $"{containers.Count} conditional container(s); {closed} dormant (their subtrees are not " +
                "registered, as the original leaves cut-scene actors until their scene runs).");
        }

        return closed;
    }

    /// <summary>
    /// Opens every area of <paramref name="levelRoot"/> as the area sweep would, with each
    /// <c>AreaActivate_N</c> count reading one, and settles the containers' latches against that.
    /// </summary>
    /// <returns>
    /// An action that closes the areas again and puts every container's latch and activity back as
    /// they were.
    /// </returns>
    public Action OpenEveryArea(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        List<ConditionalContainerTask> containers = [];
        Collect(levelRoot, containers);
        if (containers.Count == 0)
        {
            // Nothing to open.
            return static () => { };
        }

        (bool Run, bool Active)[] before = containers.Select(static container => (container.IsRun, container.IsActive)).ToArray();

        // Settle reads AreaActivate_N counts through this context, so the flag must be set before
        // it runs.
        _context.AreasOpen = true;
        Settle(containers);
        return () =>
        {
            _context.AreasOpen = false;
            for (int i = 0; i < containers.Count; i++)
            {
                // Latch writes the stored byte directly, so restoring does not call the resolver
                // again.
                containers[i].Latch(before[i].Run);
                containers[i].IsActive = before[i].Active;
            }
        };
    }

    /// <summary>
    /// Re-evaluates every latch against the variables as the level has them now, and returns them to
    /// the awake-iff-latched invariant <see cref="Prepare"/> settles them to.
    /// </summary>
    /// <remarks>
    /// The passes repeat while any latch changes, at most <c>count + 1</c> times.
    /// </remarks>
    private static void Settle(List<ConditionalContainerTask> containers)
    {
        // Each pass can open a latch another container's condition reads, so passes repeat until
        // one changes nothing; count + 1 passes bound a chain through every container.
        for (int pass = 0; pass <= containers.Count; pass++)
        {
            bool changed = false;
            foreach (ConditionalContainerTask container in containers)
            {
                changed |= container.Refresh(out _);
            }

            if (!changed)
            {
                break;
            }
        }

        // Activity is written only after the latches settle, so no container wakes on a value a
        // later pass would overturn.
        foreach (ConditionalContainerTask container in containers)
        {
            container.IsActive = container.IsRun;
        }
    }

    private static void Collect(GameTask task, List<ConditionalContainerTask> into)
    {
        foreach (GameTask child in task.Children)
        {
            // Containers that do not settle outside the tick are skipped, but their subtrees are
            // still searched.
            if (child is ConditionalContainerTask container && container.SettlesOutsideTheTick)
            {
                into.Add(container);
            }

            Collect(child, into);
        }
    }

    private bool? Resolve(ConditionalContainerTask container)
    {
        // A forced entry wins over the authored condition; an id with no expression opens the
        // container outright.
        if (_forcedContainers.TryGetValue(container.Id, out string? forcedContainers))
        {
            return forcedContainers is null ? true : Evaluate(container, forcedContainers);
        }

        // A blank condition returns null, which the latch reads as closed on first resolve and
        // Refresh reads as keeping its current value.
        return string.IsNullOrWhiteSpace(container.Condition) ? null : Evaluate(container, container.Condition);
    }

    /// <summary>
    /// Evaluates <paramref name="condition"/> for <paramref name="container"/>, parsing it once; a
    /// condition that does not parse reads as satisfied.
    /// </summary>
    private bool Evaluate(ConditionalContainerTask container, string condition)
    {
        // Parsed expressions are cached per text and owning container, so the same text under two
        // containers is parsed twice and each keeps its own owner.
        if (!_expressions.TryGetValue((condition, container), out LevelExpression? expression))
        {
            expression = LevelExpressionRuntime.Create(condition, container);
            _expressions[(condition, container)] = expression;

            if (expression.IsEmpty)
            {
                _logger.Warning(LogCategory, $"Conditional container condition '{condition}' did not parse; treating it as running.");
            }
        }

        // An expression that did not parse counts as satisfied, so a broken condition opens its
        // container rather than hiding it.
        return expression.IsEmpty || LevelExpression.Flag(expression.Evaluate(_context));
    }

    /// <summary>
    /// The level's variables, plus the <c>AreaActivate_N</c> count reads the sweep would answer.
    /// </summary>
    private sealed class VariablesContext(ScriptVarRegistry variables) : IScriptExpressionContext
    {
        private readonly ScriptVarRegistry _variables = variables;

        // While the areas are open, every AreaActivate_N count reads as one.
        public bool AreasOpen { get; set; }

        public bool TryGetValue(string name, out QvmValue value)
        {
            // Only names of the form AreaActivate_<anything>.nActive are answered here; every
            // other name still goes to the registry.
            if (AreasOpen && IsAreaCount(name))
            {
                value = QvmValue.FromInt32(1);
                return true;
            }

            return _variables.TryRead(name, out value);
        }

        public QvmValueKind GetValueKind(string name) =>
            AreasOpen && IsAreaCount(name) ? QvmValueKind.Integer : _variables.GetValueKind(name);

        private const string AreaPrefix = "AreaActivate_";
        private const string AreaCount = ".nActive";

        private static bool IsAreaCount(string name)
            => name.StartsWith(AreaPrefix, StringComparison.Ordinal) && name.EndsWith(AreaCount, StringComparison.Ordinal);

        public bool TrySetValue(string name, QvmValue value) => _variables.TryWrite(name, value);

        /// <summary>
        /// No functions are available to conditions; every call fails with a zero result.
        /// </summary>
        public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
        {
            result = QvmValue.Zero;
            return false;
        }
    }
}
