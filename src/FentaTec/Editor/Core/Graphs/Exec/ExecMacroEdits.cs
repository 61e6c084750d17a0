namespace FentaTec.Editor.Core.Graphs.Exec;

using System.Text.RegularExpressions;

/// <summary>
/// Pure layer-level edits for collapsing a selection into a macro and expanding a use back inline.
/// Both return new values and leave the layer untouched.
/// </summary>
public static partial class ExecMacroEdits
{
    /// <summary>Entry marker inside a macro body — the inflow edges relink here.</summary>
    public const string EntryId = "entry";

    /// <summary>Exit marker inside a macro body — the outflow edges relink here.</summary>
    public const string ExitId = "exit";

    /// <summary>
    /// Lifts the ids into a macro named <paramref name="name"/>, returning it together with the
    /// replacement layer state (the selection replaced in place by a use under <paramref name="useId"/>),
    /// or null when nothing of the selection qualifies.
    /// </summary>
    public static (ExecMacro Macro, ExecLayerState State)? Collapse(
        ExecLayer layer, IReadOnlyCollection<string> ids, string name, string useId)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(ids);

        // Start nodes and markers never move — a macro carries its own markers.
        var inside = layer.Nodes
            .Where(n => ids.Contains(n.Id) && n.Kind is not (ExecNodeKind.OnBecomesTrue or ExecNodeKind.MacroEntry or ExecNodeKind.MacroExit))
            .Select(n => n.Id)
            .ToHashSet();

        // Nothing qualifies when the selection is empty, unknown, or holds only start nodes and
        // markers; the caller gets null and the layer stays as it was.
        if (inside.Count == 0) return null;

        var body = new ExecLayer();
        body.Nodes.Add(new ExecNode(EntryId, ExecNodeKind.MacroEntry));
        // Scope is cleared on every lifted node because the use takes over one scope for the whole
        // body; Expand restores it from the use.
        body.Nodes.AddRange(layer.Nodes.Where(n => inside.Contains(n.Id)).Select(n => n with { Scope = null }));

        // Wires are sorted into those entering, leaving and staying within the selection.
        var into = layer.Wires.Where(w => !inside.Contains(w.From) && inside.Contains(w.To)).ToList();
        var outOf = layer.Wires.Where(w => inside.Contains(w.From) && !inside.Contains(w.To)).ToList();
        body.Wires.AddRange(layer.Wires.Where(w => inside.Contains(w.From) && inside.Contains(w.To)));

        // With no wire entering the selection, the entry links to the first selected node, in
        // layer order, that no inner wire reaches. When every selected node has an inner wire
        // coming in, the first selected node in layer order is used.
        var entries = into.Count > 0
            ? into.Select(w => w.To).Distinct()
            : new[] { (layer.Nodes.FirstOrDefault(n => inside.Contains(n.Id) && !body.Wires.Any(w => w.To == n.Id))
                ?? layer.Nodes.First(n => inside.Contains(n.Id))).Id };
        // Entry wires go at the front, so the body's wire list always starts with its entry links.
        body.Wires.InsertRange(0, entries.Select(to => new ExecWire(EntryId, "then", to)));

        // An exit marker is added only when some wire leaves the selection; a body that ends
        // inside the selection has none.
        if (outOf.Count > 0)
        {
            body.Nodes.Add(new ExecNode(ExitId, ExecNodeKind.MacroExit));
            body.Wires.AddRange(
                outOf.Select(w => (w.From, w.Pin)).Distinct().Select(w => new ExecWire(w.From, w.Pin, ExitId)));
        }

        // Referenced $names become parameters; the use passes each one through under the same name.
        var parameters = body.Nodes
            .SelectMany(n => new[] { n.Condition, n.Call, n.TargetPin })
            .SelectMany(text => Parameter().Matches(text).Select(m => m.Groups[1].Value))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        var macro = new ExecMacro(name, parameters, body);

