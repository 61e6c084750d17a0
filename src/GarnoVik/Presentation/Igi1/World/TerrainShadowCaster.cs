using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1.World;

/// <summary>
/// The opaque terrain as a shadow caster.
/// </summary>
/// <remarks>
/// Each frame's placements contribute their bottom layer to one shared mesh, split
/// into runs that a 16-bit index can address.  Every vertex is pushed out along its
/// normal by an amount that fades in with distance from the camera.  The mesh is
/// uploaded into the next of a few rotating slots only when the placements, the
/// camera or the fade change.
/// </remarks>
internal sealed class TerrainShadowCaster : IDisposable
{
    /// <summary>
    /// Three slots rotate, so a new upload never writes into the slot whose meshes were last
    /// submitted.
    /// </summary>
    private const int Slots = 3;
    /// <summary>
    /// One run's vertex count stays within what a 16-bit index can address; each mesh storage is
    /// created at this size.
    /// </summary>
    private const int VertexCapacity = 65536;
    private const int IndexCapacity = 262144;

    private readonly IGraphicsDevice _device;
    private readonly Slot[] _slots = [new Slot(), new Slot(), new Slot()];

    private bool _committed;
    private bool _disposed;
    private int _current = -1;

    private long _lastHash;
    private Vector3d _lastCamera;
    private float _lastOffset, _lastSlope;

    private readonly List<Vertex3D> _vertices = [];
    private readonly List<ushort> _indices = [];
    private readonly List<(int Vertex, int Index)> _runs = [];
    private Vector3d _camera, _origin;
    private float _offset, _slope;
    private long _hash;

    public TerrainShadowCaster(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>Triangles the most recent commit holds, all runs together.</summary>
    public int LastTriangleCount { get; private set; }

    /// <summary>Opens the level's mesh for one frame's placements.</summary>
    public void Begin(in Vector3d cameraMetres, float fadeOffset, float fadeSlope)
    {
        _vertices.Clear();
        _indices.Clear();
        _runs.Clear();
        // The first run always starts at zero, so _runs is never empty and Add can read its last
        // entry.
        _runs.Add((0, 0));
        _camera = cameraMetres;
        _offset = fadeOffset;
        _slope = fadeSlope;
        // Seed for the placement hash that Commit compares against the last upload's.
        _hash = 17L;

        // Whole-cell corner, not round(), so every chunk can be expressed as a
        // whole-cell offset from it.
        _origin = new Vector3d(
            Math.Floor(cameraMetres.X / 1024d) * 1024d,
            Math.Floor(cameraMetres.Y / 1024d) * 1024d,
            Math.Floor(cameraMetres.Z / 1024d) * 1024d);
    }

    /// <summary>
    /// Adds one placement's bottom layer, each vertex pushed out along its normal.
    /// </summary>
    public void Add(in TerrainChunk chunk, TerrainChunkGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        if (geometry.Layers.Length < 1) return;
        TerrainChunkLayer bottom = geometry.Layers[0];

        int perPass = geometry.VerticesPerPass;
        // A placement with no vertices or less than one triangle adds nothing and leaves the hash
        // unchanged.
        if (perPass == 0 || bottom.IndexCount < 3) return;

        // A run is one draw and one upload, so it stops at 65536 vertices, and only
        // between placements.
        (int Vertex, int Index) current = _runs[^1];
        // A placement is never split across runs, so its indices stay relative to a single run's
        // first vertex.
        if (_vertices.Count - current.Vertex + perPass > VertexCapacity ||
            _indices.Count - current.Index + bottom.IndexCount > IndexCapacity)
        {
            current = (_vertices.Count, _indices.Count);
            _runs.Add(current);
        }

        // Positions are truncated to whole units before hashing, so sub-unit moves of a placement
        // do not force an upload.
        _hash = _hash * 31 + (long)chunk.Position.X;
        _hash = _hash * 31 + (long)chunk.Position.Y;
        _hash = _hash * 31 + (long)chunk.Position.Z;
        _hash = _hash * 31 + chunk.LodExponent;

        // Chunk positions are divided by 4096 into the same space as vertex positions and the
        // camera.
        double ox = chunk.Position.X / 4096.0;
        double oy = chunk.Position.Y / 4096.0;
        double oz = chunk.Position.Z / 4096.0;
        // LodExponent must be at most 25 or the shift goes negative; at 25 the factor is 1536, at
        // 24 it is 768.
        double scaleUp = 1536d / (1 << (25 - chunk.LodExponent));

        // Indices are rebased to the current run's first vertex, not to the whole list.
        int first = _vertices.Count - current.Vertex;
        for (int i = 0; i < perPass; i++)
        {
            Vertex3D v = geometry.Vertices[i];
            double x = ox + v.Position.X, y = oy + v.Position.Y, z = oz + v.Position.Z;

            // Largest-axis distance from the camera to the point one normal out.
            double sx = x + v.Normal.X - _camera.X, sy = y + v.Normal.Y - _camera.Y, sz = z + v.Normal.Z - _camera.Z;
            double backface = Math.Max(Math.Abs(sx), Math.Max(Math.Abs(sy), Math.Abs(sz)));
            // Zero up to the fade offset, then rising linearly with the slope until capped at one
            // full normal length.
            double watertight = Math.Clamp((backface * scaleUp - _offset) * _slope, 0d, 1d);
            x += v.Normal.X * watertight;
            y += v.Normal.Y * watertight;
            z += v.Normal.Z * watertight;

            // Stored relative to the cell-aligned origin so the float vertices keep precision far
            // from the world origin.
            _vertices.Add(new Vertex3D(
                new Vector3f((float)(x - _origin.X), (float)(y - _origin.Y), (float)(z - _origin.Z)),
                v.Normal, v.DiffuseU, v.DiffuseV, v.LightmapU, v.LightmapV, v.Colour, v.SurfaceNormal));
        }

        for (int i = bottom.IndexOffset; i < bottom.IndexOffset + bottom.IndexCount; i++)
        {
            // Stays below 65536 because the run-split check keeps first plus perPass within
            // VertexCapacity.
            _indices.Add((ushort)(geometry.Indices[i] + first));
        }
    }

    /// <summary>Uploads this frame's mesh into the next slot.</summary>
    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Fewer than three indices means nothing to draw; Submit and DrawCascade then skip
        // entirely.
        if (_indices.Count < 3) { _committed = false; LastTriangleCount = 0; return; }

        // An unchanged scene keeps presenting the current slot, so a still camera
        // uploads nothing at all.
        if (_current < 0 || _hash != _lastHash || _camera != _lastCamera ||
            _offset != _lastOffset || _slope != _lastSlope)
        {
            // Runs on the first commit too, since _current starts at -1 and becomes slot 0.
            _current = (_current + 1) % Slots;
            Upload(_slots[_current]);
            _lastHash = _hash;
            _lastCamera = _camera;
            _lastOffset = _offset;
            _lastSlope = _slope;
        }
        _committed = true;
        int triangles = 0;
        // Counts come from the presented slot, so a skipped upload still reports the slot's
        // triangles.
        foreach (int count in _slots[_current].IndexCounts) triangles += count / 3;
        LastTriangleCount = triangles;
    }

