using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FentaTec.Editor.Core.Graphs.Exec;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// A screen-space rectangle.
/// </summary>
public readonly record struct GraphRect(
	double X, double Y, double Width, double Height);

/// <summary>
/// A coloured, resizable rectangle drawn behind the nodes with a title bar — the
/// Blender frame / UE5 comment box, which is the same thing under two names: an
/// annotation first, and a grouping only in the informal sense that things
/// <em>visually</em> sit inside it.
/// </summary>
public sealed record GraphComment(
	string Id, string Text, GraphRect Bounds, uint Colour)
{
	/// <summary>
	/// The graph this frame belongs to, where it scopes one, so that a view can
	/// show only the frames attached to the focused graph. Null for a free
	/// annotation.
	/// </summary>
	public string? Scope { get; init; }
}

/// <summary>
/// The sidecar a mission graph parses into: where each node sits, where each frame
/// sits, and how each wire's text renders. It holds no semantics — strip it and the
/// mission is still derived and identical.
/// </summary>
/// <remarks>
/// Keyed by <see cref="GraphNodeKey"/>, and written through
/// <see cref="System.Text.Json.Utf8JsonWriter"/>, which ships with the runtime.
/// </remarks>
public sealed class GraphLayout
{
	private const int Schema = 1;

	/// <summary>
	/// Raised on every mutation, so a host can write a dirty flag rather than
	/// diffing.
	/// </summary>
	public event Action? Changed;

	/// <summary>Marks the layout dirty, raising <see cref="Changed"/>.</summary>
	public void NotifyChanged() => Changed?.Invoke();

	public Dictionary<GraphNodeKey, GraphPoint> Positions { get; } = [];
	public Dictionary<GraphNodeKey, GraphPoint> FrameSizes { get; } = [];

	/// <summary>
	/// The nodes drawn collapsed.
	/// </summary>
	public HashSet<GraphNodeKey> Collapsed { get; } = [];
	public List<GraphComment> Comments { get; } = [];

