using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The shared draw of the effect renderers: camera-facing cards in a <see cref="GlowQuadBatch"/>,
/// textured with a soft round spot, drawn depth-tested without writing depth.
/// </summary>
internal sealed class GlowCardPass : IDisposable
{
    /// <summary>Index units to the metre.</summary>
    public const double UnitsPerMetre = 4096d;

    internal const int SpotSize = 32;
    private static readonly SurfaceMaterial GlowMaterial = new(Emissive: 1f, CastsOcclusion: false);

    private readonly IGraphicsDevice _device;
    private readonly GlowQuadBatch _batch;
    private TextureHandle _spot = TextureHandle.None;
    private bool _disposed;

    public GlowCardPass(IGraphicsDevice device, int capacity)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _batch = new GlowQuadBatch(capacity);
    }

    /// <summary>Adds one card at a point in index units; returns the new vertex count.</summary>
    public int Add(int used, Vector3d pointUnits, float halfMetres, Bgra32 colour, in Camera3D eye)
        => _batch.Add(used, pointUnits / UnitsPerMetre, halfMetres, colour, 0d, eye);

    /// <summary>Draws the first <paramref name="used"/> vertices with the given blend.</summary>
    public void Draw(int used, in Camera3D eye, in Matrix4f projection, BlendMode blend)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _batch.Trim(used);
        if (used == 0)
            return;

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(GlowMaterial);
        try
        {
            if (!_spot.IsValid)
                _spot = _device.CreateTexture(new TextureDescription(SpotSize, SpotSize), Spot());
            if (!_batch.Mesh.IsValid)
                _batch.Mesh = _device.CreateAnimatedMesh(_batch.Vertices, _batch.BuildIndices());
            _device.UpdateAnimatedMesh(_batch.Mesh, _batch.Vertices.AsSpan(0, used));
            _device.ClearPoseInterpolation();
            _device.DrawMesh(
                _batch.Mesh,
                indexOffset: 0,
                indexCount: used / GlowQuadBatch.VerticesPerQuad * GlowQuadBatch.IndicesPerQuad,
                modelView: eye.CreateModelView(eye.Position),
                diffuse: _spot,
                lightmap: TextureHandle.None,
                blend: blend);
        }
        catch (Exception ex) when (ex is GraphicsDeviceException or ArgumentException)
        {
            // The draw state is restored below whatever went wrong.
        }

        _device.SetDepthState(DepthState.TestAndWrite);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_batch.Mesh.IsValid)
        {
            _device.DestroyMesh(_batch.Mesh);
            _batch.Mesh = MeshHandle.None;
        }
        if (_spot.IsValid)
        {
            _device.DestroyTexture(_spot);
            _spot = TextureHandle.None;
        }
    }

    /// <summary>A white spot whose alpha falls from the centre to nothing at the rim.</summary>
    internal static Bgra32[] Spot()
    {
        var pixels = new Bgra32[SpotSize * SpotSize];
        float centre = (SpotSize - 1) * 0.5f;
        for (int y = 0; y < SpotSize; y++)
        {
            for (int x = 0; x < SpotSize; x++)
            {
                float dx = (x - centre) / centre, dy = (y - centre) / centre;
                float fall = Math.Clamp(1f - MathF.Sqrt((dx * dx) + (dy * dy)), 0f, 1f);
                pixels[(y * SpotSize) + x] = new Bgra32(255, 255, 255, (byte)(fall * fall * 255f));
            }
        }
        return pixels;
    }
}
