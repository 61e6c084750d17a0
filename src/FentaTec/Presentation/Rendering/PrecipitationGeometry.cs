namespace FentaTec.Presentation.Rendering;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

/// <summary>
/// Turns the simulated particle pools into camera-facing quads — the
/// vertices each rain streak, splash ring and curtain slab batches
/// through. Kept apart from <see cref="PrecipitationSimulation"/> so the
/// motion above can be read (and ported) without wading through vertex
/// bookkeeping.
/// </summary>
internal sealed class PrecipitationGeometry
{
    /// <summary>
    /// Fraction of the streak sprite's width the drawn stick fills.
    /// </summary>
    private const float FocusedStreakFill = 0.39f;

    /// <summary>
    /// Fraction of the streak sprite's height the drawn stick fills.
    /// </summary>
    private const float StreakLengthFill = 0.9f;

    /// <summary>
    /// Mean weight lamp light carries on a particle, which has no useful
    /// normal of its own.
    /// </summary>
    private const float SphereAverageCosine = 0.25f;

    /// <summary>
    /// Share of the ambient fill a streak carries before lamp and sun
    /// light are added.
    /// </summary>
    private const float AmbientGlint = 0.12f;

    private readonly PrecipitationSimulation _simulation;

    internal PrecipitationGeometry(PrecipitationSimulation simulation) =>
        _simulation = simulation;

    /// <summary>
    /// Lift the veil on a colour, never dim it: a colour whose luminance
    /// is below the veil is scaled up to it, keeping its hue, and a
    /// near-black colour becomes grey. Brighter colours are returned
    /// unchanged. At a zero veil this is the identity.
    /// </summary>
    private static Vector3f Veiled(in Vector3f fill, float veil)
    {
        // Rec. 709 luma weights; at a veil no higher than this, the colour is returned untouched.
        var brightness = fill.X * 0.2126f + fill.Y * 0.7152f + fill.Z * 0.0722f;
        if (veil <= brightness)
        {
            return fill;
        }

        // Below one millionth of brightness, scaling would blow up, so a grey at the veil level is
        // returned instead.
        return brightness > 0.000001f ? fill * (veil / brightness) : new Vector3f(veil, veil, veil);
    }

    /// <summary>
    /// Ambient readout shared by sheet colour and streak lighting: de-tint
    /// the derived ambient toward its luma with <see cref="PrecipitationSettings.AmbientSaturation"/>
    /// (<c>0</c> keeps the scene's ambient colour, <c>1</c> removes it), then
    /// scale by <see cref="PrecipitationSettings.AmbientIntensity"/>.
    /// </summary>
    private static (float R, float G, float B) Ambient(PrecipitationSettings s, in Vector3f ambientColour)
    {
        // With AmbientSaturation 0, de is 1 and every channel becomes the luma; with 1, the colour
        // is kept.
        var luma = ambientColour.X * 0.212639f + ambientColour.Y * 0.715169f + ambientColour.Z * 0.072192f;
        var de = Math.Clamp(1f - s.AmbientSaturation, 0f, 1f);
        var gain = MathF.Max(0f, s.AmbientIntensity);
        return (
            (ambientColour.X + (luma - ambientColour.X) * de) * gain,
            (ambientColour.Y + (luma - ambientColour.Y) * de) * gain,
            (ambientColour.Z + (luma - ambientColour.Z) * de) * gain);
    }

    /// <summary>
    /// Maps light onto a level through the saturation curve
    /// <c>x / (x + k)</c>, clamped to the unit range.
    /// </summary>
    private static float WaterLevel(float light)
    {
        var x = MathF.Max(light, 0f);
        return Math.Clamp(x / (0.85f + x), 0f, 1f);
    }

    /// <summary>
    /// Pseudo-random value in the unit range from a seed, used to vary
    /// brightness between neighbouring drops.
    /// </summary>
    private static float Hash01(float seed)
    {
        // The sine-hash result is reduced to its fractional part, giving a value in [0, 1).
        var raw = MathF.Sin(seed * 12.9898f) * 43758.5453f;
        return raw - MathF.Floor(raw);
    }

