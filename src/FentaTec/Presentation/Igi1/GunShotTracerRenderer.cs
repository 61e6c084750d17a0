using System.Diagnostics;
using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Renders gun-shot tracers as per-strip coloured, alpha-blended camera-facing widgets.
/// </summary>
public sealed class GunShotTracerRenderer : IDisposable
{
    /// <summary>The near-plane depth, in scene units, at which strips are cut.</summary>
    public const float NearClipUnits = 409.6f;

    /// <summary>The across offset of the wedge's wide corner, in scene units.</summary>
    public const float WedgeWidthUnits = 286.72f;

    /// <summary>Alpha on the wedge's wide corner when its start lies in front of the eye.</summary>
    public const float WedgeAlpha = 0.5f;

    /// <summary>The retail strip's on-screen width in pixels.</summary>
    public const float LineWidthPixels = 1f;

    /// <summary>The vertical resolution the pixel widths are given for.</summary>
    public const float ReferenceHeight = 768f;

    /// <summary>The narrowest width, in pixels, the modern streak renders at.</summary>
    public const float MinimumRenderPixels = 1.5f;

    // ----- Modern derivations ---------------------------------------------------------------------------

    /// <summary>The modern streak's speed, in metres per second.</summary>
    public const float StreakSpeedMetresPerSecond = 380f;

    /// <summary>The length of a modern streak's tail, in metres.</summary>
    public const float StreakLengthMetres = 5f;

    /// <summary>The longest frame step, in seconds, a streak's tail is stretched over.</summary>
    public const double MaximumShutterSeconds = 0.05;

    /// <summary>The floor a streak's brightness dims to when a long frame stretches its tail.</summary>
    public const float MinimumSmearBrightness = 0.5f;

    /// <summary>The modern streak's width in pixels at the reference height.</summary>
    public const float StreakWidthPixels = 2.5f;

    /// <summary>The radiance the modern tracers are drawn with.</summary>
    public const float StreakRadiance = 1.6f;

    /// <summary>Most modern streaks kept in flight at once.</summary>
    public const int MaximumStreaks = 256;

    /// <summary>Most quads one call draws.</summary>
    public const int MaximumQuads = 512;

    /// <summary>Four vertices a quad, two triangles.</summary>
    private const int MaximumVertices = MaximumQuads * 4;

    /// <summary>Scene units per metre.</summary>
    private const double UnitsPerMetre = 4096.0;

    private readonly IGraphicsDevice _device;
    private readonly Vertex3D[] _vertices = new Vertex3D[MaximumVertices];
    private readonly HashSet<GunShotTracer> _seen = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<GunShotTracer> _live = new(ReferenceEqualityComparer.Instance);
    private readonly List<Streak> _streaks = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _used;
    private int _lastUsed;

    /// <summary>Half the strip width per metre of depth, for the current frame.</summary>
    private double _halfWidthPerMetre;

    private double _lastStreakFrame = double.NaN;
    private MeshHandle _mesh = MeshHandle.None;
    private bool _disposed;

