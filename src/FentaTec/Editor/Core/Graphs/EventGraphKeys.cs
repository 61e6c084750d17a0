using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>The keys two spellings of one graph carry between them: nodes are paired by the place
/// they hold in the graph rather than by the key they were given.</summary>
public static class EventGraphKeys
{
  /// <summary>Every node the two graphs hold the same place in, paired: this graph's key to the key that
  /// position holds in <paramref name="read"/>.
  ///
  /// <para>A position is where a node is reached from the start: along the same execution pins, and
  /// through the same value inputs. A node the two graphs reach differently finds no pair.</para></summary>
  public static IReadOnlyDictionary<GraphNodeKey, GraphNodeKey> Map(EventGraph edited, EventGraph read)
  {
    ArgumentNullException.ThrowIfNull(edited);
    ArgumentNullException.ThrowIfNull(read);

    var map = new Dictionary<GraphNodeKey, GraphNodeKey>();
    var targets = Targets(edited);
    var another = Targets(read);
    var feeds = Sources(edited);
    var fed = Sources(read);
    // Both walks begin at the shared start key, since that is the only node the two graphs are
    // sure to share.
    var burn = new Stack<(GraphNodeKey Edited, GraphNodeKey Read)>([(EventGraph.StartKey, EventGraph.StartKey)]);

    // From each pair, control is followed out of "next", "true" and "false", and a pair is made only
    // where both graphs leave the node through the same pin. A node already paired is not walked
    // again, so a cycle ends the walk.
    while (burn.TryPop(out var pair))
    {
      // TryAdd keeps the first pairing a node gets, so a node reached by two paths is mapped by
      // whichever pops first.
      if (!map.TryAdd(pair.Edited, pair.Read))
        continue;

      foreach (var pin in new[] { "next", "true", "false" })
        if (targets.TryGetValue(new GraphPinRef(pair.Edited, pin), out var to) && another.TryGetValue(new GraphPinRef(pair.Read, pin), out var came))
          burn.Push((to, came));

      // The values feeding the node pair up by the input they feed.
      foreach (var (input, from) in feeds.Where(p => p.Key.Node == pair.Edited))
        if (fed.TryGetValue(input with { Node = pair.Read }, out var other))
          burn.Push((from, other));
    }

    return map;
  }

  /// <summary>The graph's execution links, each output pin to the node control goes to from it; where
  /// more than one link leaves a pin, the first.</summary>
  static Dictionary<GraphPinRef, GraphNodeKey> Targets(EventGraph graph) => graph.Links.Where(l => l.To.Pin == "in").GroupBy(l => l.From).ToDictionary(g => g.Key, g => g.First().To.Node);

  /// <summary>Each non-execution input pin to the value node that feeds it; where more than one does,
  /// the first.</summary>
  static Dictionary<GraphPinRef, GraphNodeKey> Sources(EventGraph graph) => graph.Links.Where(l => l.To.Pin != "in" && graph.Nodes.GetValueOrDefault(l.From.Node) is EventValueNode).GroupBy(l => l.To).ToDictionary(g => g.Key, g => g.First().From.Node);
}