    private const float TicksPerSecond = 30f;

    /// <summary>
    /// Per-channel weight applied to the streak light before it is
    /// mapped onto a level.
    /// </summary>
    private static readonly (float R, float G, float B) WaterTint = (0.8f, 0.9f, 1.0f);

    /// <summary>
    /// Build the streak quads from the interpolated drop positions. Each
    /// streak is a quad stretched along its motion and turned toward the
    /// eye, placed relative to the eye and faded in past the near
    /// distance.
    /// </summary>
    internal int BuildDrops(
        Vertex3D[] vertices,
        PrecipitationSettings s,
        float sheetSplitV,
        Vector3d eye,
        int firstQuad,
        float interpolation,
        in Vector3f sunDirection,
        in Vector3f sunColour,
        in Vector3f ambientColour,
        float seconds,
        ReadOnlySpan<StormLamp> lamps,
        float veil)
    {
        var alpha = Math.Clamp(s.Alpha, 0f, 1f) * Math.Clamp(s.Intensity, 0f, 1f);
        var gust = Math.Clamp(s.GustAmount, 0f, 1f);
        var drifting = gust > 0f && s.GustSizeMetres > 0.01f;
        var frequency = drifting ? 1f / s.GustSizeMetres : 0f;
        // The noise field drifts with time at the gust speed, measured in noise cells, so gust
        // patches travel across the scene rather than stay fixed.
        var origin = drifting ? seconds * s.GustMetresPerSecond * frequency : 0f;
        var t = Math.Clamp(interpolation, 0f, 1f);
        var near = MathF.Max(0.01f, s.NearFadeMetres);
        // Drops closer than 35 % of the near fade distance are dropped outright; from there alpha
        // ramps up over one further near distance. With a near of 2 m, drops under 0.7 m vanish
        // and reach full alpha at 2.7 m.
        var floor = near * 0.35f;
        var focus = MathF.Max(0f, s.FocusDistanceMetres);
        var toSun = sunDirection.NormalizedOr(-Vector3f.UnitZ);
        // The veil is applied before the ambient readout, so even a dark scene lights streaks to
        // at least the veil level. Splashes skip the veil.
        var (ambientR, ambientG, ambientB) = Ambient(s, Veiled(in ambientColour, veil));
        var fillR = s.Colour.R * ambientR + s.EmissiveIntensity;
        var fillG = s.Colour.G * ambientG + s.EmissiveIntensity;
        var fillB = s.Colour.B * ambientB + s.EmissiveIntensity;

        var n = 0;
        for (var i = 0; i < _simulation.LiveDrops; i++)
        {
            ref var drop = ref _simulation.Drops[i];
            var px = drop.Previous.X + (drop.Position.X - drop.Previous.X) * t;
            var py = drop.Previous.Y + (drop.Position.Y - drop.Previous.Y) * t;
            var pz = drop.Previous.Z + (drop.Position.Z - drop.Previous.Z) * t;
            var dx = (float)(px - eye.X);
            var dy = (float)(py - eye.Y);
            var dz = (float)(pz - eye.Z);
            var distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (distance <= floor
                || (s.ShelterHeightMetres > 0f && _simulation.IsSheltered(px, py, pz, s.ShelterHeightMetres)))
            {
                continue;
            }

            // Drops nearer than the focus distance use the upper part of the sheet (from the split
            // to 1) and farther ones the lower part; a focus of zero or less sends every drop to
            // the lower part.
            var beyondFocus = focus <= 0f || distance >= focus;
            var yLo = beyondFocus ? 0f : sheetSplitV;
            var yHi = beyondFocus ? sheetSplitV : 1f;

            // Gusts thin the rain where the drifting noise field is low.
            var a = alpha;
            if (drifting)
            {
                // Noise values of 0.2 and below map to pressure 0 and 0.8 and above to 1. At full
                // gust, alpha is scaled by the pressure itself, so low-noise patches clear
                // entirely.
                var pressure = Math.Clamp(
                    (PrecipitationSimulation.SmoothNoise(
                        (float)px * frequency + origin * 0.74f,
                        (float)py * frequency + origin * 0.52f,
                        (float)pz * frequency - origin * 0.31f) - 0.2f) / 0.6f, 0f, 1f);
                // With gust 0.5 and pressure 0, alpha is halved; pressure 1 always leaves alpha
                // unchanged.
                a *= 1f - gust * (1f - pressure);
            }

            a *= Math.Clamp((distance - floor) / near, 0f, 1f);
            if (a <= 0.002f)
            {
                continue;
            }

            var velocity = drop.Velocity;
            var headDir = velocity.NormalizedOr(-Vector3f.UnitZ);
            var speed = MathF.Sqrt((velocity.X * velocity.X) + (velocity.Y * velocity.Y) + (velocity.Z * velocity.Z));
            // Motion stretch adds the distance covered in one tick at 30 ticks per second: at 9
            // m/s with a stretch of 1 and a base of 0.02 m, the streak is 0.02 + 0.3 = 0.32 m
            // long.
            var length = s.DropLengthMetres + (speed * s.MotionStretch / TicksPerSecond);
            // Dividing by the 0.9 fill makes the quad long enough that the visible stick spans the
            // computed length; 0.32 m at scale 1 becomes about 0.356 m.
            var length0 = length * drop.Scale / StreakLengthFill;
            // Width grows with distance so far streaks stay at least a few pixels wide, then is
            // divided by the 0.39 fill for the transparent margin of the sprite.
            var width0 = (s.DropWidthMetres + (distance * s.WidthBoostPerMetre))
                * drop.Scale
                / FocusedStreakFill;
            // Length and width were divided by the fill fractions so the drawn stick, not the
            // whole sprite cell, matches the requested size; halving here gives the offset from
            // centre to each end and edge.
            var half = length0 * 0.5f;
            var halfW = width0 * 0.5f;
            var rx = -dx / distance;
            var ry = -dy / distance;
            var rz = -dz / distance;
            // The side axis is the cross product of the motion direction with the direction to the
            // eye, so the quad lies along the fall and turns about it toward the camera. If the
            // drop moves straight at the eye the product is zero and the fallback axis is used.
            var side = new Vector3f(
                (headDir.Y * rz) - (headDir.Z * ry),
                (headDir.Z * rx) - (headDir.X * rz),
                (headDir.X * ry) - (headDir.Y * rx)).NormalizedOr(-Vector3f.UnitZ);

            // Each lamp in reach adds its radiance, falling off with
            // distance and, for a directed lamp, with the angle off its
            // facing.
            var lampR = fillR * AmbientGlint;
            var lampG = fillG * AmbientGlint;
            var lampB = fillB * AmbientGlint;
            for (var lampIndex = 0; lampIndex < lamps.Length; lampIndex++)
            {
                var lamp = lamps[lampIndex];
                // Lamp positions are compared against the eye-relative drop offset, so lamps must
                // be given relative to the same eye.
                var doX = lamp.Position.X - dx;
                var doY = lamp.Position.Y - dy;
                var doZ = lamp.Position.Z - dz;
                var distanceSquared = (doX * doX) + (doY * doY) + (doZ * doZ);
                var reachSquared = lamp.Reach * lamp.Reach;
                if (distanceSquared >= reachSquared)
                {
                    continue;
                }

                var normalized = distanceSquared / MathF.Max(reachSquared, 0.0001f);
                // The window (1 - (d²/r²)²)² falls smoothly to zero at the reach, and dividing by
                // d² + 1 gives inverse-square falloff that stays finite at the lamp itself. At
                // half reach: normalized 0.25, cut 0.9375, window about 0.879.
                var cut = Math.Clamp(1f - (normalized * normalized), 0f, 1f);
                var falloff = cut * cut / (distanceSquared + 1f);
                var invDistance = 1f / MathF.Max(MathF.Sqrt(distanceSquared), 0.0001f);
                var dirX = doX * invDistance;
                var dirY = doY * invDistance;
                var dirZ = doZ * invDistance;
                // Only a facing vector longer than 0.5 marks a directed lamp; a zero facing lights
                // in every direction.
                if ((lamp.Facing.X * lamp.Facing.X)
                        + (lamp.Facing.Y * lamp.Facing.Y)
                        + (lamp.Facing.Z * lamp.Facing.Z) > 0.25f)
                {
                    // The direction points from drop to lamp, so the negated dot product is the
                    // cosine between the lamp's facing and the drop; drops behind the lamp get
                    // zero and are skipped below.
                    falloff *= MathF.Max(
                        -((lamp.Facing.X * dirX)
                            + (lamp.Facing.Y * dirY)
                            + (lamp.Facing.Z * dirZ)),
                        0f);
                }

                if (falloff <= 0f)
                {
                    continue;
                }

                var responseAddition = falloff * SphereAverageCosine;
                lampR += s.Colour.R * lamp.Radiance.X * responseAddition;
                lampG += s.Colour.G * lamp.Radiance.Y * responseAddition;
                lampB += s.Colour.B * lamp.Radiance.Z * responseAddition;

                if (beyondFocus && s.Backlighting > 0f)
                {
                    // Backlight grows with the square of how directly the lamp sits behind the
                    // drop as seen from the eye; only drops at or past the focus distance get it.
                    var along = Math.Clamp(
                        -((rx * dirX) + (ry * dirY) + (rz * dirZ)), 0f, 1f);
                    var blast = along * along * s.Backlighting * falloff;
                    lampR += s.BacklightTint.R * lamp.Radiance.X * blast;
                    lampG += s.BacklightTint.G * lamp.Radiance.Y * blast;
                    lampB += s.BacklightTint.B * lamp.Radiance.Z * blast;
                }
            }

            if (beyondFocus && s.Backlighting > 0f)
            {
                // A drop between the eye and the sun picks up the
                // backlight tint.
                var along = Math.Clamp(
                    -((rx * toSun.X) + (ry * toSun.Y) + (rz * toSun.Z)), 0f, 1f);
                var blast = along * along * s.Backlighting;
                lampR += s.BacklightTint.R * sunColour.X * blast;
                lampG += s.BacklightTint.G * sunColour.Y * blast;
                lampB += s.BacklightTint.B * sunColour.Z * blast;
            }

            // Per-drop brightness variation keeps neighbours distinct.
            var lit = 0.8f + (0.4f * Hash01((drop.Seed * 97.13f) + drop.Cell));

            var tint = new Bgra32(
                (byte)(WaterLevel((lampR * WaterTint.R) * lit) * 255f),
                (byte)(WaterLevel((lampG * WaterTint.G) * lit) * 255f),
                (byte)(WaterLevel((lampB * WaterTint.B) * lit) * 255f),
                (byte)(MathF.Sqrt(Math.Clamp(a, 0f, 1f)) * 255f));

            // The sprite sheet holds ten columns; the drop's cell selects one, and the cell value
            // is expected to stay in 0..9.
            var r0 = (float)drop.Cell / 10f;
            var r1 = (drop.Cell + 1f) / 10f;
            var ax = headDir.X * half;
            var ay = headDir.Y * half;
            var az = headDir.Z * half;
            var vx = side.X * halfW;
            var vy = side.Y * halfW;
            var vz = side.Z * halfW;
            var a0 = new Vector3f(dx - ax - vx, dy - ay - vy, dz - az - vz);
            var b = new Vector3f(dx - ax + vx, dy - ay + vy, dz - az + vz);
            var c = new Vector3f(dx + ax + vx, dy + ay + vy, dz + az + vz);
            var d = new Vector3f(dx + ax - vx, dy + ay - vy, dz + az - vz);
            // Checking two opposite corners covers every corner, because all four are built from
            // the same centre and axis terms.
            if (!FiniteChecks.IsFinite(a0) || !FiniteChecks.IsFinite(c))
            {
                continue;
            }

            var normal = new Vector3f(rx, ry, rz);
            // Every quad written takes four consecutive vertices starting at (firstQuad + n) * 4;
            // skipped drops leave no gap, and the returned count is the number of quads written.
            var q = firstQuad + n;
            vertices[q * 4] = new Vertex3D(a0, normal, r0, yHi, 0, 0, tint);
            vertices[(q * 4) + 1] = new Vertex3D(b, normal, r1, yHi, 0, 0, tint);
            vertices[(q * 4) + 2] = new Vertex3D(c, normal, r1, yLo, 0, 0, tint);
            vertices[(q * 4) + 3] = new Vertex3D(d, normal, r0, yLo, 0, 0, tint);
            n++;
        }

        return n;
    }

