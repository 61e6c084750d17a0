namespace FentaTec.Presentation.Rendering;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

/// <summary>
/// The rain's motion, one simulation tick at a time: the drops falling through a volume that travels
/// with the camera, pushed by the swaying wind and the gust round the camera, the pool splashes
/// spawned on the ground within reach, and the far curtains sliding along the wind. Positions are
/// in metres; <see cref="PrecipitationGeometry"/> turns the pools into quads.
/// </summary>
internal sealed class PrecipitationSimulation
{
    /// <summary>Simulation ticks a second; every <see cref="Tick"/> advances one.</summary>
    private const float TicksPerSecond = 30f;

    /// <summary>How much faster than its starting speed a drop may come to fall.</summary>
    private const float TerminalShare = 1.5f;

    /// <summary>The share of the gap to the wind a drop's own drift closes each second.</summary>
    private const float WindFollowPerSecond = 2f;

    /// <summary>The shortest life a drop or splash is given, one tick.</summary>
    private const float MinimumLifeSeconds = 1f / TicksPerSecond;

    /// <summary>How far below the eye a splash's ground is looked for, in metres.</summary>
    private const double GroundSearchMetres = 60d;

    private PrecipitationDrop[] _drops = [];
    private readonly PrecipitationSplash[] _splashes = new PrecipitationSplash[StormRenderer.MaximumSplashes];
    private readonly PrecipitationCurtain[] _curtains = new PrecipitationCurtain[StormRenderer.MaximumCurtains];
    private ShelterHeightField? _shelter;
    private uint _random = 0x9E3779B9u;
    private float _dropCredit;
    private float _splashCredit;
    private double _seconds;

    /// <summary>The drop pool; the first <see cref="LiveDrops"/> are falling.</summary>
    public PrecipitationDrop[] Drops => _drops;

    /// <summary>The splash pool; the first <see cref="LiveSplashes"/> are playing.</summary>
    public PrecipitationSplash[] Splashes => _splashes;

    /// <summary>The curtain pool; the first <see cref="LiveCurtains"/> are up.</summary>
    public PrecipitationCurtain[] Curtains => _curtains;

    public int LiveDrops { get; private set; }

    public int LiveSplashes { get; private set; }

    public int LiveCurtains { get; private set; }

    /// <summary>How many drops the pool holds.</summary>
    public int DropCapacity => _drops.Length;

    /// <summary>Sizes the drop pool, keeping as many of the falling drops as still fit.</summary>
    public void Resize(int drops)
    {
        var resized = new PrecipitationDrop[Math.Max(0, drops)];
        LiveDrops = Math.Min(LiveDrops, resized.Length);
        Array.Copy(_drops, resized, LiveDrops);
        _drops = resized;
    }

    /// <summary>Stops the weather at once: every drop, splash and curtain is gone.</summary>
    public void Halt()
    {
        LiveDrops = 0;
        LiveSplashes = 0;
        LiveCurtains = 0;
        _dropCredit = 0f;
        _splashCredit = 0f;
    }

    /// <summary>As <see cref="Halt"/>, and the wind's sway starts over.</summary>
    public void Clear()
    {
        Halt();
        _seconds = 0d;
    }

    /// <summary>The overhead cover drops and splashes are kept out from under.</summary>
    public void SetShelter(ShelterHeightField shelter) => _shelter = shelter;

    /// <summary>Whether cover stands over the point within <paramref name="reachMetres"/> above it.</summary>
    public bool IsSheltered(double x, double y, double z, float reachMetres)
        => _shelter is { IsEmpty: false } shelter
            && shelter.IsSheltered(x, y, z, ShelterHeightField.SurfaceHeadroomMetres, reachMetres);

    /// <summary>
    /// How far out the curtains stand: the drops' spawn radius, scaled by
    /// <see cref="PrecipitationSettings.CurtainReachScale"/>.
    /// </summary>
    public static float CurtainReach(PrecipitationSettings s)
        => MathF.Max(s.SpawnRadiusMetres, 1f) * MathF.Max(s.CurtainReachScale, 1f);