	/// <summary>
	/// Bend points per wire, as <c>"fromNode|fromPin&gt;toNode|toPin"</c>, because a
	/// wire has no identity of its own.
	/// </summary>
	public Dictionary<string, List<GraphPoint>> Reroutes { get; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Mission-grain UI actions linked by an execution wire, kept with the layout.
	/// </summary>
	public ExecLayer Actions { get; } = new();

	/// <summary>
	/// The hash of the text each node was laid out against, keyed by its name, so a
	/// node whose text has since changed can have its position
	/// <em>forgotten</em> rather than misplaced.
	/// </summary>
	public Dictionary<string, ulong> TextHashes { get; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Drops the positions of every node whose text changed after this layout was
	/// recorded, and returns how many texts were forgotten.
	/// </summary>
	public int Forget(MissionGraph graph, IReadOnlyDictionary<string, string> currentText)
	{
		ArgumentNullException.ThrowIfNull(graph);
		ArgumentNullException.ThrowIfNull(currentText);

		var forgotten = 0;
		// Copied to a list because entries are removed from TextHashes inside the loop, which
		// would otherwise invalidate the enumerator.
		foreach (var (text, hash) in TextHashes.ToList())
		{
			// A text that is gone or whose hash no longer matches loses its layout.
			if (currentText.TryGetValue(text, out var now) && HashOf(now) == hash)
			{
				continue;
			}
			// Only keys of the form "text/..." belong to that text; the slash keeps "a" from also
			// clearing "ab/...". Frame sizes, collapse state and reroutes are left as they are.
			var part = text + "/";
			foreach (var key in Positions.Keys.Where(k => k.Value.StartsWith(part, StringComparison.Ordinal)).ToList())
			{
				Positions.Remove(key);
			}
			// Once its positions are gone the hash is dropped too, so the same text is counted
			// once and not forgotten again on the next call.
			TextHashes.Remove(text);
			forgotten++;
		}
		return forgotten;
	}

	/// <summary>The identity of a wire, rendered as text for the wire.</summary>
	public static string WireKey(string fromNode, string fromPin, string toNode, string toPin)
		=> $"{fromNode}|{fromPin}>{toNode}|{toPin}";

	/// <summary>
	/// A text hash that is stable across processes and .NET versions — which
	/// <see cref="string.GetHashCode(StringComparison)"/> is not — so that a layout
	/// age-checks the same way tomorrow.
	/// </summary>
	public static ulong HashOf(string text)
	{
		// FNV-1a over the UTF-8 bytes; the offset basis and prime are fixed so a hash recorded
		// today matches one computed in another process. A null text hashes as the empty text, so
		// it never throws.
		var hash = 14695981039346656037UL;
		foreach (var b in Encoding.UTF8.GetBytes(text ?? string.Empty))
		{
			hash = (hash ^ b) * 1099511628211UL;
		}
		return hash;
	}

	/// <summary>The sidecar file next to a mission, e.g. <c>ultimkl_f1b.layout.json</c>.</summary>
	public byte[] Write()
	{
		var buffer = new ArrayBufferWriter<byte>();
		using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
		{
			w.WriteStartObject();
			w.WriteNumber("schema", Schema);

			w.WriteStartObject("nodes");
			// Every keyed section is sorted ordinally so the same layout always writes the same
			// bytes, whatever the dictionary order, keeping diffs of the side file small.
			foreach (var (key, p) in Positions.OrderBy(p => p.Key.Value, StringComparer.Ordinal))
			{
				// Coordinates are rounded to one decimal, so 12.34 is stored as 12.3; a read and
				// write cycle can shift a node by up to 0.05.
				w.WriteStartArray(key.Value); w.WriteNumberValue(Math.Round(p.X, 1));
				w.WriteNumberValue(Math.Round(p.Y, 1)); w.WriteEndArray();
			}
			w.WriteEndObject();

			w.WriteStartObject("frames");
			foreach (var (key, p) in FrameSizes.OrderBy(p => p.Key.Value, StringComparer.Ordinal))
			{
				w.WriteStartArray(key.Value); w.WriteNumberValue(Math.Round(p.X, 1));
				w.WriteNumberValue(Math.Round(p.Y, 1)); w.WriteEndArray();
			}
			w.WriteEndObject();

			w.WriteStartArray("collapsed");
			foreach (var key in Collapsed.OrderBy(k => k.Value, StringComparer.Ordinal)) w.WriteStringValue(key.Value);
			w.WriteEndArray();

			w.WriteStartArray("comments");
			// Comments keep list order instead of being sorted, because the order in the list is
			// the order the frames are drawn in.
			foreach (var c in Comments)
			{
				w.WriteStartObject();
				w.WriteString("id", c.Id); w.WriteString("text", c.Text);
				w.WriteNumber("x", c.Bounds.X); w.WriteNumber("y", c.Bounds.Y);
				w.WriteNumber("w", c.Bounds.Width); w.WriteNumber("h", c.Bounds.Height);
				// Colour is written as at least six hex digits, so 0xFF8800 becomes "FF8800"; Read
				// parses it back as hex.
				w.WriteString("colour", c.Colour.ToString("X6", CultureInfo.InvariantCulture));
				if (c.Scope != null) w.WriteString("scope", c.Scope);
				w.WriteEndObject();
			}
			w.WriteEndArray();

			if (Reroutes.Count > 0)
			{
				w.WriteStartObject("reroutes");
				// Wires with no bend points are left out, so an emptied list does not survive a
				// save.
				foreach (var (key, points) in Reroutes.Where(r => r.Value.Count > 0)
					.OrderBy(r => r.Key, StringComparer.Ordinal))
				{
					w.WriteStartArray(key);
					foreach (var p in points)
					{
						w.WriteStartArray(); w.WriteNumberValue(Math.Round(p.X, 1));
						w.WriteNumberValue(Math.Round(p.Y, 1)); w.WriteEndArray();
					}
					w.WriteEndArray();
				}
				w.WriteEndObject();
			}

			ExecLayerJson.Write(w, Actions);

			w.WriteStartObject("text");
			foreach (var (name, hash) in TextHashes.OrderBy(p => p.Key, StringComparer.Ordinal))
			{
				// Hashes are written as 16 hex digits rather than as JSON numbers, so the full
				// 64-bit value comes back exactly.
				w.WriteString(name, hash.ToString("X16", CultureInfo.InvariantCulture));
			}
			w.WriteEndObject();

			w.WriteEndObject();
		}
		return buffer.WrittenSpan.ToArray();
	}

	/// <summary>Reads a sidecar. Tolerates absence at the call site: a mission with none is a mission with none of this.</summary>
	public static GraphLayout Read(ReadOnlySpan<byte> bytes)
	{
		var layout = new GraphLayout();
		using var doc = JsonDocument.Parse(bytes.ToArray());
		var root = doc.RootElement;
		// A schema this editor does not know is refused rather than misread: a
		// newer sidecar carries data these readers would drop on the next write.
		if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != Schema)
		{
			throw new InvalidDataException("Not a graph layout of a schema this editor reads.");
		}

		// A sections that is absent or is not an object reads as empty, but each entry must be an
		// array of at least two numbers or the read throws.
		foreach (var p in Property(root, "nodes")) layout.Positions[new(p.Name)] = new(p.Value[0].GetDouble(), p.Value[1].GetDouble());
		foreach (var p in Property(root, "frames")) layout.FrameSizes[new(p.Name)] = new(p.Value[0].GetDouble(), p.Value[1].GetDouble());

		if (root.TryGetProperty("collapsed", out var collapsed))
		{
			foreach (var k in collapsed.EnumerateArray()) layout.Collapsed.Add(new(k.GetString() ?? string.Empty));
		}

		if (root.TryGetProperty("comments", out var comments))
		{
			foreach (var c in comments.EnumerateArray())
			{
				layout.Comments.Add(new(c.GetProperty("id").GetString() ?? string.Empty, c.GetProperty("text").GetString() ?? string.Empty,
					new(c.GetProperty("x").GetDouble(), c.GetProperty("y").GetDouble(),
						c.GetProperty("w").GetDouble(), c.GetProperty("h").GetDouble()),
					uint.Parse(c.GetProperty("colour").GetString() ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture))
				{ Scope = c.TryGetProperty("scope", out var s) ? s.GetString() : null });
			}
		}

		foreach (var p in Property(root, "reroutes"))
		{
			layout.Reroutes[p.Name] = [.. p.Value.EnumerateArray().Select(
				e => new GraphPoint(e[0].GetDouble(), e[1].GetDouble()))];
		}

		ExecLayerJson.Read(root, layout.Actions);

		foreach (var p in Property(root, "text"))
		{
			layout.TextHashes[p.Name] = ulong.Parse(p.Value.GetString() ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
		return layout;
	}

	/// <summary>
	/// Yields no properties when the section is missing or has the wrong kind, so callers can loop
	/// over it without checking first.
	/// </summary>
	private static List<JsonProperty> Property(JsonElement root, string name)
		=> root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Object
			? [.. element.EnumerateObject()]
			: [];
}
