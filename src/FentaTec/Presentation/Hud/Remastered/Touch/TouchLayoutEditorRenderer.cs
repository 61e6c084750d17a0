using System;
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>
/// Draws the layout editor over the game: a dim, a grid, outlines and corner
/// brackets for the items, and the editor's own bar, palette and prompt.
/// </summary>
public static class TouchLayoutEditorRenderer
{
    private static readonly Bgra32 Scrim = Bgra32.FromRgba(0, 0, 0, 110);
    private static readonly Bgra32 GridLine = Bgra32.FromRgba(255, 255, 255, 14);
    private static readonly Bgra32 Glass = Bgra32.FromRgba(14, 16, 18, 215);
    private static readonly Bgra32 Button = Bgra32.FromRgba(255, 255, 255, 22);
    private static readonly Bgra32 Rim = Bgra32.FromRgba(255, 255, 255, 60);
    private static readonly Bgra32 Ink = Bgra32.FromRgba(255, 255, 255, 230);
    private static readonly Bgra32 InkFaint = Bgra32.FromRgba(255, 255, 255, 90);
    private static readonly Bgra32 Outline = Bgra32.FromRgba(255, 255, 255, 120);
    private static readonly Bgra32 Clash = Bgra32.FromRgba(255, 84, 72, 235);
    private static readonly Bgra32 DefaultAccent = Bgra32.FromRgba(255, 182, 64, 255);
    private static readonly Bgra32 Dark = Bgra32.FromRgba(12, 12, 12, 255);

    /// <summary>
    /// The dim and the grid, drawn across the whole viewport.
    /// </summary>
    public static void DrawBackdrop(SpriteBatch batch, LayoutContext context)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(context);

        var painter = RhiPainterExtensions.Create(batch, context);

        painter.FillRect(new UiRect(0, 0, context.Viewport.X, context.Viewport.Y), Scrim);

        var safe = context.SafeRect;
        var cell = context.Px(100f);
        // At least one pixel, so the grid never vanishes on a small scale.
        var thin = MathF.Max(1f, context.Px(1f));

        // Anchored on the middle of the safe rectangle, not on the screen edge.
        for (float x = safe.Center.X % cell; x < context.Viewport.X; x += cell)
        {
            // Each line is centred on its grid position by backing off half its thickness.
            painter.FillRect(new UiRect(x - thin * 0.5f, 0, thin, context.Viewport.Y), GridLine);
        }

