/*
 * Builds the line segments of a weapon sight into a caller-supplied span and returns how many it
 * wrote. The radius grows with screen height and precision and shrinks with field of view, and
 * each shape sits around a centre near the middle of the screen. Sight 2 draws a ring of ticks,
 * sight 3 four faint arcs, and the other numbers a four-sided figure that Add rotates into place.
 */
using System;

using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Igi2.Hud;

/// <summary>Two-pixel sight line in HudRecord.Draw ordinal space.</summary>
public readonly record struct Igi2SightLine(float X1, float Y1, float X2, float Y2, float Alpha = 0.8F);

/// <summary>Reproduces CHud::Draw_IngameInfo sight geometry.</summary>
public static class Igi2WeaponSight
{
    public const int MaximumLines = 128;

    public static int Write(Span<Igi2SightLine> lines, int sight, float precision, float fieldOfView, int width, int height, bool thick)
    {
        // The ring is the largest style at up to 128 lines, so requiring this length up front
        // means no style can run past the span.
        ArgumentOutOfRangeException.ThrowIfLessThan(lines.Length, MaximumLines);
        if (sight is < 1 or > 8 || width <= 0 || height <= 0 || fieldOfView <= 0)
        {
            return 0;
        }
        X87Single weapon = (X87Single)1.0 / fieldOfView * height * precision * 0.013089969754219055;
        // Floored at 1 so the arc sweep below never divides by zero.
        float radius = weapon.Value >= 1 ? weapon.F : 1F;
        int thickInset = thick ? 1 : 0;
        float cx = ((X87Single)width * 0.5 + 1.0 - thickInset).F, cy = ((X87Single)height * 0.5 + 1.0 - thickInset).F;
        int count = 0;
        if (sight == 2)
        {
            // About one tick per six pixels of circumference: radius 30 gives a circumference near
            // 188, so roughly 31 ticks.
            int segments = Math.Clamp(X87Single.ToInt32((X87Single)radius * 6.2831854820251465 * 0.1666666716337204), 1, MaximumLines);
            for (int i = 0; i < segments; i++)
            {
                double angle = i * (Math.Tau / segments);
                float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
                // Each tick is two pixels long, centred on the circle and laid along its tangent.
                lines[count++] = new(cx + (c * radius) - s, cy + (s * radius) + c, cx + (c * radius) + s, cy + (s * radius) - c);
            }
            return count;
        }
        if (sight == 3)
        {
            X87Single raw = (X87Single)width * 0.01718750037252903 / radius;
            // The sweep narrows as the radius grows and is capped at π/4; four arcs centred on the
            // axes, each split into 15 segments, make 60 lines.
            float sweep = raw.Value <= 0.7853981852531433 ? raw.F : 0.7853982F;
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                double start = (quadrant * 1.5707963705062866) - (sweep * 0.5);
                for (int segment = 0; segment < 15; segment++)
                {
                    double a = start + (sweep * segment / 15d);
                    double b = start + (sweep * (segment + 1) / 15d);
                    lines[count++] = new(cx + ((float)Math.Cos(a) * radius),
                        cy + ((float)Math.Sin(a) * radius),
                        cx + ((float)Math.Cos(b) * radius),
                        cy + ((float)Math.Sin(b) * radius),
                        0.2F);
                }
            }
            return count;
        }
        for (int side = 0; side < 4; side++)
        {
            // Sight 6 puts one short line across each diagonal at distance radius.
            if (sight == 6) { float h = ((X87Single)radius * 0.7071059942245483).F; Add(lines, ref count, cx, cy, side, h - 4, h + 4, h + 4, h - 4); }
            else if (sight == 5)
            {
                // These two lines form an 8-pixel corner bracket, giving eight lines in all.
                Add(lines, ref count, cx, cy, side, radius, radius, radius + 8, radius + 8);
                Add(lines, ref count, cx, cy, side, radius + 8, radius + 8, radius + 8, radius);
            }
            else
            {
                // Any other sight number in range draws four radial strokes 8 pixels long,
                // starting at the radius.
                Add(lines, ref count, cx, cy, side, radius, 0, radius + 8, 0);
            }
        }
        return count;
    }

    private static void Add(Span<Igi2SightLine> lines, ref int count, float cx, float cy, int side, float x1, float y1, float x2, float y2)
    {
        (float a, float b) = side switch { 0 => (0F, 1F), 1 => (1F, 0F), 2 => (0F, -1F), _ => (-1F, 0F) };
        lines[count++] = new(cx + (b * x1) - (a * y1), cy + (a * x1) + (b * y1),
            cx + (b * x2) - (a * y2), cy + (a * x2) + (b * y2));
    }
}
