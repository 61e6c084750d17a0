using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Impact debris: the dust, chips and sparks a round throws off a surface, the dust of a blast,
/// of rubble and of a collapsing building, rocket smoke, and the splinters of shot glass. Each
/// particle flies under gravity and drag for its life, then is dropped.
/// </summary>
public sealed class ImpactParticleRenderer : IDisposable
{
    /// <summary>Particles alive at once; a spawn past this is dropped.</summary>
    public const int MaximumParticles = 2048;

    private const float UnitsPerMetre = 4096f;
    /// <summary>Gravity in index units per tick per tick (9.81 m/s² at 30 ticks a second).</summary>
    private const float Gravity = 9.81f * UnitsPerMetre / (30f * 30f);

    private static readonly SurfaceMaterial GlowMaterial = new(Emissive: 1f, CastsOcclusion: false);

    private readonly IGraphicsDevice _device;
    private readonly IgiRandom _random = new(1);
    private readonly ImpactParticle[] _particles = new ImpactParticle[MaximumParticles];
    private readonly ParticleQuadBuilder _quads = new();
    private MeshHandle _mesh = MeshHandle.None;
    private TextureHandle _spot = TextureHandle.None;
    private int _count;
    private int _lastUsed;
    private bool _disposed;

    public ImpactParticleRenderer(IGraphicsDevice device, ResourceRegistry? resources, VirtualFileSystem fileSystem, string spriteArchive)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(spriteArchive);
    }

    /// <summary>The burst a material's name calls for: flesh, metal, wood, dirt, else stone.</summary>
    public static ImpactSurfaceKind KindOf(string material)
    {
        string name = material?.ToLowerInvariant() ?? string.Empty;
        if (name.Contains("flesh") || name.Contains("body") || name.Contains("human")) return ImpactSurfaceKind.Flesh;
        if (name.Contains("metal") || name.Contains("steel") || name.Contains("iron")) return ImpactSurfaceKind.Metal;
        if (name.Contains("wood")) return ImpactSurfaceKind.Wood;
        if (name.Contains("dirt") || name.Contains("sand") || name.Contains("grass") || name.Contains("earth") || name.Contains("mud") || name.Contains("snow"))
            return ImpactSurfaceKind.Dirt;
        return ImpactSurfaceKind.Stone;
    }

    /// <summary>A round's burst off a surface, thrown out along its normal; <paramref name="count"/> scales how many.</summary>
    public void SpawnBurst(Vector3d position, Vector3f normal, ImpactSurfaceKind kind, float count)
    {
        (float r, float g, float b) = kind switch
        {
            ImpactSurfaceKind.Flesh => (0.45f, 0.04f, 0.03f),
            ImpactSurfaceKind.Metal => (0.6f, 0.6f, 0.62f),
            ImpactSurfaceKind.Wood => (0.45f, 0.33f, 0.2f),
            ImpactSurfaceKind.Dirt => (0.4f, 0.33f, 0.24f),
            _ => (0.55f, 0.53f, 0.5f),
        };
        int dust = Math.Max(1, (int)(4 * count));
        for (int i = 0; i < dust; i++)
            Add(position, Scatter(normal, 60f, 40f), 0.08f + Next() * 0.1f, 0.012f, 0.35f, 0.9f, r, g, b, 12 + (int)(Next() * 10));
        // Metal and stone strike sparks.
        if (kind is ImpactSurfaceKind.Metal or ImpactSurfaceKind.Stone)
        {
            int sparks = Math.Max(1, (int)((kind == ImpactSurfaceKind.Metal ? 6 : 2) * count));
            for (int i = 0; i < sparks; i++)
                Add(position, Scatter(normal, 400f, 250f), 0.02f, 0f, 1f, 0.96f, 1f, 0.8f, 0.4f, 6 + (int)(Next() * 6), spark: true);
        }
    }

    /// <summary>The dust ring a bomb throws out over its radius.</summary>
    public void SpawnBombBlast(Vector3d atUnits, float radiusMetres, uint seed, float intensity)
    {
        _random.Mix(seed);
        int dust = Math.Max(1, (int)(24 * intensity));
        float speed = radiusMetres * UnitsPerMetre / 20f;
        for (int i = 0; i < dust; i++)
            Add(atUnits, Scatter(new Vector3f(0, 0, 1), speed, speed), radiusMetres * 0.25f, radiusMetres * 0.02f, 0.1f, 0.92f, 0.4f, 0.36f, 0.3f, 40 + (int)(Next() * 30));
    }

    /// <summary>Smoke left behind a rocket when its smoke sprite is missing.</summary>
    public void SpawnRocketSmoke(Vector3d at, Vector3f velocity, float intensity)
    {
        int puffs = Math.Max(1, (int)intensity);
        for (int i = 0; i < puffs; i++)
        {
            var drift = new Vector3f((-velocity.X * 0.02f) + Spread(30f), (-velocity.Y * 0.02f) + Spread(30f), (-velocity.Z * 0.02f) + Spread(30f) + 12f);
            Add(at, drift, 0.4f, 0.02f, 0f, 0.94f, 0.7f, 0.7f, 0.7f, 20 + (int)(Next() * 10));
        }
    }

    /// <summary>Dust shaken off rubble: <paramref name="size"/> in metres, <paramref name="strength"/> 0..1.</summary>
    public void SpawnRubbleDust(Vector3d at, float size, float strength, float intensity)
    {
        int dust = Math.Max(1, (int)(3 * intensity * Math.Clamp(strength, 0f, 1f)));
        for (int i = 0; i < dust; i++)
            Add(at, new Vector3f(Spread(40f), Spread(40f), 20f + Spread(20f)), size, size * 0.03f, 0.05f, 0.9f, 0.45f, 0.42f, 0.38f, 30 + (int)(Next() * 20));
    }

    /// <summary>The surge of dust rolling out from the foot of a building that comes down.</summary>
    public void SpawnCollapseSurge(Vector3d ground, float footprint, float height, uint seed, float intensity)
    {
        _random.Mix(seed);
        int dust = Math.Max(1, (int)(32 * intensity));
        float speed = footprint * UnitsPerMetre / 30f;
        for (int i = 0; i < dust; i++)
        {
            float angle = Next() * MathF.Tau;
            var at = new Vector3d(ground.X, ground.Y, ground.Z + (Next() * height * 0.3f * UnitsPerMetre));
            Add(at, new Vector3f(MathF.Cos(angle) * speed, MathF.Sin(angle) * speed, Next() * speed * 0.3f), footprint * 0.3f, footprint * 0.02f, 0f, 0.93f, 0.5f, 0.47f, 0.42f, 60 + (int)(Next() * 40));
        }
    }

    /// <summary>Shatters a glass model where it was hit into falling splinters.</summary>
    public void SpawnGlassShatter(WorldPlacement placement, Vector3d atUnits)
    {
        List<GlassShard>? shards = GlassShatterBuilder.Build(placement, atUnits, _random);
        if (shards is null)
            return;
        foreach (GlassShard shard in shards)
        {
            if (_count >= MaximumParticles)
                return;
            _particles[_count++] = new ImpactParticle
            {
                Position = shard.Centre,
                PreviousPosition = shard.Centre,
                Velocity = shard.Velocity,
                LifeTicks = Math.Max(1, shard.LifeTicks),
                Size = shard.SizeMetres,
                GravityScale = 1f,
                Drag = 0.98f,
                IsGlassShard = true,
                GlassA = shard.A - shard.Centre,
                GlassB = shard.B - shard.Centre,
                GlassC = shard.C - shard.Centre,
                GlassNormal = shard.Normal,
            };
        }
    }

    /// <summary>Moves every particle one logic tick and drops the spent ones.</summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        for (int i = _count - 1; i >= 0; i--)
        {
            ref ImpactParticle p = ref _particles[i];
            if (++p.AgeTicks >= p.LifeTicks)
            {
                _particles[i] = _particles[--_count];
                continue;
            }

            p.PreviousPosition = p.Position;
            p.Velocity = new Vector3f(p.Velocity.X * p.Drag, p.Velocity.Y * p.Drag, (p.Velocity.Z * p.Drag) - (Gravity * p.GravityScale));
            p.Position = new Vector3d(p.Position.X + p.Velocity.X, p.Position.Y + p.Velocity.Y, p.Position.Z + p.Velocity.Z);
            p.Size += p.Growth;
        }
    }

    /// <summary>Draws the live particles between their last two ticks at <paramref name="blend"/>.</summary>
    public void Draw(in Camera3D eye, in Matrix4f projection, float blend)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_count == 0)
            return;

        _quads.Reset();
        for (int i = 0; i < _count; i++)
        {
            ref ImpactParticle p = ref _particles[i];
            if (p.IsGlassShard) _quads.AddGlassShardQuad(ref p, eye.Position, blend);
            else if (p.IsSpark) _quads.AddSparkQuad(ref p, eye.Position, blend);
            else _quads.AddDustQuad(ref p, eye.Position, blend);
        }

        int used = _quads.Used;
        if (_lastUsed > used)
            Array.Clear(_quads.Vertices, used, _lastUsed - used);
        _lastUsed = used;
        if (used == 0)
            return;

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(GlowMaterial);
        try
        {
            if (!_spot.IsValid)
                _spot = _device.CreateTexture(new TextureDescription(GlowCardPass.SpotSize, GlowCardPass.SpotSize), GlowCardPass.Spot());
            if (!_mesh.IsValid)
                _mesh = _device.CreateAnimatedMesh(_quads.Vertices, QuadIndices.Build(_quads.Vertices.Length / 4));
            _device.UpdateAnimatedMesh(_mesh, _quads.Vertices.AsSpan(0, used));
            _device.ClearPoseInterpolation();
            _device.DrawMesh(_mesh, indexOffset: 0, indexCount: used / 4 * 6,
                modelView: eye.CreateModelView(eye.Position), diffuse: _spot,
                lightmap: TextureHandle.None, blend: BlendMode.AlphaBlend);
        }
        catch (Exception ex) when (ex is GraphicsDeviceException or ArgumentException)
        {
            // The draw state is restored below whatever went wrong.
        }

        _device.SetDepthState(DepthState.TestAndWrite);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
    }

    /// <summary>Forgets every particle.</summary>
    public void Clear() => _count = 0;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_mesh.IsValid) { _device.DestroyMesh(_mesh); _mesh = MeshHandle.None; }
        if (_spot.IsValid) { _device.DestroyTexture(_spot); _spot = TextureHandle.None; }
    }

    private float Next() => (float)_random.NextDouble();

    private float Spread(float half) => (Next() - 0.5f) * 2f * half;

    /// <summary>A velocity along <paramref name="normal"/> at up to <paramref name="speed"/>, scattered sideways by up to <paramref name="spread"/>.</summary>
    private Vector3f Scatter(Vector3f normal, float speed, float spread)
    {
        float along = speed * (0.3f + (0.7f * Next()));
        return new Vector3f((normal.X * along) + Spread(spread), (normal.Y * along) + Spread(spread), (normal.Z * along) + Spread(spread));
    }

    private void Add(Vector3d at, Vector3f velocity, float size, float growth, float gravityScale, float drag,
        float r, float g, float b, int lifeTicks, bool spark = false)
    {
        if (_count >= MaximumParticles)
            return;
        _particles[_count++] = new ImpactParticle
        {
            Position = at,
            PreviousPosition = at,
            Velocity = velocity,
            LifeTicks = Math.Max(1, lifeTicks),
            Size = size,
            Growth = growth,
            GravityScale = gravityScale,
            Drag = drag,
            Red = r,
            Green = g,
            Blue = b,
            IsSpark = spark,
        };
    }
}