    /// <summary>Creates the renderer over the device that draws its tracers.</summary>
    public GunShotTracerRenderer(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>Quads submitted by the last <see cref="Draw"/> call.</summary>
    public int LastDrawCount { get; private set; }

    /// <summary>The number of modern streaks still in flight.</summary>
    public int StreaksInFlight => _streaks.Count;

    /// <summary>
    /// Draws one frame's tracers.
    /// </summary>
    /// <param name="tracers">The tracers to draw.</param>
    /// <param name="camera">The camera they are viewed from.</param>
    /// <param name="projection">The projection to draw them with.</param>
    /// <param name="renderHeight">The output height in pixels, for the <see cref="StreakWidthPixels"/> mapping.</param>
    /// <param name="style">The strip geometry: retail strips and wedges, or modern streaks.</param>
    /// <param name="muzzle">
    /// Looks up the muzzle position of a tracer's shooter; a tracer that starts at the gun begins there when one
    /// is found, and at its own start otherwise.
    /// </param>
    public void Draw(
        IEnumerable<GunShotTracer> tracers,
        in Camera3D camera,
        in Matrix4f projection,
        int renderHeight,
        TracerStyle style,
        Func<object, Vector3d?>? muzzle = null)
    {
        ArgumentNullException.ThrowIfNull(tracers);
        ObjectDisposedException.ThrowIf(_disposed, this);

        LastDrawCount = 0;
        _used = 0;
        // A zero or negative height is treated as one pixel so the width mapping never divides by
        // zero.
        float height = Math.Max(1, renderHeight);
        float width = style == TracerStyle.Retail
            ? 1f
            : MathF.Max(MinimumRenderPixels, StreakWidthPixels * height / ReferenceHeight);

        // Half the strip width per unit of depth, from its pixel width and the projection's vertical scale.
        float halfScale = MathF.Abs(projection.M22) * height * 0.5f;
        // Worked example: at a height of 768 with a vertical scale of 1.0, halfScale is 384, so a
        // 2.5-pixel streak gives 2.5 * 0.5 / 384, about 0.00326 metres of half-width per metre of
        // depth. A zero scale yields zero, which later makes every strip's half-width zero and
        // draws nothing.
        _halfWidthPerMetre = halfScale > 0f ? width * 0.5 / halfScale : 0d;

        Vector3d eye = camera.Position * UnitsPerMetre;
        Vector3f forward = camera.Orientation.Row3;
        double now = _clock.Elapsed.TotalSeconds;

        _live.Clear();
        foreach (GunShotTracer tracer in tracers)
        {
            _live.Add(tracer);
            // A tracer whose start distance is zero begins at its shooter's muzzle when the lookup
            // finds one; otherwise, or with no lookup, it begins at its own start.
            Vector3d start = tracer.StartDistance == 0f
                && muzzle?.Invoke(tracer.Shooter) is { } end
                ? end
                : tracer.Start;
            if (style == TracerStyle.Retail)
            {
                AddRetail(tracer, start, eye, forward);
            }
            else if (_seen.Add(tracer))
            {
                // A tracer seen for the first time starts one streak.
                StartStreak(tracer, start, now);
            }

            // Every tracer passed in is marked by setting its life to zero, whichever style draws
            // it.
            tracer.Life = 0;
        }

        // Forgetting tracers no longer passed in keeps the seen set bounded and lets a reused
        // instance start a new streak later.
        _seen.IntersectWith(_live);
        if (style == TracerStyle.Remastered)
        {
            AddStreaks(eye, forward, now);
        }
        else
        {
            // Switching to the retail style drops all streaks in flight, so returning to the
            // modern style starts fresh.
            _streaks.Clear();
        }

        if (_used == 0)
        {
            _lastUsed = 0;
            return;
        }

        if (_lastUsed > _used)
        {
            Array.Clear(_vertices, _used, _lastUsed - _used);
        }

        _lastUsed = _used;
        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);

        // A strip tests depth but does not write it, so it never masks what lies behind it.
        _device.SetDepthState(DepthState.TestOnly);

        // The model-view uses the camera position with no extra rotation because every vertex is
        // already eye-relative and in metres.
        Matrix4f modelView = camera.CreateModelView(camera.Position, Matrix3f.Identity);

        try
        {
            if (!_mesh.IsValid)
            {
                // The mesh is created once with the full vertex array and a fixed index buffer;
                // later frames only update the used span.
                _mesh = _device.CreateAnimatedMesh(_vertices, BuildQuadIndices());
            }

            _device.UpdateAnimatedMesh(_mesh, _vertices.AsSpan(0, _used));

            // Pose interpolation left over from other draws must not shape the tracers.
            _device.ClearPoseInterpolation();
            // Six indices per quad: 512 quads give 3072 indices, all within ushort range since the
            // highest vertex index is 2047.
            _device.DrawTracers(_mesh, 0, (_used / 4) * 6, modelView, style, StreakRadiance);
            LastDrawCount = _used / 4;
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            // A backend without tracer support: the tracer is cosmetic and must never take the session down.
            return;
        }
        finally
        {
            // Restoring the depth state in finally keeps later draws writing depth even when the
            // tracer draw fails.
            _device.SetDepthState(DepthState.TestAndWrite);
        }
    }

