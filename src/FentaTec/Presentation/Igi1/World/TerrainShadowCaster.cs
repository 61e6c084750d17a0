using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// Rasterises terrain into the light's shadow atlas.
/// A chunk contributes either its render grid or, when asked, its coarse grid.
/// Chunks are packed into runs of shared vertex and index storage, one mesh per run.
/// The light rebuilds only when the chunks, the camera position or the fade change;
/// otherwise the last committed buffers are replayed.
/// </summary>
internal sealed partial class TerrainShadowCaster : IDisposable
{
    /// <summary>
    /// Three buffer sets rotate, so a commit writes to a slot other than the one last drawn from.
    /// </summary>
    private const int Slots = 3;

    /// <summary>
    /// One run's vertices are addressed by ushort indices, so a run can hold at most 65536
    /// vertices, the full ushort range.
    /// </summary>
    private const int VertexCapacity = 65536;
    private const int IndexCapacity = 262144;

    /// <summary>
    /// Fill only runs across workers when this many chunks are pending :
    /// for a few chunks a thread hop costs more than being sequential.
    /// </summary>
    private const int ParallelThreshold = 256;
    /// <summary>
    /// The calling thread fills the last of the eight ranges itself, so only seven tasks are handed
    /// to the scheduler.
    /// </summary>
    private const int ParallelParts = 8;

    private readonly IGraphicsDevice _device;
    private readonly IWorkScheduler _work;
    /// <summary>
    /// Reused across frames: each holds the task for one of the first seven ranges.
    /// </summary>
    private readonly Task[] _parts = new Task[ParallelParts - 1];
    private readonly Slot[] _slots = new Slot[Slots];
    private readonly List<Pending> _pending = [];
    private readonly List<(int VertexAt, int IndexAt)> _runs = [];

    private Vertex3D[] _vertices = [];
    private ushort[] _indices = [];
    private int _vertexCount;
    private int _indexCount;
    private int _current = -1;
    private bool _committed;
    private bool _disposed;

    /// <summary>
    /// Inputs the committed uploads were built from.
    /// </summary>
    private long _lastHash;

    private Vector3d _lastCamera;

    private float _lastOffset;

    private float _lastSlope;

    private Vector3d _camera;

    private Vector3d _origin;

    private float _offset;

    private float _slope;

    private long _hash;

    public TerrainShadowCaster(IGraphicsDevice device, IWorkScheduler work = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _work = work;
        for (var i = 0; i < Slots; i++)
            _slots[i] = new Slot();
    }

    /// <summary>What the last committed shadow map was rasterised from.</summary>
    public int LastTriangleCount { get; private set; }

    /// <summary>
    /// Start a frame's worth of terrain.
    /// Chunks are appended in scene order, so runs of appended chunks are drawn
    /// one draw call per cascade.
    /// </summary>
    public void Begin(in Vector3d cameraMetres, float fadeOffset, float fadeSlope)
    {
        _pending.Clear();
        _runs.Clear();
        // There is always at least one run, starting at zero, so Add can read the last run without
        // checking.
        _runs.Add((0, 0));
        _vertexCount = 0;
        _indexCount = 0;
        _camera = cameraMetres;
        _offset = fadeOffset;
        _slope = fadeSlope;
        // Any frame gives 17 before its first chunk; with no chunks, Commit returns before the
        // hash is compared.
        _hash = 17;

        // Shared by every chunk : the corner of the camera's 1024-unit tile.
        _origin = new Vector3d(
            Math.Floor(cameraMetres.X / 1024.0) * 1024.0,
            Math.Floor(cameraMetres.Y / 1024.0) * 1024.0,
            Math.Floor(cameraMetres.Z / 1024.0) * 1024.0);
    }

    /// <summary>
    /// The chunk is only recorded here; its vertices are written later by Fill, at the bases worked
    /// out now.
    /// </summary>
    public void Add(in TerrainChunk chunk, TerrainChunkGeometry geometry, bool coarse = false)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        if (geometry.Layers.Length == 0)
            return;

