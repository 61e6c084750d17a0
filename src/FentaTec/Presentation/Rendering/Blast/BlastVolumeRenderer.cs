using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// Draws every open explosion's node — the shockwave, the fireball, the rising
/// smoke column, and the collapse dust cloud — as one volumetric ray march each
/// (<c>BlastVolume.hlsl</c>).
/// </summary>
/// <remarks>
/// A volumetric node is one draw of a single box, brought to the node's place
/// and size by its own matrix, and cut to the shape inside the shader. The
/// node's position is a world-metre offset from the camera, rotated into the
/// camera frame for the shader, which keeps the shader's ray arithmetic in
/// camera coordinates.
/// </remarks>
public sealed class BlastVolumeRenderer : IDisposable
{
    /// <summary>Ray-march samples through a node with a hot fireball.</summary>
    private const int VolumeSteps = 30;

    /// <summary>Ray-march samples through a node that is mostly smoke.</summary>
    private const int SmokeSteps = 20;

    /// <summary>Ray-march samples through the collapse dust cloud.</summary>
    private const int DustSteps = 16;

    /// <summary>Extra fireball glow, scaled by the fireball's heat.</summary>
    private const float FireGlow = 1.8f;

    private readonly IGraphicsDevice _device;
    private MeshHandle _cube;
    private bool _disposed;

    public BlastVolumeRenderer(IGraphicsDevice device) => _device = device;

    /// <summary>
    /// Draws each node's volume at the interpolated frame. <paramref name="clouds"/>
    /// are the collapse dust clouds, rendered separately — a dust cloud has no
    /// fireball or pressure. <paramref name="blend"/> is the fraction of the way
    /// to the next tick.
    /// </summary>
    public void Draw(IReadOnlyList<BombBlast> blasts, IReadOnlyList<CollapseCloud> clouds,
        in Camera3D camera, in Matrix4f projection, float blend)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var visual = BombBlastEffects.Quality;
        // Quality 0 or less draws nothing at all. Quality 1 draws only the shockwave, because heat
        // and smoke are forced to zero below 2.
        if (blasts.Count == 0 && clouds.Count == 0 || visual <= 0)
        {
            return;
        }

        // The cube is created lazily on the first frame that has anything to draw, and is reused
        // until Dispose.
        if (!_cube.IsValid)
        {
            _cube = _device.CreateMesh(CubeVertices(), CubeIndices);
        }

        _device.SetProjection(in projection);
        // World → camera frame: a node's offset is tracked in world metres, and
        // reaches the shader in the camera frame.
        var worldToRender = camera.Orientation.Transposed();

        foreach (var blast in blasts)
        {
            var age = blast.Age(blend);
            var fire = visual >= 2;
            var centre = new Vector3f(
                (float)(blast.CentreMetres.X - camera.Position.X),
                (float)(blast.CentreMetres.Y - camera.Position.Y),
                (float)(blast.CentreMetres.Z - camera.Position.Z));

            // Each node separately, against its own strength over time — the
            // shockwave runs on long after the fireball has gone out.
            var shock = BombBlast.ShockStrength(age);
            var heat = fire ? BombBlast.FireballHeat(age) : 0;
            var smoke = fire ? BombBlast.SmokeDensity(age) : 0;
            // Nodes whose three effects have all faded are skipped, so old blasts cost no draw
            // call.
            if (shock <= 0.001f && heat <= 0.001f && smoke <= 0.001f)
            {
                continue;
            }

            // Shockwave, fireball and smoke ride the same cube.
            var look = new BlastVolumeLook(worldToRender.Transform(centre), blast.RadiusMetres, age, blast.Seed,
                blast.FireballRadiusMetres(age), heat, blast.ColumnHeightMetres(age),
                smoke, blast.ShockRadiusMetres(age), shock,
                ColourTemperature.ToLinearRgb(BombBlast.LightKelvin(age)), FireGlow * MathF.Max(heat, 0.05f),
                heat > 0.05f ? VolumeSteps : SmokeSteps, BlastVolumeKind.Fireball);

            var size = look.BoxHalfSize;
            // The unit ±1 cube is scaled uniformly to the look's half size, so the box encloses
            // the whole shape the shader cuts.
            var transform = Matrix3f.FromRows(
                new Vector3f(size, 0, 0), new Vector3f(0, size, 0), new Vector3f(0, 0, size));
            // The model-view is built from the world position in double precision. The
            // camera-relative centre only feeds the shader look.
            var matrix = camera.CreateModelView(blast.CentreMetres, transform);
            _device.DrawBlastVolume(_cube, indexOffset: 0, CubeIndices.Length, in matrix, in look);
        }

        // Dust clouds only at the higher quality levels.
        if (visual < 2)
        {
            return;
        }

        foreach (var cloud in clouds)
        {
            var age = cloud.Age(blend);
            var density = CollapseCloud.Density(age);
            if (density <= 0.001f)
            {
                continue;
            }

            var centre = new Vector3f(
                (float)(cloud.GroundMetres.X - camera.Position.X),
                (float)(cloud.GroundMetres.Y - camera.Position.Y),
                (float)(cloud.GroundMetres.Z - camera.Position.Z));
            // A dust cloud reuses the fireball slot for its spread radius and has no heat, shock
            // or light colour.
            var look = new BlastVolumeLook(worldToRender.Transform(centre), cloud.RadiusMetres(age), age,
                cloud.Seed, cloud.RadiusMetres(age), 0, cloud.HeightMetres(age), density, 0, 0,
                default, 0, DustSteps, BlastVolumeKind.CollapseDust);
            var size = look.BoxHalfSize;
            var transform = Matrix3f.FromRows(
                new Vector3f(size, 0, 0), new Vector3f(0, size, 0), new Vector3f(0, 0, size));
            var matrix = camera.CreateModelView(cloud.GroundMetres, transform);
            _device.DrawBlastVolume(_cube, indexOffset: 0, CubeIndices.Length, in matrix, in look);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The mesh is destroyed only if it was ever created. The handle is then reset so nothing
        // holds a stale value.
        if (_cube.IsValid)
        {
            _device.DestroyMesh(_cube);
            _cube = MeshHandle.None;
        }
    }

    /// <summary>
    /// The eight corners of the ±1 cube the ray march runs inside.
    /// </summary>
    private static Vertex3D[] CubeVertices()
    {
        var vertices = new Vertex3D[8];
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3f(
                (i & 1) != 0 ? 1 : -1,
                (i & 2) != 0 ? 1 : -1,
                (i & 4) != 0 ? 1 : -1);
            // The position is also passed as the normal. No other vertex data is used by the
            // march.
            vertices[i] = new Vertex3D(corner, corner, 0, 0, 0, 0, default, default);
        }
        return vertices;
    }

    /// <summary>
    /// There are two triangles per face of the cube. Corner bits 1, 2 and 4 select +X, +Y and +Z.
    /// </summary>
    private static readonly ushort[] CubeIndices =
    {
        0,2,1, 1,2,3,  4,5,6, 5,7,6,
        0,1,4, 1,5,4,  2,6,3, 3,6,7,
        0,4,2, 2,4,6,  1,3,5, 3,7,5,
    };
}
