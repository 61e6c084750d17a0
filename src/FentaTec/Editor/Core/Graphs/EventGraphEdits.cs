using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>The structural edits of an event graph, each one a named, reversible move. A property palette
/// writes a single value - this editor writes the shape itself, the wires and the nodes, so every
/// move is an edit the same way: executed once, retracted by undo as exactly what it removed.
///
/// <para>The method does the legality checking and builds the move, and what runs afterwards - recompile,
/// redraw, mark the panel dirty - is the callback the caller hands in. A move the graph cannot take
/// is none, not a command, so nothing is recorded and nothing is disturbed.</para>
///
/// <para>None of them renumbers a key. A key is a wire's address, so a move changes only what lies
/// between nodes, and the edited graph compiles like any other.</para></summary>
public static class EventGraphEdits
{
  /// <summary>Wires <paramref name="from"/> to <paramref name="to"/>. A statement pin pairs with
  /// a statement pin and a value with a value. An input holds one wire, so wiring onto a filled
  /// input replaces what was there; an execution output likewise gives up the wire it had.
  ///
  /// <para>Wiring onto the FALSE pin of a branch that has no ELSE gives it its ELSE: the branch is
  /// replaced by one that has it, with the wires it already had kept.</para>
  ///
  /// <para>Null when one pin is an execution pin and the other is not.</para></summary>
  public static EventGraphEditCommand? Link(EventGraph graph, GraphPinRef from, GraphPinRef to, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);

    // A mismatch builds no command, so nothing reaches undo and the graph is left as it was.
    if (IsExec(graph, from) != IsExec(graph, to))
      return null;

    // Whatever fed the input is displaced; for control flow, whatever left the output as well.
    var removed = graph.Links.Where(l => l.To == to).ToList();
    // An execution output leads to one place, so wiring it again drops the wire it had; a value
    // output may feed many inputs and keeps its others.
    if (IsExec(graph, from))
      removed.AddRange(graph.Links.Where(l => l.From == from));

    // Values that fed nothing but the removed wires go with them.
    var displaced = Orphans(graph, removed);

    var added = new List<GraphNode>();
    var links = new List<GraphLink> { new(from, to) };

    // Only a branch without ELSE is rebuilt; one that already has ELSE takes the wire like any
    // other pin.
    if (from.Pin is "false" && graph.Nodes.GetValueOrDefault(from.Node) is EventStatementNode { Kind: EventStatementKind.Branch, HasElse: false } branch)
    {
      displaced.Add(branch);
      // The rebuilt branch keeps the old key, so wires that name it still land on it after the
      // swap.
      added.Add(new EventStatementNode(branch.Key, branch.Kind, branch.Text) { Native = branch.Native, ArgumentCount = branch.ArgumentCount, HasElse = true, Event = branch.Event });
      // Removing the old node takes its links with it, so every link it kept, except those this
      // wire displaces, is re-added against the new node.
      links.AddRange(graph.Links.Where(l => (l.From.Node == branch.Key || l.To.Node == branch.Key) && !removed.Contains(l)));
    }

