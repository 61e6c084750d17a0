using System.Globalization;
using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The weapon wheel: a ring of sectors, one per weapon, that scales and turns into place as it opens, with the hovered sector pushed
/// outwards and named in the middle, and a tick dial that brightens towards the pointer.
/// </summary>
public static partial class HudWheel
{
    /// <summary>
    /// How much of the screen's height the ring's outer radius spans before the opening scale.
    /// </summary>
    public const float OuterShare = 0.235f;

    /// <summary>
    /// The inner radius as a share of the outer radius.
    /// </summary>
    public const float InnerShare = 0.5f;

    /// <summary>
    /// The outer radius the measurements were drawn at, used to turn the actual outer radius into a unit scale.
    /// </summary>
    public const float OuterRadius = 250f;

    /// <summary>
    /// Also reused as the dial offset, the hub inset, the unhovered count size and the right hint
    /// rule's gap, all in unit-scaled pixels.
    /// </summary>
    public const float Lift = 12f;

    public const float BlurSigma = 22f;

    /// <summary>
    /// Dial ticks, one every three degrees, every tenth drawn longer.
    /// </summary>
    public const int DialTicks = 120;

    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        HudWheelView wheel = model.Wheel;
        if (wheel.Openness <= 0f || wheel.Entries.Count == 0)
        {
            return;
        }

        // OutBack overshoots past 1 near the end, so the scale, spin and fades briefly go past
        // their open values before settling.
        float open = Easing.Evaluate(Ease.OutBack, wheel.Openness);
        var centre = new UiVec2(context.Width * 0.5f, context.Height * 0.5f);

        // When the shader path already blurs the world this CPU-side backdrop is skipped so the
        // world is not darkened twice.
        if (!context.ShaderBackdrop)
        {
            Backdrop(context, centre, open);
        }

        // The ring grows from 82% to full size as it opens; at 1080 px high the open outer radius
        // is about 254 px and the unit about 1.02.
        float scale = 0.82f + 0.18f * open;
        float outer = context.Height * OuterShare * scale;
        float inner = outer * InnerShare;
        float unit = outer / OuterRadius;
        // The ring turns into place as it opens, starting 0.45 radians back.
        float spin = (1f - open) * -0.45f;

        HudPalette palette = context.Palette;

        // A shadow falling under the ring so it sits in front of the world rather than on it.
        context.Painter.FillArc(centre, 0f, outer * 1.45f, 0f, MathF.Tau, HudDrawContext.Fade(Bgra32.Black, 0.55f * open),
            HudDrawContext.Fade(Bgra32.Black, 0f));

        Dial(context, wheel, centre, outer + Lift * unit, unit, spin, open);

        // Sectors divide the full turn evenly, so six entries give about 1.047 radians each, with
        // sector 0 centred straight up.
        int count = wheel.Entries.Count;
        float step = MathF.Tau / count;

        // The hovered sector is drawn last so its push outwards draws over the neighbours rather than under them.
        for (int index = 0; index < count; index++)
        {
            if (index != wheel.Hovered)
            {
                DrawSector(context, wheel, index, centre, inner, outer, step, unit, spin, open);
            }
        }

        // A hovered index out of range, such as -1 for no hover, draws no sector on top and leaves
        // the centre readout empty.
        if (wheel.Hovered >= 0 && wheel.Hovered < count)
        {
            DrawSector(context, wheel, wheel.Hovered, centre, inner, outer, step, unit, spin, open);
        }

        Middle(context, wheel, centre, inner - Lift * unit, unit, open);
        Pointer(context, wheel, centre, inner - 6f * unit, unit, open);