        // Layer 0 carries the same per-vertex heights as the others.
        var source = geometry.Layers[0];
        // The coarse grid is used only when asked for and the geometry has one; otherwise the
        // render grid of layer 0 is used.
        var coarseIndices = coarse ? geometry.Coarse : null;
        var indexCount = coarseIndices is null ? source.IndexCount : coarseIndices.Length;

        var vertexCount = coarseIndices is null ? geometry.VerticesPerPass : geometry.CoarseVertexCount;
        // A chunk with no vertices or less than one triangle adds nothing, not even to the hash.
        if (vertexCount == 0 || indexCount < 3)
            return;

        // A chunk is appended whole, so it never straddles a run.
        // A run breaks before the chunk that would outgrow one.
        var run = _runs[^1];
        // Example: with 60000 vertices in the current run, a chunk of 8000 starts a new run at the
        // running totals. A single chunk larger than a run's capacity still goes into a run of its
        // own.
        if (_vertexCount - run.VertexAt + vertexCount > VertexCapacity
            || _indexCount - run.IndexAt + indexCount > IndexCapacity)
        {
            run = (_vertexCount, _indexCount);
            _runs.Add(run);
        }

        // The hash covers every input a slot's geometry was built from,
        // or a slot would replay stale geometry.
        _hash = _hash * 31 + (long)chunk.Position.X;
        _hash = _hash * 31 + (long)chunk.Position.Y;
        _hash = _hash * 31 + (long)chunk.Position.Z;
        _hash = _hash * 31 + chunk.LodExponent;
        // Identity hash, not content: a new geometry object changes the hash even when its data is
        // the same.
        _hash = _hash * 31 + RuntimeHelpers.GetHashCode(geometry);
        _hash = _hash * 31 + (coarseIndices is null ? 0 : 1);
        _pending.Add(new Pending(
            chunk.Position, chunk.LodExponent, geometry, coarseIndices,
            vertexCount, indexCount, _vertexCount, _indexCount, _vertexCount - run.VertexAt));
        _vertexCount += vertexCount;
        _indexCount += indexCount;
    }

    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // With nothing to draw the shadow is switched off, but the current slot is kept, so a
        // later frame with the same inputs can replay it.
        if (_indexCount < 3)
        {
            _committed = false;
            LastTriangleCount = 0;
            return;
        }

        // Gated on the inputs, not on LastTriangleCount.
        if (_current >= 0 && _hash == _lastHash && _camera == _lastCamera
            && _offset == _lastOffset && _slope == _lastSlope)
        {
            _committed = true;
            var held = 0;
            foreach (var count in _slots[_current].IndexCounts)
                held += count / 3;
            LastTriangleCount = held;
            return;
        }

        Fill();
        // The slot index is advanced only after Fill succeeds; the first commit moves from -1 to
        // 0.
        _current = (_current + 1) % Slots;
        Upload(_slots[_current]);
        _lastHash = _hash;
        _lastCamera = _camera;
        _lastOffset = _offset;
        _lastSlope = _slope;
        _committed = true;
        var triangles = 0;
        foreach (var count in _slots[_current].IndexCounts)
            triangles += count / 3;
        LastTriangleCount = triangles;
    }

    public void Submit(in Camera3D camera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_committed)
            return;
        var slot = _slots[_current];
        // Vertices are stored relative to the slot's origin, so the model-view is built from that
        // origin and not the world zero.
        var modelView = camera.CreateModelView(slot.Origin);
        for (var run = 0; run < slot.Meshes.Count; run++)
        {
            var indices = slot.IndexCounts[run];
            if (indices < 3)
                continue;
            _device.SubmitShadowCaster(slot.Meshes[run], modelView, indices);
        }
    }

    /// <summary>
    /// Depth of the terrain as seen from a light, for the cascade atlas.
    /// </summary>
    /// <param name="lightCamera">
    /// A value copy of the camera at the caller's reference position, so every cascade and
    /// every shadowable light in a frame renders from it.
    /// </param>
    public void DrawCascade(in Camera3D lightCamera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_committed)
            return;
        var slot = _slots[_current];
        var modelView = lightCamera.CreateModelView(slot.Origin);
        for (var run = 0; run < slot.Meshes.Count; run++)
        {
            var indices = slot.IndexCounts[run];
            if (indices < 3)
                continue;
            _device.DrawMesh(slot.Meshes[run], 0, indices, in modelView,
                TextureHandle.None, TextureHandle.None, BlendMode.Opaque);
        }
    }

    /// <summary>
    /// Fill each pending chunk into its own disjoint block of the upload arrays.
    /// Every chunk has its vertex and index bases already, so the work is
    /// split by range onto threads beyond <see cref="ParallelThreshold"/>.
    /// </summary>
    private sealed partial class FillContext
    {
        private readonly Pending[] _pending;
        private readonly Vertex3D[] _vertices;
        private readonly ushort[] _indices;
        private readonly Vector3d _camera;
        private readonly Vector3d _origin;
        private readonly float _offset;
        private readonly float _slope;

        public FillContext(
            Pending[] pending, Vertex3D[] vertices, ushort[] indices, Vector3d camera, Vector3d origin,
            float offset, float slope)
        {
            _pending = pending;
            _vertices = vertices;
            _indices = indices;
            _camera = camera;
            _origin = origin;
            _offset = offset;
            _slope = slope;
        }

        public void FillRange(int from, int to)
        {
            for (var atChunk = from; atChunk < to; atChunk++)
                FillOne(in _pending[atChunk]);
        }

        /// <summary>
        /// Writes one chunk's vertices and indices into its own block: each vertex pushed out along
        /// its normal by how far it stands from the camera, stored relative to the frame's origin,
        /// and each index rebased onto the chunk's first vertex in its run.
        /// </summary>
        private void FillOne(in Pending chunk)
        {
            var geometry = chunk.Geometry;
            // Chunk positions are divided by 4096 into the same space as vertex positions and the
            // camera.
            var ox = chunk.Position.X / 4096.0;
            var oy = chunk.Position.Y / 4096.0;
            var oz = chunk.Position.Z / 4096.0;
            // LodExponent must be at most 25 or the shift goes negative; at 25 the factor is 1536,
            // at 24 it is 768.
            var scaleUp = 1536d / (1 << (25 - chunk.LodExponent));
            for (var i = 0; i < chunk.VertexCount; i++)
            {
                var v = geometry.Vertices[i];
                double x = ox + v.Position.X, y = oy + v.Position.Y, z = oz + v.Position.Z;

                // Largest-axis distance from the camera to the point one normal out.
                double sx = x + v.Normal.X - _camera.X, sy = y + v.Normal.Y - _camera.Y, sz = z + v.Normal.Z - _camera.Z;
                var backface = Math.Max(Math.Abs(sx), Math.Max(Math.Abs(sy), Math.Abs(sz)));
                // Zero up to the fade offset, then rising linearly with the slope until capped at
                // one full normal length.
                var watertight = Math.Clamp((backface * scaleUp - _offset) * _slope, 0d, 1d);
                x += v.Normal.X * watertight;
                y += v.Normal.Y * watertight;
                z += v.Normal.Z * watertight;

                // Stored relative to the cell-aligned origin so the float vertices keep precision
                // far from the world origin.
                _vertices[chunk.VertexAt + i] = new Vertex3D(
                    new Vector3f((float)(x - _origin.X), (float)(y - _origin.Y), (float)(z - _origin.Z)),
                    v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV, v.Colour, v.SurfaceNormal);
            }

            // The coarse grid's own indices, or the render grid of layer 0.
            ReadOnlySpan<ushort> source = chunk.CoarseIndices is { } coarse
                ? coarse.AsSpan(0, chunk.IndexCount)
                : geometry.Indices.AsSpan(geometry.Layers[0].IndexOffset, chunk.IndexCount);
            for (var i = 0; i < source.Length; i++)
            {
                // Stays below 65536 because Add keeps a run within VertexCapacity.
                _indices[chunk.IndexAt + i] = (ushort)(source[i] + chunk.BaseVertex);
            }
        }
    }

    private void Fill()
    {
        // Arrays grow to at least double their size and never shrink, so steady frames reuse them.
        if (_vertices.Length < _vertexCount)
            _vertices = new Vertex3D[Math.Max(_vertexCount, _vertices.Length * 2)];
        if (_indices.Length < _indexCount)
            _indices = new ushort[Math.Max(_indexCount, _indices.Length * 2)];
        // The pending list is copied so workers read a fixed array while the list stays owned by
        // this thread.
        var context = new FillContext(_pending.ToArray(), _vertices, _indices, _camera, _origin, _offset, _slope);
        var chunks = _pending.Count;
        // Below the threshold, or without a concurrent scheduler, everything is filled on this
        // thread.
        if (chunks < ParallelThreshold || _work is not { IsConcurrent: true })
        {
            context.FillRange(0, chunks);
            return;
        }

        for (var part = 0; part < ParallelParts - 1; part++)
        {
            // Example: with 1000 chunks the ranges are 0-125, 125-250 and so on, which cover every
            // chunk once with no overlap.
            var from = chunks * part / ParallelParts;
            var to = chunks * (part + 1) / ParallelParts;
            _parts[part] = _work.Run(() => context.FillRange(from, to));
        }

        context.FillRange(chunks * (ParallelParts - 1) / ParallelParts, chunks);
        // Must finish before Upload reads the arrays, since the workers write into them.
        Task.WaitAll(_parts);
    }

    private void Upload(Slot slot)
    {
        slot.Origin = _origin;
        slot.IndexCounts.Clear();
        var vertices = _vertices.AsSpan(0, _vertexCount);
        var indices = _indices.AsSpan(0, _indexCount);
        for (var run = 0; run < _runs.Count; run++)
        {
            var (vertexAt, indexAt) = _runs[run];
            var vertexEnd = run + 1 < _runs.Count ? _runs[run + 1].VertexAt : _vertexCount;
            var indexEnd = run + 1 < _runs.Count ? _runs[run + 1].IndexAt : _indexCount;
            // Mesh storage is created for a new run only the first time that run exists, then
            // reused at full capacity.
            if (slot.Meshes.Count <= run)
                slot.Meshes.Add(_device.CreateMeshStorage(VertexCapacity, IndexCapacity));
            var count = indexEnd - indexAt;
            if (vertexEnd > vertexAt && count > 0)
            {
                _device.UploadMeshRange(slot.Meshes[run], 0,
                    vertices[vertexAt..vertexEnd], 0, indices[indexAt..indexEnd]);
            }

            // One count per run, so IndexCounts lines up with Meshes by position.
            slot.IndexCounts.Add(count);
        }

        // Meshes beyond this frame's runs draw nothing.
        for (var run = _runs.Count; run < slot.Meshes.Count; run++)
            slot.IndexCounts.Add(0);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;
        _disposed = true;
        foreach (var slot in _slots)
        {
            foreach (var mesh in slot.Meshes)
                _device.DestroyMesh(mesh);
            slot.Meshes.Clear();
        }
    }

    private readonly record struct Pending(
        Vector3d Position,
        int LodExponent,
        TerrainChunkGeometry Geometry,
        ushort[] CoarseIndices,
        int VertexCount,
        int IndexCount,
        int VertexAt,
        int IndexAt,
        int BaseVertex);

    /// <summary>One buffer set per committed frame.</summary>
    private sealed class Slot
    {
        public Vector3d Origin { get; set; }

        public List<MeshHandle> Meshes { get; } = [];

        public List<int> IndexCounts { get; } = [];
    }
}
