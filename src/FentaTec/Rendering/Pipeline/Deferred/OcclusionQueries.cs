using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using FentaTec.Core.Logging;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// Conservative occlusion queries. A query is visibility evidence, not the destination:
/// a placement whose bounds passed no samples in two consecutive answered frames is hidden
/// until its last answer is older than a few frames.
/// </summary>
[Experimental(DiagnosticCodes.ExperimentalApi)]
[SuppressMessage("Reliability", "IDISP017:Single instance disposed by multiple owners",
    Justification = "This owns its query backend alone.")]
public sealed class OcclusionQueries : IDisposable
{
    /// <summary>Placements per frame-in-flight.</summary>
    public const int PerFrameCapacity = 4096;

    /// <summary>Push-data bytes: one model-view-projection and the padded bounds.</summary>
    public const int PushDataBytes = 96;

    /// <summary>
    /// Device used only to start readbacks after construction; every object created from it is
    /// released in Dispose.
    /// </summary>
    private readonly IRhiDevice _device;
    private readonly IRhiShaderModule _module;
    private readonly IRhiPipelineLayout _layout;
    private readonly IRhiRenderPipeline _pipeline;
    private readonly IRhiQuerySet[] _sets;
    private readonly IRhiBuffer[] _resolved;
    private readonly IRhiBuffer[] _readback;
    /// <summary>
    /// One outstanding mapping per slot; null means no readback was requested for the counts
    /// currently staged there.
    /// </summary>
    private readonly IRhiReadback?[] _pending;
    /// <summary>
    /// Pairs of (query id, index in the slot's query set) issued in that slot, read back once the
    /// slot comes round again.
    /// </summary>
    private readonly List<(uint, int)>[] _issued;   // which queries each slot carries
    /// <summary>
    /// Next free query index in each slot's set; it also gives the count that is resolved and read
    /// back.
    /// </summary>
    private readonly int[] _next;
    private readonly bool[] _blocked;               // an unreadable readback; never issue there
    /// <summary>
    /// Keyed by handle id; ids start at 1 so that 0 stays free for OcclusionQueryHandle.None.
    /// </summary>
    private readonly Dictionary<uint, State> _queries = new();
    private uint _nextId = 1;
    /// <summary>
    /// With StaleFrames 8, an answer given at frame 10 still hides its placement through frame 18
    /// and is ignored from frame 19.
    /// </summary>
    private const long StaleFrames = 8;             // answers older than this are ignored
    private long _frame;
    private int _slot;
    private bool _disposed;