    /// <summary>Releases the device resource.</summary>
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
            _mesh = MeshHandle.None;
        }
    }

    /// <summary>
    /// <see cref="TracerStyle.Retail"/>: one strip, or one wedge when the ends lie on either side of the eye.
    /// </summary>
    private void AddRetail(
        GunShotTracer tracer,
        Vector3d from,
        Vector3d eye,
        Vector3f forward)
    {
        // A zero or negative range would divide by zero below, so such a tracer draws nothing.
        if (_used + 4 > MaximumVertices || tracer.Range <= 0f)
        {
            return;
        }

        // Each end's position along the tracer's range picks its colour.
        float near = tracer.StartDistance / tracer.Range;
        float far = tracer.EndDistance / tracer.Range;
        var nearColour = AmmoTracer.ColourAt(tracer.Ammunition, near);
        var farColour = AmmoTracer.ColourAt(tracer.Ammunition, far);

        // Depth is the eye-relative point's distance along the camera's forward axis.
        Vector3d fromRelative = from - eye;
        Vector3d toRelative = tracer.End - eye;
        double fromDepth = Depth(fromRelative, forward);
        double toDepth = Depth(toRelative, forward);

        // Both ends on the same side of the eye: one strip.
        if ((fromDepth < 0d) == (toDepth < 0d))
        {
            float nearIntensity = AmmoTracer.IntensityAt(Math.Clamp(near, 0f, 1f), (float)fromDepth);
            float farIntensity = AmmoTracer.IntensityAt(Math.Clamp(far, 0f, 1f), (float)toDepth);
            AddStrip(fromRelative, fromDepth, Tint(nearColour, nearIntensity), toRelative, toDepth, Tint(farColour, farIntensity));
            return;
        }

        // The ends lie on either side of the eye: a wedge instead.
        AddWedge(fromRelative, toRelative, fromInFront: fromDepth > 0d, Tint(nearColour, 0f), Tint(farColour, 0.5f), farColour);
    }

    /// <summary>
    /// Draws one wedge: a quad whose last two vertices coincide, with a wide corner offset across the
    /// horizontal run at whichever end is in front.
    /// </summary>
    private void AddWedge(
        Vector3d start,
        Vector3d end,
        bool fromInFront,
        Bgra32 startColour,
        Bgra32 endColour,
        (float Blue, float Green, float Red) farColour)
    {
        // The across direction is perpendicular to the run in the horizontal plane.
        double deltaX = end.X - start.X;
        double deltaY = end.Y - start.Y;
        double horizontal = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        // A run with no horizontal extent has no across direction in the ground plane, so no wedge
        // is drawn.
        if (horizontal <= 1e-9 || _used + 4 > MaximumVertices)
        {
            return;
        }

        Vector3d across = new(
            -deltaY / horizontal * WedgeWidthUnits,
            deltaX / horizontal * WedgeWidthUnits,
            0d);

        Vector3d wide = fromInFront ? end + across : start + across;
        Bgra32 farBytes = Tint(farColour, fromInFront ? WedgeAlpha : 0f);

        Vector3f startMetres = Metres(start);
        Vector3f endMetres = Metres(end);
        Vector3f wideMetres = Metres(wide);
        if (!IsFinite(startMetres) || !IsFinite(endMetres) || !IsFinite(wideMetres))
        {
            return;
        }

        // Only a wedge facing the eye is drawn.
        Vector3f facing = Vector3f.Cross(endMetres - startMetres, wideMetres - startMetres);
        // The negated comparison also rejects a NaN facing value, not only a wedge turned away.
        if (!((facing.X * -startMetres.X) + (facing.Y * -startMetres.Y) + (facing.Z * -startMetres.Z) > 0f))
        {
            return;
        }

        Vector3f outNormal = new(0f, 0f, 1f);
        Bgra32 noScaling = default;
        int at = _used;
        _vertices[at] = new Vertex3D(startMetres, outNormal, 0f, 0.5f, 0f, 0f, startColour, noScaling);
        _vertices[at + 1] = new Vertex3D(endMetres, outNormal, 1f, 0.5f, 0f, 0f, endColour, noScaling);
        _vertices[at + 2] = new Vertex3D(wideMetres, outNormal, 1f, 0.5f, 0f, 0f, farBytes, noScaling);
        // Duplicating the wide corner collapses the quad's second triangle, so the shared index
        // pattern still draws a single triangle.
        _vertices[at + 3] = _vertices[at + 2];
        _used += 4;
    }

    /// <summary>
    /// Starts one modern streak for a new tracer, dropping the oldest when the limit is reached.
    /// </summary>
    private void StartStreak(GunShotTracer tracer, Vector3d from, double now)
    {
        // A tracer with no forward extent would give a zero span and divide by zero in the
        // streak's point lookup, so it starts no streak.
        if (tracer.EndDistance <= tracer.StartDistance)
        {
            return;
        }

        // Removing index zero drops the earliest-added streak; at 256 entries this shifts the list
        // each time but keeps the count capped.
        if (_streaks.Count >= MaximumStreaks)
        {
            _streaks.RemoveAt(0);
        }

        _streaks.Add(new Streak(from, tracer.End, tracer.StartDistance, tracer.EndDistance, tracer.Range, tracer.Ammunition, now));
    }

    /// <summary>
    /// Draws each live modern streak, head at the flown distance and tail behind it, fading toward the tail.
    /// A streak whose tail has passed its end is removed.
    /// </summary>
    private void AddStreaks(Vector3d eye, Vector3f forward, double now)
    {
        double unitsPerSecond = StreakSpeedMetresPerSecond * UnitsPerMetre;

        // Time since the last frame, zero on the first, capped at the shutter.
        double elapsed = double.IsNaN(_lastStreakFrame)
            ? 0d
            : Math.Clamp(now - _lastStreakFrame, 0d, MaximumShutterSeconds);
        _lastStreakFrame = now;

        // The tail spans the streak length, or the distance flown over a long frame, dimmed in proportion.
        double lengthUnits = StreakLengthMetres * UnitsPerMetre;
        // Worked example: at 380 m/s a 0.05 s frame flies 19 m, longer than the 5 m tail, so the
        // tail stretches to 19 m and brightness drops to 5/19, about 0.26, then is floored at 0.5.
        double tailUnits = Math.Max(lengthUnits, unitsPerSecond * elapsed);
        float captureExposure = (float)Math.Clamp(lengthUnits / tailUnits, MinimumSmearBrightness, 1d);

        // Walking backwards lets a finished streak be removed without skipping the next one.
        for (int index = _streaks.Count - 1; index >= 0; index--)
        {
            Streak streak = _streaks[index];
            double front = (now - streak.Born) * unitsPerSecond;
            double rear = Math.Max(streak.StartDistance, front - tailUnits);
            double end = Math.Min(streak.EndDistance, front);

            // Once the tail's rear reaches the end distance the whole streak has arrived, so it is
            // removed rather than just skipped.
            if (rear >= streak.EndDistance)
            {
                _streaks.RemoveAt(index);
                continue;
            }

            // A streak whose head has not yet passed its start, or a full buffer, skips drawing
            // this frame but keeps the streak alive.
            if (end <= rear || _used + 4 > MaximumVertices)
            {
                continue;
            }

            double span = streak.EndDistance - streak.StartDistance;
            Vector3d nearPoint = PointAt(streak, (rear - streak.StartDistance) / span) - eye;
            Vector3d farPoint = PointAt(streak, (end - streak.StartDistance) / span) - eye;

            // Brightness falls off from the head toward the tail.
            float near = (float)Math.Clamp(1d - (front - rear) / tailUnits, 0d, 1d) * captureExposure;
            float far = (float)Math.Clamp(1d - (front - end) / tailUnits, 0d, 1d) * captureExposure;

            Bgra32 nearColour = Tint(AmmoTracer.ColourAt(streak.Ammunition, (float)(rear / streak.Range)), near);
            Bgra32 farColour = Tint(AmmoTracer.ColourAt(streak.Ammunition, (float)(end / streak.Range)), far);
            AddStrip(nearPoint, Depth(nearPoint, forward), nearColour, farPoint, Depth(farPoint, forward), farColour);
        }
    }

    /// <summary>The point a fraction of the way along a streak's own run.</summary>
    private static Vector3d PointAt(Streak streak, double t)
    {
        return streak.Start + ((streak.End - streak.Start) * t);
    }

    /// <summary>
    /// Draws one camera-facing strip between two eye-relative points, cutting it at the near plane. A strip
    /// wholly inside the near plane draws nothing.
    /// </summary>
    private void AddStrip(
        Vector3d a,
        double depthA,
        Bgra32 colourA,
        Vector3d b,
        double depthB,
        Bgra32 colourB)
    {
        // Either end at or inside the near plane is moved along the run to the plane itself, so
        // the interpolation factor always stays between zero and one.
        if (depthA <= NearClipUnits)
        {
            if (depthB <= NearClipUnits)
            {
                return;
            }

            a = Vector3d.Lerp(a, b, (NearClipUnits - depthA) / (depthB - depthA));
            depthA = NearClipUnits;
        }
        else if (depthB <= NearClipUnits)
        {
            b = Vector3d.Lerp(b, a, (NearClipUnits - depthB) / (depthA - depthB));
            depthB = NearClipUnits;
        }

        Vector3d fullA = a / UnitsPerMetre;
        Vector3d fullB = b / UnitsPerMetre;
        Vector3d along = fullB - fullA;
        if (along.Length <= 1e-9 || _used + 4 > MaximumVertices)
        {
            return;
        }

        // Each end's half-width scales with its depth, so the strip keeps its pixel width on screen.
        if (!Across(along, fullA, depthA / UnitsPerMetre * _halfWidthPerMetre, out Vector3f acrossA)
            || !Across(along, fullB, depthB / UnitsPerMetre * _halfWidthPerMetre, out Vector3f acrossB))
        {
            return;
        }

        Vector3f metresA = new((float)fullA.X, (float)fullA.Y, (float)fullA.Z);
        Vector3f metresB = new((float)fullB.X, (float)fullB.Y, (float)fullB.Z);

        // The normal points from the strip back toward the eye.
        Vector3f normal = Normal(fullA);
        Bgra32 noScaling = default;
        int at = _used;
        _vertices[at] = new Vertex3D(metresA + acrossA, normal, 0f, 0f, 0f, 0f, colourA, noScaling);
        _vertices[at + 1] = new Vertex3D(metresA - acrossA, normal, 0f, 1f, 0f, 0f, colourA, noScaling);
        _vertices[at + 2] = new Vertex3D(metresB - acrossB, normal, 1f, 1f, 0f, 0f, colourB, noScaling);
        _vertices[at + 3] = new Vertex3D(metresB + acrossB, normal, 1f, 0f, 0f, 0f, colourB, noScaling);
        _used += 4;
    }

    /// <summary>
    /// A vector across <paramref name="along"/> at <paramref name="at"/>, <paramref name="half"/> units long,
    /// perpendicular to both the run and the line of sight, so the strip faces the eye.
    /// </summary>
    private static bool Across(Vector3d along, Vector3d at, double half, out Vector3f across)
    {
        Vector3d toward = -at;
        Vector3d result = new(
            (along.Y * toward.Z) - (along.Z * toward.Y),
            (along.Z * toward.X) - (along.X * toward.Z),
            (along.X * toward.Y) - (along.Y * toward.X));
        double length = result.Length;
        across = default;
        if (half <= 0d)
        {
            return false;
        }

        // The tolerance is relative to the two lengths, so only a near-parallel run and sight line
        // takes the fallback.
        if (length <= 1e-9 * Math.Max(along.Length * toward.Length, 1e-9))
        {
            // The point lies on the axis, so fall back to any perpendicular of the run.
            Vector3d avoid = Math.Abs(along.Z) < 0.9 * along.Length ? new Vector3d(0d, 0d, 1d) : new Vector3d(1d, 0d, 0d);
            result = new Vector3d(
                (along.Y * avoid.Z) - (along.Z * avoid.Y),
                (along.Z * avoid.X) - (along.X * avoid.Z),
                (along.X * avoid.Y) - (along.Y * avoid.X));
            length = result.Length;
            if (length <= 1e-12)
            {
                return false;
            }
        }

        result *= half / length;
        across = new Vector3f((float)result.X, (float)result.Y, (float)result.Z);
        return IsFinite(across);
    }

    /// <summary>Distance of an eye-relative point along the camera's forward axis.</summary>
    private static double Depth(Vector3d at, Vector3f forward)
    {
        return (at.X * forward.X) + (at.Y * forward.Y) + (at.Z * forward.Z);
    }

    private static Vector3f Metres(Vector3d units)
    {
        return new Vector3f(
            (float)(units.X / UnitsPerMetre),
            (float)(units.Y / UnitsPerMetre),
            (float)(units.Z / UnitsPerMetre));
    }

    private static Vector3f Normal(Vector3d at)
    {
        double length = at.Length;
        // A point at the eye has no direction back toward it, so the normal defaults to +Z.
        return length <= 1e-9
            ? new Vector3f(0f, 0f, 1f)
            : new Vector3f((float)(-at.X / length), (float)(-at.Y / length), (float)(-at.Z / length));
    }

    /// <summary>Packs a blue, green, red colour and an alpha into bytes; see
    /// <see cref="AmmoTracer.ColourAt"/>.</summary>
    private static Bgra32 Tint((float Blue, float Green, float Red) colour, float alpha)
    {
        // Each channel is clamped before the byte cast so values outside 0 to 1 saturate instead
        // of wrapping.
        return new Bgra32(
            (byte)Math.Clamp(colour.Red * 255f, 0f, 255f),
            (byte)Math.Clamp(colour.Green * 255f, 0f, 255f),
            (byte)Math.Clamp(colour.Blue * 255f, 0f, 255f),
            (byte)Math.Clamp(alpha * 255f, 0f, 255f));
    }

    private static bool IsFinite(Vector3f v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    private static ushort[] BuildQuadIndices()
    {
        // Indices split each quad into triangles 0-1-2 and 0-2-3 in its own four vertices.
        ushort[] indices = new ushort[MaximumQuads * 6];
        for (int quad = 0; quad < MaximumQuads; quad++)
        {
            int vertex = quad * 4;
            int at = quad * 6;
            indices[at] = (ushort)vertex;
            indices[at + 1] = (ushort)(vertex + 1);
            indices[at + 2] = (ushort)(vertex + 2);
            indices[at + 3] = (ushort)vertex;
            indices[at + 4] = (ushort)(vertex + 2);
            indices[at + 5] = (ushort)(vertex + 3);
        }

        return indices;
    }

    /// <summary>One modern streak's run, its distances along the tracer and the time it started.</summary>
    private readonly record struct Streak(
        Vector3d Start,
        Vector3d End,
        double StartDistance,
        double EndDistance,
        double Range,
        AmmoType Ammunition,
        double Born);
}
