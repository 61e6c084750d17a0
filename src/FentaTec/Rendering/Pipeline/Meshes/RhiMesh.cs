using FentaTec.Core.Graphics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Meshes;

/// <summary>The renderer's mesh: a vertex buffer and an index buffer, sized exactly, with the
/// index count a draw uses kept apart from the buffer's capacity.</summary>
public sealed class RhiMesh : IDisposable
{
    /// <summary>How many frames after it was last bound a pose slot still counts as in use;
    /// <see cref="ChoosePoseSlot"/> only reuses a slot once that many frames have passed.</summary>
    public const int MaxFramesInFlight = 2;

    // The pose ring's length: four slots by default; FENTATEC_VK_POSE_RING overrides the count
    // (2..8). A change that finds no free slot writes the one released soonest and is counted
    // by PoseWriteHazards.
    public static readonly int PoseRingLength = ResolvePoseRingLength();

    // Times a pose change had no free ring slot (every slot still bound by an in-flight
    // frame) and was written anyway.
    private static long _poseWriteHazards;

    private readonly IRhiDevice _device;
    // The buffer the mesh wrote first: the whole mesh of a static mesh and a storage mesh, and the
    // rest pose slot 0 of an animated one.
    private readonly IRhiBuffer _vertices;
    private readonly IRhiBuffer _indexes;
    // The animated mesh's vertex buffers, PoseRingLength of them: updates land on slots
    // the GPU is not reading any more, rather than waiting on one buffer.
    private readonly IRhiBuffer[]? _poseRing;
    private readonly ulong[]? _poseSlotLastBoundFrame;
    // The CPU's copy of the index buffer: a storage mesh writes its 16-bit indices in place, and an
    // in-place write must be a whole four-byte unit.
    private readonly ushort[]? _indexShadow;
    private int _frontSlot;
    private int _previousSlot;
    private bool _disposed;