    /// <summary>
    /// Build the splash quads: small splashes as eye-facing disks, the
    /// rest as upright sprites standing on the ground, each stepping
    /// through the sprite sheet by age and fading over the last part of
    /// its life.
    /// </summary>
    internal int BuildSplashes(
        Vertex3D[] vertices, PrecipitationSettings s, Vector3d eye, int firstQuad, in Vector3f ambientColour)
    {
        var baseAlpha = Math.Clamp(s.SplashAlpha, 0f, 1f) * Math.Clamp(s.Intensity, 0f, 1f);
        var reach = MathF.Max(s.SplashReachMetres, 1f);

        // Tinted by the scene's ambient.
        var (ambientR, ambientG, ambientB) = Ambient(s, in ambientColour);
        var baseR = s.SplashColour.R * ambientR;
        var baseG = s.SplashColour.G * ambientG;
        var baseB = s.SplashColour.B * ambientB;
        Bgra32 Tint(float alpha) =>
            new(
                (byte)(Math.Clamp(baseR, 0f, 1f) * 255f),
                (byte)(Math.Clamp(baseG, 0f, 1f) * 255f),
                (byte)(Math.Clamp(baseB, 0f, 1f) * 255f),
                (byte)(Math.Clamp(alpha, 0f, 1f) * 255f));

        var n = 0;
        for (var i = 0; i < _simulation.LiveSplashes; i++)
        {
            ref var splash = ref _simulation.Splashes[i];
            // Age is the fraction of life used; a life of zero or less is treated as already over.
            var age = Math.Clamp(splash.Age / MathF.Max(splash.Life, 0.0001f), 0f, 1f);
            var dx = (float)(splash.X - eye.X);
            var dy = (float)(splash.Y - eye.Y);
            var dz = (float)(splash.Z - eye.Z);
            var distance = MathF.Sqrt((dx * dx) + (dy * dy) + (dz * dz));

            if (distance <= 0.05f)
            {
                continue;
            }

            var knobAlpha = baseAlpha;
            if (splash.Small)
            {
                // Small splashes fade out with distance up to the reach.
                knobAlpha *= 1f - Math.Clamp(distance / reach, 0f, 1f);
            }

            // Fade over the last 35 % of the splash's life.
            knobAlpha *= 1f - Math.Clamp((age - 0.65f) / 0.35f, 0f, 1f);
            if (knobAlpha <= 0.004f)
            {
                continue;
            }

            // Eight frames over the life; age 1 would give 8 and is clamped to frame 7.
            var cell = Math.Clamp((int)(age * 8), 0, 7);
            var variant = Math.Clamp(splash.Variant, 0, 2);

            // Large splashes step through four columns over two rows of
            // their variant; small ones keep the first column of row 6.
            var column = splash.Small ? 0 : cell % 4;
            // Variants 0..2 use rows 0..5, two rows each; row 6 is kept for small splashes, across
            // a seven-row sheet.
            var row = splash.Small ? 6 : (variant * 2) + (cell / 4);

            var (u0, u1) = PrecipitationSpriteSheets.SplashColumnUv(column, splash.FlipU);
            var v0 = (float)row / 7f;
            var v1 = (row + 1f) / 7f;
            var q = firstQuad + n;
            if (splash.Small)
            {
                // A quad turned to face the eye.
                var r = splash.Radius;
                var eyeQx = -dx / distance;
                var eyeQy = -dy / distance;
                var eyeQz = -dz / distance;
                var disk = Tint(knobAlpha);
                // The horizontal axis perpendicular to the eye direction; looking straight down
                // makes it zero and the fallback is used.
                var yawn = new Vector3f(-eyeQy, eyeQx, 0f).NormalizedOr(-Vector3f.UnitZ);
                var upn = new Vector3f(
                    (eyeQy * yawn.Z) - (eyeQz * yawn.Y),
                    (eyeQz * yawn.X) - (eyeQx * yawn.Z),
                    (eyeQx * yawn.Y) - (eyeQy * yawn.X));
                var p0 = new Vector3f(
                    dx - (yawn.X * r) - (upn.X * r),
                    dy - (yawn.Y * r) - (upn.Y * r),
                    dz - (yawn.Z * r) - (upn.Z * r));
                var p1 = new Vector3f(
                    dx + (yawn.X * r) - (upn.X * r),
                    dy + (yawn.Y * r) - (upn.Y * r),
                    dz + (yawn.Z * r) - (upn.Z * r));
                var p2 = new Vector3f(
                    dx + (yawn.X * r) + (upn.X * r),
                    dy + (yawn.Y * r) + (upn.Y * r),
                    dz + (yawn.Z * r) + (upn.Z * r));
                var p3 = new Vector3f(
                    dx - (yawn.X * r) + (upn.X * r),
                    dy - (yawn.Y * r) + (upn.Y * r),
                    dz - (yawn.Z * r) + (upn.Z * r));
                if (FiniteChecks.IsFinite(p0) && FiniteChecks.IsFinite(p2))
                {
                    var eyeNormal = new Vector3f(eyeQx, eyeQy, eyeQz);
                    vertices[q * 4] = new Vertex3D(p0, eyeNormal, u0, v0, 0, 0, disk);
                    vertices[(q * 4) + 1] = new Vertex3D(p1, eyeNormal, u1, v0, 0, 0, disk);
                    vertices[(q * 4) + 2] = new Vertex3D(p2, eyeNormal, u1, v1, 0, 0, disk);
                    vertices[(q * 4) + 3] = new Vertex3D(p3, eyeNormal, u0, v1, 0, 0, disk);
                    n++;
                }

                continue;
            }

            var headR = splash.Radius;
            // The upright quad is twice the radius tall and twice the radius wide, resting on the
            // splash point.
            var btmZ = headR * 2f;

            // The quad stands upright, turned about the vertical to face
            // the eye, with its lower edge on the ground.
            var toEyeX = -dx / distance;
            var toEyeY = -dy / distance;
            // The floor keeps the division finite when the eye is straight above the splash.
            var bearing = MathF.Max(MathF.Sqrt((dx * dx) + (dy * dy)), 0.0001f);
            var rx = -dy / bearing;
            var ry = dx / bearing;
            var normal = new Vector3f(toEyeX, toEyeY, 0f);
            var tint = Tint(knobAlpha);

            var p00 = new Vector3f(dx - (rx * headR), dy - (ry * headR), dz);
            var p10 = new Vector3f(dx + (rx * headR), dy + (ry * headR), dz);
            var p11 = new Vector3f(dx + (rx * headR), dy + (ry * headR), dz + btmZ);
            var p01 = new Vector3f(dx - (rx * headR), dy - (ry * headR), dz + btmZ);
            if (!FiniteChecks.IsFinite(p00) || !FiniteChecks.IsFinite(p11))
            {
                continue;
            }

            vertices[q * 4] = new Vertex3D(p00, normal, u0, v1, 0, 0, tint);
            vertices[(q * 4) + 1] = new Vertex3D(p10, normal, u1, v1, 0, 0, tint);
            vertices[(q * 4) + 2] = new Vertex3D(p11, normal, u1, v0, 0, 0, tint);
            vertices[(q * 4) + 3] = new Vertex3D(p01, normal, u0, v0, 0, 0, tint);
            n++;
        }

        return n;
    }

