using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// Everything device-resident that a traced scene is made of, with one frame's
/// rebuild recordable in place. Owns the scratch, the BLASes and the TLAS so the
/// world's publishers end up feeding one lifetime instead of four.
///
/// <para>
/// Lifetimes are frames, not operations. A retired acceleration structure is
/// released only once the frame that could still read it has completed.
/// </para>
/// </summary>
internal sealed class RayTracingScene : IDisposable
{
    /// <summary>How many frame retirements pass between a pool buffer's last use
    /// and its reuse. Only the frame index is known — the submission that recorded
    /// uses of it is not yet complete, and on the CPU may never be — so reuse has
    /// to lag by enough of the in-flight window that they are.</summary>
    private const ulong RetireSafetyFrames = 3;

    private readonly IRhiAccelerationStructures _structures;
    private readonly List<BottomLevelStructure> _geometries = [];
    private readonly List<BottomLevelStructure> _pendingBuilds = [];
    private readonly ScratchBuffer _scratch;
    private readonly List<(ulong Frame, IDisposable Structure)> _retiring = [];
    private readonly List<BottomLevelStructure> _pendingRetire = [];
    private readonly TopLevelStructure _topLevel;
    private readonly List<RhiBottomLevelBuild> _builds = [];
    private bool _disposed;

    public RayTracingScene(IRhiDevice device, IRhiAccelerationStructures structures, int instanceCapacity)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(structures);

