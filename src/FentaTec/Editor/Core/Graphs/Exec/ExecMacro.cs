using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// A macro: one layer with a door-slot at each end, expanded inline wherever it is called.
///
/// Recursion is refused: a body that reaches itself again fails to expand.
/// </summary>
public sealed record ExecMacro(string Name, IReadOnlyList<string> Parameters, ExecLayer Body);

/// <summary>
/// Turns a layer whose call-outs name macros into one with the macros' nodes in place — ids prefixed
/// with the call-out's own, arguments bound.
/// </summary>
public static class ExecMacroExpander
{
    /// <returns>The same layer when nothing calls a macro; a fresh, expanded one otherwise.</returns>
    public static ExecLayer Expand(ExecLayer layer, IReadOnlyDictionary<string, ExecMacro> macros)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(macros);
        // Returning the same instance lets callers compare by reference to see whether anything
        // was expanded.
        if (layer.Nodes.TrueForAll(n => n.Kind != ExecNodeKind.Macro)) return layer;
        ExecLayer flat = new ExecLayer();
        // Generated orders are shared by reference with the source layer, not copied.
        foreach ((string call, List<int> order) in layer.Generated) flat.Generated[call] = order;
        Inline(layer, macros, flat, string.Empty, ExecNode.NoArguments, []);
        return flat;
    }

    /// <summary>
    /// <paramref name="prefix"/> terminates in <c>/</c>, or is empty at the top.<br/>
    /// <paramref name="arguments"/> is keyed by parameter name.
    /// </summary>
    private static void Inline(ExecLayer source, IReadOnlyDictionary<string, ExecMacro> macros, ExecLayer flat, string prefix,
        IReadOnlyDictionary<string, string> arguments, HashSet<string> active)
    {
        // Macro id → its entry's wires into the body, and its exit's wires out of it.
        Dictionary<string, (List<string> In, List<(string From, string Pin)> Out)> doors = new Dictionary<string, (List<string>, List<(string, string)>)>(StringComparer.Ordinal);

        foreach (ExecNode node in source.Nodes)
        {
            string id = prefix + node.Id;
            if (node.Kind != ExecNodeKind.Macro)
            {
                // Entry and exit nodes are only doors; they never reach the flat layer, and their
                // wires are rewired through the doors table instead.
                if (node.Kind is not (ExecNodeKind.MacroEntry or ExecNodeKind.MacroExit)) flat.Nodes.Add(Fill(node, id, arguments));
                continue;
            }
            if (!macros.TryGetValue(node.Macro, out ExecMacro? body)) throw new ExecLayerException($"The macro '{node.Macro}' is not in this project.");
            // The name stays in the active set only while its body is being inlined, so two
            // sibling calls of one macro are fine but a body that reaches itself throws.
            if (!active.Add(body.Name)) throw new ExecLayerException($"The macro '{body.Name}' uses itself.");

            // Each declared parameter gets the call's argument, itself filled with the outer
            // arguments so nested calls pass values down; a parameter the call leaves out binds to
            // empty.
            Dictionary<string, string> bound = body.Parameters.ToDictionary(p => p, p => node.Arguments.TryGetValue(p, out string? a) ? Fill(a, arguments) : string.Empty, StringComparer.Ordinal);
            string inner = id + "/";
            // The body is inlined before its doors are looked up, so an unknown or self-using
            // macro nested inside fails first.
            Inline(body.Body, macros, flat, inner, bound, active);
            active.Remove(body.Name);

            // A body with no entry, or more than one entry or exit, throws; a missing exit is
            // allowed and leaves the call with no way out.
            ExecNode entry = body.Body.Nodes.SingleOrDefault(n => n.Kind == ExecNodeKind.MacroEntry) ?? throw new ExecLayerException($"The macro '{body.Name}' has no entry.");
            ExecNode? exit = body.Body.Nodes.SingleOrDefault(n => n.Kind == ExecNodeKind.MacroExit);
            doors[node.Id] = (
                body.Body.Wires.Where(w => w.From == entry.Id).SelectMany(w => Into(body.Body, inner, w.To, macros)).ToList(),
                exit == null ? [] : body.Body.Wires.Where(w => w.To == exit.Id).SelectMany(w => OutOf(body.Body, inner, w.From, w.Pin, macros)).ToList());
        }

        foreach (ExecWire wire in source.Wires)
        {
            // Wires touching this layer's own entry or exit were already taken up by the caller
            // through the doors table, so they are skipped here.
            bool doorway = (source.Nodes.Find(n => n.Id == wire.From)?.Kind is ExecNodeKind.MacroEntry or ExecNodeKind.MacroExit)
                || (source.Nodes.Find(n => n.Id == wire.To)?.Kind is ExecNodeKind.MacroEntry or ExecNodeKind.MacroExit);
            if (doorway) continue;

            // A wire from a call leaves from every node that fed the macro's exit, keeping each
            // one's pin; a wire into a call fans out to every node the entry led to. A call wired
            // on both sides gets the cross product.
            IEnumerable<(string OutId, string Pin)> outs = doors.TryGetValue(wire.From, out (List<string> In, List<(string From, string Pin)> Out) d) ? d.Out : [(prefix + wire.From, wire.Pin)];
            IEnumerable<string> ins = doors.TryGetValue(wire.To, out (List<string> In, List<(string From, string Pin)> Out) u) ? u.In : [prefix + wire.To];
            foreach ((string outId, string pin) in outs)
                foreach (string inId in ins)
                    flat.Wires.Add(new ExecWire(outId, pin, inId));
        }
    }

    private static List<string> Into(ExecLayer body, string inner, string to, IReadOnlyDictionary<string, ExecMacro> macros)
    {
        ExecNode? n = body.Nodes.Find(x => x.Id == to);
        if (n == null || n.Kind != ExecNodeKind.Macro || !macros.TryGetValue(n.Macro, out ExecMacro? m)) return [inner + to];
        string next = inner + to + "/";
        ExecNode entry = m.Body.Nodes.Single(x => x.Kind == ExecNodeKind.MacroEntry);
        return m.Body.Wires.Where(w => w.From == entry.Id).SelectMany(w => Into(m.Body, next, w.To, macros)).ToList();
    }

    private static List<(string, string)> OutOf(ExecLayer body, string inner, string from, string pin, IReadOnlyDictionary<string, ExecMacro> macros)
    {
        ExecNode? n = body.Nodes.Find(x => x.Id == from);
        if (n == null || n.Kind != ExecNodeKind.Macro || !macros.TryGetValue(n.Macro, out ExecMacro? m)) return [(inner + from, pin)];
        string next = inner + from + "/";
        ExecNode? exit = m.Body.Nodes.SingleOrDefault(x => x.Kind == ExecNodeKind.MacroExit);
        if (exit == null) return [];
        return m.Body.Wires.Where(w => w.To == exit.Id).SelectMany(w => OutOf(m.Body, next, w.From, w.Pin, macros)).ToList();
    }

    private static ExecNode Fill(ExecNode node, string id, IReadOnlyDictionary<string, string> arguments)
        => node with
        {
            Id = id,
            Condition = Fill(node.Condition, arguments),
            Call = Fill(node.Call, arguments),
            TargetPin = Fill(node.TargetPin, arguments),
            Arguments = node.Arguments.ToDictionary(a => a.Key, a => Fill(a.Value, arguments), StringComparer.Ordinal),
            Target = node.Target is GraphNodeKey t ? new GraphNodeKey(Fill(t.Value, arguments)) : null,
        };

    /// <summary>
    /// Every <c>$name</c> that is a parameter becomes its argument.<br/>
    /// A name that is not one is left as it is.
    /// </summary>
    private static string Fill(string text, IReadOnlyDictionary<string, string> arguments)
    {
        // Longer names go first, so "$count" is replaced before "$c" could eat its prefix.
        foreach ((string name, string bound) in arguments.OrderByDescending(a => a.Key.Length))
            text = text.Replace("$" + name, bound, StringComparison.Ordinal);
        return text;
    }
}