    /// <summary>Creates the query backend for one subpass attachment layout.</summary>
    public OcclusionQueries(IRhiDevice device, int framesInFlight,
        IReadOnlyList<RhiTextureFormat> colourFormats, RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(colourFormats);
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _device = device;
        var definition = ShaderCatalog.GetReflection(ShaderModuleId.OcclusionQuery);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(
            ShaderModuleId.OcclusionQuery, default, "Occlusion"));
        _layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            [], PushDataBytes, RhiShaderStages.Vertex, "Occlusion"));
        _pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            _layout,
            new RhiShaderStage(_module, definition.EntryPointFor(ShaderStage.Vertex).Name,
                ShaderConstants.Declared(definition, Mesh3DConstants.TargetConstants)),
            new RhiShaderStage(_module, definition.EntryPointFor(ShaderStage.Fragment).Name),
            [],
            [.. colourFormats.Select(format =>
                new RhiColorTargetState(format, null, RhiColorWrite.None))],
            new RhiDepthStencilState(depthFormat, false, RhiCompare.LessEqual),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, RhiCullMode.None),
            1, "Occlusion"));
        _sets = new IRhiQuerySet[framesInFlight];
        _resolved = new IRhiBuffer[framesInFlight];
        _readback = new IRhiBuffer[framesInFlight];
        _pending = new IRhiReadback[framesInFlight];
        _issued = new List<(uint, int)>[framesInFlight];
        _next = new int[framesInFlight];
        _blocked = new bool[framesInFlight];
        for (var slot = 0; slot < framesInFlight; slot++)
        {
            // Each slot has its own set, so a frame can record queries while an earlier frame's
            // results are still in flight.
            _sets[slot] = device.CreateQuerySet(new RhiQuerySetDescriptor(
                RhiQueryType.Occlusion, PerFrameCapacity, $"occlusion{slot}"));
            // Eight bytes per query: each resolved answer is read as one 64-bit sample count.
            _resolved[slot] = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)PerFrameCapacity * 8, RhiBufferUsage.QueryResolve | RhiBufferUsage.CopySource,
                $"occlusion{slot}.resolved"));
            _readback[slot] = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)PerFrameCapacity * 8,
                RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, $"occlusion{slot}.readback"));
            _issued[slot] = [];
        }
    }

    /// <summary>The current slot's set; the pass encoder that begins a frame uses it.</summary>
    public IRhiQuerySet CurrentSet => _sets[_slot];

    /// <summary>Registers one placement's query. Its bounds belong with the render item.</summary>
    public OcclusionQueryHandle Create()
    {
        // Ids are never reused; after wrapping past uint.MaxValue an id of 0 would come out as an
        // invalid handle.
        var id = _nextId++;
        // A new query starts neither pending nor hidden, so Visible reports it as visible until it
        // has been answered.
        _queries[id] = default;
        return new OcclusionQueryHandle(id);
    }

    /// <summary>Retires one placement's query.</summary>
    public void Destroy(OcclusionQueryHandle query)
    {
        // Removing the entry is enough; answers that arrive later for this id are skipped because
        // the lookup fails.
        if (query.IsValid) _queries.Remove(query.Id);
    }

    /// <summary>Whether the last fresh answer considered it visible (the first frames are).</summary>
    public bool Visible(OcclusionQueryHandle query) =>
        !query.IsValid || !_queries.TryGetValue(query.Id, out var state) || !state.Hidden
        || _frame - state.AnsweredFrame > StaleFrames;

    /// <summary>
    /// Starts one frame's subpass, after the fence that guards the slot: collects the answers
    /// that slot recorded the last time it was used (<see cref="Visible"/> keeps the last answer).
    /// </summary>
    public void BeginFrame(int slot)
    {
        if (_disposed) return;
        _frame++;
        _slot = slot;
        // The block applies only to the current use of the slot; each BeginFrame decides it again.
        _blocked[slot] = false;
        // Before the slot's indices are reused, its earlier answers must be read or the queries
        // that carried them would lose their result.
        if (_issued[slot].Count > 0 && !ReadSlot(slot))
        {
            // The readback has not landed: issue nothing in this slot and keep the last
            // answers, which expire once stale.
            _blocked[slot] = true;
            return;
        }
        // Clear only after the answers are read, since ReadSlot walks this list to find each
        // query's index.
        _issued[slot].Clear();
        _next[slot] = 0;
    }

    /// <summary>
    /// Issues one placement's query in the current slot. Call inside that query's node:
    /// bounds draw with colour and depth writes off so they neither shade nor touch depth.
    /// </summary>
    public void Issue(IRhiRenderPassEncoder pass, OcclusionQueryHandle query,
        in Matrix4f modelViewProjection, in OcclusionBounds bounds)
    {
        ArgumentNullException.ThrowIfNull(pass);
        var slot = _slot;
        // A pending query is skipped so that it has only one answer in flight; a full slot skips
        // the rest of the frame's placements.
        if (_disposed || _blocked[slot] || !query.IsValid
            || !_queries.TryGetValue(query.Id, out var state)
            || state.Pending || _next[slot] >= PerFrameCapacity)
        {
            return;
        }
        var index = _next[slot]++;
        // 24 floats: a 16-float matrix and then two float4 bounds corners padded with zero w,
        // filling the 96 bytes.
        Span<float> push = stackalloc float[PushDataBytes / 4];
        modelViewProjection.CopyColumnMajorTo(push[..16]);
        push[16] = bounds.Minimum.X; push[17] = bounds.Minimum.Y; push[18] = bounds.Minimum.Z; push[19] = 0;
        push[20] = bounds.Maximum.X; push[21] = bounds.Maximum.Y; push[22] = bounds.Maximum.Z; push[23] = 0;
        pass.SetPipeline(_pipeline);
        pass.SetPushData(MemoryMarshal.AsBytes(push));
        pass.BeginOcclusionQuery(index);
        // 36 vertices, which is 12 triangles for the box; the culling mode is None so every face
        // can pass samples.
        pass.Draw(36, 1, 0, 0);
        pass.EndOcclusionQuery();
        // Marked only once the query has actually been recorded, so skipped placements can still
        // be issued in a later frame.
        _queries[query.Id] = state with { Pending = true };
        _issued[slot].Add((query.Id, index));
    }

    /// <summary>Resolves and stages the frame's results (after the pass encoder has ended).</summary>
    public void ResolveFrame(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        var slot = _slot;
        var count = _next[slot];
        if (_disposed || _blocked[slot] || count <= 0) return;
        // Only the first count entries are resolved and copied, for example 100 queries give 800
        // bytes rather than the whole buffer.
        var bytes = (ulong)count * sizeof(ulong);
        encoder.ResolveQuerySet(_sets[slot], 0, count, _resolved[slot], 0);
        encoder.CopyBufferToBuffer(_resolved[slot], 0, _readback[slot], 0, bytes);
    }

    /// <summary>Starts mapping this frame's counts without blocking this frame.</summary>
    public void RequestReadback()
    {
        var slot = _slot;
        var count = _next[slot];
        // No new readback starts while the slot still has one outstanding, which would otherwise
        // overwrite the pending handle.
        if (_disposed || _blocked[slot] || count <= 0 || _pending[slot] is not null) return;
        _pending[slot] = _device.ReadBuffer(_readback[slot], 0, (ulong)count * sizeof(ulong));
    }

    /// <summary>Reads one slot's settled answers; false while its readback has not landed.</summary>
    private bool ReadSlot(int slot)
    {
        var readback = _pending[slot];
        if (readback is null)
        {
            // No readback was requested: release the queries without an answer.
            ReleaseIssued(slot);
            return true;
        }
        // A zero wait polls without blocking; IsComplete is tested as well in case the wait
        // returns false on a finished readback.
        if (!readback.Wait(TimeSpan.Zero) && !readback.IsComplete) return false;
        var counts = MemoryMarshal.Cast<byte, ulong>(readback.GetData());
        foreach (var (queryId, index) in _issued[slot])
        {
            if (!_queries.TryGetValue(queryId, out var state)) continue;
            // A result shorter than expected clears the pending flag only, keeping the query's
            // previous visibility and its answer frame.
            if (index >= counts.Length)
            {
                _queries[queryId] = state with { Pending = false };
                continue;
            }
            var passed = counts[index] != 0;
            // Any sample that passes resets the run; two empty answers in a row are needed before
            // the placement is treated as hidden.
            var emptyFrames = passed ? 0 : state.EmptyFrames + 1;
            // AnsweredFrame records the frame in which the answer was read, and staleness in
            // Visible is measured from that frame.
            _queries[queryId] = new State(false, !passed && emptyFrames >= 2, emptyFrames, _frame);
        }
        readback.Dispose();
        _pending[slot] = null;
        return true;
    }

    private void ReleaseIssued(int slot)
    {
        foreach (var (queryId, _) in _issued[slot])
        {
            if (_queries.TryGetValue(queryId, out var state))
                _queries[queryId] = state with { Pending = false };
        }
    }

    /// <summary>Releases every query set and readback buffer.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        for (var slot = 0; slot < _sets.Length; slot++)
        {
            // The pending readback is released before the buffer it maps.
            _pending[slot]?.Dispose();
            _readback[slot].Dispose();
            _resolved[slot].Dispose();
            _sets[slot].Dispose();
        }
        _pipeline.Dispose();
        _layout.Dispose();
        _module.Dispose();
    }

    private readonly record struct State(bool Pending, bool Hidden, int EmptyFrames,
        long AnsweredFrame);
}