    /// <summary>Casts onto the active cascade.</summary>
    public void Submit(in Camera3D camera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_committed) return;

        Slot slot = _slots[_current];
        // Built from the slot's own origin, which matches its vertices even when the camera has
        // moved since.
        Matrix4f modelView = camera.CreateModelView(slot.Origin);
        for (int run = 0; run < slot.Meshes.Count; run++)
        {
            int count = slot.IndexCounts[run];
            // Zeroed tail runs from a shorter upload are skipped here.
            if (count >= 3)
            {
                _device.SubmitShadowCaster(slot.Meshes[run], in modelView, count);
            }
        }
    }

    /// <summary>Draws onto the reference cascade's own camera.</summary>
    public void DrawCascade(in Camera3D lightCamera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_committed) return;

        Slot slot = _slots[_current];
        Matrix4f modelView = lightCamera.CreateModelView(slot.Origin);
        for (int run = 0; run < slot.Meshes.Count; run++)
        {
            int count = slot.IndexCounts[run];
            if (count >= 3)
            {
                _device.DrawMesh(slot.Meshes[run], 0, count,
                    in modelView, TextureHandle.None, TextureHandle.None, BlendMode.Opaque);
            }
        }
    }

    private void Upload(Slot slot)
    {
        slot.Origin = _origin;

        slot.IndexCounts.Clear();

        Span<Vertex3D> vertices = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_vertices);
        Span<ushort> indices = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_indices);
        for (int r = 0; r < _runs.Count; r++)
        {
            (int vertex, int index) = _runs[r];
            int vertexEnd = r + 1 < _runs.Count ? _runs[r + 1].Vertex : _vertices.Count;
            int indexEnd = r + 1 < _runs.Count ? _runs[r + 1].Index : _indices.Count;
            // Mesh storage grows on demand and is kept for reuse; it is destroyed only in Dispose.
            if (slot.Meshes.Count <= r)
            {
                slot.Meshes.Add(_device.CreateMeshStorage(VertexCapacity, IndexCapacity));
            }

            int length = indexEnd - index;
            // An empty run skips the upload but still records its zero count so run indices stay
            // aligned with meshes.
            if (vertexEnd > vertex && length > 0)
            {
                _device.UploadMeshRange(slot.Meshes[r], 0, vertices[vertex..vertexEnd], 0, indices[index..indexEnd]);
            }
            slot.IndexCounts.Add(length);
        }
        // A shorter level zeroes the tail rather than leaving it to carry last
        // frame's triangles behind.
        for (int r = _runs.Count; r < slot.Meshes.Count; r++) slot.IndexCounts.Add(0);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (Slot slot in _slots)
        {
            foreach (MeshHandle run in slot.Meshes) _device.DestroyMesh(run);
            slot.Meshes.Clear();
        }
    }

    private sealed class Slot
    {
        public Vector3d Origin { get; set; }
        public List<MeshHandle> Meshes { get; } = [];
        public List<int> IndexCounts { get; } = [];
    }
}
