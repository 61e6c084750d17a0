using System.Globalization;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Splits a mission graph into named, drawable <see cref="GraphScope"/>s.
///
/// - a container task with inputs owns a scope of its own and is a member of it;
///   that scope is listed as a child of the nearest enclosing container's scope;
/// - any other shown task is a member of the scope of its frame;
/// - anything outside every container is the unnamed loose scope at the root.
///
/// Expression nodes join the scope of the node that owns them.
/// </summary>
public static class GraphScopes
{
    /// <summary>Key of the unnamed scope holding nodes outside every container.</summary>
    public const string LooseKey = "mission";

    /// <summary>
    /// Most members a scope holds before it is split into pages. A group of
    /// linked members larger than this still stays on one page.
    /// </summary>
    public const int PageSize = 40;

    /// <summary>Distinct targets above which a link source counts as a hub when paging.</summary>
    private const int HubFanOut = 6;

    public static GraphScope HomeScope(IReadOnlyList<GraphScope> scopes, GraphNodeKey key)
    {
        // Only the scopes are checked for null. Any key is accepted.
        ArgumentNullException.ThrowIfNull(scopes);
        foreach (var scope in scopes)
            if (scope.Members.Contains(key)) return scope;
        // Returns null when no scope holds the key, for example a node that was left out or folded
        // into a chain.
        return null;
    }

    /// <summary>Scopes of the graph in the order they were created, empty ones left out.</summary>
    public static IReadOnlyList<GraphScope> Build(MissionGraph graph, Func<GraphNodeKey, bool> placed = null)
    {
        // Nodes, links and frames are looked up by key below, so each key they name must exist in
        // the graph.
        ArgumentNullException.ThrowIfNull(graph);

        // Nodes that at least one link feeds into.
        var fed = new HashSet<GraphNodeKey>(graph.Links.Select(l => l.To.Node));

        var scopes = new Dictionary<string, GraphScope>(StringComparer.Ordinal);
        var order = new List<GraphScope>();
        GraphScope scopeFor(GraphNodeKey? container)
        {
            var id = container?.Value ?? LooseKey;
            if (scopes.TryGetValue(id, out var existing)) return existing;

            // A null container is the loose scope, titled "Mission".
            var node = container is { } owner ? graph.Nodes[owner] as TaskGraphNode : null;
            var scope = new GraphScope(id,
                node is null ? "Mission" : Title(node),
                ParentOf(graph, container, scopes, scopeFor),
                container)
            {
                // A container with inputs gates the scope it owns.
                IsGated = node?.Definition is { IsContainer: true, Inputs.Count: > 0 },
            };
            scopes[id] = scope;
            order.Add(scope);
            return scope;
        }

        foreach (var node in graph.TaskNodes.Where(n =>
                 !n.IsGenerated &&
                 (n.IsShown || (placed?.Invoke(n.Key) ?? false))))
        {
            var task = node.Definition;
            if (task is { IsContainer: true, Inputs.Count: > 0 })
            {
                // A gated container is a member of the scope it owns, not of its frame's.
                scopeFor(node.Key).Members.Add(node.Key);
                continue;
            }

            // A node nothing feeds and with no latch is left out unless it was
            // placed, and containers among those are left out as well.
            if (!fed.Contains(node.Key) && node.LatchCondition is null
                && (!(placed?.Invoke(node.Key) ?? false) || node.Definition.IsContainer))
                continue;

            scopeFor(HomeOf(node)).Members.Add(node.Key);
        }

        // An expression node joins the scope of the node that owns it; one
        // whose owner is in no scope is left out.
        foreach (var expression in graph.Nodes.Values.OfType<ExpressionGraphNode>())
        {
            // This runs after every task has been placed, so an owner's scope already exists. The
            // first scope in creation order that holds the owner wins.
            var scope = order.Find(s => s.Members.Contains(expression.Owner.Item1));
            scope?.Members.Add(expression.Key);
        }

        // Maps each node to every pin it feeds. A source with several links gets several entries.
        var consumers = graph.Links.GroupBy(l => l.From.Node)
                             .ToDictionary(g => g.Key, g => g.Select(l => l.To).ToArray());

        // Conditions that feed a single argument of one consumer are held on
        // that consumer's input rather than as nodes of their own.
        foreach (var scope in order)
        {
            // Copied with ToList because members are removed while iterating.
            foreach (var node in scope.Members.Select(k => graph.Nodes[k]).OfType<ExpressionGraphNode>()
                                     .Where(n => n.Kind is ExpressionNodeKind.Flag or ExpressionNodeKind.Comparison or ExpressionNodeKind.Count)
                                     .ToList())
            {
                // A condition used by several inputs, or by none, stays a node of its own.
                if (!consumers.TryGetValue(node.Key, out var uses) || uses.Length != 1) continue;
                // A consumer in another scope would lose the condition from view, so it is not
                // inlined there.
                if (!scope.Members.Contains(uses[0].Node)) continue;
                scope.Members.Remove(node.Key);
                scope.Inline[uses[0]] = (node.Key, node.Text);
            }
        }

        // Runs of the same binary operator feeding one another fold into one chain.
        foreach (var scope in order)
            FoldChains(graph, scope, consumers);

        // A scope larger than a page becomes several.
        foreach (var scope in order.ToList())
            if (scope.Members.Count > PageSize) Page(graph, scope, order);

        // What a scope draws by name rather than holding as a node.
        foreach (var scope in order)
            foreach (var link in graph.Links)
            {
                // DrawnAs maps a node folded into a chain to its root. Links into folded operators
                // then count as links to the chain.
                var from = scope.Members.Contains(scope.DrawnAs(link.From.Node));
                var to = scope.Members.Contains(scope.DrawnAs(link.To.Node));
                // Both ends inside, or both outside, means nothing here has to be drawn by name.
                if (from == to) continue;
                var other = from ? link.To.Node : link.From.Node;
                // Only tasks are referenced. Outside expression nodes are never listed.
                if (graph.Nodes[other] is TaskGraphNode) scope.References.Add(other);
            }

        // Scopes created only as parents of other scopes, and an empty loose scope, are dropped
        // here.
        order.RemoveAll(s => s.Members.Count == 0);
        return order;
    }

