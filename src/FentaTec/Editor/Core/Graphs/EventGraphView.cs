using System.Collections.Generic;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// View model for a pin (input or output) on an event graph node.
/// </summary>
public sealed record EventPinView(
    string Id,
    string Label,
    ScriptType Type,
    bool IsExec,
    string? Value = null);

/// <summary>
/// View model for a single event node.
/// </summary>
public sealed record EventNodeView(
    GraphNodeKey Key,
    string Title,
    string? Subtitle,
    bool IsEvent,
    bool IsPure,
    IReadOnlyList<EventPinView> Inputs,
    IReadOnlyList<EventPinView> Outputs,
    string? Doc);

/// <summary>
/// A named scope of event graph nodes with an entry node and its member nodes.
/// </summary>
public sealed record EventScope(
    string Key,
    string Title,
    GraphNodeKey Entry)
{
    /// <summary>
    /// Starts empty and ignores duplicate keys. Record equality compares this set by reference, and
    /// a "with" copy shares the same set, so adding members through one scope changes the other.
    /// </summary>
    public HashSet<GraphNodeKey> Members { get; } = [];
}