    /// <summary>
    /// Smooth value noise in 0..1: hashed lattice values blended with a smoothstep across each
    /// unit cell, so it varies continuously in every direction.
    /// </summary>
    public static float SmoothNoise(float x, float y, float z)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
        float fx = Fade(x - x0), fy = Fade(y - y0), fz = Fade(z - z0);
        float Lerp(float a, float b, float t) => a + ((b - a) * t);
        float Plane(int zc) => Lerp(
            Lerp(Lattice(x0, y0, zc), Lattice(x0 + 1, y0, zc), fx),
            Lerp(Lattice(x0, y0 + 1, zc), Lattice(x0 + 1, y0 + 1, zc), fx),
            fy);
        return Lerp(Plane(z0), Plane(z0 + 1), fz);
    }

    /// <summary>
    /// Advances one tick around <paramref name="eye"/>: moves and retires drops, spawns new ones at
    /// the settings' rate, plays out and spawns splashes, and keeps the curtains up.
    /// </summary>
    /// <param name="groundHeightMetres">The ground's height where <paramref name="ground"/> finds none; negative infinity for none.</param>
    /// <param name="ground">Casts in world units, <paramref name="unitsPerMetre"/> to the metre.</param>
    public void Tick(Vector3d eye, PrecipitationSettings s, double groundHeightMetres, WorldRayCast? ground,
        double unitsPerMetre)
    {
        ArgumentNullException.ThrowIfNull(s);
        const float dt = 1f / TicksPerSecond;
        _seconds += dt;
        float intensity = Math.Clamp(s.Intensity, 0f, 1f);
        Vector3f wind = Wind(s, intensity);

        MoveDrops(eye, s, wind, groundHeightMetres, dt);

        // A pool started empty is filled through the whole volume at once, so the rain does not
        // arrive as one sheet falling from the spawn height.
        bool fill = LiveDrops == 0;
        _dropCredit += MathF.Max(0f, s.DropsPerSecond * intensity) * dt;
        int wanted = fill ? Math.Min(s.SteadyStateDrops(), _drops.Length) : (int)_dropCredit;
        for (int i = 0; i < wanted && LiveDrops < _drops.Length; i++)
        {
            Spawn(ref _drops[LiveDrops++], eye, s, wind, fill);
        }
        _dropCredit = fill ? 0f : _dropCredit - MathF.Floor(_dropCredit);

        TickSplashes(eye, s, intensity, ground, groundHeightMetres, unitsPerMetre, dt);
        TickCurtains(eye, s, wind, dt);
    }

    /// <summary>The wind this tick: the steady wind swaying about its bearing, with the cross gust.</summary>
    private Vector3f Wind(PrecipitationSettings s, float intensity)
    {
        float period = MathF.Max(s.WindVariationSeconds, 0.1f);
        float phase = (float)(_seconds * MathF.Tau / period);
        float bearing = s.WindDirectionDegrees + (s.WindSwingDegrees * intensity * MathF.Sin(phase));
        var steady = s.WindVelocity(s.WindMetresPerSecond * intensity, bearing);
        // The cross gust runs on its own, slower beat at right angles to the steady wind.
        var cross = s.WindVelocity(s.WindGustMetresPerSecond * intensity * MathF.Sin(phase * 0.61f), bearing + 90f);
        return new Vector3f(steady.X + cross.X, steady.Y + cross.Y, steady.Z);
    }

    private void MoveDrops(Vector3d eye, PrecipitationSettings s, Vector3f wind, double groundHeightMetres, float dt)
    {
        double radius = MathF.Max(s.SpawnRadiusMetres, 1f);
        double floor = eye.Z + s.SpawnAboveCameraMetres - s.SpawnHeightMetres - MathF.Max(s.SpawnRadiusMetres, 1f);
        float gustReach = MathF.Max(s.GustSizeMetres, 0.01f);
        float follow = MathF.Min(1f, WindFollowPerSecond * dt);

        for (int i = 0; i < LiveDrops;)
        {
            ref PrecipitationDrop drop = ref _drops[i];
            drop.Age += dt;
            drop.Previous = drop.Position;

            // The drop's own wind eases towards the wind, with the gust round the camera on top.
            double ox = drop.Position.X - eye.X, oy = drop.Position.Y - eye.Y;
            float near = 1f - Math.Clamp((float)Math.Sqrt((ox * ox) + (oy * oy)) / gustReach, 0f, 1f);
            float gust = Math.Clamp(s.GustAmount, 0f, 1f) * s.GustMetresPerSecond * near;
            float windLength = MathF.Max(MathF.Sqrt((wind.X * wind.X) + (wind.Y * wind.Y)), 0.0001f);
            drop.WindX += (wind.X + (wind.X / windLength * gust) - drop.WindX) * follow;
            drop.WindY += (wind.Y + (wind.Y / windLength * gust) - drop.WindY) * follow;

            float fall = MathF.Max(drop.Velocity.Z - (drop.Gravity * dt), -drop.Terminal);
            drop.Velocity = new Vector3f(drop.WindX + drop.DriftX, drop.WindY + drop.DriftY, fall);
            drop.Position = new Vector3d(
                drop.Position.X + (drop.Velocity.X * dt),
                drop.Position.Y + (drop.Velocity.Y * dt),
                drop.Position.Z + ((drop.Velocity.Z + wind.Z + drop.DriftZ) * dt));

            // A drop that leaves the column round the camera comes back in on the far side, so
            // the rain keeps its density as the camera travels.
            Wrap(ref drop, eye.X, eye.Y, radius);

            if (drop.Age >= drop.Life || drop.Position.Z < floor || drop.Position.Z < groundHeightMetres)
            {
                // Retired by moving the last live drop into its slot.
                drop = _drops[--LiveDrops];
                continue;
            }

            i++;
        }
    }

    private static void Wrap(ref PrecipitationDrop drop, double eyeX, double eyeY, double radius)
    {
        double dx = drop.Position.X - eyeX, dy = drop.Position.Y - eyeY;
        double shiftX = dx > radius ? -2d * radius : dx < -radius ? 2d * radius : 0d;
        double shiftY = dy > radius ? -2d * radius : dy < -radius ? 2d * radius : 0d;
        if (shiftX == 0d && shiftY == 0d)
        {
            return;
        }

        drop.Position = new Vector3d(drop.Position.X + shiftX, drop.Position.Y + shiftY, drop.Position.Z);
        drop.Previous = new Vector3d(drop.Previous.X + shiftX, drop.Previous.Y + shiftY, drop.Previous.Z);
    }

    /// <summary>
    /// A new drop somewhere over the disc round the camera: at the spawn height, or anywhere down
    /// the volume with an age already under way when the pool is being filled.
    /// </summary>
    private void Spawn(ref PrecipitationDrop drop, Vector3d eye, PrecipitationSettings s, Vector3f wind, bool anywhere)
    {
        float radius = MathF.Max(s.SpawnRadiusMetres, 1f);
        // The square root spreads the drops evenly over the disc's area.
        float r = radius * MathF.Sqrt(Unit());
        float angle = Unit() * MathF.Tau;
        float top = s.SpawnAboveCameraMetres;
        float depth = anywhere ? s.SpawnHeightMetres + radius : s.SpawnHeightMetres;
        var at = new Vector3d(eye.X + (MathF.Cos(angle) * r), eye.Y + (MathF.Sin(angle) * r), eye.Z + top - (Unit() * depth));
        float speed = MathF.Max(0f, s.FallSpeedMetresPerSecond * Math.Clamp(s.FallSpeedScale, 0f, 1f));
        float spread = s.SpreadMetresPerSecondSquared;

        drop.Position = at;
        drop.Previous = at;
        drop.WindX = wind.X;
        drop.WindY = wind.Y;
        drop.DriftX = Signed() * spread;
        drop.DriftY = Signed() * spread;
        drop.DriftZ = 0f;
        drop.Gravity = MathF.Max(0f, s.GravityMetresPerSecondSquared);
        drop.Terminal = speed * TerminalShare;
        drop.Velocity = new Vector3f(wind.X + drop.DriftX, wind.Y + drop.DriftY, -speed);
        drop.Life = MathF.Max(s.LifetimeSeconds, MinimumLifeSeconds) * (0.75f + (0.5f * Unit()));
        drop.Age = anywhere ? Unit() * drop.Life * 0.5f : 0f;
        drop.Seed = Unit();
        drop.Scale = 0.8f + (0.4f * Unit());
        drop.Cell = (int)(Unit() * 10f) % 10;
    }

    private void TickSplashes(Vector3d eye, PrecipitationSettings s, float intensity, WorldRayCast? ground,
        double groundHeightMetres, double unitsPerMetre, float dt)
    {
        for (int i = 0; i < LiveSplashes;)
        {
            ref PrecipitationSplash splash = ref _splashes[i];
            splash.Age += dt;
            if (splash.Age >= splash.Life)
            {
                splash = _splashes[--LiveSplashes];
                continue;
            }

            i++;
        }

        if (!s.Splashes)
        {
            _splashCredit = 0f;
            return;
        }

        _splashCredit += MathF.Max(0f, s.SplashesPerSecond * intensity) * dt;
        float reach = MathF.Max(s.SplashReachMetres, 1f);
        double scale = unitsPerMetre > 0d ? unitsPerMetre : 1d;
        while (_splashCredit >= 1f && LiveSplashes < _splashes.Length)
        {
            _splashCredit -= 1f;
            float r = reach * MathF.Sqrt(Unit());
            float angle = Unit() * MathF.Tau;
            double x = eye.X + (MathF.Cos(angle) * r);
            double y = eye.Y + (MathF.Sin(angle) * r);
            double top = eye.Z + s.SpawnAboveCameraMetres;

            // The ground under the spot: the cast where there is one, else the fallback height.
            double z = groundHeightMetres;
            if (ground is not null
                && ground(new Vector3d(x * scale, y * scale, top * scale),
                    new Vector3d(x * scale, y * scale, (eye.Z - GroundSearchMetres) * scale), out WorldRayHit hit))
            {
                z = hit.Position.Z / scale;
            }

            // No ground found, or cover over the spot: no splash there this time.
            if (double.IsInfinity(z) || double.IsNaN(z) || IsSheltered(x, y, z, s.ShelterHeightMetres))
            {
                continue;
            }

            bool small = Unit() < s.SplashSmallFraction;
            ref PrecipitationSplash splash = ref _splashes[LiveSplashes++];
            splash.X = x;
            splash.Y = y;
            splash.Z = z + s.SplashLiftMetres;
            splash.Velocity = default;
            splash.Age = 0f;
            splash.Life = MathF.Max(s.SplashLifetimeSeconds, MinimumLifeSeconds) * (0.8f + (0.4f * Unit()));
            splash.Radius = s.SplashRadiusMetres * (small ? 0.5f : 1f) * (0.8f + (0.4f * Unit()));
            splash.Variant = (int)(Unit() * 3f) % 3;
            splash.Small = small;
            splash.FlipU = Unit() < 0.5f;
        }

        // Credit past a full pool is not saved up for later.
        _splashCredit = MathF.Min(_splashCredit, 1f);
    }

    /// <summary>Keeps the curtains up in the ring beyond the drops, sliding along the wind.</summary>
    private void TickCurtains(Vector3d eye, PrecipitationSettings s, Vector3f wind, float dt)
    {
        int count = s.Curtains ? Math.Clamp(s.CurtainCount, 0, _curtains.Length) : 0;
        LiveCurtains = Math.Min(LiveCurtains, count);
        float inner = MathF.Max(s.SpawnRadiusMetres, 1f);
        float outer = MathF.Max(CurtainReach(s), inner + 1f);
        float windLength = MathF.Sqrt((wind.X * wind.X) + (wind.Y * wind.Y));
        float slide = s.CurtainMetresPerSecond * dt;
        float sx = windLength > 0.0001f ? wind.X / windLength * slide : 0f;
        float sy = windLength > 0.0001f ? wind.Y / windLength * slide : 0f;

        for (int i = 0; i < LiveCurtains; i++)
        {
            ref PrecipitationCurtain curtain = ref _curtains[i];
            curtain.X += sx;
            curtain.Y += sy;
            double dx = curtain.X - eye.X, dy = curtain.Y - eye.Y;
            double distance = Math.Sqrt((dx * dx) + (dy * dy));
            // One that drifts out past the reach, or into the drops' own column, is put up again.
            if (distance > outer * 1.1f || distance < inner)
            {
                PlaceCurtain(ref curtain, eye, inner, outer);
            }
        }

        while (LiveCurtains < count)
        {
            PlaceCurtain(ref _curtains[LiveCurtains++], eye, inner, outer);
        }
    }

    private void PlaceCurtain(ref PrecipitationCurtain curtain, Vector3d eye, float inner, float outer)
    {
        float r = inner + ((outer - inner) * MathF.Sqrt(Unit()));
        float angle = Unit() * MathF.Tau;
        curtain.X = eye.X + (MathF.Cos(angle) * r);
        curtain.Y = eye.Y + (MathF.Sin(angle) * r);
        // Slabs stand about the eye's height, most a little below it.
        curtain.Z = eye.Z - 4d + (Unit() * 8d);
        curtain.Seed = Unit();
    }

    private float Unit() => XorShift32.NextUnit(ref _random);

    private float Signed() => (Unit() * 2f) - 1f;

    private static float Fade(float t) => t * t * (3f - (2f * t));

    /// <summary>A repeatable value in 0..1 for one lattice point.</summary>
    private static float Lattice(int x, int y, int z)
    {
        uint h = unchecked((uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u);
        h ^= h >> 13;
        h = unchecked(h * 1274126177u);
        h ^= h >> 16;
        return (h & 0xFFFFFFu) / (float)0xFFFFFF;
    }
}
