using System;
using FentaTec.Core.Graphics;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

#nullable enable
namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>Draws the touch controls: the movement joystick and the action buttons from the
/// layout, each button at its own opacity (a hidden one faintly). Painted through the
/// <see cref="UiPainter"/> in the painted-glass panel language, so it reads as part of the HUD
/// rather than a second UI generation.</summary>
public static partial class TouchControlsRenderer
{
    /// <summary>How visible a hidden button still is — enough to find it again.</summary>
    private const float HiddenOpacity = 0.28f;

    /// <summary>The action icon atlas — the raster drawn in place of a button's painted glyph
    /// when one is shipped; <c>null</c> keeps the painted glyphs entirely. Read each frame, so a
    /// swap takes effect at once.</summary>
    public static TouchIconAtlas? Icons { get; set; }

    /// <summary>Paints the touch controls: in play mode the joystick only while shown, in edit mode
    /// always; then every action button of the layout at its opacity (a hidden one at
    /// <see cref="HiddenOpacity"/>).</summary>
    public static void Draw(SpriteBatch batch, LayoutContext context, TouchControls controls,
        HudTheme? theme, IHudIconSource? icons, HudModel? model, UiFont? font)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(controls);
        var painter = RhiPainterExtensions.Create(batch, context, null);
        var accent = theme?.Palette.Accent ?? DefaultAccent;
        // Clamped to at least a pixel so strokes never vanish at small layout scales; e.g. a Px(2)
        // of 0.6 still draws 1.
        float stroke = MathF.Max(1f, context.Px(2f));
        // Clamped to 1.5 so the resting ring stays visible on low-density screens.
        float rim = MathF.Max(1.5f, context.Px(4f)); // the glass circles' thin resting ring
        bool editing = controls.Mode == TouchControlMode.Edit;
        if (controls.Mode == TouchControlMode.Play || editing)
        {
            if (controls.StickShown || editing)
            {
                // A stick that is drawn only because edit mode shows everything uses the faint
                // hidden opacity, so the editor can still find and place it.
                painter.PushOpacity(controls.StickShown ? controls.StickOpacity : HiddenOpacity);
                DrawStick(painter, controls, stroke, rim);
                painter.PopOpacity();
            }
        }
        // Computed once per frame, not per spot: true only when the model has at least one action;
        // a null model or an empty list reads as false.
        bool mapAlreadyOpen = model?.Actions is { Count: > 0 };
        foreach (var spot in controls.Layout)
        {
            // A hidden spot draws at HiddenOpacity whatever its own opacity, and the same value is
            // handed to DrawSpot so the face can match what the painter is pushed to.
            float cell = spot.Hidden ? HiddenOpacity : spot.Opacity;
            // Every PushOpacity here is paired with a PopOpacity in the same pass, so the
            // painter's opacity stack comes back level after each spot and after the stick.
            painter.PushOpacity(cell);
            DrawSpot(painter, batch, context, spot, controls.Held.Contains(spot.Button), mapAlreadyOpen, accent, icons, model, font, stroke, rim, cell);
            painter.PopOpacity();
        }
    }

    // ---- The joystick ------------------------------------------------------------------------

    /// <summary>A painted glass disc: a drop shade, the translucent fill, and a hairline
    /// ring — the panel language shared with the map, weapon and hint cards.</summary>
    private static void Disc(UiPainter painter, UiVec2 centre, float radius,
        Bgra32 fill, Bgra32 edge, float thickness)
    {
        // The drop shade is a ring just outside the disc, at least 2 wide or 6% of the radius; a
        // radius of 50 gives a shade from 50 to 53.
        painter.FillArc(centre, radius, radius + MathF.Max(2f, radius * 0.06f), 0f, MathF.PI * 2f, Shade);
        painter.FillArc(centre, 0f, radius, 0f, MathF.PI * 2f, fill);
        // The edge ring sits inside the radius, so the rim never widens the disc past its shade.
        painter.FillArc(centre, radius - thickness, radius, 0f, MathF.PI * 2f, edge);
    }

    /// <summary>The thumb-stick: its glass well, centred where the thumb came down (at its rest
    /// while no thumb holds it), and the knob pushed across the well as far as the stick is
    /// deflected, lit while held.</summary>
    private static void DrawStick(UiPainter painter, TouchControls controls, float stroke, float rim)
    {
        float reach = controls.StickReachPixels;
        // Before the first arrangement there is no well to draw.
        if (reach <= 0f)
            return;
        bool held = controls.StickOrigin is not null;
        UiVec2 centre = controls.StickOrigin ?? controls.StickRest;
        Disc(painter, centre, reach, Glass, Rim, stroke);
        // Full deflection puts the knob's centre on the well's edge.
        var knob = centre + (controls.Stick * reach);
        Disc(painter, knob, reach * 0.42f, held ? GlassHeld : Glass, held ? Ink : Rim, held ? rim : stroke);
    }

    // ---- A button's screen face --------------------------------------------------------------

    /// <summary>One button's screen face: the weapon card for a card, otherwise a glass disc
    /// ringed in the accent while held (and, for Use, while there is something to act on) with
    /// the action's picture or the button's painted glyph on it. <paramref name="opacity"/> is the
    /// painter's pushed opacity, carried by the pictures the batch draws past the painter.</summary>
    private static void DrawSpot(UiPainter painter, SpriteBatch batch, LayoutContext context,
        TouchButtonSpot spot, bool held, bool hasActions, Bgra32 accent, IHudIconSource? icons,
        HudModel? model, UiFont? font, float stroke, float rim, float opacity)
    {
        var pictureInk = HudDrawContext.Fade(Ink, opacity);
        if (spot.Card)
        {
            DrawWeaponCard(painter, batch, context, spot, held, icons, model, font, stroke, rim, pictureInk);
            return;
        }
        bool contextual = spot.Button == TouchButton.Use && hasActions;
        bool lit = held || contextual;
        Disc(painter, spot.Centre, spot.Radius, held ? GlassHeld : Glass, lit ? accent : Rim, lit ? stroke * 1.6f : stroke);
        // Use shows the first action's picture; a missing picture falls back to the glyph.
        var icon = spot.Button == TouchButton.Use && model is { Actions.Count: >= 1 } ? model.Actions[0].Icon : HudIcon.None;
        if (icon.IsSome && icons is not null
            && DrawPicture(batch, icons, icon, spot.Centre, spot.Radius * 1.25f, spot.Radius * 1.05f, pictureInk))
            return;
        float size = spot.Radius * (spot.Button == TouchButton.Peek ? 0.5f : 0.46f);
        // An idle Use with nothing to act on reads dim, as unavailable.
        var ink = spot.Button == TouchButton.Use && !lit ? InkFaint : Ink;
        DrawGlyph(painter, spot.Button, spot.Centre, size, spot.Radius > context.Px(80f) ? rim * 1.3f : rim, ink);
    }

    /// <summary>The weapon-named button's screen face, in the shape of the HUD's corner card:
    /// the weapon's picture above its mag/reserve ("mag / reserve") at the card's foot. The face
    /// always shows, the picture centres in the space above the numerals, and the bare glyph
    /// stands in when there is no picture to draw.</summary>
    private static void DrawWeaponCard(UiPainter painter, SpriteBatch batch, LayoutContext context,
        TouchButtonSpot spot, bool held, IHudIconSource? icons, HudModel? model, UiFont? font,
        float rim, float stroke, Bgra32 pictureInk)
    {
        var r = spot.Box;
        float cut = r.Height * 0.22f;
        // The shade is the same cut shape moved down 3 px and drawn first, so the glass and rim
        // cover all but its lower edge.
        painter.FillCutRect(r with { Y = r.Y + context.Px(3f) }, cut,
            UiCorners.TopRight | UiCorners.BottomLeft, Shade);
        painter.FillCutRect(r, cut, UiCorners.TopRight | UiCorners.BottomLeft, held ? GlassHeld : Glass);
        painter.StrokeCutRect(r, cut, UiCorners.TopRight | UiCorners.BottomLeft, rim, Rim);

        // the corner mark in the card's corner — the HUD card's idiom
        float mark = r.Height * 0.16f;
        var cutCentre = new UiVec2(r.X + mark * 1.6f, r.Y + mark * 1.5f);
        DrawGlyph(painter, TouchButton.Weapon, cutCentre, mark, stroke * 0.7f, InkFaint);
        var weapon = model?.Weapon;
        // Both counts show as "mag / reserve"; with only a magazine just that number; with no
        // magazine no numerals are drawn at all. Invariant culture keeps digits free of locale
        // separators.
        string? counts = weapon is { Magazine: { } mag, Reserve: { } reserve }
            ? mag.ToString(System.Globalization.CultureInfo.InvariantCulture)
              + " / " + reserve.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : weapon is { Magazine: { } mag2 } ? mag2.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
        // the numerals at the card's foot — the HUD card's geometry
        float footHeight = r.Height * 0.3f;
        // Stays zero when there are no counts or no font, so the picture then centres across the
        // whole card width.
        float footWidth = 0f;
        if (counts is not null && font is not null)
        {
            var size = font.Measure(counts.AsSpan(), footHeight);
            // The reserved foot is the text width plus a quarter of the card height as right
            // margin; e.g. text 60 wide on a 100-high card reserves 85.
            footWidth = size.X + r.Height * 0.25f;
            painter.DrawText(font, counts.AsSpan(),
                new UiVec2(r.Right - footWidth, r.Bottom - size.Y - r.Height * 0.16f),
                footHeight, Ink, UiBlend.Hardware);
        }
        // the weapon picture in the card's upper two thirds, centred over the space above the
        // numerals
        var pictureBox = new UiVec2(r.X + (r.Width - footWidth) * 0.5f + mark * 0.8f,
            r.Y + r.Height * 0.5f);
        // The picture path needs an icon, an icon source and a successful measure; any miss falls
        // through to the painted glyph, so the card is never left without a face.
        if (weapon is { Icon.IsSome: true } && icons is not null
            && DrawPicture(batch, icons, weapon.Value.Icon, pictureBox,
                (r.Width - footWidth) * 0.7f, r.Height * 0.66f, pictureInk))
            return;
        DrawGlyph(painter, TouchButton.Weapon, pictureBox, r.Height * 0.25f, stroke, Ink);
    }

    private static bool DrawPicture(SpriteBatch batch, IHudIconSource icons, HudIcon icon,
        UiVec2 centre, float maxWidth, float maxHeight, Bgra32 ink)
    {
        // A failed measure or a zero or negative size returns false so the caller draws its glyph
        // instead; this also keeps the divisions below from dividing by zero.
        if (!icons.TryMeasure(icon, out float width, out float height) || width <= 0f || height <= 0f)
            return false;
        // Uniform fit into the box: the tighter of the two ratios wins, so the aspect stays; e.g.
        // a 200x50 icon in a 100x100 box scales by 0.5.
        float scale = MathF.Min(maxWidth / width, maxHeight / height);
        // The scaled size is halved off both axes so the picture centres on the given point
        // instead of hanging from its corner.
        icons.Draw(batch, icon, centre.X - width * scale * 0.5f, centre.Y - height * scale * 0.5f, scale, ink);
        return true;
    }

    // Stroke-drawn glyphs for the buttons' fallback slots — the painter's arc primitives
    // instead of a hand-tessellated segment loop.
    internal static void DrawGlyph(UiPainter painter, TouchButton button, UiVec2 c, float size, float stroke, Bgra32 ink)
    {
        // Glyph coordinates are in units of size around the centre, so roughly -1..1 spans the
        // glyph at any scale.
        UiVec2 P(float x, float y) => new(c.X + x * size, c.Y + y * size);
        void Line(float x0, float y0, float x1, float y1) => painter.StrokeLine(P(x0, y0), P(x1, y1), stroke, ink);
        void Ring(float x, float y, float t)
        {
            // Rings are centred on the radius, half the stroke each side, so they read as thick as
            // the Line strokes.
            painter.FillArc(P(x, y), t * size - stroke * 0.5f, t * size + stroke * 0.5f, 0f, MathF.PI * 2f, ink);
        }
        void Dot(float x, float y, float u) => painter.FillDot(P(x, y), u * size, ink);

        // A shipped icon replaces the painted glyph — raster art wins where it exists;
        // a miss falls through to the path-drawn glyphs below.
        var icons = Icons;
        // An atlas icon replaces the glyph; the 2.9 factor sizes the square tile to the span the
        // painted glyphs cover. A miss leaves the switch to draw.
        if (icons is not null && icons.TryDraw(painter, button, c, size * 2.9f, ink))
            return;
        // A button with no case here draws nothing.
        switch (button)
        {
            case TouchButton.Fire:
                painter.FillPolygon([P(0.85f, -0.85f), P(0.55f, -0.35f), P(-0.45f, 0.65f),
                    P(-0.65f, 0.45f), P(0.35f, -0.55f)], ink);
                Line(-0.55f, 0.75f, -0.85f, 1.05f);
                Line(-0.75f, 0.55f, -1.05f, 0.85f);
                break;
            case TouchButton.Scope:
                Ring(0f, 0f, 0.72f);
                Line(0f, -1.05f, 0f, -0.35f);
                Line(0f, 0.35f, 0f, 1.05f);
                Line(-1.05f, 0f, -0.35f, 0f);
                Line(0.35f, 0f, 1.05f, 0f);
                Dot(0f, 0f, 0.1f);
                break;
            case TouchButton.Reload: // a mag with a turning arrow
                painter.FillQuad(P(-0.35f, -0.75f), P(0.15f, -0.75f), P(0.35f, 0.75f), P(-0.15f, 0.75f), ink);
                // Open arc from 0.45 to 2.6 radians, so the arrow around the magazine has a gap;
                // the triangle after it is its head.
                painter.FillArc(c, size * 0.86f, size * 0.86f + stroke, 0.45f, 2.6f, ink);
                painter.FillTriangle(P(-0.15f, 0.62f), P(0.32f, 0.98f), P(-0.25f, 1.12f), ink);
                break;
            case TouchButton.Jump: // chevron stack
                painter.DrawChevron(P(0f, -0.3f), size * 0.62f, UiDirection.Up, stroke, ink);
                painter.DrawChevron(P(0f, 0.32f), size * 0.62f, UiDirection.Up, stroke, ink);
                break;
            case TouchButton.Crouch: // a man crouching
                Dot(0.15f, -0.72f, 0.2f);
                Line(0.08f, -0.45f, -0.12f, 0.15f);
                Line(-0.12f, 0.15f, 0.45f, 0.2f);
                Line(0.45f, 0.2f, 0.45f, 0.8f);
                Line(-0.12f, 0.15f, -0.45f, 0.8f);
                Line(0.05f, -0.3f, 0.55f, -0.3f);
                break;
            case TouchButton.Peek: // wall with a head peeking around it
                painter.FillRect(new UiRect(c.X - size * 0.85f, c.Y - size * 0.95f, size * 0.35f, size * 1.9f), ink);
                Dot(0.1f, -0.45f, 0.22f);
                Line(-0.05f, -0.2f, 0.25f, 0.85f);
                painter.DrawChevron(P(0.65f, -0.45f), size * 0.22f, UiDirection.Left, stroke * 0.8f, ink);
                break;
            case TouchButton.Use:
                Ring(0f, 0f, 0.78f);
                Dot(0f, 0f, 0.2f);
                break;
            case TouchButton.Weapon: // two arrows, facing each other (the weapon swap)
                Line(-0.8f, -0.32f, 0.55f, -0.32f);
                painter.FillTriangle(P(0.95f, -0.32f), P(0.5f, -0.68f), P(0.5f, 0.04f), ink);
                Line(0.8f, 0.38f, -0.55f, 0.38f);
                painter.FillTriangle(P(-0.95f, 0.38f), P(-0.5f, 0.02f), P(-0.5f, 0.74f), ink);
                break;
            case TouchButton.Pause:
                painter.FillRect(new UiRect(c.X - size * 0.48f, c.Y - size * 0.6f, size * 0.3f, size * 1.2f), ink);
                painter.FillRect(new UiRect(c.X + size * 0.18f, c.Y - size * 0.6f, size * 0.3f, size * 1.2f), ink);
                break;
            case TouchButton.Map: // an unfolded map
                var fold = new[] { P(-0.9f, -0.62f), P(-0.3f, -0.82f), P(0.3f, -0.62f), P(0.9f, -0.82f),
                    P(0.9f, 0.62f), P(0.3f, 0.82f), P(-0.3f, 0.62f), P(-0.9f, 0.82f) };
                painter.StrokePolygon(fold, stroke, ink);
                Line(-0.3f, -0.82f, -0.3f, 0.62f);
                Line(0.3f, -0.62f, 0.3f, 0.82f);
                break;
            case TouchButton.Talk: // the radio
                KitIcons.Draw(painter, KitIcon.Radio, c, size * 1.5f, ink);
                break;
            case TouchButton.Chat: // a speech bubble
                var bubble = new[] { P(-0.85f, -0.62f), P(0.85f, -0.62f), P(0.85f, 0.38f),
                    P(-0.2f, 0.38f), P(-0.62f, 0.78f), P(-0.58f, 0.38f), P(-0.85f, 0.38f) };
                painter.StrokePolygon(bubble, stroke, ink);
                Dot(-0.4f, -0.12f, 0.11f);
                Dot(0f, -0.12f, 0.11f);
                Dot(0.4f, -0.12f, 0.11f);
                break;
            case TouchButton.Binoculars:
            {
                Ring(-0.46f, 0.2f, 0.38f);
                Ring(0.46f, 0.2f, 0.38f);
                Line(-0.12f, -0.15f, 0.12f, -0.15f);
                Line(-0.62f, -0.15f, -0.4f, -0.68f);
                Line(0.62f, -0.15f, 0.4f, -0.68f);
                break;
            }
            case TouchButton.ZoomIn:
                Line(-0.6f, 0f, 0.6f, 0f);
                Line(0f, -0.6f, 0f, 0.6f);
                break;
            case TouchButton.ZoomOut:
                Line(-0.6f, 0f, 0.6f, 0f);
                break;
            case TouchButton.Close: // the full map's ✕
                Line(-0.6f, -0.6f, 0.6f, 0.6f);
                Line(-0.6f, 0.6f, 0.6f, -0.6f);
                break;
            case TouchButton.Scoreboard: // three rows
                for (int row = -1; row <= 1; row++)
                {
                    float y = row * 0.5f;
                    Dot(-0.62f, y, 0.12f);
                    Line(-0.3f, y, 0.72f, y);
                }
                break;
            case TouchButton.Buy: // a shopping bag with its handle
                var tag = new[] { P(-0.7f, -0.25f), P(0.7f, -0.25f), P(0.58f, 0.85f), P(-0.58f, 0.85f) };
                painter.StrokePolygon(tag, stroke, ink);
                painter.FillArc(P(0f, -0.25f), size * 0.36f, size * 0.36f + stroke, MathF.PI, MathF.PI * 2f, ink);
                break;
            case TouchButton.Team: // players, grouped
                Dot(-0.38f, -0.42f, 0.22f);
                Dot(0.38f, -0.42f, 0.22f);
                painter.FillArc(P(-0.38f, 0.55f), size * 0.18f, size * 0.42f, MathF.PI, MathF.PI * 2f, ink);
                painter.FillArc(P(0.38f, 0.55f), size * 0.18f, size * 0.42f, MathF.PI, MathF.PI * 2f, ink);
                break;
            case TouchButton.Flashlight: // a torch with its beam
                painter.FillQuad(P(-0.95f, -0.22f), P(-0.1f, -0.22f), P(-0.1f, 0.22f), P(-0.95f, 0.22f), ink);
                painter.FillQuad(P(-0.1f, -0.22f), P(0.3f, -0.45f), P(0.3f, 0.45f), P(-0.1f, 0.22f), ink);
                Line(0.55f, 0f, 1f, 0f);
                Line(0.5f, -0.35f, 0.88f, -0.62f);
                Line(0.5f, 0.35f, 0.88f, 0.62f);
                break;
            case TouchButton.WalkRun: // a running figure
                Dot(0.12f, -0.78f, 0.19f);
                Line(0.05f, -0.52f, -0.08f, 0.1f);
                Line(-0.08f, 0.1f, 0.38f, 0.42f);
                Line(0.38f, 0.42f, 0.3f, 0.95f);
                Line(-0.08f, 0.1f, -0.4f, 0.5f);
                Line(-0.4f, 0.5f, -0.75f, 0.55f);
                Line(0f, -0.35f, 0.5f, -0.1f);
                Line(0f, -0.35f, -0.48f, -0.18f);
                break;
            case TouchButton.PreviousWeapon:
                Line(0.8f, 0f, -0.45f, 0f);
                painter.FillTriangle(P(-0.9f, 0f), P(-0.4f, -0.4f), P(-0.4f, 0.4f), ink);
                break;
            case TouchButton.WeaponWheel: // a wheel with spokes
                Ring(0f, 0f, 0.85f);
                Ring(0f, 0f, 0.3f);
                Line(0f, -0.85f, 0f, -0.3f);
                Line(0f, 0.3f, 0f, 0.85f);
                Line(-0.85f, 0f, -0.3f, 0f);
                Line(0.3f, 0f, 0.85f, 0f);
                break;
            case TouchButton.QuickSave: // the camera icon
                KitIcons.Draw(painter, KitIcon.Camera, c, size * 1.5f, ink);
                break;
            case TouchButton.QuickLoad: // an arrow up out of an open tray
                Line(0f, 0.35f, 0f, -0.8f);
                painter.DrawChevron(P(0f, -0.68f), size * 0.5f, UiDirection.Up, stroke, ink);
                Line(-0.75f, 0.1f, -0.75f, 0.82f);
                Line(-0.75f, 0.82f, 0.75f, 0.82f);
                Line(0.75f, 0.82f, 0.75f, 0.1f);
                break;
            case TouchButton.Drop: // an arrow into a tray
                Line(0f, -0.85f, 0f, 0.3f);
                painter.DrawChevron(P(0f, 0.18f), size * 0.5f, UiDirection.Down, stroke, ink);
                Line(-0.75f, 0.82f, 0.75f, 0.82f);
                break;
        }
    }

    // Painted frosted glass for the touch buttons: the translucent-panel screen language.
    // One button, one colour — it glows while the finger is down and is otherwise still.
    private static readonly Bgra32 Glass = Bgra32.FromRgba(16, 18, 20, 105);
    private static readonly Bgra32 GlassHeld = Bgra32.FromRgba(255, 255, 255, 70);
    private static readonly Bgra32 Rim = Bgra32.FromRgba(255, 255, 255, 60);
    private static readonly Bgra32 Ink = Bgra32.FromRgba(255, 255, 255, 225);
    private static readonly Bgra32 InkFaint = Bgra32.FromRgba(255, 255, 255, 120);
    private static readonly Bgra32 Shade = Bgra32.FromRgba(0, 0, 0, 90);
    private static readonly Bgra32 DefaultAccent = Bgra32.FromRgba(255, 182, 64, 255);
}