    return new EventGraphEditCommand("Wire", graph, displaced, removed, added, links, changed);
  }

  /// <summary>Cuts the link at <paramref name="pin"/>, either end. Null when the pin is not wired.</summary>
  public static EventGraphEditCommand? Unlink(EventGraph graph, GraphPinRef pin, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);

    // An execution output and a value input each hold at most one wire, but a value output can
    // feed several; all of them are cut together.
    var removed = graph.Links.Where(l => l.To == pin || l.From == pin).ToList();
    return removed.Count == 0 ? null : new EventGraphEditCommand("Unwire", graph, Orphans(graph, removed), removed, [], [], changed);
  }

  /// <summary>Removes each node named, splicing the chain shut over every statement that goes and
  /// taking every value that feeds it along.
  ///
  /// <para>The start and the entry points are never deleted: a start or an entry point in the set
  /// is skipped, not refused - a selection that spans the chain deletes the rest of it and keeps
  /// its own head.</para>
  ///
  /// <para>A statement's out-link goes with it, and its in-link joins the hole: whatever ran before
  /// it now runs what ran after it, so the chain still reads as one story. A value has no chain to
  /// join - taking out an argument simply leaves its pin empty - so its links go and it is taken
  /// with them. The values feeding a node that goes travel with it.</para>
  ///
  /// <para>Null when there is nothing deletable in the set.</para></summary>
  public static EventGraphEditCommand? Delete(EventGraph graph, IEnumerable<GraphNodeKey> keys, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);

    var doomed = new HashSet<GraphNodeKey>();
    var spliced = new List<GraphLink>();

    foreach (var key in keys)
    {
      // A key the graph does not hold matches no case and is passed over.
      switch (graph.Nodes.GetValueOrDefault(key))
      {
        case EventStatementNode { Kind: EventStatementKind.Start }:
          continue;

        case EventStatementNode { Event: not null }:
          // An entry point stays, the same as the start.
          continue;

        case EventStatementNode:
          doomed.Add(key);
          // The values feeding a statement go with it, otherwise they would be left feeding a pin
          // that no longer exists.
          doomed.UnionWith(ValuesInto(graph, key));

          // A statement with no out-link leaves nothing to join, so its in-links simply go.
          var next = graph.Links.FirstOrDefault(l => l.From == new GraphPinRef(key, "next"))?.To;
          if (next is null)
            continue;

          // Every way in - control normally has one, but nothing forbids more - is made to point
          // where the way out pointed.
          spliced.AddRange(
            from link in graph.Links
            where link.To == new GraphPinRef(key, "in")
            select new GraphLink(link.From, next.Value));

          continue;

        // A value drags along whatever feeds it, but the node it feeds keeps its now-empty pin.
        case EventValueNode:
          doomed.Add(key);
          doomed.UnionWith(ValuesInto(graph, key));
          continue;
      }
    }

    // A splice that lands on a statement also being deleted is carried on to where that one led,
    // so a run of deleted statements is closed over as one.
    for (var i = 0; i < spliced.Count; i++)
      for (var hops = 0; hops <= doomed.Count && doomed.Contains(spliced[i].To.Node) && graph.Links.FirstOrDefault(l => l.From == new GraphPinRef(spliced[i].To.Node, "next")) is { } onward; hops++)
        spliced[i] = new GraphLink(spliced[i].From, onward.To);

    // A splice whose either end is still being deleted is dropped, so deleting two adjacent
    // statements leaves no wire to a removed node.
    spliced = [.. spliced.Where(l => !doomed.Contains(l.From.Node) && !doomed.Contains(l.To.Node))];
    // Passing no removed links means the deleted nodes' own links are expected to go with them
    // when the command runs.
    return doomed.Count == 0 ? null : new EventGraphEditCommand(
      doomed.Count == 1 ? "Delete node" : "Delete nodes",
      graph, [.. doomed.Select(k => graph.Nodes[k])], [], [], spliced, changed);
  }

  /// <summary>Adds the statement node for <paramref name="native"/>, one value node per argument and the
  /// wires between them, arguments left to right.
  ///
  /// <para>Returns the command and the key the new statement was given, so the caller can land the
  /// view on it.</para>
  ///
  /// <para>The statement is keyed the way <see cref="NewKey"/> keys a node in its scope, and the
  /// argument at slot 3 as <c>{key}/3</c>; each argument starts as the zero of its parameter's
  /// type.</para></summary>
  public static (EventGraphEditCommand Command, GraphNodeKey Key) AddCall(EventGraph graph, NativeSignature native, EventScope scope, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);
    ArgumentNullException.ThrowIfNull(native);
    ArgumentNullException.ThrowIfNull(scope);

    var key = NewKey(graph, scope);
    var nodes = new List<GraphNode>
    {
      new EventStatementNode(key, EventStatementKind.Call, native.Name) { Native = native, ArgumentCount = native.Parameters.Count },
    };
    var links = new List<GraphLink>();

    // Arguments are wired in parameter order, so slot i takes the pin "i" on the call and the node
    // key {key}/i.
    for (var i = 0; i < native.Parameters.Count; i++)
    {
      var pin = i.ToString(CultureInfo.InvariantCulture);
      var input = new GraphNodeKey(key.Value + '/' + pin);

      // For a two-parameter native keyed sx1, this makes sx1/0 and sx1/1, each a zero literal
      // wired into pins 0 and 1.
      nodes.Add(Default(input, native.Parameters[i].Type));
      links.Add(new GraphLink(new GraphPinRef(input, "out"), new GraphPinRef(key, pin)));
    }

    return (new EventGraphEditCommand($"Add {native.Name}", graph, [], [], nodes, links, changed), key);
  }

  /// <summary>Adds a branch or a while: one flow node, its condition filled with an integer literal.
  ///
  /// <para>A branch starts on 1 and with its ELSE, so it runs as written. A while starts on 0: a
  /// loop whose condition reads true has to be made terminating, and a new one would not be.</para></summary>
  public static (EventGraphEditCommand Command, GraphNodeKey Key) AddFlow(EventGraph graph, EventStatementKind kind, EventScope scope, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);
    ArgumentNullException.ThrowIfNull(scope);
    if (kind is not (EventStatementKind.Branch or EventStatementKind.Loop))
      throw new ArgumentOutOfRangeException(nameof(kind), kind, "Only a branch or a loop is flow.");

    var key = NewKey(graph, scope);
    // The "/c" suffix is a letter, so it cannot collide with an argument key, whose suffix is a
    // digit.
    var input = new GraphNodeKey(key.Value + "/c");
    GraphNode[] nodes =
    [
      new EventStatementNode(key, kind, string.Empty) { HasElse = kind is EventStatementKind.Branch },
      new EventValueNode(input, EventValueKind.Integer, 0) { Integer = kind is EventStatementKind.Branch ? 1 : 0 },
    ];
    GraphLink[] links = [new(new GraphPinRef(input, "out"), new GraphPinRef(key, "condition"))];

    return (new EventGraphEditCommand(kind is EventStatementKind.Branch ? "Add Branch" : "Add While", graph, [], [], nodes, links, changed), key);
  }

  /// <summary>Adds <paramref name="value"/> - a literal, a register, an operator or a native, inputs and
  /// all - at a key no node holds.
  ///
  /// <para>Each input is filled with the zero of the type it asks for: a native's inputs get the
  /// types its signature asks for, and any other input an integer.</para>
  ///
  /// <para>The value is keyed <c>{key}/v</c> under a fresh key of its scope, and the input at slot 0
  /// as <c>{key}/v.0</c>.</para></summary>
  public static (EventGraphEditCommand Command, GraphNodeKey Key) AddValue(EventGraph graph, EventValueNode value, EventScope scope, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);
    ArgumentNullException.ThrowIfNull(value);
    ArgumentNullException.ThrowIfNull(scope);

    // One letter cannot collide with a call's digit, and the slot the argument dot-walk descends
    // to hangs under the value, so no key a value makes can equal one a call or an argument does.
    var key = new GraphNodeKey(NewKey(graph, scope).Value + "/v");
    // The given value is only a template: its kind and operator are copied onto the new key, and
    // its own inputs are not reused.
    var made = new EventValueNode(key, value.Kind, value.InputCount) { Text = value.Text, Native = value.Native, Unary = value.Unary, Binary = value.Binary };
    List<GraphNode> nodes = [made];
    List<GraphLink> links = [];

    for (var i = 0; i < value.InputCount; i++)
    {
      var pin = i.ToString(CultureInfo.InvariantCulture);
      // The input keys use '.' rather than '/', so for sx2/v the slot-0 input is sx2/v.0.
      var input = new GraphNodeKey(key.Value + '.' + pin);
      // Inputs past the native's parameter list, and every input of a non-native value, default to
      // an integer zero.
      var type = value.Native is { } native && i < native.Parameters.Count ? native.Parameters[i].Type : ScriptType.Int;

      nodes.Add(Default(input, type));
      links.Add(new GraphLink(new GraphPinRef(input, "out"), new GraphPinRef(key, pin)));
    }

    // An operator is named by its unary or binary operator, so the undo entry reads, for example,
    // "Add" followed by that operator.
    var subject = value.Native?.Name ?? (value.Kind is EventValueKind.Unary ? value.Unary.ToString() : value.Binary.ToString());
    return (new EventGraphEditCommand($"Add {subject}", graph, [], [], nodes, links, changed), key);
  }

  /// <summary>The key a node made by a move gets, in the scope it is made in.
  ///
  /// <para>The setup's nodes are keyed <c>sx1</c>, <c>sx2</c> and so on, any other scope's
  /// <c>{scope}.tx1</c>, <c>{scope}.tx2</c>. The number is the smallest that no node in the graph
  /// holds, neither as its key nor as the head of a key hanging under it.</para></summary>
  private static GraphNodeKey NewKey(EventGraph graph, EventScope scope)
  {
    // A scope whose key is "setup" uses "sx"; a scope keyed "main" would give main.tx1, main.tx2
    // and so on.
    var body = scope.Key == "setup" ? "sx" : scope.Key + ".tx";
    var number = 1;

    // A number is skipped when its key is held outright or by a child hanging under it, so a node
    // removed while its arguments remain cannot have its number reused.
    while (graph.Nodes.Keys.Any(k => k.Value == body + number.ToString(CultureInfo.InvariantCulture) || k.Value.StartsWith(body + number.ToString(CultureInfo.InvariantCulture) + '/', StringComparison.Ordinal)))
      number++;

    return new GraphNodeKey(body + number.ToString(CultureInfo.InvariantCulture));
  }

  /// <summary>Feeds <paramref name="input"/> the value <paramref name="text"/> spells: an integer, a
  /// real, a double-quoted text or an identifier as a symbol.
  ///
  /// <para>The value is keyed <c>{node}/{pin}</c>, with <c>~2</c>, <c>~3</c> and so on appended while
  /// a node that does not already feed the input holds that key. What fed the input before is
  /// unwired and goes with the values that fed nothing else.</para>
  ///
  /// <para>Null when the text spells no value.</para></summary>
  public static EventGraphEditCommand? SetValue(EventGraph graph, GraphPinRef input, string text, Action changed)
  {
    ArgumentNullException.ThrowIfNull(graph);
    ArgumentNullException.ThrowIfNull(text);

    var key = new GraphNodeKey(input.Node.Value + "/" + input.Pin);
    var suffix = 2;

    // Reusing the key is allowed only when that node already feeds this input, since it is the one
    // being replaced; any other holder pushes the key on to ~2, ~3 and so on.
    while (graph.Nodes.ContainsKey(key) && !graph.Links.Any(l => l.From.Node == key && l.To == input))
    {
      key = new GraphNodeKey($"{input.Node.Value}/{input.Pin}~{suffix.ToString(CultureInfo.InvariantCulture)}");
      suffix++;
    }

    // The key is settled before parsing, so a text that parses to nothing leaves the graph
    // untouched.
    var value = Parse(key, text.Trim());
    if (value is null)
      return null;

    var removed = graph.Links.Where(l => l.To == input).ToList();
    var displaced = Orphans(graph, removed);

    // A node already standing under the key is the one being replaced.
    if (graph.Nodes.TryGetValue(key, out var existing) && !displaced.Contains(existing))
      displaced.Add(existing);

    return new EventGraphEditCommand("Set value", graph, displaced, removed, [value], [new GraphLink(new GraphPinRef(key, "out"), input)], changed);
  }

  /// <summary>Whether <paramref name="text"/> spells a value <see cref="SetValue"/> would take.</summary>
  public static bool IsValue(string? text) => Parse(new GraphNodeKey("probe"), (text ?? string.Empty).Trim()) is not null;

  /// <summary>The terminal node <paramref name="text"/> spells: an integer when it parses as one, a
  /// real when it parses as a float, a double-quoted string as text, and an identifier as a symbol.
  /// Null for empty text or anything else.</summary>
  private static EventValueNode? Parse(GraphNodeKey key, string text)
  {
    if (text.Length == 0)
      return null;

    // The integer test runs first, so "5" becomes an integer; "5.0", or a number too large for an
    // int, falls through to a real.
    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
      return new EventValueNode(key, EventValueKind.Integer, 0) { Integer = integer };

    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
      return new EventValueNode(key, EventValueKind.Real, 0) { Real = real };

    // A lone quote has length 1 and falls to the identifier test, where it is refused.
    if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
      return new EventValueNode(key, EventValueKind.Text, 0) { Text = text[1..^1] };

    // An identifier must start with a letter or underscore and hold only letters, digits and
    // underscores, so "2x" and "a-b" spell no value.
    if ((!char.IsLetter(text[0]) && text[0] != '_') || !text.All(c => char.IsLetterOrDigit(c) || c == '_'))
      return null;

    return new EventValueNode(key, EventValueKind.Symbol, 0) { Text = text };
  }

  /// <summary>The zero of <paramref name="type"/>: a real 0, empty text, or otherwise the integer 0.</summary>
  private static EventValueNode Default(GraphNodeKey key, ScriptType type) => type.Kind switch
  {
    ScriptTypeKind.Real => new EventValueNode(key, EventValueKind.Real, 0) { Real = 0f },
    ScriptTypeKind.Text => new EventValueNode(key, EventValueKind.Text, 0) { Text = string.Empty },
    _ => new EventValueNode(key, EventValueKind.Integer, 0) { Integer = 0 },
  };

  /// <summary>Whether <paramref name="pin"/> is a statement's execution pin.</summary>
  private static bool IsExec(EventGraph graph, GraphPinRef pin) =>
    graph.Nodes.GetValueOrDefault(pin.Node) is EventStatementNode && pin.Pin is "in" or "next" or "true" or "false";

  /// <summary>Every value node that feeds <paramref name="key"/>, directly or through other values.</summary>
  private static HashSet<GraphNodeKey> ValuesInto(EventGraph graph, GraphNodeKey key)
  {
    var found = new HashSet<GraphNodeKey>();
    var pending = new Stack<GraphNodeKey>([key]);

    while (pending.TryPop(out var at))
    {
      // A node is pushed only on its first entry, so a cycle of values ends the walk.
      foreach (var link in graph.Links.Where(l => l.To.Node == at && graph.Nodes.GetValueOrDefault(l.From.Node) is EventValueNode))
        if (found.Add(link.From.Node))
          pending.Push(link.From.Node);
    }

    return found;
  }

  /// <summary>The values left feeding nothing once <paramref name="removed"/> is gone, with every value
  /// that feeds them.</summary>
  private static List<GraphNode> Orphans(EventGraph graph, List<GraphLink> removed)
  {
    var orphans = new List<GraphNode>();

    foreach (var link in removed)
    {
      // A value survives while any link outside the removed set still leaves it; only values whose
      // every outgoing link is being removed count as orphans.
      if (graph.Nodes.GetValueOrDefault(link.From.Node) is EventValueNode value
        && !graph.Links.Any(l => l.From.Node == value.Key && !removed.Contains(l)))
      {
        orphans.Add(value);
        orphans.AddRange(ValuesInto(graph, value.Key).Select(k => graph.Nodes[k]));
      }
    }

    // Two removed links from one value, or shared feeders, would add a node twice; Distinct keeps
    // each node once.
    return orphans.Distinct().ToList();
  }
}