        // The use takes the scope of the first selected node in layer order, even when the
        // selected nodes have different scopes.
        var scope = layer.Nodes.First(n => inside.Contains(n.Id)).Scope;
        var use = new ExecNode(useId, ExecNodeKind.Macro)
        {
            Macro = name,
            Scope = scope,
            Arguments = parameters.ToDictionary(p => p, p => "$" + p, StringComparer.Ordinal)
        };

        var nodes = new List<ExecNode>();
        nodes.AddRange(layer.Nodes.Where(n => !inside.Contains(n.Id)));
        nodes.Add(use);

        var wires = layer.Wires.Where(w => !inside.Contains(w.From) && !inside.Contains(w.To)).ToList();
        // Each outside source and pin that fed the selection gets one wire into the use, however
        // many inner nodes it reached.
        wires.AddRange(into.Select(w => (w.From, w.Pin)).Distinct().Select(w => new ExecWire(w.From, w.Pin, useId)));
        // Every outgoing wire leaves the use on "then", so distinct pins that left the selection
        // merge into one pin here.
        wires.AddRange(outOf.Select(w => w.To).Distinct().Select(to => new ExecWire(useId, "then", to)));

        return (macro, new ExecLayerState(nodes, wires));
    }

    /// <summary>
    /// Replaces the use under <paramref name="useId"/> with the macro's body under prefixed ids and
    /// substituted parameter references, splicing its wires in.
    /// Null when the use or the macro no longer match.
    /// </summary>
    public static (ExecLayerState State, IReadOnlyList<string> Added)? Expand(ExecLayer layer, string useId, ExecMacro macro)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(macro);

        var use = layer.Nodes.Find(n => n.Id == useId);
        if (use is null || use.Kind != ExecNodeKind.Macro || use.Macro != macro.Name) return null;

        // Body ids are prefixed with the use id, so node "a" under use "m1" becomes "m1/a".
        // Expanding two uses of one macro therefore gives no clashing ids.
        var prefix = useId + "/";
        // A parameter with no argument on the use becomes an empty string, which removes its
        // references.
        var filled = macro.Parameters.ToDictionary(p => p, p => use.Arguments.GetValueOrDefault(p, string.Empty), StringComparer.Ordinal);
        string Substitute(string text) =>
            Parameter().Replace(text, m => filled.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

        var added = macro.Body.Nodes
            .Where(n => n.Kind is not (ExecNodeKind.MacroEntry or ExecNodeKind.MacroExit))
            .Select(n => n with
            {
                Id = prefix + n.Id,
                Scope = use.Scope,
                Condition = Substitute(n.Condition),
                Call = Substitute(n.Call),
                TargetPin = Substitute(n.TargetPin),
                Arguments = n.Arguments.ToDictionary(a => a.Key, a => Substitute(a.Value), StringComparer.Ordinal)
            })
            .ToArray();
        var entries = macro.Body.Wires.Where(w => w.From == EntryId).Select(w => prefix + w.To).ToArray();
        var exits = macro.Body.Wires.Where(w => w.To == ExitId).Select(w => (From: prefix + w.From, w.Pin)).ToArray();

        var nodes = new List<ExecNode>();
        nodes.AddRange(layer.Nodes.Where(n => n.Id != useId));
        nodes.AddRange(added);

        var wires = layer.Wires.Where(w => w.From != useId && w.To != useId).ToList();
        wires.AddRange(macro.Body.Wires
            .Where(w => w.From != EntryId && w.To != ExitId)
            .Select(w => new ExecWire(prefix + w.From, w.Pin, prefix + w.To)));
        // Each wire into the use fans out to every entry target, and each wire out of it is fed
        // from every exit link, so the flow through the use is kept.
        foreach (var into in layer.Wires.Where(w => w.To == useId))
            wires.AddRange(entries.Select(to => new ExecWire(into.From, into.Pin, to)));
        foreach (var after in layer.Wires.Where(w => w.From == useId))
            wires.AddRange(exits.Select(e => new ExecWire(e.From, e.Pin, after.To)));

        return (new ExecLayerState(nodes, wires), added.Select(c => c.Id).ToList());
    }

    [GeneratedRegex(@"\$([A-Za-z_][A-Za-z0-9_]*)")]
    private static partial Regex Parameter();
}
