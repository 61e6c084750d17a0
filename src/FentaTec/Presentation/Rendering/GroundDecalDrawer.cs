/*
 * Draws each ground decal as one textured, alpha-blended quad lying in the plane of its normal and
 * centred on its position. Device state is set once before the loop. Each decal's quad is rebuilt
 * in the shared four-vertex scratch array and uploaded to that decal's own mesh. Afterwards the
 * ambient is restored and depth returns to test-and-write, while cull mode, vertex sun and
 * projection keep the values set here. Mesh storage grows to the largest decal count seen and is
 * kept until Dispose.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>Renders the title menu's ground decals as hovering, coloured quads.</summary>
public sealed class GroundDecalDrawer : IDisposable {
    private const float MetresPerUnit = 1f / 4096f;
    private static readonly ushort[] Indices = [0, 1, 2, 0, 2, 3];
    private readonly IGraphicsDevice _device;
    private readonly List<MeshHandle> _meshes;
    private readonly Vertex3D[] _vertices;

    public GroundDecalDrawer(IGraphicsDevice device) {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _meshes = [];
        _vertices = new Vertex3D[4];
    }

    public void Draw(IReadOnlyList<TitleGroundDecal> decals, Func<string, TextureHandle> texture,
        in Camera3D camera, in Matrix4f projection) {
        ArgumentNullException.ThrowIfNull(decals);
        ArgumentNullException.ThrowIfNull(texture);
        if (decals.Count == 0) return;

        Vector3f ambient = _device.ModelAmbient;
        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        // Depth is tested but not written, and culling is off so the quad shows from both sides;
        // an ambient of one with no sun leaves the decal colour unlit.
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetVertexSun(Vector3f.Zero);
        _device.SetModelAmbient(Vector3f.One);
        _device.ClearPoseInterpolation();

        for (int i = 0; i < decals.Count; i++) {
            TitleGroundDecal decal = decals[i];
            TextureHandle source = texture(decal.Texture);
            // A decal with no texture is skipped but still keeps the mesh slot of its index.
            if (source == TextureHandle.None) continue;
            Vector3f normal = decal.Normal;
            // The tangent is the normal crossed with X, or with Y when the normal lies close to X,
            // so the cross product never nearly vanishes.
            Vector3f tangent = MathF.Abs(normal.X) < 0.9f
                ? Vector3f.Cross(normal, new Vector3f(1f, 0f, 0f)).NormalizedOrSelf()
                : Vector3f.Cross(normal, new Vector3f(0f, 1f, 0f)).NormalizedOrSelf();
            Vector3f bitangent = Vector3f.Cross(normal, tangent);
            // Unit values are scaled by 1/4096 to metres, so a HalfSize of 2048 gives a quad 1
            // metre across.
            float size = decal.HalfSize * MetresPerUnit;
            float hover = decal.Hover * MetresPerUnit;
            Vector3f lift = normal * hover;
            Vector3f d0 = tangent * size;
            Vector3f d1 = bitangent * size;
            // Corners are relative to the decal position, which the model-view matrix supplies
            // with no rotation.
            _vertices[0] = new Vertex3D(lift - d0 - d1, normal, 0, 0, 0, 0, decal.Colour);
            _vertices[1] = new Vertex3D(lift + d0 - d1, normal, 1, 0, 0, 0, decal.Colour);
            _vertices[2] = new Vertex3D(lift + d0 + d1, normal, 1, 1, 0, 0, decal.Colour);
            _vertices[3] = new Vertex3D(lift - d0 + d1, normal, 0, 1, 0, 0, decal.Colour);
            while (_meshes.Count <= i) _meshes.Add(_device.CreateMeshStorage(4, 6));
            // Mesh slots are created on demand up to index i and reused on later calls.
            MeshHandle mesh = _meshes[i];
            _device.UploadMeshRange(mesh, 0, _vertices, 0, Indices);
            Matrix4f modelView = camera.CreateModelView(WorldScene.ToMetres(decal.Position), Matrix3f.Identity);
            _device.DrawMesh(mesh, 0, Indices.Length, in modelView, source, TextureHandle.None,
                BlendMode.AlphaBlend);
        }

        _device.SetModelAmbient(ambient);
        _device.SetDepthState(DepthState.TestAndWrite);
    }

    public void Dispose() {
        foreach (MeshHandle mesh in _meshes) _device.DestroyMesh(mesh);
        _meshes.Clear();
    }
}