        _structures = structures;
        _scratch = new ScratchBuffer(device, structures.ScratchAlignment);
        _topLevel = new TopLevelStructure(device, structures, instanceCapacity);
    }

    public IRhiAccelerationStructure TopLevel => _topLevel.Structure;

    /// <summary>
    /// Both conditions must hold: a built TLAS and at least one instance.
    /// </summary>
    public bool IsReady => _topLevel.Structure != null && _topLevel.InstanceCount > 0;

    public int GeometryCount => _geometries.Count;

    /// <summary>BLAS, top-level and scratch resources this scene currently owns;
    /// scratch counts only what pooled buffers actually hold.</summary>
    public (ulong Geometry, ulong TopLevel, ulong Scratch) Memory
    {
        get
        {
            ulong geometry = 0;
            // Only live geometry counts here. Structures waiting for retirement still hold memory
            // but are not included.
            foreach (var structure in _geometries)
                geometry += structure.StructureSize;

            return (geometry, _topLevel.PooledBytes, _scratch.PooledBytes);
        }
    }

    public int InstanceCount => _topLevel.InstanceCount;

    /// <summary>Runs once per top-level build, after every BLAS build of the same
    /// recording is described, before the top-level build itself. The world decides
    /// per frame and uploads its descriptor buffer here — the write must observe this
    /// frame's builds and precede every ray that reads it.</summary>
    public Action? BeforeTopLevelBuild { get; set; }

    public BottomLevelStructure AddGeometry(
        IReadOnlyList<RhiTriangleGeometry> geometries,
        bool allowUpdate = false)
    {
        // New structures are always queued, so the next RecordUpdate builds them.
        var structure = new BottomLevelStructure(_structures, geometries, allowUpdate);
        _geometries.Add(structure);
        _pendingBuilds.Add(structure);
        return structure;
    }

    /// <summary>Marks the gathered vertices as changed, so the next update still builds
    /// the structure — or refits it, when that is possible and the flag allows it.</summary>
    public void Invalidate(BottomLevelStructure structure)
    {
        ArgumentNullException.ThrowIfNull(structure);

        // The check keeps a structure from being built twice in one recording when it is
        // invalidated more than once.
        if (!_pendingBuilds.Contains(structure))
            _pendingBuilds.Add(structure);
    }

    /// <summary>Drops a structure whose gathered vertices went away. It can still be
    /// read by rays already flown, so it is kept alive until a later frame's
    /// retirement.</summary>
    public void RetireStructure(BottomLevelStructure structure)
    {
        ArgumentNullException.ThrowIfNull(structure);

        // Taken off the pending list so no build is recorded for a structure that is going away.
        _geometries.Remove(structure);
        _pendingBuilds.Remove(structure);
        _pendingRetire.Add(structure);
    }

    public void SetInstances(ReadOnlySpan<RhiAccelerationInstance> instances) =>
        _topLevel.SetInstances(instances);

    /// <summary>
    /// Records anything that changed since the last update: only structures whose
    /// vertices were invalidated are built, followed by the top-level structure.
    /// </summary>
    /// <remarks>
    /// Reclaims only structures whose retirement frame has completed, not this one's.
    /// The command list just recorded has not been submitted, so reclaiming its
    /// scratch would let a second build in the same list write it while the first
    /// is still traversing it.
    /// </remarks>
    public void RecordUpdate(
        IRhiCommandEncoder encoder,
        SubmissionClock clock,
        RhiTimestampWrites? timestamps = null)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(clock);

        var frame = clock.Frame;
        var completed = clock.CompletedFrame;

        // Reclaiming runs first, against frames already completed, before this frame's retirements
        // are queued.
        RetireCompleted(completed);

        // Example: a structure retired while recording frame 10 is disposed once CompletedFrame
        // reaches 13.
        var safeFrame = frame + RetireSafetyFrames;
        foreach (var structure in _pendingRetire)
            _retiring.Add((safeFrame, structure));
        _pendingRetire.Clear();

        var alignment = _structures.ScratchAlignment;
        // Each size is aligned on its own, matching the aligned offsets Allocate hands out. The
        // sum therefore covers every range plus its padding.
        var needed = ScratchBuffer.Align(_topLevel.BuildScratchSize, alignment);
        foreach (var structure in _pendingBuilds)
            needed += ScratchBuffer.Align(structure.ScratchSize, alignment);

        // Opened once for the whole recording, or a second BeginBatch would open
        // onto whatever headroom this does not ask for.
        _scratch.BeginBatch(needed, frame, completed);

        // Ranges must be allocated in the same order and with the same sizes that were summed into
        // needed, or Allocate throws.
        _builds.Clear();
        foreach (var structure in _pendingBuilds)
            _builds.Add(structure.DescribeBuild(_scratch.Allocate(structure.ScratchSize)));
        _pendingBuilds.Clear();

        BeforeTopLevelBuild?.Invoke();
        // The TLAS range comes last, after every BLAS range in the same buffer.
        var topLevelBuild = _topLevel.DescribeBuild(_scratch.Allocate(_topLevel.BuildScratchSize), frame, completed);
        encoder.BuildAccelerationStructures(
            CollectionsMarshal.AsSpan(_builds),
            topLevelBuild,
            timestamps);
        // The list is cleared so it keeps no build descriptions between recordings.
        _builds.Clear();
    }

    /// <summary>
    /// Empties the scene, disposing every structure it holds at once, including
    /// those still waiting for retirement.
    /// </summary>
    public void Clear()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        DisposeAll();
        // The default span empties the instance list, so IsReady is false until SetInstances is
        // called again.
        _topLevel.SetInstances(default);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        DisposeAll();
        // The top level and the scratch pool are disposed only here; Clear keeps both for reuse.
        _topLevel.Dispose();
        _scratch.Dispose();
    }

    private void DisposeAll()
    {
        // The retirement frame is ignored here: everything is disposed at once.
        foreach (var (_, structure) in _retiring)
            structure.Dispose();
        _retiring.Clear();

        foreach (var structure in _pendingRetire)
            structure.Dispose();
        _pendingRetire.Clear();

        foreach (var structure in _geometries)
            structure.Dispose();
        _geometries.Clear();
        _pendingBuilds.Clear();
    }

    private void RetireCompleted(ulong completedFrame)
    {
        // The loop runs backwards so RemoveAt does not skip the next entry.
        for (var i = _retiring.Count - 1; i >= 0; i--)
        {
            var (frame, structure) = _retiring[i];
            if (frame > completedFrame)
                continue;

            structure.Dispose();
            _retiring.RemoveAt(i);
        }
    }
}
