using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The binding from the task tree onto the loaded <see cref="TerrainLightmaps"/> — the
/// directional colour table and the <c>Level</c>/<c>Size</c>/<c>TextureIndex</c> triple,
/// applied per selected node by the caller.
/// </summary>
public sealed class TerrainLightBindings
{
    /// <summary>The <c>TaskType</c> the triple is declared under.</summary>
    public const string TaskType = "TerrainLightMap";
    private static readonly ConditionalWeakTable<TerrainData, TerrainLightBindings> Bindings = new();
    private static readonly TerrainLightBindings Empty = new([], 0, PlaceholderRamp());

    private readonly Entry[] _entries;
    private readonly Bgra32[] _ramp;

    private TerrainLightBindings(
        Entry[] entries,
        int skipped,
        Bgra32[] ramp)
    {
        _entries = entries;
        Entries = new ReadOnlyCollection<Entry>(entries);
        Skipped = skipped;
        _ramp = ramp;
    }

    /// <summary>The resolved triples, finest first — the runtime's LIFO stack order.</summary>
    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>Triples that could not be resolved (missing/unsized/unloaded page) — the runtime skips them.</summary>
    public int Skipped { get; }

    /// <summary>The 256-texel <c>lightBlendTexture</c> ramp: <c>sun * t + ambient * 255</c>.</summary>
    public ReadOnlySpan<Bgra32> Ramp => _ramp;

    /// <summary>True when no node has a blend — the backend is still a debug assignment.</summary>
    public bool IsEmpty => _entries.Length == 0;

