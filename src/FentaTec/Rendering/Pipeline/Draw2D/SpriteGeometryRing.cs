/*
 * Stages 2D geometry per frame in flight, so a frame's draws can be appended while another frame's
 * buffers are still in use. Each frame index owns one Ring holding CPU arrays and GPU vertex and
 * index buffers of the same capacity. A frame calls Reset, then Append once per draw, using the
 * returned offsets in its indexed draw, then Flush to upload the filled prefix.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// Frames-in-flight geometry buffers for the 2D pass.
///
/// Each frame keeps its own CPU-side arrays and its own pair of buffers; draws append to the arrays,
/// and Flush uploads what was appended.
/// </summary>
public sealed class SpriteGeometryRing : IDisposable
{
    /// <summary>The most vertices and indices one frame can draw. Vertices use 20 bytes and indices
    /// 2; the ring therefore costs (131072 × 20) + (262144 × 2) bytes = 3 MiB per frame in flight.</summary>
    public const int VertexCapacity = 131_072;
    public const int IndexCapacity = 262_144;

    private readonly Ring[] _rings;
    private bool _disposed;

    public SpriteGeometryRing(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        // At least one ring is required; frame indices passed to the other methods are used
        // directly as array indices, so one outside 0 to FramesInFlight - 1 throws
        // IndexOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);

        _rings = new Ring[framesInFlight];
        for (var frame = 0; frame < framesInFlight; frame++)
        {
            _rings[frame] = new Ring(device, frame);
        }
    }

    public int FramesInFlight => _rings.Length;

    public void Reset(int frameIndex) => _rings[frameIndex].Reset();

    public IRhiBuffer VertexBuffer(int frameIndex) => _rings[frameIndex].Vertices;

    public IRhiBuffer IndexBuffer(int frameIndex) => _rings[frameIndex].Indices;

    public void Append(
        int frameIndex, ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices,
        out int baseVertex, out int firstIndex) =>
        _rings[frameIndex].Append(vertices, indices, out baseVertex, out firstIndex);

    public void Flush(IRhiDevice device, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(device);
        _rings[frameIndex].Flush(device);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        foreach (var ring in _rings)
        {
            ring.Dispose();
        }
    }

    private sealed class Ring : IDisposable
    {
        private readonly Vertex2D[] _vertices;
        private readonly ushort[] _indices;
        private int _vertexCount;
        private int _indexCount;

        public Ring(IRhiDevice device, int frame)
        {
            _vertices = new Vertex2D[VertexCapacity];
            _indices = new ushort[IndexCapacity];
            // Both buffers are created at full capacity up front, so appends never reallocate; the
            // frame index in the label tells the rings apart.
            Vertices = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)(VertexCapacity * Vertex2D.Size),
                RhiBufferUsage.Vertex | RhiBufferUsage.CopyDestination,
                $"sprite2d-vertices-{frame}"));
            Indices = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)(IndexCapacity * sizeof(ushort)),
                RhiBufferUsage.Index | RhiBufferUsage.CopyDestination,
                $"sprite2d-indices-{frame}"));
        }

        public IRhiBuffer Vertices { get; }
        public IRhiBuffer Indices { get; }

        /// <summary>
        /// Only the counts are cleared; old array contents stay and are overwritten by later
        /// appends.
        /// </summary>
        public void Reset()
        {
            _vertexCount = 0;
            _indexCount = 0;
        }

        public void Append(
            ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices,
            out int baseVertex, out int firstIndex)
        {
            // The check runs before any copy, so a rejected append leaves the ring unchanged. With
            // 131000 vertices stored, appending 100 gives 131100 > 131072 and throws.
            if (_vertexCount + vertices.Length > VertexCapacity
                || _indexCount + indices.Length > IndexCapacity)
            {
                throw new GraphicsDeviceException("The 2D geometry ring is full; a single frame drew more than it is sized for.");
            }

            // The offsets are the counts before this append. After a draw of 4 vertices and 6
            // indices, the next draw gets baseVertex 4 and firstIndex 6, so its own indices can
            // stay zero-based.
            baseVertex = _vertexCount;
            firstIndex = _indexCount;
            vertices.CopyTo(_vertices.AsSpan(_vertexCount));
            indices.CopyTo(_indices.AsSpan(_indexCount));
            _vertexCount += vertices.Length;
            _indexCount += indices.Length;
        }

        public void Flush(IRhiDevice device)
        {
            // With no vertices appended, both uploads are skipped.
            if (_vertexCount == 0)
            {
                return;
            }
            RhiDeviceWrites.WriteBuffer(device, Vertices, offset: 0,
                data: _vertices.AsSpan(0, _vertexCount));
            // The index count is rounded up to even so the uploaded byte length is a multiple of
            // four: 9 indices upload as 10, or 20 bytes. IndexCapacity is even, so the rounded
            // count never exceeds the array.
            var uploadedIndices = (_indexCount + 1) & ~1;
            RhiDeviceWrites.WriteBuffer(device, Indices, offset: 0,
                data: _indices.AsSpan(0, uploadedIndices));
        }

        public void Dispose()
        {
            Vertices.Dispose();
            Indices.Dispose();
        }
    }
}