        // The hint under the ring, with a short rule on either side.
        float hintSize = 12f * unit;
        float hintWidth = UiPainter.MeasureLabel(context.Fonts.Label, "RELEASE TO EQUIP", hintSize, 0.22f);
        float hintY = centre.Y + outer + 44f * unit;
        Bgra32 hintColour = HudDrawContext.Fade(palette.Dim, open);
        context.Painter.DrawLabel(context.Fonts.Label, "RELEASE TO EQUIP", new UiVec2(centre.X - hintWidth * 0.5f, hintY), hintSize, hintColour, 0.22f);
        float ruleY = hintY + hintSize * 0.5f;
        context.Painter.FillRect(new UiRect(centre.X - hintWidth * 0.5f - 46f * unit, ruleY, 34f * unit, MathF.Max(1f, unit)), hintColour);
        context.Painter.FillRect(new UiRect(centre.X + hintWidth * 0.5f + Lift * unit, ruleY, 34f * unit, MathF.Max(1f, unit)), hintColour);
    }

    private static void Backdrop(HudDrawContext context, UiVec2 centre, float open)
    {
        // Overscanning by 6% of the larger side keeps the zoomed backdrop from exposing its edges.
        float overscan = MathF.Max(context.Width, context.Height) * 0.06f;
        var full = new UiRect(-overscan, -overscan, context.Width + overscan * 2, context.Height + overscan * 2);
        // Blur, tint and zoom all scale with openness, so a closed wheel leaves the world
        // untouched.
        context.Painter.DrawBackdrop(full, BlurSigma * open, Bgra32.FromRgba(4, 6, 8, (byte)(105f * open)), 1f + 0.035f * open);

        // The wash is centred on the ring rather than on the screen, which is what reads as that being where attention is.
        float radius = MathF.Max(context.Width, context.Height) * 0.75f;
        context.Painter.FillRadialGradient(full, centre, new UiVec2(radius, radius), stackalloc UiGradientStop[]
        {
            new(0.25f, HudDrawContext.Fade(Bgra32.Black, 0f)),
            new(1f, HudDrawContext.Fade(Bgra32.Black, 0.45f * open)),
        });
    }

    private static void Dial(HudDrawContext context, HudWheelView wheel, UiVec2 centre, float radius, float unit, float spin, float open)
    {
        HudPalette palette = context.Palette;
        // Half a tick's angular width, chosen so each tick keeps about the same pixel width, and
        // at least 1 px, at any radius.
        float half = MathF.Max(1f, 1.3f * unit) / radius;

        for (int tick = 0; tick < DialTicks; tick++)
        {
            float angle = tick * MathF.Tau / DialTicks + spin;
            bool major = tick % 10 == 0;
            // A Gaussian falloff in angle from the pointer: a tick 0.22 radians away gets about
            // 0.37 of the boost, and with no pointer every tick stays at rest.
            float near = wheel.PointerAngle is { } pointer ? MathF.Exp(-MathF.Pow(Difference(angle, pointer) / 0.22f, 2f)) : 0f;
            float length = (major ? 9f : 4f) * unit * (1f + 0.8f * near);
            float alpha = ((major ? 0.45f : 0.22f) + 0.75f * near) * open;
            Bgra32 colour = HudDrawContext.Fade(near > 0.3f ? palette.Highlight : palette.Primary, alpha);
            context.Painter.FillArc(centre, radius, radius + length, angle - half, angle + half, colour);
        }

        // A dashed ring turning against the wheel, the secondary machinery showing through the glass.
        float turn = context.Seconds * -0.18f - spin;
        float dashRadius = radius + 20f * unit;
        float dashWidth = MathF.Max(1f, 1.4f * unit);
        Bgra32 dash = HudDrawContext.Fade(palette.Primary, 0.35f * open);
        for (int dash0 = 0; dash0 < 3; dash0++)
        {
            float from = turn + dash0 * MathF.Tau / 3f;
            context.Painter.FillArc(centre, dashRadius, dashRadius + dashWidth, from, from + 0.62f, dash);
            context.Painter.FillArc(centre, dashRadius, dashRadius + dashWidth, from + 0.72f, from + 0.78f, dash);
        }
    }

    private static void DrawSector(HudDrawContext context, HudWheelView wheel, int index, UiVec2 centre,
        float inner, float outer, float step, float unit, float spin, float open)
    {
        int count = wheel.Entries.Count;

        // Slots open in quick succession rather than all at once.
        float slot = Easing.Evaluate(Ease.OutBack, Math.Clamp(open * 1.6f - index / (float)count * 0.6f, 0f, 1f));
        if (slot <= 0f)
        {
            return;
        }

        bool hovered = index == wheel.Hovered;
        HudPalette palette = context.Palette;

        // Every sector is the same shape about the centre at its own angle; selection shows as colour and as the push outwards.
        float angle = index * step + spin;
        float push = hovered ? Lift * unit : 0f;
        // While a slot is still settling it sits further in, so it springs outwards; OutBack can
        // push slot past 1 and this briefly outwards past rest.
        float overshoot = (1f - slot) * 18f * unit;
        var sectorCentre = Point(centre, push - overshoot, angle);
        // A fixed 4-unit gap at mid-radius, turned into an angle so the gap between sectors stays
        // even in pixels.
        float inset = 4f * unit / ((inner + outer) * 0.5f);
        float from = angle - step * 0.5f + inset;
        float to = angle + step * 0.5f - inset;
        float fade = slot;

        if (hovered)
        {
            // A soft aura past the outer edge, a wash across the slot, a bar along the rim and a thin line along the inner edge.
            context.Painter.FillArc(sectorCentre, outer, outer + 34f * unit, from, to,
                HudDrawContext.Fade(palette.Highlight, 0.4f * fade), HudDrawContext.Fade(palette.Highlight, 0f));
            context.Painter.FillArc(sectorCentre, inner, outer, from, to,
                HudDrawContext.Fade(palette.Primary, 0.22f * fade), HudDrawContext.Fade(palette.Primary, 0.6f * fade));
            context.Painter.FillArc(sectorCentre, outer - MathF.Max(2f, 4f * unit), outer, from, to, HudDrawContext.Fade(palette.Highlight, fade));
            context.Painter.FillArc(sectorCentre, inner, inner + MathF.Max(1f, 1.5f * unit), from, to, HudDrawContext.Fade(palette.Highlight, 0.8f * fade));
        }
        else
        {
            context.Painter.FillArc(sectorCentre, inner, outer, from, to,
                HudDrawContext.Fade(palette.Glass, 0.95f * fade), HudDrawContext.Fade(palette.Primary, 0.14f * fade));
            context.Painter.FillArc(sectorCentre, outer - MathF.Max(1f, 1.3f * unit), outer, from, to, HudDrawContext.Fade(palette.Primary, 0.45f * fade));
            context.Painter.FillArc(sectorCentre, inner, inner + MathF.Max(1f, unit), from, to, HudDrawContext.Fade(palette.Primary, 0.2f * fade));
        }

        if (index == wheel.Current)
        {
            // A small accent chevron on the inner edge marks the weapon in hand.
            float gap = 6f * unit;
            Span<UiVec2> mark = stackalloc UiVec2[3];
            // Dividing the gap by the inner radius turns it into the angle that spans 6 units
            // along the inner edge.
            mark[0] = Point(sectorCentre, inner + 4f * unit, angle - gap / inner);
            mark[1] = Point(sectorCentre, inner + gap + 4f * unit, angle);
            mark[2] = Point(sectorCentre, inner + 4f * unit, angle + gap / inner);
            context.Painter.FillPolygon(mark, HudDrawContext.Fade(palette.Accent, fade));
        }

        // The hotkey digit, small, in the outer corner at the start of the slot.
        string number = (index + 1).ToString(CultureInfo.InvariantCulture);
        float numberSize = 10f * unit;
        // 16 units along the outer edge from the slot's start, again turned into an angle by
        // dividing by the radius.
        var corner = Point(sectorCentre, outer - 16f * unit, from + 16f * unit / outer);
        context.Painter.DrawLabel(context.Fonts.Value, number,
            new UiVec2(corner.X - numberSize * 0.3f, corner.Y - numberSize * 0.5f), numberSize,
            HudDrawContext.Fade(hovered ? palette.Highlight : palette.Dim, fade), 0f);

        // Width given to the entry is the sector's arc length at mid-radius, so icons fit narrower
        // slots when there are more weapons.
        Entry(context, wheel.Entries[index], Point(sectorCentre, (inner + outer) * 0.5f, angle), outer - inner,
            step * ((inner + outer) * 0.5f), unit, hovered, fade);
    }

    private static void Entry(HudDrawContext context, HudWheelEntry entry, UiVec2 at, float depth, float width,
        float unit, bool hovered, float fade)
    {
        HudPalette palette = context.Palette;
        Bgra32 colour = HudDrawContext.Fade(hovered ? palette.Highlight : palette.Primary, (hovered ? 1f : 0.7f) * fade);

        if (hovered)
        {
            context.Painter.FillArc(at, 0f, 40f * unit, 0f, MathF.Tau, HudDrawContext.Fade(palette.Primary, 0.35f * fade),
                HudDrawContext.Fade(palette.Primary, 0f));
        }

        // The icon art where it can be measured, drawn a touch larger when hovered; otherwise the weapon's name.
        if (entry.Icon != HudIcon.None && context.Icons.TryMeasure(entry.Icon, out float width_px, out float height_px) &&
            width_px > 0 && height_px > 0)
        {
            // Fits within 60% of the arc width capped at 100 units, and 40% of the ring depth,
            // keeping the aspect ratio.
            float scale = MathF.Min(MathF.Min(width * 0.6f, 100f * unit) / width_px, depth * 0.4f / height_px) * (hovered ? 1.12f : 1f);
            context.DrawIcon(entry.Icon, at.X - width_px * scale * 0.5f, at.Y - height_px * scale * 0.5f - 6f * unit, scale, colour);
        }
        else
        {
            float size = 14f * unit;
            float textWidth = UiPainter.MeasureLabel(context.Fonts.Name, entry.Name, size, 0.04f);
            context.Painter.DrawLabel(context.Fonts.Name, entry.Name, new UiVec2(at.X - textWidth * 0.5f, at.Y - size), size, colour, 0.04f);
        }

        if (entry.Count.Length > 0)
        {
            float size = (hovered ? 14f : Lift) * unit;
            float width2 = UiPainter.MeasureLabel(context.Fonts.Value, entry.Count, size, 0.06f);
            context.Painter.DrawLabel(context.Fonts.Value, entry.Count, new UiVec2(at.X - width2 * 0.5f, at.Y + depth * 0.2f - 2f * unit),
                size, colour, 0.06f);
        }
    }

    private static void Middle(HudDrawContext context, HudWheelView wheel, UiVec2 centre, float radius, float unit, float open)
    {
        HudPalette palette = context.Palette;
        context.Painter.FillArc(centre, 0f, radius, 0f, MathF.Tau, HudDrawContext.Fade(palette.Glass, open),
            HudDrawContext.Fade(palette.Glass, 0.9f * open));
        context.Painter.FillArc(centre, radius - MathF.Max(1f, 1.4f * unit), radius, 0f, MathF.Tau, HudDrawContext.Fade(palette.Primary, 0.5f * open));

        // Thirty-six ticks around the hub, turning slowly on their own.
        float tick = radius - 9f * unit;
        float offset = context.Seconds * 0.35f;
        Bgra32 tickColour = HudDrawContext.Fade(palette.Primary, 0.3f * open);
        const int Ticks = 36;
        const float TickSpan = MathF.Tau / Ticks * 0.55f;
        for (int t = 0; t < Ticks; t++)
        {
            float from = offset + t * MathF.Tau / Ticks;
            context.Painter.FillArc(centre, tick, tick + MathF.Max(1f, 1.2f * unit), from, from + TickSpan, tickColour);
        }

        // The title above, then the hovered weapon's icon, name and count.
        float titleSize = 10f * unit;
        float titleWidth = UiPainter.MeasureLabel(context.Fonts.Label, "WEAPONS", titleSize, 0.35f);
        context.Painter.DrawLabel(context.Fonts.Label, "WEAPONS", new UiVec2(centre.X - titleWidth * 0.5f, centre.Y - radius * 0.7f),
            titleSize, HudDrawContext.Fade(palette.Dim, open), 0.35f);

        // The title draws even with nothing hovered; only the hovered weapon's details need a
        // valid index.
        if (wheel.Hovered < 0 || wheel.Hovered >= wheel.Entries.Count)
        {
            return;
        }

        HudWheelEntry hovered = wheel.Entries[wheel.Hovered];
        if (hovered.Icon != HudIcon.None && context.Icons.TryMeasure(hovered.Icon, out float width_px, out float height_px) &&
            width_px > 0 && height_px > 0)
        {
            float scale = MathF.Min(radius * 1.05f / width_px, radius * 0.36f / height_px);
            context.DrawIcon(hovered.Icon, centre.X - width_px * scale * 0.5f, centre.Y - radius * 0.48f, scale,
                HudDrawContext.Fade(palette.Highlight, 0.95f * open));
        }

        string label = hovered.Name.ToUpper(CultureInfo.InvariantCulture);
        float size = 17f * unit;
        float width = UiPainter.MeasureLabel(context.Fonts.Name, label, size, 0.08f);

        // Long names shrink to fit 1.6 hub radii instead of overflowing the hub.
        if (width > radius * 1.6f)
        {
            size *= radius * 1.6f / width;
            width = radius * 1.6f;
        }

        context.Painter.DrawLabel(context.Fonts.Name, label, new UiVec2(centre.X - width * 0.5f, centre.Y + 2f * unit),
            size, HudDrawContext.Fade(palette.Highlight, open), 0.08f);

        if (hovered.Count.Length > 0)
        {
            // BlurSigma is reused here purely as the count's text size in units.
            float countSize = BlurSigma * unit;
            float countWidth = UiPainter.MeasureLabel(context.Fonts.Value, hovered.Count, countSize, 0.04f);
            context.Painter.DrawLabel(context.Fonts.Value, hovered.Count, new UiVec2(centre.X - countWidth * 0.5f, centre.Y + size + 8f * unit),
                countSize, HudDrawContext.Fade(palette.Primary, open), 0.04f);
        }
    }

    /// <summary>
    /// The pointer on the hub's rim: a small wedge at <paramref name="radius"/> aimed along the
    /// stick's angle, measured like the sectors from the top clockwise. Nothing while no pointer
    /// angle is set.
    /// </summary>
    private static void Pointer(HudDrawContext context, HudWheelView wheel, UiVec2 centre, float radius, float unit, float open)
    {
        if (wheel.PointerAngle is not { } angle)
        {
            return;
        }

        // The wedge's base sits 10 units inside the rim and its tip on the rim; the base spans
        // 7 units either side, turned into an angle at its own radius.
        float depth = 10f * unit;
        float spread = 7f * unit / MathF.Max(1f, radius - depth);
        Span<UiVec2> wedge = stackalloc UiVec2[3];
        wedge[0] = Point(centre, radius, angle);
        wedge[1] = Point(centre, radius - depth, angle + spread);
        wedge[2] = Point(centre, radius - depth, angle - spread);
        context.Painter.FillPolygon(wedge, HudDrawContext.Fade(context.Palette.Highlight, open));
    }

    /// <summary>
    /// Unsigned angle between <paramref name="a"/> and <paramref name="b"/>, wrapped into <c>[0, pi]</c>.
    /// </summary>
    private static float Difference(float a, float b)
    {
        // The C# remainder keeps the sign of a - b, so both ends are folded back into the -pi to
        // pi range before taking the magnitude.
        float difference = (a - b) % MathF.Tau;
        if (difference > MathF.PI)
        {
            difference -= MathF.Tau;
        }
        else if (difference < -MathF.PI)
        {
            difference += MathF.Tau;
        }

        return MathF.Abs(difference);
    }

    /// <summary>
    /// A point at <paramref name="radius"/> from the centre along <paramref name="angle"/>, measured from the top clockwise.
    /// </summary>
    private static UiVec2 Point(UiVec2 centre, float radius, float angle) =>
        new(centre.X + MathF.Sin(angle) * radius, centre.Y - MathF.Cos(angle) * radius);
}
