/*
 * Draws the on-screen touch controls over the game view with a UiPainter and, while customizing,
 * an editing overlay on top of them. Draw is the only public entry point. It takes the accent from
 * the theme and derives line widths from the layout scale. It then dims the screen if customizing
 * and draws the stick and every laid-out spot at the global opacity. Round spots use Disc plus
 * either a HUD icon from DrawPicture or a vector fallback from DrawGlyph, and card spots use
 * DrawWeaponCard. The overlay is drawn last, after opacity is popped, and reads static selection
 * and opacity state on TouchControls.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Hud.Remastered.Touch;

public static class TouchControlsRenderer {
    /// <summary>
    /// Fixed palette in RGBA order with alpha last, so the translucent Glass and Rim let the scene
    /// show through while Ink is near-opaque.
    /// </summary>
    private static readonly Bgra32 Glass = Bgra32.FromRgba(6, 14, 8, 120);
    private static readonly Bgra32 GlassHeld = Bgra32.FromRgba(78, 255, 120, 85);
    private static readonly Bgra32 Rim = Bgra32.FromRgba(78, 255, 120, 90);
    private static readonly Bgra32 Ink = Bgra32.FromRgba(220, 255, 215, 240);
    private static readonly Bgra32 InkFaint = Bgra32.FromRgba(110, 160, 105, 140);
    private static readonly Bgra32 Shade = Bgra32.FromRgba(0, 0, 0, 110);
    private static readonly Bgra32 DefaultAccent = Bgra32.FromRgba(78, 255, 120, 255);
    private static readonly Bgra32 HighlightSelect = Bgra32.FromRgba(125, 255, 155, 255);

    /// <summary>
    /// Only batch, context and controls are required. A null theme falls back to DefaultAccent, and
    /// null icons, model or font drop the features that need them instead of failing.
    /// </summary>
    public static void Draw(SpriteBatch batch, LayoutContext context, TouchControls controls, HudTheme? theme, IHudIconSource? icons, HudModel? model, UI.Text.UiFont? font) {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(controls);

        var painter = RhiPainterExtensions.Create(batch, context, null);
        var accent = theme?.Palette.Accent ?? DefaultAccent;
        // Widths follow the layout scale but have floors, so thin lines stay visible. At a Px
        // factor of 1.5, stroke is 3 and rim is 6. At 0.25, stroke is clamped from 0.5 to 1 and
        // rim from 1 to 1.5.
        var stroke = MathF.Max(1f, context.Px(2f));
        var rim = MathF.Max(1.5f, context.Px(4f));

        // Draw a dark overlay background if customizing
        if (TouchControls.IsCustomizing) {
            // The backdrop is filled before PushOpacity, so GlobalOpacity does not fade it.
            painter.FillRect(new UiRect(0, 0, context.Viewport.X, context.Viewport.Y), Bgra32.FromRgba(0, 0, 0, 130));
        }

        // Everything up to the matching PopOpacity, meaning the stick and all spots, is drawn at
        // the user-chosen opacity.
        painter.PushOpacity(TouchControls.GlobalOpacity);

        // The stick is drawn only in these two modes and skipped in any other mode.
        if (controls.Mode is TouchControlMode.Play or TouchControlMode.Customizing) {
            DrawStick(painter, controls, stroke, rim);
        }

        // True only when a model exists and its action list has at least one entry. It lights up
        // the Use button below.
        var hasActions = model?.Actions is { Count: > 0 };

        foreach (var spot in controls.Layout) {
            // A spot counts as pressed when its button is in the held set, and that choice swaps
            // the fill and edge colours.
            var isActive = controls.Held.Contains(spot.Button);
            if (spot.Card) {
                DrawWeaponCard(painter, batch, context, spot, isActive, icons, model, font, stroke, rim);
                continue;
            }
            var contextual = spot.Button == TouchButton.Use && hasActions;
            // A held or contextual spot gets the accent edge at 1.6 times the stroke, for example
            // 3 becomes 4.8. Otherwise it gets the faint Rim at the plain stroke.
            Disc(painter, spot.Centre, spot.Radius, isActive ? GlassHeld : Glass, (isActive || contextual) ? accent : Rim, (isActive || contextual) ? stroke * 1.6f : stroke);
            // Only the Use button can show a picture, and it is taken from the first available
            // action. Every other button starts with HudIcon.None and goes straight to the glyph.
            var icon = spot.Button == TouchButton.Use && model is { Actions.Count: >= 1 } ? model.Actions[0].Icon : HudIcon.None;
            // The glyph fallback runs when there is no icon, no icon source, or DrawPicture
            // reports that it could not measure the icon.
            if (!icon.IsSome || icons == null || !DrawPicture(batch, icons, icon, spot.Centre, spot.Radius * 1.25f, spot.Radius * 1.05f, Ink)) {
                // Peek gets a slightly larger glyph, at half the radius against 0.46 for the
                // others.
                var size = spot.Radius * (spot.Button == TouchButton.Peek ? 0.5f : 0.46f);
                var ink = spot.Button == TouchButton.Use && !contextual && !isActive ? InkFaint : Ink;
                // Glyph lines thicken by 1.3 on spots wider than 80 layout units. An idle Use
                // button with no action is drawn in the faint ink.
                DrawGlyph(painter, spot.Button, spot.Centre, size, spot.Radius > context.Px(80f) ? rim * 1.3f : rim, ink);
            }
        }

        painter.PopOpacity();

        // The overlay comes after PopOpacity, so its toolbar, frames and labels stay fully opaque
        // whatever the opacity setting.
        if (TouchControls.IsCustomizing) {
            DrawCustomizationOverlay(painter, context, controls, font, stroke, rim);
        }
    }

    /// <summary>
    /// Draws the edit toolbar, corner frames and labels for each control and the stick, and an
    /// instruction line. All sizes go through the local re helper, so the layout scales with
    /// context.Px.
    /// </summary>
    private static void DrawCustomizationOverlay(UiPainter painter, LayoutContext context, TouchControls controls, UI.Text.UiFont? font, float rim, float stroke) {
        float re(float d) => context.Px(d);
        var safeRect = context.SafeRect;

        // 1. Header Bar
        var toolTopY = safeRect.Y + re(8f);
        var toolH = re(52f);
        // The header spans the full safe width and is the button height plus 16 units, giving 8
        // units of margin above and below the buttons.
        var headerRect = new UiRect(safeRect.X, safeRect.Y, safeRect.Width, toolH + re(16f));
        painter.FillRect(headerRect, Bgra32.FromRgba(6, 14, 8, 230));
        painter.StrokeLine(new UiVec2(safeRect.X, headerRect.Bottom), new UiVec2(safeRect.Right, headerRect.Bottom), re(1.5f), Rim);

        if (font != null) {
            painter.DrawText(font, "TACTICAL HUD CONFIGURATION // DRAG TO MOVE".AsSpan(), new UiVec2(safeRect.X + re(16f), toolTopY + re(14f)), re(18f), DefaultAccent);
        }

        // 2. Header Action Buttons
        var btnH = toolH;

        // Buttons are placed leftward from the safe rect's right edge with 10-unit gaps. Save
        // spans Right-210 to Right-10, Reset Right-390 to Right-220, Size + Right-490 to
        // Right-400, Size - Right-590 to Right-500, and Opacity Right-760 to Right-600.
        var saveBtn = new UiRect(safeRect.Right - re(210f), toolTopY, re(200f), btnH);
        var resetBtn = new UiRect(safeRect.Right - re(390f), toolTopY, re(170f), btnH);
        var sizePlusBtn = new UiRect(safeRect.Right - re(490f), toolTopY, re(90f), btnH);
        var sizeMinusBtn = new UiRect(safeRect.Right - re(590f), toolTopY, re(90f), btnH);
        var opacityBtn = new UiRect(safeRect.Right - re(760f), toolTopY, re(160f), btnH);

        DrawToolButton(painter, saveBtn, "SAVE & EXIT", font, re(16f), fillAccent: true);
        DrawToolButton(painter, resetBtn, "RESET", font, re(15f));
        DrawToolButton(painter, sizePlusBtn, "SIZE +", font, re(15f));
        DrawToolButton(painter, sizeMinusBtn, "SIZE -", font, re(15f));
        // The percentage is truncated rather than rounded, so an opacity of 0.755 shows as 75.
        DrawToolButton(painter, opacityBtn, $"OPACITY: {(int)(TouchControls.GlobalOpacity * 100)}%", font, re(14f));

        // 3. Outlines and labels for each control element
        foreach (var spot in controls.Layout) {
            // Selection is matched by element id against the static TouchControls state, so at
            // most one spot is framed per frame unless ids repeat.
            var isSelected = TouchControls.SelectedElement == spot.ElementId;
            UiRect box;
            if (spot.Card) {
                box = spot.Box;
            } else {
                // A round spot is framed by the square that bounds its circle. A radius of 40 at
                // (100, 200) gives a box from (60, 160) sized 80 by 80.
                box = new UiRect(spot.Centre.X - spot.Radius, spot.Centre.Y - spot.Radius, spot.Radius * 2f, spot.Radius * 2f);
            }

            if (isSelected) {
                DrawSelectionFrame(painter, box, re(10f), stroke * 0.9f, HighlightSelect);
            }

            // Unlisted ids map to an empty string, and the check below then skips drawing a label
            // for them.
            var labelText = spot.ElementId switch {
                TouchElementId.FireRight => "FIRE / AIM",
                TouchElementId.FireLeft => "FIRE (L)",
                TouchElementId.Scope => "SCOPE",
                TouchElementId.Reload => "RELOAD",
                TouchElementId.Jump => "JUMP",
                TouchElementId.Crouch => "CROUCH",
                TouchElementId.Peek => "PEEK",
                TouchElementId.ZoomIn => "ZOOM +",
                TouchElementId.ZoomOut => "ZOOM -",
                TouchElementId.WeaponCard => "WEAPON",
                TouchElementId.Use => "ACTION",
                TouchElementId.Pause => "PAUSE",
                TouchElementId.Map => "MAP",
                TouchElementId.Binoculars => "BINOCS",
                _ => "",
            };

            if (font != null && !string.IsNullOrEmpty(labelText)) {
                var textSize = font.Measure(labelText.AsSpan(), re(12));
                // The label is centred on the spot's centre horizontally and sits 4 units below
                // its box.
                var tx = spot.Centre.X - (textSize.X * 0.5f);
                var ty = box.Bottom + re(4f);
                painter.DrawText(font, labelText.AsSpan(), new UiVec2(tx, ty), re(12), isSelected ? HighlightSelect : InkFaint);
            }
        }

        // Add movement stick selection and label
        var isStickSelected = TouchControls.SelectedElement == TouchElementId.MovementStick;
        // The stick frame is a square of side twice the reach, centred on the stick's rest
        // position, so it covers the whole travel area.
        var stickBounds = new UiRect(controls.StickRest.X - controls.StickReachPixels, controls.StickRest.Y - controls.StickReachPixels, controls.StickReachPixels * 2f, controls.StickReachPixels * 2f);
        if (isStickSelected) {
            DrawSelectionFrame(painter, stickBounds, re(12f), stroke * 0.9f, HighlightSelect);
        }

        if (font != null) {
            const string stickLabel = "JOYSTICK";
            var textSize = font.Measure(stickLabel.AsSpan(), re(13));
            var tx = controls.StickRest.X - (textSize.X * 0.5f);
            var ty = stickBounds.Bottom + re(4f);
            painter.DrawText(font, stickLabel.AsSpan(), new UiVec2(tx, ty), re(13), isStickSelected ? HighlightSelect : InkFaint);

            const string instr = "TAP & DRAG TO POSITION • USE SIZE +/- TO RESCALE • TAP SAVE & EXIT WHEN DONE";
            var instrSize = font.Measure(instr.AsSpan(), re(14));
            // The instruction is centred across the safe width and placed 24 units above the safe
            // bottom.
            var instrX = safeRect.X + (safeRect.Width * 0.5f) - (instrSize.X * 0.5f);
            var instrY = safeRect.Bottom - re(24f);
            painter.DrawText(font, instr.AsSpan(), new UiVec2(instrX, instrY), re(14), DefaultAccent);
        }
    }

    /// <summary>
    /// Draws a filled, outlined button with centred text. The accent variant inverts the contrast
    /// by using a near-black label on the bright fill.
    /// </summary>
    private static void DrawToolButton(UiPainter painter, UiRect box, string text, UI.Text.UiFont? font, float fontSize, bool fillAccent = false) {
        painter.FillRect(box, fillAccent ? DefaultAccent : Bgra32.FromRgba(10, 20, 12, 220));
        painter.StrokeRect(box, 1.5f, fillAccent ? HighlightSelect : Rim);

        if (font != null) {
            var textSize = font.Measure(text.AsSpan(), fontSize);
            painter.DrawText(font, text.AsSpan(), new UiVec2(box.Center.X - (textSize.X * 0.5f), box.Center.Y - (textSize.Y * 0.5f)), fontSize, fillAccent ? Bgra32.FromRgb(5, 10, 5) : Ink);
        }
    }

    private static void DrawSelectionFrame(UiPainter painter, UiRect box, float cornerLen, float stroke, Bgra32 color) {
        // The box grows by an unscaled 4 on each side before the brackets are drawn, so the frame
        // clears the control's own outline.
        var b = box.Inflate(new Thickness(4));
        // Each corner gets two lines of cornerLen running inward along the edges, forming L-shaped
        // brackets rather than a closed outline.
        painter.StrokeLine(new UiVec2(b.X, b.Y), new UiVec2(b.X + cornerLen, b.Y), stroke, color);
        painter.StrokeLine(new UiVec2(b.X, b.Y), new UiVec2(b.X, b.Y + cornerLen), stroke, color);

        painter.StrokeLine(new UiVec2(b.Right, b.Y), new UiVec2(b.Right - cornerLen, b.Y), stroke, color);
        painter.StrokeLine(new UiVec2(b.Right, b.Y), new UiVec2(b.Right, b.Y + cornerLen), stroke, color);

        painter.StrokeLine(new UiVec2(b.X, b.Bottom), new UiVec2(b.X + cornerLen, b.Bottom), stroke, color);
        painter.StrokeLine(new UiVec2(b.X, b.Bottom), new UiVec2(b.X, b.Bottom - cornerLen), stroke, color);

        painter.StrokeLine(new UiVec2(b.Right, b.Bottom), new UiVec2(b.Right - cornerLen, b.Bottom), stroke, color);
        painter.StrokeLine(new UiVec2(b.Right, b.Bottom), new UiVec2(b.Right, b.Bottom - cornerLen), stroke, color);
    }

    private static void Disc(UiPainter painter, UiVec2 centre, float radius, Bgra32 fill, Bgra32 edge, float thickness) {
        // Order matters, because each ring paints over the last. First comes a shadow band just
        // outside the radius, at least 2 wide and otherwise 6% of it, so a radius of 50 gives 3.
        // Then comes the full disc fill, and then the edge band, which sits inside the radius.
        painter.FillArc(centre, radius, radius + MathF.Max(2f, radius * 0.06f), 0f, MathF.PI * 2f, Shade);
        painter.FillArc(centre, 0f, radius, 0f, MathF.PI * 2f, fill);
        painter.FillArc(centre, radius - thickness, radius, 0f, MathF.PI * 2f, edge);
    }

    private static void DrawWeaponCard(UiPainter painter, SpriteBatch batch, LayoutContext context, TouchButtonSpot spot, bool held, IHudIconSource? icons, HudModel? model, UI.Text.UiFont? font, float rim, float stroke) {
        var box = spot.Box;
        // Corners are cut at 22% of the card height, and the shadow is the same shape shifted down
        // by 3 layout units.
        var corner = box.Height * 0.22f;
        painter.FillCutRect(new UiRect(box.X, box.Y + context.Px(3), box.Width, box.Height), corner, UiCorners.All, Shade);
        painter.FillCutRect(box, corner, UiCorners.All, held ? GlassHeld : Glass);
        painter.StrokeCutRect(box, corner, UiCorners.All, rim, Rim);

        // A small swap glyph sits in the top-left corner at 16% of the card height.
        var bolt = box.Height * 0.16f;
        var boltCentre = new UiVec2(box.X + bolt * 1.6f, box.Y + bolt * 1.5f);
        DrawGlyph(painter, TouchButton.Weapon, boltCentre, bolt, stroke * 0.7f, InkFaint);

        var weapon = model?.Weapon;
        // A magazine of 12 with a reserve of 48 gives "12 / 48". A magazine with no reserve gives
        // "12", and no magazine gives no readout. Invariant culture keeps the digits the same in
        // every locale.
        var readout = weapon?.Magazine is int magazine ? weapon?.Reserve is int reserve ? string.Concat(magazine.ToString(System.Globalization.CultureInfo.InvariantCulture), " / ", reserve.ToString(System.Globalization.CultureInfo.InvariantCulture)) : magazine.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        float readoutW = 0;
        var readoutSize = box.Height * 0.3f;
        if (readout is not null && font is not null) {
            var textSize = font.Measure(readout.AsSpan(), readoutSize);
            // The readout is right-aligned with a padding of a quarter of the height. That width
            // is later removed from the space the icon is centred in.
            readoutW = textSize.X + box.Height * 0.25f;
            painter.DrawText(font, readout.AsSpan(), new UiVec2(box.Right - readoutW, box.Bottom - textSize.Y - box.Height * 0.16f), readoutSize, Ink);
        }

        // The icon is centred in the width left of the readout and nudged right by 0.8 bolt to
        // clear the corner glyph. With no readout it centres on the full card.
        var iconCentre = new UiVec2(box.X + (box.Width - readoutW) * 0.5f + bolt * 0.8f, box.Y + box.Height * 0.5f);
        // A drawn weapon icon ends the method. Otherwise, including when there is no weapon, the
        // generic swap glyph is drawn in its place.
        if (weapon is { } view && view.Icon.IsSome && icons != null && DrawPicture(batch, icons, view.Icon, iconCentre, (box.Width - readoutW) * 0.7f, box.Height * 0.66f, Ink)) return;
        DrawGlyph(painter, TouchButton.Weapon, iconCentre, box.Height * 0.25f, stroke, Ink);
    }

    /// <summary>
    /// Returns false without drawing when the source cannot measure the icon or reports a zero or
    /// negative size. This also keeps the scale division safe, and callers use false to fall back
    /// to a glyph.
    /// </summary>
    private static bool DrawPicture(SpriteBatch batch, IHudIconSource icons, HudIcon icon, UiVec2 centre, float maxWidth, float maxHeight, Bgra32 ink) {
        if (!icons.TryMeasure(icon, out var width, out var height) || width <= 0 || height <= 0) return false;
        // The icon is scaled uniformly to fit both limits. A 64 by 32 icon in a 62.5 by 52.5 box
        // gets scale min(0.977, 1.64) = 0.977, so its width fills the box, and it is then centred
        // on the given point.
        var scale = MathF.Min(maxWidth / width, maxHeight / height);
        icons.Draw(batch, icon, centre.X - (width * scale * 0.5f), centre.Y - (height * scale * 0.5f), scale, ink);
        return true;
    }

    private static void DrawGlyph(UiPainter painter, TouchButton button, UiVec2 c, float size, float stroke, Bgra32 ink) {
        // Glyph coordinates are in units of size around the centre c. Shapes mostly stay within
        // plus or minus 1, though a few points reach about 1.12.
        UiVec2 P(float x, float y) => new(c.X + x * size, c.Y + y * size);

        // Shorthands for common shapes.
        void Line(float x0, float y0, float x1, float y1) => painter.StrokeLine(P(x0, y0), P(x1, y1), stroke, ink);
        // The ring's band straddles radius r times size, half a stroke inside and half outside, so
        // it matches the stroke lines.
        void Ring(float x, float y, float r) => painter.FillArc(P(x, y), r * size - stroke * 0.5f, r * size + stroke * 0.5f, 0f, MathF.PI * 2f, ink);
        void Dot(float x, float y, float r) => painter.FillDot(P(x, y), r * size, ink);
        // There is no default case, so a button without a case here draws nothing.
        switch (button)
        {
            case TouchButton.Fire:
                // Stylized pistol: angled grip + barrel with a twin muzzle flash.
                painter.FillPolygon([P(0.85f, -0.85f), P(0.55f, -0.35f), P(-0.45f, 0.65f), P(-0.65f, 0.45f), P(0.35f, -0.55f)], ink);
                Line(-0.55f, 0.75f, -0.85f, 1.05f); Line(-0.75f, 0.55f, -1.05f, 0.85f);
                break;
            case TouchButton.Scope:
                // Crosshair framing.
                Ring(0f, 0f, 0.72f);
                Line(0f, -1.05f, 0f, -0.35f); Line(0f, 0.35f, 0f, 1.05f);
                Line(-1.05f, 0f, -0.35f, 0f); Line(0.35f, 0f, 1.05f, 0f);
                Dot(0f, 0f, 0.10f);
                break;
            case TouchButton.Reload:
                // Magazine with a curved reload arrow over it.
                painter.FillQuad(P(-0.35f, -0.75f), P(0.15f, -0.75f), P(0.35f, 0.75f), P(-0.15f, 0.75f), ink);
                // This arc is drawn around the true centre at 0.86 of size, and the triangle after
                // it serves as its arrowhead.
                painter.FillArc(c, size * 0.86f, size * 0.86f + stroke, 0.45f, 2.6f, ink);
                painter.FillTriangle(P(-0.15f, 0.62f), P(0.32f, 0.98f), P(-0.25f, 1.12f), ink);
                break;
            case TouchButton.Jump:
                painter.DrawChevron(P(0f, -0.3f), size * 0.62f, UiDirection.Up, stroke, ink);
                painter.DrawChevron(P(0f, 0.32f), size * 0.62f, UiDirection.Up, stroke, ink);
                break;
            case TouchButton.Crouch:
                // A crouching figure: head, torso, legs.
                Dot(0.15f, -0.72f, 0.20f);
                Line(0.08f, -0.45f, -0.12f, 0.15f);
                Line(-0.12f, 0.15f, 0.45f, 0.20f);
                Line(0.45f, 0.20f, 0.45f, 0.80f);
                Line(-0.12f, 0.15f, -0.45f, 0.80f);
                Line(0.05f, -0.30f, 0.55f, -0.30f);
                break;
            case TouchButton.Peek:
                // A wall with a figure leaning past its edge.
                painter.FillRect(new UiRect(c.X - size * 0.85f, c.Y - size * 0.95f, size * 0.35f, size * 1.9f), ink);
                Dot(0.10f, -0.45f, 0.22f);
                Line(-0.05f, -0.20f, 0.25f, 0.85f);
                painter.DrawChevron(P(0.65f, -0.45f), size * 0.22f, UiDirection.Right, stroke * 0.8f, ink);
                break;
            case TouchButton.Use:
                // A ring with a centre dot: the contextual action.
                Ring(0f, 0f, 0.78f); Dot(0f, 0f, 0.20f);
                break;
            case TouchButton.Weapon:
                // Swap arrows.
                Line(-0.8f, -0.32f, 0.55f, -0.32f); painter.FillTriangle(P(0.95f, -0.32f), P(0.5f, -0.68f), P(0.5f, 0.04f), ink);
                Line(0.8f, 0.38f, -0.55f, 0.38f); painter.FillTriangle(P(-0.95f, 0.38f), P(-0.5f, 0.02f), P(-0.5f, 0.74f), ink);
                break;
            case TouchButton.Pause:
                painter.FillRect(new UiRect(c.X - size * 0.48f, c.Y - size * 0.6f, size * 0.3f, size * 1.2f), ink);
                painter.FillRect(new UiRect(c.X + size * 0.18f, c.Y - size * 0.6f, size * 0.3f, size * 1.2f), ink);
                break;
            case TouchButton.Map:
                painter.StrokePolygon([P(-0.9f, -0.62f), P(-0.3f, -0.82f), P(0.3f, -0.62f), P(0.9f, -0.82f), P(0.9f, 0.62f), P(0.3f, 0.82f), P(-0.3f, 0.62f), P(-0.9f, 0.82f)], stroke, ink);
                Line(-0.3f, -0.82f, -0.3f, 0.62f); Line(0.3f, -0.62f, 0.3f, 0.82f);
                break;
            case TouchButton.Binoculars:
                Ring(-0.46f, 0.2f, 0.38f); Ring(0.46f, 0.2f, 0.38f);
                Line(-0.12f, -0.15f, 0.12f, -0.15f);
                Line(-0.62f, -0.15f, -0.4f, -0.68f); Line(0.62f, -0.15f, 0.4f, -0.68f);
                break;
            case TouchButton.ZoomIn:
                Line(-0.6f, 0f, 0.6f, 0f); Line(0f, -0.6f, 0f, 0.6f);
                break;
            case TouchButton.ZoomOut:
                Line(-0.6f, 0f, 0.6f, 0f);
                break;
            case TouchButton.Close:
                Line(-0.6f, -0.6f, 0.6f, 0.6f); Line(-0.6f, 0.6f, 0.6f, -0.6f);
                break;
        }
    }
}