    /// <summary>Binds to <paramref name="levelRoot"/>, panning its task tree once (no polling).</summary>
    /// <param name="terrain">The loaded model whose pages the triples may name.</param>
    /// <param name="levelRoot">The level root; <c>Descendants()</c> — never <c>Children</c>.</param>
    public static TerrainLightBindings Bind(TerrainData terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);
        var bindings = Build(terrain, levelRoot);
        // Remove before Add is needed because ConditionalWeakTable.Add throws on an existing key;
        // rebinding replaces the previous bindings.
        Bindings.Remove(terrain);
        Bindings.Add(terrain, bindings);
        return bindings;
    }

    /// <summary>Gets the current bindings for a loaded terrain; empty otherwise.</summary>
    /// <param name="terrain">The loaded terrain model.</param>
    /// <returns>The published bindings, or the empty singleton.</returns>
    public static TerrainLightBindings For(TerrainData terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        // Unbound terrain shares one empty instance instead of allocating a new one.
        return Bindings.TryGetValue(terrain, out var bindings) ? bindings : Empty;
    }

    /// <summary>Builds the bindings from the level's <c>TerrainLightMap</c>-typed tasks.</summary>
    /// <param name="terrain">The loaded model whose pages the triples may name.</param>
    /// <param name="levelRoot">The level root.</param>
    /// <returns>The bindings; the placeholder ramp and no entries when the level declares neither tasks nor a colour table.</returns>
    public static TerrainLightBindings Build(TerrainData terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);
        var entries = new List<Entry>();
        var skipped = 0;
        var pages = terrain.Lightmaps;
        // Without loaded lightmap pages, no tasks are scanned and Skipped stays 0, but the ramp is
        // still built from the level.
        if (pages is not null)
        {
            foreach (var task in levelRoot.Descendants())
            {
                if (task is DeclaredTask declared
                    && string.Equals(declared.Type.Name, TaskType, StringComparison.Ordinal)
                    && WorldScene.TryGetPosition(declared, out var position)
                    && TryCreate(
                        pages,
                        new Vector3d(position.X * 4096d, position.Y * 4096d, 0),
                        DeclaredTaskValues.IntStrict(declared, "Level", -1),
                        DeclaredTaskValues.IntStrict(declared, "Size", -1),
                        DeclaredTaskValues.IntStrict(declared, "TextureIndex", -1),
                        out var entry)
                    && entry is not null)
                {
                    entries.Add(entry);
                }
                else if (task is DeclaredTask other
                    && string.Equals(other.Type.Name, TaskType, StringComparison.Ordinal))
                {
                    skipped++;
                }
            }
        }

        // Finest first: the runtime iterates a LIFO stack.
        entries = [.. entries.OrderByDescending(static e => e.Level)];
        return new TerrainLightBindings(entries.ToArray(), skipped, RampFor(levelRoot));
    }

    /// <summary>Builds the 256-texel ramp the runtime writes, from the level's own colours.</summary>
    /// <param name="sun">The winning keyframe's <c>Colour terrain</c>.</param>
    /// <param name="ambient">The keyframe's <c>Ambient color terrain</c>.</param>
    /// <returns>The ramp: opaque from index 1, index 0 transparent (index 0 addresses the unlit pixel).</returns>
    public static Bgra32[] RampFrom(Vector3f sun, Vector3f ambient)
    {
        static byte Channel(float c, float d, int index) =>
            (byte)Math.Clamp((int)((c * index) + (d * 255f)), 0, 255);

        var ramp = new Bgra32[256];
        for (var i = 0; i < ramp.Length; i++)
        {
            // Bgra32 takes blue first, so Z feeds blue and X feeds red.
            ramp[i] = new Bgra32(
                Channel(sun.Z, ambient.Z, i),
                Channel(sun.Y, ambient.Y, i),
                Channel(sun.X, ambient.X, i),
                i == 0 ? (byte)0 : (byte)255);
        }

        return ramp;
    }

    /// <summary>Resolves the binding in force at a chunk — finest first, the runtime's own order.</summary>
    /// <param name="chunk">The field chunk being rendered.</param>
    /// <returns>The binding, or <see langword="default"/> (unbound) when no node reaches it.</returns>
    public TerrainLightBinding Resolve(in TerrainChunk chunk)
    {
        // Only nodes at least as big as the chunk are candidates; the first node containing the
        // chunk's position wins — the smallest such node, as the runtime's own search does.
        foreach (var entry in _entries)
        {
            // A larger LodExponent means a coarser chunk, so only entries at a level no finer than
            // the chunk are considered. Because entries are sorted finest first, the first match
            // is the smallest containing node.
            if (chunk.LodExponent >= entry.Level && entry.Contains(chunk.Position))
            {
                return entry.Binding;
            }
        }

        // The default binding has InverseSpan 0, so IsBound reports it as unbound.
        return default;
    }

    /// <summary>
    /// The level's ambient, for the ramp's ambient endpoint.
    /// The keyframe with the earliest <c>Time</c> wins.
    /// </summary>
    /// <param name="levelRoot">The level root.</param>
    /// <returns>The ambient, or <see langword="default"/> (black) when no keyframe declares one.</returns>
    public static Vector3f TerrainAmbient(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        GameTask? earliest = null;
        var earliestTime = float.MaxValue;
        foreach (var task in levelRoot.Descendants())
        {
            if (string.Equals(task.Type.Name, "GlobalLightKeyframe", StringComparison.Ordinal)
                && task.TryGetScriptValue("Time", out var time) && time is float t && t < earliestTime)
            {
                earliest = task;
                earliestTime = t;
            }
        }

        // Only the earliest keyframe is checked for an ambient colour; if that keyframe lacks one,
        // the result is black even when later keyframes declare an ambient.
        return earliest is not null
            && earliest.TryGetScriptValue("Ambient color terrain", out var value) && value is Vector3f ambient
                ? ambient
                : default;
    }

    /// <summary>
    /// Without directional light settings, the ramp falls back to a red-only grey-scale ramp,
    /// regardless of the ambient.
    /// </summary>
    private static Bgra32[] RampFor(GameTask levelRoot) =>
        DirectionalLightSettings.TryRead(levelRoot, out var settings)
            ? RampFrom(settings.Colour, TerrainAmbient(levelRoot))
            : PlaceholderRamp();

    private static Bgra32[] PlaceholderRamp()
    {
        var ramp = new Bgra32[256];
        for (var i = 0; i < ramp.Length; i++)
        {
            // The placeholder ramp fills only the red channel (the third Bgra32 argument) with the
            // index, and index 0 stays transparent, as in RampFrom.
            ramp[i] = new Bgra32(0, 0, (byte)i, i == 0 ? (byte)0 : (byte)255);
        }

        return ramp;
    }

    private static bool TryCreate(TerrainLightmaps pages, Vector3d position, int level, int size, int page, out Entry? entry)
    {
        entry = null;
        // Size must be a power of two from 8 to 256, and the page must exist and be non-empty. Any
        // other triple is rejected and counted as skipped by Build.
        if (level is < 0 or > 30
            || size is < 8 or > 256
            || !int.IsPow2(size)
            || page < 0
            || page >= pages.Pages.Count
            || pages.Pages[page].IsEmpty)
        {
            return false;
        }

        // Span is twice the level-0 half-size shifted down by level: level 0 gives 2^31 and level
        // 10 gives 2^21 = 2097152. The level check above keeps the shift within 0..30.
        var span = 2L * ((1 << 30) >> level);
        // Because span is a power of two, ANDing with -span rounds down to the node's minimum
        // corner, which also works for negative coordinates. With span 2097152, x = 3000000 gives
        // 2097152.
        var minX = (long)position.X & -span;
        var minY = (long)position.Y & -span;
        // HalfTexel is 0.5 / size, so a 256-texel page gets 0.001953125.
        entry = new Entry(level, page, new TerrainLightBinding(page, minX, minY, 1d / span, 0.5 / size));
        return true;
    }

    /// <summary>One resolved <c>TerrainLightMap</c> triple.</summary>
    /// <param name="Level">The octree level; the node spans <c>2 * Octree[0] &gt;&gt; Level</c>.</param>
    /// <param name="Page">The <see cref="TerrainLightBinding.Page"/>'s <c>DataSet[*]</c> ordinal.</param>
    /// <param name="Binding">The bound page.</param>
    public sealed record Entry(int Level, int Page, TerrainLightBinding Binding)
    {
        /// <summary>The node span in world units at this entry's level.</summary>
        public long Span => 2L * ((1 << 30) >> Level);

        /// <summary>True when <paramref name="point"/> lies inside the node's world-space box.</summary>
        public bool Contains(Vector3d point) =>
            point.X >= Binding.MinX && point.X < Binding.MinX + Span
            && point.Y >= Binding.MinY && point.Y < Binding.MinY + Span;
    }
}

/// <summary>A resolved covering page: <c>u = (x - MinX) * InverseSpan + HalfTexel</c>, and the same for <c>v</c>.</summary>
/// <param name="Page">The <c>TerrainData.Lightmaps.Pages</c> ordinal.</param>
/// <param name="MinX">The node's world minimum X.</param>
/// <param name="MinY">The node's world minimum Y.</param>
/// <param name="InverseSpan">The node span's reciprocal in world units.</param>
/// <param name="HalfTexel">Half a texel, for the runtime's -0.5 texel offset.</param>
public readonly record struct TerrainLightBinding(int Page, long MinX, long MinY, double InverseSpan, double HalfTexel)
{
    /// <summary>True when the binding covers world space; the default value projects garbage and never reaches the ramp.</summary>
    public bool IsBound => InverseSpan > 0;

    /// <summary>Projects a world XY onto the covering page's atlas period.</summary>
    public (double U, double V) Project(double x, double y) =>
        ((x - MinX) * InverseSpan + HalfTexel, (y - MinY) * InverseSpan + HalfTexel);
}
