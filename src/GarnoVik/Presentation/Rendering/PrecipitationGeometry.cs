/*
 * Turns the live drops, splashes and curtains of a PrecipitationSimulation into quads in a
 * caller-supplied Vertex3D array, with positions written relative to the eye. Each build writes
 * four consecutive vertices per quad starting at index (firstQuad + written) * 4 and returns the
 * count, so a caller must start the next build after those quads or it will overwrite them. Drops
 * are interpolated between ticks, then faded and gust-patterned; they are lit by ambient, lamps
 * and backlight and tone-mapped into Bgra32. Splashes pick sprite-sheet frames from their age, and
 * curtains fade with distance and viewing angle. A skipped quad does not use up a slot.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Writes the simulated rain into a shared vertex buffer as quads placed relative to the eye:
/// lit streaks for the falling drops, sprite quads for the splashes and flat backdrops for the
/// distant curtains. Each build returns how many quads it wrote.
/// </summary>
internal sealed class PrecipitationGeometry
{
    /// <summary>Drop velocities are metres per integration tick.</summary>
    private const float TicksPerSecond = 30f;

    /// <summary>The share of a streak's emitted width that the visible drop fills.</summary>
    private const float FocusedStreakFill = 0.39f;

    /// <summary>The share of a streak's emitted length that the visible drop fills.</summary>
    private const float StreakLengthFill = 0.9f;

    /// <summary>The fraction of the ambient and emissive colour every drop receives.</summary>
    private const float AmbientGlint = 0.12f;

    /// <summary>
    /// Supplies the live counts and arrays every build walks; the builds only read from it.
    /// </summary>
    private readonly PrecipitationSimulation _simulation;

    /// <summary>The average cosine over a sphere, weighting the light a lamp gives a drop.</summary>
    private const float SphereAverageCosine = 0.25f;

    /// <summary>The tint water applies to the light a drop passes on.</summary>
    private static readonly (float R, float G, float B) WaterTint = (0.8f, 0.9f, 1f);

    internal PrecipitationGeometry(PrecipitationSimulation simulation)
    {
        _simulation = simulation;
    }

    /// <summary>Raises the fill colour to at least the veil's luminance.</summary>
    private static Vector3f Veiled(in Vector3f fill, float veil)
    {
        // Rec. 709 luma weights, so the veil is compared against perceived brightness rather than
        // any single channel.
        float luminance = fill.X * 0.2126f + fill.Y * 0.7152f + fill.Z * 0.0722f;
        // The negated test also returns the fill unchanged when veil is NaN.
        if (!(veil > luminance))
        {
            return fill;
        }

        // Scaling keeps the hue, e.g. fill (0.1, 0.1, 0.1) under veil 0.3 becomes (0.3, 0.3, 0.3);
        // a near-black fill cannot be scaled, so it becomes a grey at the veil level.
        return luminance > 1e-6f
            ? fill * (veil / luminance)
            : new Vector3f(veil, veil, veil);
    }

    /// <summary>The scene ambient, desaturated toward grey and scaled by the ambient intensity.</summary>
    private static (float R, float G, float B) Ambient(PrecipitationSettings s, in Vector3f ambientColour)
    {
        float luminance = ambientColour.X * 0.212639f + ambientColour.Y * 0.715169f + ambientColour.Z * 0.072192f;
        // Saturation 1 gives grey 0 and keeps the colour; saturation 0 gives grey 1 and collapses
        // every channel onto the luminance.
        float grey = System.Math.Clamp(1f - s.AmbientSaturation, 0f, 1f);
        float level = MathF.Max(0f, s.AmbientIntensity);
        // Each channel moves toward the luminance by grey and is then scaled. For example, red (1,
        // 0, 0) at saturation 0.5 becomes (0.606, 0.106, 0.106) before the intensity scale.
        return ((ambientColour.X + (luminance - ambientColour.X) * grey) * level,
                (ambientColour.Y + (luminance - ambientColour.Y) * grey) * level,
                (ambientColour.Z + (luminance - ambientColour.Z) * grey) * level);
    }

    /// <summary>Maps light onto 0..1 along a saturating curve.</summary>
    private static float WaterLevel(float light)
    {
        float metresInWater = MathF.Max(light, 0f);
        // A saturating curve: 0 maps to 0, 0.85 maps to 0.5, and larger values approach 1 without
        // clipping hard.
        return System.Math.Clamp(metresInWater / (0.85f + metresInWater), 0f, 1f);
    }

    /// <summary>A stable 0..1 value from a seed.</summary>
    private static float Hash01(float seed)
    {
        // The fractional part of a scaled sine gives a value in [0, 1); the same seed always
        // yields the same value, so per-drop variation holds still across frames.
        float v = MathF.Sin(seed * 12.9898f) * 43758.547f;
        return v - MathF.Floor(v);
    }

    /// <summary>
    /// Builds the live drops as streak quads into <paramref name="vertices"/>, starting at quad
    /// <paramref name="firstQuad"/>, and returns how many were written. <paramref name="eye"/> is the
    /// camera in world metres; the written positions are relative to it.
    /// </summary>
    internal int BuildDrops(Vertex3D[] vertices, PrecipitationSettings s, float sheetSplitV,
        Vector3d eye, int firstQuad,
        float interpolation, in Vector3f sunDirection, in Vector3f sunColour, in Vector3f ambientColour,
        float seconds, ReadOnlySpan<StormLamp> lamps, float veil)
    {
        // Both factors are clamped, so the product stays in 0..1.
        float baseAlpha = System.Math.Clamp(s.Alpha, 0f, 1f) * System.Math.Clamp(s.Intensity, 0f, 1f);
        float gust = System.Math.Clamp(s.GustAmount, 0f, 1f);
        // Gusts need both a nonzero amount and a gust size above 1 cm; gustSize is the inverse
        // size, turning metres into noise-cell units.
        bool gusting = gust > 0f && s.GustSizeMetres > 0.01f;
        float gustSize = gusting ? 1f / s.GustSizeMetres : 0f;
        // Scrolling the noise by time makes the gust pattern drift through the rain.
        float gustFlow = gusting ? seconds * s.GustMetresPerSecond * gustSize : 0f;
        float blend = System.Math.Clamp(interpolation, 0f, 1f);
        // Drops closer than fade (35% of near) are dropped, and alpha ramps from 0 at fade to 1 at
        // fade + near. With near 2, fade is 0.7 and a drop at 1.7 m gets half alpha.
        float near = MathF.Max(0.01f, s.NearFadeMetres);
        float fade = near * 0.35f;
        // A focus distance of 0 turns the split off, so every drop uses the sheet band.
        float focusDistance = MathF.Max(0f, s.FocusDistanceMetres);
        Vector3f sun = sunDirection.NormalizedOr(-Vector3f.UnitZ);
        (float r, float g, float b) = Ambient(s, Veiled(in ambientColour, veil));
        float glowR = s.Colour.R * r + s.EmissiveIntensity;
        float glowG = s.Colour.G * g + s.EmissiveIntensity;
        float glowB = s.Colour.B * b + s.EmissiveIntensity;

        int written = 0;
        for (int i = 0; i < _simulation.LiveDrops; i++)
        {
            // Taken by ref so the drop struct is read in place.
            ref PrecipitationDrop drop = ref _simulation.Drops[i];
            var x = drop.Previous.X + (drop.Position.X - drop.Previous.X) * blend;
            var y = drop.Previous.Y + (drop.Position.Y - drop.Previous.Y) * blend;
            var z = drop.Previous.Z + (drop.Position.Z - drop.Previous.Z) * blend;
            // The eye offset is taken before narrowing to float, so large world coordinates become
            // small eye-relative offsets.
            float dx = (float)(x - eye.X);
            float dy = (float)(y - eye.Y);
            float dz = (float)(z - eye.Z);
            float distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // The negated test also skips NaN distances, and it guarantees distance > 0 for the
            // divisions below.
            if (!(distance > fade))
            {
                continue;
            }
            if (s.ShelterHeightMetres > 0f && _simulation.IsSheltered(x, y, z, s.ShelterHeightMetres))
            {
                continue;
            }

            // Drops nearer than the focus distance sample the V band sheetSplitV..1; all others
            // sample 0..sheetSplitV.
            bool sheet = !(focusDistance > 0f && distance < focusDistance);
            float baseL = sheet ? 0f : sheetSplitV;
            float baseH = sheet ? sheetSplitV : 1f;

            float alpha = baseAlpha;
            if (gusting)
            {
                float noise = PrecipitationSimulation.SmoothNoise(
                    (float)x * gustSize + gustFlow * 0.74f,
                    (float)y * gustSize + gustFlow * 0.52f,
                    (float)z * gustSize - gustFlow * 0.31f);
                // Noise between 0.2 and 0.8 maps onto 0..1, so the pattern has fully clear and
                // fully dense patches.
                float pattern = System.Math.Clamp((noise - 0.2f) / 0.6f, 0f, 1f);
                // With gust 1 a pattern of 0 removes the drop entirely; with gust 0.5 it halves
                // its alpha.
                alpha *= 1f - gust * (1f - pattern);
            }
            alpha *= System.Math.Clamp((distance - fade) / near, 0f, 1f);
            if (!(alpha > 0.002f))
            {
                continue;
            }

            var velocity = drop.Velocity;

            // Straight down stands in for a drop that is not moving.
            var fall = velocity.NormalizedOr(-Vector3f.UnitZ);
            // Velocity is per tick, so speed / TicksPerSecond sets how much motion stretches the
            // streak.
            float speed = MathF.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y + velocity.Z * velocity.Z);
            // Dividing by the fill lets the visible drop cover the length set here. Length 0.02,
            // speed 0.3, stretch 1 and scale 1 give (0.02 + 0.01) / 0.9 ≈ 0.033 m.
            float length = (s.DropLengthMetres + speed * s.MotionStretch / TicksPerSecond) * drop.Scale / StreakLengthFill;
            // Width grows with distance so far streaks do not thin below a pixel; dividing by the
            // fill leaves room for the soft edge.
            float width = (s.DropWidthMetres + distance * s.WidthBoostPerMetre) * drop.Scale / FocusedStreakFill;
            float halfX = length * 0.5f;
            float halfY = width * 0.5f;
            // Unit vector from drop to eye.
            float towardX = -dx / distance;
            float towardY = -dy / distance;
            float towardZ = -dz / distance;
            // fall × toward is perpendicular to both the fall line and the view line, so the
            // streak turns about its fall axis to face the eye. Looking straight along the fall
            // makes it degenerate, and the fallback is -Z.
            var side = new Vector3f(
                fall.Y * towardZ - fall.Z * towardY,
                fall.Z * towardX - fall.X * towardZ,
                fall.X * towardY - fall.Y * towardX).NormalizedOr(-Vector3f.UnitZ);

            // Every drop starts with 12% of its glow before any lamp adds light.
            float lightR = glowR * AmbientGlint;
            float lightG = glowG * AmbientGlint;
            float lightB = glowB * AmbientGlint;
            foreach (StormLamp lamp in lamps)
            {
                // Lamp positions share the eye-relative frame of dx, so this is the vector from
                // drop to lamp.
                float lampX = lamp.Position.X - dx;
                float lampY = lamp.Position.Y - dy;
                float lampZ = lamp.Position.Z - dz;
                float lampD2 = lampX * lampX + lampY * lampY + lampZ * lampZ;
                float r2 = lamp.Reach * lamp.Reach;
                // Drops outside the lamp's reach get nothing from it; a reach of 0 disables the
                // lamp.
                if (!(lampD2 < r2))
                {
                    continue;
                }

                // (1 - t²)² goes to zero at the reach edge, and dividing by d² + 1 is an inverse
                // square that stays finite at the lamp. With reach 10 and distance 5: t 0.25, bowl
                // 0.9375, shaded 0.879 / 26 ≈ 0.034.
                float t = lampD2 / MathF.Max(r2, 1e-4f);
                float bowl = System.Math.Clamp(1f - t * t, 0f, 1f);
                float shaded = bowl * bowl / (lampD2 + 1f);
                float inverse = 1f / MathF.Max(MathF.Sqrt(lampD2), 1e-4f);
                float unitX = lampX * inverse;
                float unitY = lampY * inverse;
                float unitZ = lampZ * inverse;
                Vector3f facing = lamp.Facing;
                // A facing longer than 0.5 marks a directed lamp; shorter facings are treated as
                // shining every way.
                if (facing.X * facing.X + facing.Y * facing.Y + facing.Z * facing.Z > 0.25f)
                {
                    // A directed lamp lights only what lies in front of it.
                    shaded *= MathF.Max(-(facing.X * unitX + facing.Y * unitY + facing.Z * unitZ), 0f);
                }
                if (!(shaded > 0f))
                {
                    continue;
                }

                // A drop is treated as a sphere, so it takes the sphere's average cosine of the
                // lamp's light.
                float scalar = shaded * SphereAverageCosine;
                lightR += s.Colour.R * lamp.Radiance.X * scalar;
                lightG += s.Colour.G * lamp.Radiance.Y * scalar;
                lightB += s.Colour.B * lamp.Radiance.Z * scalar;

                if (sheet && s.Backlighting > 0f)
                {
                    // toward points to the eye and unit to the lamp, so behind is positive only
                    // when the lamp is on the far side of the drop. Squaring narrows the glint to
                    // near-straight backlight.
                    float behind = System.Math.Clamp(-(towardX * unitX + towardY * unitY + towardZ * unitZ), 0f, 1f);
                    float glint = behind * behind * s.Backlighting * shaded;
                    lightR += s.BacklightTint.R * lamp.Radiance.X * glint;
                    lightG += s.BacklightTint.G * lamp.Radiance.Y * glint;
                    lightB += s.BacklightTint.B * lamp.Radiance.Z * glint;
                }
            }

            // Only drops in the sheet band get the sun backlight term.
            if (sheet && s.Backlighting > 0f)
            {
                // beam is the cosine between the eye-to-drop direction and sun, kept non-negative
                // and squared to narrow the glint.
                float beam = System.Math.Clamp(-(towardX * sun.X + towardY * sun.Y + towardZ * sun.Z), 0f, 1f);
                float glint = beam * beam * s.Backlighting;
                lightR += s.BacklightTint.R * sunColour.X * glint;
                lightG += s.BacklightTint.G * sunColour.Y * glint;
                lightB += s.BacklightTint.B * sunColour.Z * glint;
            }

            float grainR = lightR * WaterTint.R;
            float grainG = lightG * WaterTint.G;
            float grainB = lightB * WaterTint.B;
            // Exposure varies per drop between 0.8 and 1.2, fixed by its seed and cell.
            float grain = Hash01(drop.Seed * 97.13f + drop.Cell);
            float exposure = 0.8f + 0.4f * grain;
            // Alpha goes through a square root to lift faint drops: 0.25 becomes 0.5, about byte
            // 127.
            var color = new Bgra32(
                (byte)(WaterLevel(grainR * exposure) * 255f),
                (byte)(WaterLevel(grainG * exposure) * 255f),
                (byte)(WaterLevel(grainB * exposure) * 255f),
                (byte)(MathF.Sqrt(System.Math.Clamp(alpha, 0f, 1f)) * 255f));

            // The U axis holds ten columns; cell 3 spans U 0.3 to 0.4.
            float topU = drop.Cell / 10f;
            float bottomU = (drop.Cell + 1) / 10f;
            float halfUX = fall.X * halfX;
            float halfUY = fall.Y * halfX;
            float halfUZ = fall.Z * halfX;
            float halfVX = side.X * halfY;
            float halfVY = side.Y * halfY;
            float halfVZ = side.Z * halfY;
            // The corners step half the length along fall and half the width along side; p0 and p2
            // are opposite corners.
            var p0 = new Vector3f(dx - halfUX - halfVX, dy - halfUY - halfVY, dz - halfUZ - halfVZ);
            var p1 = new Vector3f(dx - halfUX + halfVX, dy - halfUY + halfVY, dz - halfUZ + halfVZ);
            var p2 = new Vector3f(dx + halfUX + halfVX, dy + halfUY + halfVY, dz + halfUZ + halfVZ);
            var p3 = new Vector3f(dx + halfUX - halfVX, dy + halfUY - halfVY, dz + halfUZ - halfVZ);
            // A non-finite quad is skipped before written advances, so its slot is reused.
            if (!FiniteChecks.IsFinite(p0) || !FiniteChecks.IsFinite(p2))
            {
                continue;
            }

            var normal = new Vector3f(towardX, towardY, towardZ);
            int v = (firstQuad + written) * 4;
            // The two corners against the fall direction take baseH and the two along it take
            // baseL.
            vertices[v] = new Vertex3D(p0, normal, topU, baseH, 0f, 0f, color, default);
            vertices[v + 1] = new Vertex3D(p1, normal, bottomU, baseH, 0f, 0f, color, default);
            vertices[v + 2] = new Vertex3D(p2, normal, bottomU, baseL, 0f, 0f, color, default);
            vertices[v + 3] = new Vertex3D(p3, normal, topU, baseL, 0f, 0f, color, default);
            written++;
        }

        return written;
    }

    /// <summary>
    /// Builds the live splashes as sprite quads, animated over each splash's age, and returns how
    /// many were written.
    /// </summary>
    internal int BuildSplashes(Vertex3D[] vertices, PrecipitationSettings s,
        Vector3d eye, int firstQuad, in Vector3f ambientColour)
    {
        // reach has a floor of 1 m and only fades small splashes.
        float baseAlpha = System.Math.Clamp(s.SplashAlpha, 0f, 1f) * System.Math.Clamp(s.Intensity, 0f, 1f);
        float reach = MathF.Max(s.SplashReachMetres, 1f);
        (float r, float g, float b) = Ambient(s, in ambientColour);
        float baseR = s.SplashColour.R * r;
        float baseG = s.SplashColour.G * g;
        float baseB = s.SplashColour.B * b;

        // The colour is fixed per build; only alpha changes per splash.
        Bgra32 Tint(float alpha) => new(
            (byte)(System.Math.Clamp(baseR, 0f, 1f) * 255f),
            (byte)(System.Math.Clamp(baseG, 0f, 1f) * 255f),
            (byte)(System.Math.Clamp(baseB, 0f, 1f) * 255f),
            (byte)(System.Math.Clamp(alpha, 0f, 1f) * 255f));

        int written = 0;

        for (int si = 0; si < _simulation.LiveSplashes; si++)
        {
            ref PrecipitationSplash splash = ref _simulation.Splashes[si];
            // Age as a fraction of lifetime, protected against a zero life.
            float life = System.Math.Clamp(splash.Age / MathF.Max(splash.Life, 1e-4f), 0f, 1f);
            float dx = (float)(splash.X - eye.X);
            float dy = (float)(splash.Y - eye.Y);
            float dz = (float)(splash.Z - eye.Z);
            float distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // Splashes within 5 cm of the eye are skipped, which also keeps the divisions by
            // distance finite.
            if (!(distance > 0.05f))
            {
                continue;
            }

            float alpha = baseAlpha;
            if (splash.Small)
            {
                // Small splashes fade linearly to nothing at the reach.
                alpha *= 1f - System.Math.Clamp(distance / reach, 0f, 1f);
            }

            // Splashes fade over the last 35% of their life, e.g. life 0.825 halves alpha.
            alpha *= 1f - System.Math.Clamp((life - 0.65f) / 0.35f, 0f, 1f);
            if (!(alpha > 0.004f))
            {
                continue;
            }

            // Life is cut into eight steps. For a large splash, each variant owns two sheet rows
            // of four columns: variant 1 at life 0.6 gives column 0 of frame 3. Small splashes
            // always use column 0 of frame 6.
            int col = System.Math.Clamp((int)(life * 8f), 0, 7);
            int row = System.Math.Clamp(splash.Variant, 0, 2);
            int splashCol = splash.Small ? 0 : (col % 4);
            int frame = splash.Small ? 6 : ((row * 2) + (col / 4));
            (float left, float right) = PrecipitationSpriteSheets.SplashColumnUv(splashCol, splash.FlipU);
            // The V axis holds seven frame rows.
            float topV = frame / 7f;
            float bottomV = (frame + 1) / 7f;
            int v = (firstQuad + written) * 4;

            if (splash.Small)
            {
                // A small splash is a square facing the eye.
                float size = splash.Radius;
                Bgra32 write = Tint(alpha);
                var toEye = new Vector3f(-dx / distance, -dy / distance, -dz / distance);
                // A horizontal vector perpendicular to the view line; looking straight down makes
                // it degenerate, and the fallback is -Z.
                var up = new Vector3f(-toEye.Y, toEye.X, 0f).NormalizedOr(-Vector3f.UnitZ);
                // toEye × up completes the frame, so the square lies across the view line. The
                // radius is a half-extent, so the square spans twice the radius.
                var across = new Vector3f(toEye.Y * up.Z - toEye.Z * up.Y, toEye.Z * up.X - toEye.X * up.Z, toEye.X * up.Y - toEye.Y * up.X);
                var p0n = new Vector3f(dx - up.X * size - across.X * size, dy - up.Y * size - across.Y * size, dz - up.Z * size - across.Z * size);
                var p1n = new Vector3f(dx + up.X * size - across.X * size, dy + up.Y * size - across.Y * size, dz + up.Z * size - across.Z * size);
                var p2n = new Vector3f(dx + up.X * size + across.X * size, dy + up.Y * size + across.Y * size, dz + up.Z * size + across.Z * size);
                var p3n = new Vector3f(dx - up.X * size + across.X * size, dy - up.Y * size + across.Y * size, dz - up.Z * size + across.Z * size);
                if (!FiniteChecks.IsFinite(p0n) || !FiniteChecks.IsFinite(p2n)) { continue; }
                vertices[v] = new Vertex3D(p0n, toEye, left, topV, 0f, 0f, write, default);
                vertices[v + 1] = new Vertex3D(p1n, toEye, right, topV, 0f, 0f, write, default);
                vertices[v + 2] = new Vertex3D(p2n, toEye, right, bottomV, 0f, 0f, write, default);
                vertices[v + 3] = new Vertex3D(p3n, toEye, left, bottomV, 0f, 0f, write, default);
                written++;
                continue;
            }

            // A large splash stands upright on the ground, turned toward the eye.
            float radius = splash.Radius;
            // The quad is as tall as it is wide, with its lower edge at the splash's height.
            float depth = radius * 2f;
            // Horizontal distance, floored so an eye directly overhead does not divide by zero.
            float length = MathF.Max(MathF.Sqrt(dx * dx + dy * dy), 1e-4f);
            float rightX = -dy / length;
            float rightY = dx / length;
            Bgra32 color = Tint(alpha);
            // The normal is horizontal, pointing from the splash toward the eye.
            var normal = new Vector3f(-dx / distance, -dy / distance, 0f);
            var p0 = new Vector3f(dx - rightX * radius, dy - rightY * radius, dz);
            var p1 = new Vector3f(dx + rightX * radius, dy + rightY * radius, dz);
            var p2 = new Vector3f(dx + rightX * radius, dy + rightY * radius, dz + depth);
            var p3 = new Vector3f(dx - rightX * radius, dy - rightY * radius, dz + depth);

            if (!FiniteChecks.IsFinite(p0) || !FiniteChecks.IsFinite(p2))
            {
                continue;
            }
            // Lower corners take bottomV and upper corners take topV, so the frame stands upright.
            vertices[v] = new Vertex3D(p0, normal, left, bottomV, 0f, 0f, color, default);
            vertices[v + 1] = new Vertex3D(p1, normal, right, bottomV, 0f, 0f, color, default);
            vertices[v + 2] = new Vertex3D(p2, normal, right, topV, 0f, 0f, color, default);
            vertices[v + 3] = new Vertex3D(p3, normal, left, topV, 0f, 0f, color, default);
            written++;
        }

        return written;
    }

    /// <summary>
    /// Builds the distant rain curtains as flat quads facing the eye and returns how many were
    /// written. Curtains fade in beyond the spawn radius and fade out when seen from below.
    /// </summary>
    internal int BuildCurtains(Vertex3D[] vertices, PrecipitationSettings s, Vector3d eye, int firstQuad)
    {
        // Curtains turned off, or nearly transparent, write nothing.
        if (!s.Curtains)
        {
            return 0;
        }

        float alpha = System.Math.Clamp(s.CurtainAlpha, 0f, 1f) * System.Math.Clamp(s.Intensity, 0f, 1f);
        if (!(alpha > 0.001f))
        {
            return 0;
        }

        int written = 0;
        for (int i = 0; i < _simulation.LiveCurtains; i++)
        {
            ref PrecipitationCurtain curtain = ref _simulation.Curtains[i];
            float dx = (float)(curtain.X - eye.X);
            float dy = (float)(curtain.Y - eye.Y);
            float dz = (float)(curtain.Z - eye.Z);
            float distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // Curtains within 1 m of the eye are skipped.
            if (!(distance > 1f))
            {
                continue;
            }

            float reach = PrecipitationSimulation.CurtainReach(s);
            float inner = MathF.Max(s.SpawnRadiusMetres, 1f);
            // Alpha ramps from 0 at the spawn radius to full at the curtain reach. With inner 50
            // and reach 150, a curtain at 100 m gets half.
            float fade = alpha * System.Math.Clamp((distance - inner) / MathF.Max(reach - inner, 1f), 0f, 1f);
            float down = dz / distance;
            // down is positive above the eye. A curtain more than 0.4 of its distance above
            // vanishes, one below is boosted up to twice, and the result is capped at 1.
            fade = MathF.Min(fade * System.Math.Clamp(1f - 2.5f * down, 0f, 2f), 1f);
            if (!(fade > 0.002f))
            {
                continue;
            }

            // A seed of 0.5 gives exactly half the curtain size; seeds scale it by 0.7 + 0.6 ×
            // seed.
            float halfSize = MathF.Max(s.CurtainSizeMetres, 1f) * 0.5f * (0.7f + curtain.Seed * 0.6f);

            // The quad lies across the horizontal line of sight, so its broad side faces the viewer.
            float horizontal = MathF.Max(MathF.Sqrt(dx * dx + dy * dy), 1e-4f);
            float rightX = -dy / horizontal;
            float rightY = dx / horizontal;

            // The rain colour is brightened, blue slightly more, for the distant haze.
            float red = System.Math.Clamp(s.Colour.R + 0.25f, 0f, 1f) * 255f;
            float green = System.Math.Clamp(s.Colour.G + 0.25f, 0f, 1f) * 255f;
            float blue = System.Math.Clamp(s.Colour.B + 0.28f, 0f, 1f) * 255f;

            var color = new Bgra32((byte)red, (byte)green, (byte)blue, (byte)(System.Math.Clamp(fade, 0f, 1f) * 255f));
            // A horizontal normal pointing toward the eye.
            var up = new Vector3f(-dx / distance, -dy / distance, 0f);

            // A square with sides twice halfSize, spanning the full texture from 0 to 1.
            var p0 = new Vector3f(dx - rightX * halfSize, dy - rightY * halfSize, dz - halfSize);
            var p1 = new Vector3f(dx + rightX * halfSize, dy + rightY * halfSize, dz - halfSize);
            var p2 = new Vector3f(dx + rightX * halfSize, dy + rightY * halfSize, dz + halfSize);
            var p3 = new Vector3f(dx - rightX * halfSize, dy - rightY * halfSize, dz + halfSize);
            if (!FiniteChecks.IsFinite(p0) || !FiniteChecks.IsFinite(p2))
            {
                continue;
            }
            int v = (firstQuad + written) * 4;
            vertices[v] = new Vertex3D(p0, up, 0f, 0f, 0f, 0f, color, default);
            vertices[v + 1] = new Vertex3D(p1, up, 1f, 0f, 0f, 0f, color, default);
            vertices[v + 2] = new Vertex3D(p2, up, 1f, 1f, 0f, 0f, color, default);
            vertices[v + 3] = new Vertex3D(p3, up, 0f, 1f, 0f, 0f, color, default);
            written++;
        }

        return written;
    }
}
