using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The bullet holes on the world: each mark a square decal across its surface, its half width the
/// mark's size, textured with the mark's texture and drawn over the surface without writing depth.
/// Marks on a moving placement follow it through the placement poses.
/// </summary>
internal sealed class BulletMarkRenderer : IBulletMarkPresenter
{
    private const string LogCategory = "BulletMarks";

    /// <summary>The most marks one draw holds: the ownerless bound plus every surface's own.</summary>
    private const int MostMarks = BulletMarks.DefaultCapacity + (BulletMarks.MaximumSurfaces * BulletMarks.MarksPerSurface);

    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<string, List<int>> _byTexture = new(StringComparer.OrdinalIgnoreCase);
    private readonly Vertex3D[] _vertices = new Vertex3D[MostMarks * 4];
    private readonly ushort[] _indices = new ushort[MostMarks * 6];
    private TexTextureCache? _textures;
    private MeshHandle _mesh;
    private bool _disposed;

    public BulletMarkRenderer(IGraphicsDevice device, ResourceRegistry resources, IFentaTecLogger? logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Draws every mark, grouped by texture; nothing while marks are switched off. The poses place
    /// the marks of moving placements, the marks' own poses when none are given.
    /// </summary>
    public void Draw(BulletMarks marks, in Camera3D camera, in Matrix4f projection, PlacementPose? poses = null)
    {
        ArgumentNullException.ThrowIfNull(marks);
        ObjectDisposedException.ThrowIf(_disposed, this);
        IReadOnlyList<BulletMark> all = marks.Marks;
        if (!CombatEffectCVars.BulletMarks.Value || all.Count == 0)
        {
            return;
        }

        PlacementPose? pose = poses ?? marks.Poses;
        foreach (List<int> group in _byTexture.Values)
        {
            group.Clear();
        }

        int count = Math.Min(all.Count, MostMarks);
        for (int i = 0; i < count; i++)
        {
            string texture = all[i].Texture;
            if (!_byTexture.TryGetValue(texture, out List<int>? group))
            {
                group = [];
                _byTexture[texture] = group;
            }

            group.Add(i);
        }

        // Vertices are kept relative to the eye so the floats hold their precision far from the
        // world origin.
        Vector3d origin = camera.Position;
        int vertex = 0;
        int index = 0;
        var runs = new List<(string Texture, int IndexAt, int IndexCount)>();
        foreach ((string texture, List<int> group) in _byTexture)
        {
            if (group.Count == 0)
            {
                continue;
            }

            int runAt = index;
            foreach (int at in group)
            {
                BulletMark mark = all[at];
                mark.TryResolve(pose, out Vector3d position, out Vector3f normal, out _);
                AddQuad(position, normal, mark.SizeInUnits, origin, vertex, index);
                vertex += 4;
                index += 6;
            }

            runs.Add((texture, runAt, index - runAt));
        }

        if (!_mesh.IsValid)
        {
            _mesh = _device.CreateMeshStorage(_vertices.Length, _indices.Length);
        }

        _device.UploadMeshRange(_mesh, 0, _vertices.AsSpan(0, vertex), 0, _indices.AsSpan(0, index));
        Matrix4f modelView = camera.CreateModelView(origin);
        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        // The marks sit just off their surfaces, so they test depth against them but write none.
        _device.SetDepthState(DepthState.TestOnly);
        TexTextureCache textures = _textures ??= new TexTextureCache(_device, _resources, _logger, LogCategory,
            TextureAddressMode.Clamp);
        foreach ((string texture, int indexAt, int indexCount) in runs)
        {
            _device.DrawMesh(_mesh, indexAt, indexCount, in modelView, textures.Get(texture), TextureHandle.None,
                BlendMode.AlphaBlend);
        }

        _device.SetDepthState(DepthState.TestAndWrite);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
        }

        _mesh = MeshHandle.None;
        _textures?.Dispose();
        _textures = null;
    }

    /// <summary>One mark's square, in metres from <paramref name="origin"/>, across the plane of its normal.</summary>
    private void AddQuad(Vector3d positionUnits, Vector3f normal, float halfWidthUnits, Vector3d origin, int vertex, int index)
    {
        // The same axes the corner probes use across the surface.
        Vector3f n = normal.NormalizedOr(new Vector3f(0f, 0f, 1f));
        Vector3f t = Vector3f.Cross(
            MathF.Abs(n.Z) < 0.9f ? new Vector3f(0f, 0f, 1f) : new Vector3f(1f, 0f, 0f),
            n).NormalizedOr(new Vector3f(0f, 0f, 1f));
        Vector3f b = Vector3f.Cross(n, t).NormalizedOr(new Vector3f(0f, 0f, 1f));
        float h = halfWidthUnits / 4096f;
        var centre = new Vector3f(
            (float)((positionUnits.X / 4096d) - origin.X),
            (float)((positionUnits.Y / 4096d) - origin.Y),
            (float)((positionUnits.Z / 4096d) - origin.Z));
        Bgra32 white = new(255, 255, 255, 255);
        _vertices[vertex] = new Vertex3D(centre - (t * h) - (b * h), n, 0f, 0f, color: white);
        _vertices[vertex + 1] = new Vertex3D(centre + (t * h) - (b * h), n, 1f, 0f, color: white);
        _vertices[vertex + 2] = new Vertex3D(centre + (t * h) + (b * h), n, 1f, 1f, color: white);
        _vertices[vertex + 3] = new Vertex3D(centre - (t * h) + (b * h), n, 0f, 1f, color: white);
        _indices[index] = (ushort)vertex;
        _indices[index + 1] = (ushort)(vertex + 1);
        _indices[index + 2] = (ushort)(vertex + 2);
        _indices[index + 3] = (ushort)vertex;
        _indices[index + 4] = (ushort)(vertex + 2);
        _indices[index + 5] = (ushort)(vertex + 3);
    }
}