    /// <summary>
    /// The frame a task node sits in, or the loose scope's <c>null</c> key
    /// when it has none.
    /// </summary>
    private static GraphNodeKey? HomeOf(TaskGraphNode node) => node.Frame;

    private static string ParentOf(
        MissionGraph graph,
        GraphNodeKey? container,
        Dictionary<string, GraphScope> scopes,
        Func<GraphNodeKey?, GraphScope> scopeFor)
    {
        // The loose scope and top-level containers have no parent.
        if (container is not { } owner) return null;

        var ancestor = graph.Nodes[owner].Frame;
        while (ancestor is { } up)
        {
            // Walks up the frames to the nearest gated container or already-created scope.
            // scopeFor may create that ancestor first, so a parent always comes before its
            // children in the order.
            if (scopes.ContainsKey(up.Value) ||
                graph.Nodes[up] is TaskGraphNode { Definition: { IsContainer: true, Inputs.Count: > 0 } })
                return scopeFor(up).Key;
            ancestor = graph.Nodes[up].Frame;
        }
        return null;
    }

    /// <summary>Display name for a task node: its plot label, or its type with its id.</summary>
    public static string Title(TaskGraphNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var task = node.Task;
        if (!string.IsNullOrWhiteSpace(task.Label)) return task.Label;
        // A negative id shows the type name alone. Id 7 gives "TypeName #7".
        return task.Id < 0 ? task.TypeName : $"{task.TypeName} #{task.Id}";
    }

    /// <summary>
    /// Folds operators that feed a single input of an operator of the same kind
    /// into the chain of the outermost one. The chain lists the inputs that are
    /// not folded; folded operators are recorded against their root and leave
    /// the scope's members.
    /// </summary>
    private static void FoldChains(MissionGraph graph, GraphScope scope, Dictionary<GraphNodeKey, GraphPinRef[]> feeds)
    {
        var inner = new Dictionary<GraphPinRef, GraphNodeKey>();
        foreach (var key in scope.Members.ToList())
        {
            // Only an operator with exactly one use qualifies, and that use must be a same-kind
            // operator in this scope. Its input pin is then recorded as holding the inner
            // operator.
            if (IsChainOperator(graph.Nodes[key], out var op)
                && feeds.TryGetValue(key, out var uses) && uses.Length == 1
                && scope.Members.Contains(uses[0].Node)
                && IsChainOperator(graph.Nodes[uses[0].Node], out var outer) && outer == op)
                inner[uses[0]] = key;
        }
        if (inner.Count == 0) return;

        var folded = new HashSet<GraphNodeKey>(inner.Values);
        // A root is an operator that is not folded itself but has at least one folded input.
        foreach (var root in scope.Members.Where(k => !folded.Contains(k) && inner.Keys.Any(p => p.Node == k)).ToList())
        {
            var operands = new List<GraphPinRef>();
            Collect(root);
            scope.Chains[root] = operands;

            void Collect(GraphNodeKey node)
            {
                // Chain operators have exactly two inputs, named "0" and "1".
                for (var i = 0; i < 2; i++)
                {
                    var pin = new GraphPinRef(node, i.ToString(CultureInfo.InvariantCulture));
                    if (inner.TryGetValue(pin, out var child))
                    {
                        scope.Folded[child] = root;
                        Collect(child);
                    }
                    else operands.Add(pin);
                }
            }
        }
        // Folded operators are removed only after every chain is collected, since Collect still
        // walks them.
        scope.Members.ExceptWith(scope.Folded.Keys);
    }