    /// <summary>
    /// Build the curtain quads: upright slabs turned to face the eye,
    /// sized from the settings.
    /// </summary>
    internal int BuildCurtains(
        Vertex3D[] vertices, PrecipitationSettings s, Vector3d eye, int firstQuad)
    {
        if (!s.Curtains)
        {
            return 0;
        }

        var alpha = Math.Clamp(s.CurtainAlpha, 0f, 1f) * Math.Clamp(s.Intensity, 0f, 1f);
        if (alpha <= 0.001f)
        {
            return 0;
        }

        var n = 0;
        for (var i = 0; i < _simulation.LiveCurtains; i++)
        {
            ref var curtain = ref _simulation.Curtains[i];
            var dx = (float)(curtain.X - eye.X);
            var dy = (float)(curtain.Y - eye.Y);
            var dz = (float)(curtain.Z - eye.Z);
            var distance = MathF.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
            if (distance <= 1f)
            {
                continue;
            }

            // Alpha eases in from the spawn radius out to the curtain
            // reach, and thins the higher the slab sits above the eye.
            var reach = PrecipitationSimulation.CurtainReach(s);
            // Curtains within the spawn radius are invisible and reach full alpha at the curtain
            // reach; the span is at least 1 m, so the ramp never divides by zero.
            var coverStart = MathF.Max(s.SpawnRadiusMetres, 1f);
            var a = alpha * Math.Clamp(
                (distance - coverStart) / MathF.Max(reach - coverStart, 1f),
                0f, 1f);
            var height = dz / distance;
            // Slabs at or below eye level can be boosted up to double, and those above fade out;
            // at 0.4 of the distance upward they vanish. The result is capped at 1.
            a = MathF.Min(a * Math.Clamp(1f - (2.5f * height), 0f, 2f), 1f);
            if (a <= 0.002f)
            {
                continue;
            }

            // Seed spreads the size between 70 % and 130 % of the setting, given a seed in 0..1.
            var half = MathF.Max(s.CurtainSizeMetres, 1f) * 0.5f * (0.7f + (curtain.Seed * 0.6f));
            var rx = -dy / MathF.Max(MathF.Sqrt((dx * dx) + (dy * dy)), 0.0001f);
            var ry = dx / MathF.Max(MathF.Sqrt((dx * dx) + (dy * dy)), 0.0001f);
            var tint = new Bgra32(
                (byte)(Math.Clamp(s.Colour.R + 0.25f, 0f, 1f) * 255f),
                (byte)(Math.Clamp(s.Colour.G + 0.25f, 0f, 1f) * 255f),
                (byte)(Math.Clamp(s.Colour.B + 0.28f, 0f, 1f) * 255f),
                (byte)(Math.Clamp(a, 0f, 1f) * 255f));
            var normal = new Vector3f(-dx / distance, -dy / distance, 0f);
            var p0 = new Vector3f(dx - (rx * half), dy - (ry * half), dz - half);
            var p1 = new Vector3f(dx + (rx * half), dy + (ry * half), dz - half);
            var p2 = new Vector3f(dx + (rx * half), dy + (ry * half), dz + half);
            var p3 = new Vector3f(dx - (rx * half), dy - (ry * half), dz + half);
            if (!FiniteChecks.IsFinite(p0) || !FiniteChecks.IsFinite(p2))
            {
                continue;
            }

            var q = firstQuad + n;
            vertices[q * 4] = new Vertex3D(p0, normal, 0, 0, 0, 0, tint);
            vertices[(q * 4) + 1] = new Vertex3D(p1, normal, 1, 0, 0, 0, tint);
            vertices[(q * 4) + 2] = new Vertex3D(p2, normal, 1, 1, 0, 0, tint);
            vertices[(q * 4) + 3] = new Vertex3D(p3, normal, 0, 1, 0, 0, tint);
            n++;
        }

        return n;
    }
}
