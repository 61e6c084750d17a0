/*
 * Serializes an action layer's nodes, wires and generated id lists into an "actions" object, and
 * reads them back into an ExecLayer. Write leaves out empty text fields, a null target and a zero
 * duration, and sorts argument and generated keys ordinally, so equal layers give the same text.
 * Read restores left-out fields as empty strings, null or zero. Read adds to the layer's existing
 * collections and does not clear them first.
 */
namespace FentaTec.Editor.Core.Graphs.Exec;

using System.Text.Json;

/// <summary>
/// The action layer's half of a graph document: one "actions" object holding the code's nodes,
/// wires and generated ids.
/// </summary>
public static class ExecLayerJson
{
    /// <summary>Writes the actions object — the caller owns the surrounding document.</summary>
    public static void Write(Utf8JsonWriter json, ExecLayer layer)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(layer);

        json.WriteStartObject("actions");

        json.WriteStartArray("nodes");
        foreach (var node in layer.Nodes)
        {
            json.WriteStartObject();
            json.WriteString("id", node.Id);
            json.WriteString("kind", node.Kind.ToString());
            WriteIfAny(json, "condition", node.Condition);
            WriteIfAny(json, "call", node.Call);
            WriteIfAny(json, "pin", node.TargetPin);
            WriteIfAny(json, "macro", node.Macro);
            // A null scope is written like an empty one and so is left out. Read turns an absent
            // or empty scope back into null.
            WriteIfAny(json, "scope", node.Scope ?? string.Empty);
            if (node.Arguments.Count > 0)
            {
                json.WriteStartObject("arguments");
                // Sorting keys ordinally makes the output independent of the dictionary's
                // enumeration order.
                foreach (var (name, value) in node.Arguments.OrderBy(a => a.Key, StringComparer.Ordinal))
                    json.WriteString(name, value);
                json.WriteEndObject();
            }
            if (node.Target is { } target) json.WriteString("target", target.Value);
            // Read defaults a missing value to 0, so leaving out zero still round-trips.
            if (node.Seconds != 0) json.WriteNumber("seconds", node.Seconds);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteStartArray("wires");
        foreach (var wire in layer.Wires)
        {
            // Each wire becomes a positional [from, pin, to] array, and Read indexes it in that
            // same order.
            json.WriteStartArray();
            json.WriteStringValue(wire.From);
            json.WriteStringValue(wire.Pin);
            json.WriteStringValue(wire.To);
            json.WriteEndArray();
        }
        json.WriteEndArray();

        json.WriteStartObject("generated");
        // Only the owners are sorted. Each owner's child ids keep their list order.
        foreach (var (owner, children) in layer.Generated.OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            json.WriteStartArray(owner);
            foreach (var child in children) json.WriteNumberValue(child);
            json.WriteEndArray();
        }
        json.WriteEndObject();

        json.WriteEndObject();
    }

    /// <summary>Reads the layer back out of a document; a document without one leaves it empty.</summary>
    public static void Read(JsonElement root, ExecLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        // A document without "actions" leaves the layer unchanged. Once the section exists,
        // GetProperty below requires "nodes", "wires" and "generated" to be present.
        if (!root.TryGetProperty("actions", out var section)) return;

        foreach (var raw in section.GetProperty("nodes").EnumerateArray())
        {
            var kind = raw.GetProperty("kind").GetString() ?? string.Empty;
            // Kind names are those written by ToString. An unrecognized one aborts the whole read
            // with InvalidDataException.
            if (!Enum.TryParse<ExecNodeKind>(kind, out var parsed))
                throw new InvalidDataException($"Unknown action kind '{kind}'.");

            var scope = Text(raw, "scope");
            var node = new ExecNode(raw.GetProperty("id").GetString() ?? string.Empty, parsed)
            {
                Condition = Text(raw, "condition"),
                Call = Text(raw, "call"),
                TargetPin = Text(raw, "pin"),
                Macro = Text(raw, "macro"),
                Scope = scope.Length > 0 ? scope : null,
                Arguments = raw.TryGetProperty("arguments", out var arguments)
                    ? arguments.EnumerateObject().ToDictionary(
                        a => a.Name,
                        a => a.Value.GetString() ?? string.Empty,
                        StringComparer.Ordinal)
                    : ExecNode.NoArguments,
                Target = raw.TryGetProperty("target", out var target) ? new GraphNodeKey(target.GetString() ?? string.Empty) : null,
                Seconds = raw.TryGetProperty("seconds", out var seconds) ? seconds.GetDouble() : 0,
            };
            layer.Nodes.Add(node);
        }

        foreach (var raw in section.GetProperty("wires").EnumerateArray())
            layer.Wires.Add(new ExecWire(
                raw[0].GetString() ?? string.Empty,
                raw[1].GetString() ?? string.Empty,
                raw[2].GetString() ?? string.Empty));

        // Assigning through the indexer means that, for a repeated owner name, the last list read
        // wins.
        foreach (var raw in section.GetProperty("generated").EnumerateObject())
            layer.Generated[raw.Name] = raw.Value.EnumerateArray().Select(id => id.GetInt32()).ToList();
    }

    private static void WriteIfAny(Utf8JsonWriter json, string name, string value)
    {
        // Empty values count as absent, which matches Text reading a missing property as empty.
        if (value.Length > 0) json.WriteString(name, value);
    }

    /// <summary>
    /// A missing property and a JSON null both yield the empty string.
    /// </summary>
    private static string Text(JsonElement node, string name) =>
        node.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
}