    /// <summary>
    /// Splits a scope too large to draw at once into pages.
    ///
    /// Members are grouped by the links between them, leaving out links from
    /// hubs, and the groups are packed into pages of at most
    /// <see cref="PageSize"/> members where a group allows it. The first page
    /// keeps the scope under a numbered title; each further page becomes a new
    /// scope that takes the chains and inlined conditions of its members.
    /// </summary>
    private static void Page(MissionGraph graph, GraphScope scope, List<GraphScope> order)
    {
        // Union-find over the links between the drawn members.
        var parent = scope.Members.ToDictionary(k => k, k => k);

        GraphNodeKey drawn(GraphNodeKey key)
        {
            while (parent[key] != key)
            {
                // Path halving: each step points the node at its grandparent, so later lookups
                // walk shorter chains.
                parent[key] = parent[parent[key]];
                key = parent[key];
            }
            return key;
        }
        // Links between nodes folded into chains count for the chain roots
        // they are drawn as; links leaving the scope are ignored.
        var links = graph.Links
            .Select(l => new GraphLink(
                l.From with { Node = scope.DrawnAs(l.From.Node) },
                l.To with { Node = scope.DrawnAs(l.To.Node) }))
            .Where(l => l.From.Node != l.To.Node && parent.ContainsKey(l.From.Node) && parent.ContainsKey(l.To.Node))
            .ToList();

        // A source linking to more than HubFanOut distinct nodes is a hub; its
        // links do not join members into one group.
        var hubs = links.GroupBy(l => l.From.Node)
            .Where(g => g.Select(l => l.To.Node).Distinct().Count() > HubFanOut)
            .Select(g => g.Key)
            .ToHashSet();

        foreach (var link in links.Where(l => !hubs.Contains(l.From.Node)))
        {
            var a = drawn(link.From.Node);
            var b = drawn(link.To.Node);
            // Merging hangs the target's root under the source's root. Either direction would do,
            // because only which root a member shares with others is read later.
            if (a != b) parent[b] = a;
        }

        var groups = new List<List<GraphNodeKey>>();
        var byRoot = new Dictionary<GraphNodeKey, List<GraphNodeKey>>();
        // Following the graph's node order keeps the grouping deterministic.
        foreach (var key in graph.Nodes.Keys.Where(scope.Members.Contains))
        {
            var root = drawn(key);
            if (!byRoot.TryGetValue(root, out var group))
                groups.Add(byRoot[root] = group = []);
            group.Add(key);
        }

        // The container's own group goes on the first page.
        if (scope.Container is { } gate)
        {
            var i = groups.FindIndex(c => c.Contains(gate));
            // An index of 0 is already first and -1 means the container was not found, so only a
            // positive index moves its group.
            if (i > 0) { var own = groups[i]; groups.RemoveAt(i); groups.Insert(0, own); }
        }

        var pages = new List<List<GraphNodeKey>> { new() };
        foreach (var group in groups)
        {
            // An oversized group is still placed whole on a page, never split. The empty-page
            // check stops a blank page being left behind when the first group alone exceeds
            // PageSize. Example: groups of 30, 25 and 50 give pages of 30, 25 and 50.
            if (pages[^1].Count > 0 && pages[^1].Count + group.Count > PageSize)
                pages.Add([]);
            pages[^1].AddRange(group);
        }
        // A single page leaves the scope untouched, with no number added to its title.
        if (pages.Count == 1) return; // everything fits on one page

        var title = scope.Title;
        scope.Members.Clear();
        scope.Members.UnionWith(pages[0]);
        var index = order.IndexOf(scope);
        // The list gets a copy carrying the numbered title. The local scope and the later pages go
        // on using the unnumbered title.
        order[index] = scope with { Title = title + " 1" };

        for (var p = 1; p < pages.Count; p++)
        {
            // Page p is keyed and titled from the original. Example: scope key "K" titled "Base"
            // gives "K#2" and "Base 2" for the second page. Further pages are not gated.
            var next = new GraphScope(scope.Key + "#" + (p + 1), title + " " + (p + 1), scope.Parent, scope.Container)
            {
                IsGated = false,
            };
            next.Members.UnionWith(pages[p]);
            foreach (var (root, operands) in scope.Chains.Where(c => next.Members.Contains(c.Key)))
            {
                next.Chains[root] = operands;
                // Folded nodes follow their chain root, so DrawnAs on the new page maps them the
                // same way.
                foreach (var (node, owner) in scope.Folded.Where(p2 => p2.Value == root))
                    next.Folded[node] = root;
            }
            // Inlined conditions move with the consumer they are held on.
            foreach (var (pin, named) in scope.Inline.Where(p2 => next.Members.Contains(p2.Key.Node)))
                next.Inline[pin] = named;
            order.Insert(index + p, next);
        }
    }

    /// <summary>
    /// Whether a node is a two-input operator whose runs can be folded into one chain.
    /// </summary>
    internal static bool IsChainOperator(GraphNode node, out ScriptOperator op)
    {
        op = node is ExpressionGraphNode { Kind: ExpressionNodeKind.Operator, Inputs.Count: 2 } expression
            ? expression.Operator
            : default;
        return op is ScriptOperator.LogicalAnd or ScriptOperator.LogicalOr or ScriptOperator.Add or ScriptOperator.Multiply;
    }
}