    private RhiMesh(
        IRhiDevice device,
        int vertexCapacity,
        int indexCapacity,
        bool animated,
        bool storage,
        string label)
    {
        _device = device;
        VertexCapacity = vertexCapacity;
        IndexCapacity = indexCapacity;
        Animated = animated;
        Storage = storage;
        Label = label;

        // Rounds an odd index count up to even so the buffer is a whole number of four-byte units;
        // 5 indices get a 6-entry buffer, 12 bytes rather than 10.
        int indexCount = indexCapacity + (indexCapacity % 2);
        _indexShadow = storage ? new ushort[indexCount] : null;
        _vertices = CreateVertexBuffer(device, vertexCapacity, label);
        _indexes = device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)indexCount * sizeof(ushort),
            RhiBufferUsage.Index | RhiBufferUsage.CopyDestination,
            label + ".indices"));
        if (!animated)
        {
            return;
        }

        _poseRing = new IRhiBuffer[PoseRingLength];
        // Slot 0 reuses the first vertex buffer; Dispose skips it in the ring loop and frees it
        // once through _vertices.
        _poseRing[0] = _vertices;
        for (int i = 1; i < _poseRing.Length; i++)
        {
            _poseRing[i] = CreateVertexBuffer(device, vertexCapacity, $"{label}.pose{i}");
        }
        _poseSlotLastBoundFrame = new ulong[_poseRing.Length];
        _frontSlot = 0;
        // Starts as the last slot so the first update's search, beginning at slot 1, does not
        // start on the previous pose.
        _previousSlot = _poseRing.Length - 1;
    }

    /// <summary>How many pose changes, across all meshes, found no free ring slot.</summary>
    public static long PoseWriteHazards => Interlocked.Read(ref _poseWriteHazards);

    public string Label { get; }
    public int VertexCapacity { get; }
    public int IndexCapacity { get; }

    /// <summary>What is actually drawn, out of the capacity: a storage mesh and a range-uploaded
    /// mesh both change this independently of the buffers' sizes.</summary>
    public int DrawableIndexCount { get; private set; }

    /// <summary>Whether <see cref="UpdateVertices"/> may replace the mesh's geometry.</summary>
    public bool Animated { get; }

    /// <summary>Whether <see cref="UploadRange"/> may grow what is drawn from a fixed
    /// pair of buffers.</summary>
    public bool Storage { get; }

    /// <summary>Bumped whenever geometry changes, so a recorded command list can tell whether it
    /// still describes this mesh.</summary>
    public int ContentVersion { get; private set; }

    /// <summary>The buffer to read from this frame: the ring slot the last pose change wrote, or
    /// the only vertex buffer of a mesh that is not animated.</summary>
    public IRhiBuffer VertexBuffer => _poseRing is null ? _vertices : _poseRing[_frontSlot];

    /// <summary>The pose this mesh replaced: a submission issued just before a change still reads
    /// the geometry it was recorded against from here, because the change wrote another slot of
    /// the ring rather than the buffer that submission named.</summary>
    public IRhiBuffer PreviousVertexBuffer => _poseRing is null ? _vertices : _poseRing[_previousSlot];
    public IRhiBuffer IndexBuffer => _indexes;

    /// <summary>A static mesh: uploaded once, whole, before it is first drawn.</summary>
    public static RhiMesh CreateStatic(
        IRhiDevice device,
        ReadOnlySpan<Vertex3D> vertices,
        ReadOnlySpan<ushort> indices,
        string label = "mesh")
    {
        ArgumentNullException.ThrowIfNull(device);

        var mesh = new RhiMesh(device, vertices.Length, indices.Length, animated: false, storage: false, label);
        device.WriteBuffer(mesh._vertices, 0, vertices);
        device.WriteBuffer(mesh._indexes, 0, PadToPair(indices));
        // The drawn count is the caller's length, not the padded one, so the pad index is never
        // drawn.
        mesh.DrawableIndexCount = indices.Length;
        mesh.ContentVersion = 1;
        return mesh;
    }

    /// <summary>A mesh whose geometry the CPU rewrites between frames, kept as a ring of vertex
    /// buffers so a rewrite updates one the GPU is not reading.</summary>
    public static RhiMesh CreateAnimated(
        IRhiDevice device,
        ReadOnlySpan<Vertex3D> vertices,
        ReadOnlySpan<ushort> indices,
        string label = "mesh")
    {
        ArgumentNullException.ThrowIfNull(device);

        var mesh = new RhiMesh(device, vertices.Length, indices.Length, animated: true, storage: false, label);
        // Every slot gets the initial pose, so whichever slot a later update leaves as previous
        // holds valid geometry.
        foreach (IRhiBuffer pose in mesh._poseRing!)
        {
            device.WriteBuffer(pose, 0, vertices);
        }
        device.WriteBuffer(mesh._indexes, 0, PadToPair(indices));
        mesh.DrawableIndexCount = indices.Length;
        mesh.ContentVersion = 1;
        return mesh;
    }

    /// <summary>A mesh of fixed capacity whose geometry is written in ranges through
    /// <see cref="UploadRange"/>.</summary>
    public static RhiMesh CreateStorage(
        IRhiDevice device,
        int vertexCapacity,
        int indexCapacity,
        string label = "mesh")
    {
        ArgumentNullException.ThrowIfNull(device);

        // A storage mesh starts with nothing drawable and ContentVersion 0 until the first
        // UploadRange.
        return new RhiMesh(device, vertexCapacity, indexCapacity, animated: false, storage: true, label);
    }

    /// <summary>Writes new geometry for an animated mesh. The vertex data goes into a ring slot
    /// no in-flight frame is reading, which then becomes the mesh's vertex buffer. The vertex
    /// count may shrink but never grow.</summary>
    public void UpdateVertices(ReadOnlySpan<Vertex3D> vertices, ulong frameCounter)
    {
        if (!Animated)
        {
            throw new GraphicsDeviceException("Only an animated mesh can have its vertices replaced.");
        }
        if (vertices.Length > VertexCapacity)
        {
            throw new GraphicsDeviceException(
                $"An animated mesh holds {VertexCapacity} vertices but got {vertices.Length}.");
        }
        // An empty update leaves the front slot and ContentVersion as they were, so no ring slot
        // is consumed.
        if (vertices.IsEmpty)
        {
            return;
        }

        int slot = ChoosePoseSlot(frameCounter);
        _device.WriteBuffer(_poseRing![slot], 0, vertices);
        // The replaced front slot becomes the previous pose, and MarkPoseSlotsBound then protects
        // both from the next write.
        _previousSlot = _frontSlot;
        _frontSlot = slot;
        ContentVersion++;
    }

    /// <summary>Writes a range of a storage mesh's geometry: one object's vertices and indices
    /// into the shared buffers.</summary>
    public void UploadRange(
        int vertexOffset,
        ReadOnlySpan<Vertex3D> vertices,
        int indexOffset,
        ReadOnlySpan<ushort> indices)
    {
        // Offsets and lengths are checked against the capacities before anything is written, so a
        // bad range leaves buffers and shadow untouched.
        if (vertexOffset < 0 || vertexOffset + vertices.Length > VertexCapacity)
        {
            throw new GraphicsDeviceException("A vertex range runs past the storage mesh's capacity.");
        }
        if (indexOffset < 0 || indexOffset + indices.Length > IndexCapacity)
        {
            throw new GraphicsDeviceException("An index range runs past the storage mesh's capacity.");
        }

        if (!vertices.IsEmpty)
        {
            _device.WriteBuffer(
                _vertices,
                (ulong)vertexOffset * 48,
                vertices);
        }
        if (!indices.IsEmpty)
        {
            WriteIndicesAt(indexOffset, indices);
        }

        // Only grows: a range written below the current end never shrinks what is drawn, so ranges
        // may arrive in any order.
        DrawableIndexCount = Math.Max(DrawableIndexCount, indexOffset + indices.Length);
        ContentVersion++;
    }

    /// <summary>Records that the frame with <paramref name="frameCounter"/> draws this mesh: the
    /// current and the previous pose slot both count as bound by it, so neither is chosen for the
    /// next pose while that frame may still be in flight.</summary>
    public void MarkPoseSlotsBound(ulong frameCounter)
    {
        if (_poseSlotLastBoundFrame is null)
        {
            return;
        }

        // Stores frameCounter + 1 so that a slot bound in frame 0 is not mistaken for the
        // never-bound value of zero.
        _poseSlotLastBoundFrame[_frontSlot] = frameCounter + 1;
        _poseSlotLastBoundFrame[_previousSlot] = frameCounter + 1;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _indexes.Dispose();
        if (_poseRing is not null)
        {
            // Slot 0 is _vertices, handed to the ring in the constructor.
            for (int i = 1; i < _poseRing.Length; i++)
            {
                _poseRing[i].Dispose();
            }
        }
        _vertices.Dispose();
    }

    // The ring's default is four slots. FENTATEC_VK_POSE_RING overrides it; a value outside 2..8
    // falls back to the default rather than refuse to start.
    private static int ResolvePoseRingLength()
    {
        const string variable = "FENTATEC_VK_POSE_RING";
        // A missing or unparsable variable also yields the default of four.
        return int.TryParse(Environment.GetEnvironmentVariable(variable), out int value) &&
               value is >= 2 and <= 8
            ? value
            : 4;
    }

    private static IRhiBuffer CreateVertexBuffer(IRhiDevice device, int capacity, string label)
        => device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)capacity * 48,
            RhiBufferUsage.Vertex | RhiBufferUsage.CopyDestination,
            label));

    // `CopyBufferToBuffer` moves whole 4-byte units, so an index buffer is padded to an even
    // count; the pad index is never drawn.
    private static ReadOnlySpan<ushort> PadToPair(ReadOnlySpan<ushort> indices)
    {
        if (indices.Length % 2 == 0)
        {
            return indices;
        }
        var padded = new ushort[indices.Length + 1];
        indices.CopyTo(padded);
        return padded;
    }

    // An update may rewrite any ring slot but the one being drawn, and prefers one that was never
    // bound or whose last binding frame is at least MaxFramesInFlight frames old. When every other
    // slot is still in use, the write goes to the one bound longest ago and the hazard is counted.
    private int ChoosePoseSlot(ulong frameCounter)
    {
        IRhiBuffer[] ring = _poseRing!;
        ulong[] lastBound = _poseSlotLastBoundFrame!;
        int stalest = -1;
        // Walks the ring starting just after the front slot, so free slots are tried in ring
        // order; offset equal to the length lands back on the front slot and is skipped.
        for (int offset = 1; offset <= ring.Length; offset++)
        {
            int slot = (_frontSlot + offset) % ring.Length;
            if (slot == _frontSlot)
            {
                continue;
            }
            // A slot bound for frame N stores N+1; with MaxFramesInFlight 2 it is free again once
            // frameCounter reaches N+1. Zero marks a slot never bound.
            if (lastBound[slot] == 0 || lastBound[slot] + MaxFramesInFlight <= frameCounter + 1)
            {
                return slot;
            }
            if (stalest < 0 || lastBound[slot] < lastBound[stalest])
            {
                stalest = slot;
            }
        }

        Interlocked.Increment(ref _poseWriteHazards);
        // Only reached when no other slot is free; the least recently bound slot is overwritten
        // even though a frame may still read it.
        return stalest;
    }

    // The index buffer moves whole four-byte units: a sub-write that starts or ends on an odd
    // index rewrites a unit whole, from the shadow, so an untouched neighbour keeps the
    // contents the last upload gave it.
    private void WriteIndicesAt(int indexOffset, ReadOnlySpan<ushort> indices)
    {
        ushort[] shadow = _indexShadow!;
        // The shadow is updated first so the neighbouring index that shares a four-byte unit is
        // written with its last uploaded value, not zero.
        indices.CopyTo(shadow.AsSpan(indexOffset));

        // Rounds the start down to an even index and the end up, so the write covers whole pairs;
        // offset 3 with 2 indices writes indices 2 through 5 from the shadow.
        int start = indexOffset & ~1;
        // The clamp keeps the rounded-up end within the shadow, whose length is already even.
        int end = Math.Min(shadow.Length, (indexOffset + indices.Length + 1) & ~1);
        _device.WriteBuffer(_indexes, (ulong)start * sizeof(ushort), shadow.AsSpan(start, end - start));
    }
}