        for (float y = safe.Center.Y % cell; y < context.Viewport.Y; y += cell)
        {
            painter.FillRect(new UiRect(0, y - thin * 0.5f, context.Viewport.X, thin), GridLine);
        }
    }

    /// <summary>
    /// Outlines for clashing, hidden and readout items, the snapping guides, the
    /// selected item's frame and name, then the bar, the palette and the save
    /// prompt on top.
    /// </summary>
    public static void DrawOverlay(
        SpriteBatch batch,
        LayoutContext context,
        TouchLayoutEditor editor,
        HudTheme? theme,
        UiFont? font)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(editor);

        if (!editor.IsOpen)
        {
            return;
        }

        var painter = RhiPainterExtensions.Create(batch, context);
        // Without a theme the editor falls back to its own amber accent.
        var accent = theme?.Palette.Accent ?? DefaultAccent;
        var u = context.Px(1f);
        // Floors of 1 and 2 pixels keep the idle and focus strokes visible when the scale shrinks
        // below one.
        var idle = MathF.Max(1f, 2f * u);
        var focus = MathF.Max(2f, 4f * u);

        foreach (var item in editor.Items)
        {
            // The selected item is skipped here and drawn in the second pass, after the guides, so
            // its outline sits above everything else.
            if (editor.Selected == item.Item)
            {
                continue;
            }

            if (item.Overlapped)
            {
                DrawOutline(painter, item, idle * 1.5f, Clash);
            }
            else if (item.Item.IsReadout)
            {
                // A readout gets corner brackets round its box, fainter while hidden,
                // and its name when it shows nothing.
                DrawCorners(painter, item.Box, 14f * u, idle, item.Hidden ? InkFaint : Outline);
                DrawEmptyName(painter, item, font, u);
            }
            else if (item.Hidden)
            {
                DrawOutline(painter, item, idle, InkFaint);
            }
        }

        // Guides run the full viewport, not just the safe rectangle, so alignment can be read
        // against the screen edges.
        if (editor.GuideX is { } guideX)
        {
            painter.FillRect(new UiRect(guideX - idle * 0.5f, 0, idle, context.Viewport.Y), accent);
        }

        if (editor.GuideY is { } guideY)
        {
            painter.FillRect(new UiRect(0, guideY - idle * 0.5f, context.Viewport.X, idle), accent);
        }

        // Second pass: only the selected item, drawn over the guides and the other outlines.
        foreach (var item in editor.Items)
        {
            if (editor.Selected != item.Item)
            {
                continue;
            }

            DrawOutline(painter, item, focus, item.Overlapped ? Clash : accent);

            if (!item.Round)
            {
                // A square item also gets corner brackets just outside its outline.
                DrawCorners(painter, item.Box.Inflate(new Thickness(6f * u)), 18f * u, focus, accent);
            }

            // The name tag is held back while dragging, so it does not trail the finger over the
            // item.
            if (font is not null && !editor.Dragging)
            {
                var size = 24f * u;
                var extent = font.Measure(item.Item.Name.AsSpan(), size);
                // The tag goes above the item unless that would rise past the safe top, in which
                // case it goes beneath the box.
                var above = item.Box.Y - extent.Y - 12f * u;
                var y = above < context.SafeRect.Y ? item.Box.Bottom + 10f * u : above;
                // Centred on the item but kept 6 units inside the safe rectangle's sides. If the
                // safe width is narrower than the tag, the bounds invert and Math.Clamp throws.
                var x = Math.Clamp(
                    item.Box.Center.X - (extent.X * 0.5f),
                    context.SafeRect.X + (6f * u),
                    context.SafeRect.Right - extent.X - (6f * u));

                painter.FillRect(new UiRect(x - (8f * u), y - (4f * u), extent.X + (16f * u), extent.Y + (8f * u)), Glass, UiBlend.Alpha);
                painter.DrawText(font, item.Item.Name.AsSpan(), new UiVec2(x, y), size, Ink, UiBlend.Alpha);
            }
        }

        // The bar is drawn after the items and the prompt after the bar, so each covers what came
        // before it.
        DrawBar(painter, context, editor, accent, font, u, thin: idle);

        if (editor.Prompting)
        {
            DrawPrompt(painter, context, editor, accent, font, u, thin: idle);
        }
    }

    private static void DrawOutline(UiPainter painter, in TouchEditorItem item, float thickness, Bgra32 colour)
    {
        if (item.Round)
        {
            // A ring hugging the circle, so it reads as the circle and never the
            // rectangle it happens to sit in.
            var radius = item.Box.Width * 0.5f;
            // The inner radius is the circle's own radius, so the ring grows outward and leaves
            // the button face uncovered.
            painter.FillArc(item.Box.Center, radius, radius + thickness, 0f, MathF.PI * 2f, colour);
        }
        else
        {
            painter.StrokeRect(item.Box, thickness, colour);
        }
    }

    /// <summary>
    /// An empty item's name, in faint capitals over a dim fill, so it can still be found.
    /// </summary>
    private static void DrawEmptyName(UiPainter painter, in TouchEditorItem item, UiFont? font, float u)
    {
        if (!item.Unshown || font is null)
        {
            return;
        }

        // Capped at 70% of the box height, so the name fits a short item.
        var size = MathF.Min(18f * u, item.Box.Height * 0.7f);
        var name = item.Item.Name.ToUpperInvariant();
        var at = font.Measure(name.AsSpan(), size);

        // The fill keeps the name readable over whatever lies beneath.
        painter.FillRect(item.Box, Button);
        painter.DrawText(font, name.AsSpan(), new UiVec2(item.Box.Center.X - (at.X * 0.5f), item.Box.Center.Y - (at.Y * 0.5f)), size, InkFaint);
    }

    /// <summary>An L at each corner: a marquee round the box rather than a walled-in rectangle.</summary>
    private static void DrawCorners(UiPainter painter, UiRect box, float length, float thickness, Bgra32 colour)
    {
        // Keeps each arm at most half the shorter side, so the arms from opposite corners never
        // cross on a small box.
        length = MathF.Min(length, MathF.Min(box.Width, box.Height) * 0.5f);

        // Top.
        painter.FillRect(new UiRect(box.X, box.Y, length, thickness), colour);
        painter.FillRect(new UiRect(box.X, box.Y, thickness, length), colour);
        painter.FillRect(new UiRect(box.Right - length, box.Y, length, thickness), colour);
        painter.FillRect(new UiRect(box.Right - thickness, box.Y, thickness, length), colour);

        // Bottom.
        painter.FillRect(new UiRect(box.X, box.Bottom - thickness, length, thickness), colour);
        painter.FillRect(new UiRect(box.X, box.Bottom - length, thickness, length), colour);
        painter.FillRect(new UiRect(box.Right - length, box.Bottom - thickness, length, thickness), colour);
        painter.FillRect(new UiRect(box.Right - thickness, box.Bottom - length, thickness, length), colour);
    }

    private static void Panel(UiPainter painter, UiRect box, float u, float thin)
    {
        var cut = 16f * u;

        // Two opposite corners are cut; the other two stay square.
        painter.FillCutRect(box, cut, UiCorners.TopRight | UiCorners.BottomLeft, Glass);
        painter.StrokeCutRect(box, cut, UiCorners.TopRight | UiCorners.BottomLeft, thin, Rim);
    }

    private static void DrawBar(UiPainter painter, LayoutContext context, TouchLayoutEditor editor, Bgra32 accent, UiFont? font, float u, float thin)
    {
        Panel(painter, editor.BarBox, u, thin);

        if (!editor.SelectionBox.IsEmpty)
        {
            Panel(painter, editor.SelectionBox, u, thin);

            // The selected item's name, in the accent colour.
            if (font is not null && editor.Selected is { } selected)
            {
                var size = 26f * u;

                // Shortened to fit before the second row of controls begins.
                var room = FirstSecondRowX(editor) - editor.SelectionBox.X - (30f * u);
                var name = Fit(font, selected.Name.ToUpperInvariant(), size, room);
                var width = font.Measure(name.AsSpan(), size);
                painter.DrawText(font, name.AsSpan(), new UiVec2(editor.SelectionBox.X + (22f * u), editor.SelectionBox.Center.Y - (width.Y * 0.5f)), size, accent);
            }
        }
        else if (font is not null && !editor.Prompting && !editor.Adding)
        {
            // Nothing is selected yet, so a line of help stays up until something is tapped.
            var text = "Drag anything to move it. Tap it for its size, opacity and visibility. Pinch to resize. ADD puts another button on the screen.";
            var size = 22f * u;
            var width = font.Measure(text.AsSpan(), size);

            // Just beyond the bar, on the side facing the middle of the screen.
            var helpY = editor.BarAtBottom ? editor.BarBox.Y - width.Y - (14f * u) : editor.BarBox.Bottom + (14f * u);
            var helpX = context.SafeRect.Center.X - (width.X * 0.5f);
            painter.FillRect(new UiRect(helpX - (12f * u), helpY - (6f * u), width.X + (24f * u), width.Y + (12f * u)), Glass, UiBlend.Alpha);
            painter.DrawText(font, text.AsSpan(), new UiVec2(helpX, helpY), size, Ink, UiBlend.Alpha);
        }

        foreach (var control in editor.Bar)
        {
            // Prompt buttons are drawn only by DrawPrompt, and palette entries only by
            // DrawPalette, so neither shows up twice.
            if (control.IsPrompt || control.Widget == TouchEditorWidget.PaletteItem)
            {
                continue;
            }

            DrawWidget(painter, editor, control, accent, font, u, thin);
        }

        // The palette comes last of the bar's drawing, so its scrim dims the bar too.
        if (editor.Adding)
        {
            DrawPalette(painter, context, editor, font, u, thin);
        }
    }

    /// <summary>ADD's picture: every button in the game, labelled with its name.</summary>
    private static void DrawPalette(UiPainter painter, LayoutContext context, TouchLayoutEditor editor, UiFont? font, float u, float thin)
    {
        // This scrim stacks on the backdrop's, darkening the editor behind the palette.
        painter.FillRect(new UiRect(0, 0, context.Viewport.X, context.Viewport.Y), Scrim);
        Panel(painter, editor.PaletteBox, u, thin);

        if (font is not null)
        {
            painter.DrawText(font, "ADD A BUTTON".AsSpan(), new UiVec2(editor.PaletteBox.X + (24f * u), editor.PaletteBox.Y + (18f * u)), 28f * u, Ink);
        }

        var glyph = MathF.Max(1.5f, 4f * u);

        foreach (var control in editor.Bar)
        {
            if (control.Widget != TouchEditorWidget.PaletteItem)
            {
                continue;
            }

            // A kind that maps to no button is left out.
            if (TouchLayout.ButtonOf(control.Kind) is not { } button)
            {
                continue;
            }

            // The button's own glyph in a circle, with its name beneath.
            var radius = 40f * u;
            // The offsets 48 and 98 place the circle of radius 40 near the cell top and the name
            // just under it.
            var centre = new UiVec2(control.Box.Center.X, control.Box.Y + (48f * u));
            painter.FillArc(centre, 0f, radius, 0f, MathF.PI * 2f, Button);
            // A ring one stroke wide on the circle's edge serves as its rim.
            painter.FillArc(centre, radius - thin, radius, 0f, MathF.PI * 2f, Rim);
            TouchControlsRenderer.DrawGlyph(painter, button, centre, radius * 0.46f, glyph, Ink);

            if (font is not null)
            {
                var size = 19f * u;
                var name = Fit(font, TouchLayout.Name(control.Kind), size, control.Box.Width - (6f * u));
                var width = font.Measure(name.AsSpan(), size);
                painter.DrawText(font, name.AsSpan(), new UiVec2(control.Box.Center.X - (width.X * 0.5f), control.Box.Y + (98f * u)), size, Ink);
            }
        }
    }

    /// <summary>
    /// Where the size slider starts, which opens the second row; without one, the
    /// selection panel's right edge.
    /// </summary>
    private static float FirstSecondRowX(TouchLayoutEditor editor)
    {
        foreach (var control in editor.Bar)
        {
            if (control.Widget == TouchEditorWidget.Size)
            {
                return control.Box.X;
            }
        }

        // With no size slider in the bar, the name may run to the selection panel's own right
        // edge.
        return editor.SelectionBox.Right;
    }

    /// <summary>
    /// The text, cut a character at a time until it fits the room, but never
    /// shorter than three characters.
    /// </summary>
    private static string Fit(UiFont font, string text, float size, float room)
    {
        // Stops at three characters even if those still overflow, so a name never shrinks to
        // nothing. Each pass measures again, so a long name costs one measure per dropped
        // character.
        while (text.Length > 3 && font.Measure(text.AsSpan(), size).X > room)
        {
            text = text[..^1];
        }

        return text;
    }

    private static void DrawPrompt(UiPainter painter, LayoutContext context, TouchLayoutEditor editor, Bgra32 accent, UiFont? font, float u, float thin)
    {
        // This scrim dims the bar and items behind the prompt; the prompt buttons are drawn after
        // it so they stay bright.
        painter.FillRect(new UiRect(0, 0, context.Viewport.X, context.Viewport.Y), Scrim);
        Panel(painter, editor.PromptBox, u, thin);

        if (font is not null)
        {
            var size = 34f * u;
            var question = "SAVE YOUR CHANGES?";
            var width = font.Measure(question.AsSpan(), size).X;
            painter.DrawText(font, question.AsSpan(), new UiVec2(editor.PromptBox.Center.X - (width * 0.5f), editor.PromptBox.Y + (44f * u)), size, Ink);
        }

        foreach (var control in editor.Bar)
        {
            if (control.IsPrompt)
            {
                DrawWidget(painter, editor, control, accent, font, u, thin);
            }
        }
    }

    private static void DrawWidget(UiPainter painter, TouchLayoutEditor editor, TouchEditorControl control, Bgra32 accent, UiFont? font, float u, float thin)
    {
        var box = control.Box;
        var ink = control.Enabled ? Ink : InkFaint;

        // A slider is the one control that is not a button.
        if (control.Widget is TouchEditorWidget.Size or TouchEditorWidget.Opacity)
        {
            DrawSlider(painter, control, accent, font, u, thin);
            return;
        }

        // Show is never lit. Its state is shown by the eye's colour and its strike-through
        // instead.
        var lit = control.Lit && control.Enabled && control.Widget != TouchEditorWidget.Show;

        // A disabled control is drawn with faint ink rather than hidden.
        painter.FillRect(box, lit ? accent : Button);
        painter.StrokeRect(box, thin, lit ? accent : Rim);

        // Dark ink on a lit, accent-filled button keeps the label readable.
        if (lit)
        {
            ink = Dark;
        }

        var at = box.Center;
        var arm = box.Height * 0.22f;
        var stroke = MathF.Max(1.5f, 4f * u);

        switch (control.Widget)
        {
            case TouchEditorWidget.Slot1:
            case TouchEditorWidget.Slot2:
            case TouchEditorWidget.Slot3:
                // The slot number comes from enum order: Slot1 reads 1, Slot3 reads 3. This relies
                // on the three slots being consecutive in TouchEditorWidget.
                Words(painter, font, ((int)control.Widget - (int)TouchEditorWidget.Slot1 + 1).ToString(CultureInfo.InvariantCulture), box, 34f * u, ink);
                break;

            case TouchEditorWidget.Add:
                Words(painter, font, "+ ADD", box, 24f * u, ink);
                break;

            case TouchEditorWidget.Undo:
                KitIcons.Draw(painter, KitIcon.Back, at, box.Height * 0.42f, ink);
                break;

            case TouchEditorWidget.ResetAll:
                Words(painter, font, "RESET ALL", box, 22f * u, ink);
                break;

            case TouchEditorWidget.StickMode:
                Words(painter, font, editor.Working.StickMode == TouchStickMode.Fixed ? "STICK: FIXED" : "STICK: FLOATING", box, 22f * u, ink);
                break;

            case TouchEditorWidget.Flip:
                painter.DrawChevron(at, arm, editor.BarAtBottom ? UiDirection.Down : UiDirection.Up, stroke, ink);
                // A bar that closes the chevron's point. It goes below when the bar is at the
                // bottom and above otherwise, with the stroke subtracted so it stays inside.
                painter.FillRect(new UiRect(at.X - arm, editor.BarAtBottom ? at.Y - (arm * 1.5f) : at.Y + (arm * 1.5f) - stroke, arm * 2f, stroke), ink);
                break;

            case TouchEditorWidget.Save:
                Words(painter, font, "SAVE", box, 24f * u, ink);
                break;

            case TouchEditorWidget.Exit:
                Words(painter, font, "EXIT", box, 24f * u, ink);
                break;

            case TouchEditorWidget.Show:

                // An eye, struck through while hidden, and faint while disabled.
                var mark = control.Enabled ? (control.Lit ? accent : Ink) : InkFaint;
                painter.FillArc(at, arm * 1.3f - (stroke * 0.5f), arm * 1.3f + (stroke * 0.5f), 0f, MathF.PI * 2f, mark);
                painter.FillDot(at, arm * 0.5f, mark);
                if (!control.Lit)
                {
                    // A diagonal from lower left to upper right, reaching a little past the eye's
                    // ring.
                    painter.StrokeLine(new UiVec2(at.X - (arm * 1.6f), at.Y + (arm * 1.6f)), new UiVec2(at.X + (arm * 1.6f), at.Y - (arm * 1.6f)), stroke, mark);
                }

                break;

            case TouchEditorWidget.ResetItem:

                // An added extra is removed rather than reset.
                Words(painter, font, editor.Selected is { IsExtra: true } ? "REMOVE" : "RESET", box, 22f * u, ink);
                break;

            case TouchEditorWidget.PromptSave:
                Words(painter, font, "SAVE", box, 24f * u, ink);
                break;

            case TouchEditorWidget.PromptDiscard:
                Words(painter, font, "DISCARD", box, 24f * u, ink);
                break;

            case TouchEditorWidget.PromptKeep:
                Words(painter, font, "KEEP EDITING", box, 24f * u, ink);
                break;
        }
    }

    /// <summary>A track with its dot and the number it reads out as.</summary>
    private static void DrawSlider(UiPainter painter, TouchEditorControl control, Bgra32 accent, UiFont? font, float u, float thin)
    {
        var box = control.Box;

        painter.FillRect(box, Button);
        painter.StrokeRect(box, thin, Rim);

        var size = control.Widget == TouchEditorWidget.Size;
        // Clamped so neither the percent nor the knob can leave the track, whatever value the
        // control holds.
        var value = Math.Clamp(control.Value, 0f, 1f);

        // Maps the 0..1 slider value onto the shown percent: size runs 50% to 200%, opacity 10% to
        // 100%. For example, size at value 0.5 reads 0.5 + 0.75 = 1.25, shown as "SIZE  125%";
        // opacity at 0 reads "OPACITY  10%".
        var percent = size
            ? (0.5f + (value * 1.5f)) * 100f
            : (0.1f + (value * 0.9f)) * 100f;

        if (font is not null)
        {
            var label = (size ? "SIZE" : "OPACITY") + "  " + MathF.Round(percent).ToString("0", CultureInfo.InvariantCulture) + "%";
            var height = 19f * u;
            var width = font.Measure(label.AsSpan(), height).X;
            painter.DrawText(font, label.AsSpan(), new UiVec2(box.Center.X - (width * 0.5f), box.Y + (9f * u)), height, Ink);
        }

        // The track span comes from the editor, so drawing and touch agree.
        var (left, right) = TouchLayoutEditor.SliderTrack(box);
        // The track sits 30% of the height up from the bottom, leaving the label room above it.
        var track = box.Bottom - (box.Height * 0.3f);
        var weight = MathF.Max(2f, 5f * u);
        var knob = left + ((right - left) * value);

        painter.FillRect(new UiRect(left, track - (weight * 0.5f), right - left, weight), Rim);
        // The accent part runs from the left end to the knob, showing how much of the range is in
        // use.
        painter.FillRect(new UiRect(left, track - (weight * 0.5f), knob - left, weight), accent);
        painter.FillDot(new UiVec2(knob, track), 13f * u, Ink);
    }

    private static void Words(UiPainter painter, UiFont? font, string text, UiRect box, float size, Bgra32 ink)
    {
        // Without a font a button keeps its fill and rim but shows no text.
        if (font is null)
        {
            return;
        }

        var width = font.Measure(text.AsSpan(), size);
        painter.DrawText(font, text.AsSpan(), new UiVec2(box.Center.X - (width.X * 0.5f), box.Center.Y - (width.Y * 0.5f)), size, ink);
    }
}
