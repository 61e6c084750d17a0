/*
 * Lays out and paints the inventory panel from the model's slot list. Draw makes two passes over
 * the same ordered slots: the first sizes the panel and reports its rect, the second walks the
 * slots again with matching column and row steps to paint each one. A run of slots sharing a
 * Column value forms one column. A slot flagged Head gets a tile from DrawHead above its own name
 * row, and every slot gets a name row.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The remastered inventory strip: item rows grouped into columns on one panel,
/// a headed slot drawn as a tile with its key, glyph and count, the selected
/// one lit.
/// </summary>
public static class HudInventory
{
    /// <summary>Draws the column. Nothing when hidden or empty.</summary>
    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        // Nothing is drawn or reported when the part is hidden, there are no slots, or the layout
        // gives no place.
        if ((model.Show & HudParts.Inventory) == 0 || model.Slots.Count == 0
            || context.Place(HudElement.Inventory) is not { } origin)
        {
            return;
        }

        HudPalette palette = context.Palette;
        float width = context.Px(96f);
        float head = context.Px(58f);
        float row = context.Px(19f);
        float gap = context.Px(4f);
        float opacity = context.Reactive.Appear;

        // The strip's footprint: one column per leading item, tall as the tallest.
        int columns = 0;
        // int.MinValue is a sentinel so the first slot always opens a column, provided no slot's
        // Column is itself int.MinValue.
        int column = int.MinValue;
        int deepest = 0;
        int depth = 0;
        foreach (HudSlotView slot in model.Slots)
        {
            // Columns are counted by change from the previous slot, not by distinct value, so a
            // Column value that comes back after another counts again.
            if (slot.Column != column)
            {
                columns += 1;
                column = slot.Column;
                depth = 0;
            }

            depth += 1;
            deepest = Math.Max(deepest, depth);
        }

        // Example at one pixel per design pixel: columns 0,0,1 give two columns and a deepest run
        // of 2, so total = 2·96 + 4 + 12 = 208.
        float total = (columns * width) + ((columns - 1) * gap) + context.Px(12f);
        // The head height is added once, however many columns have a head tile.
        float height = context.Px(8f) + head + (deepest * row) + context.Px(8f);
        HudPanel.Draw(context, new UiRect(origin.X, origin.Y, total, height), opacity);
        // The reported rect matches the panel just drawn.
        context.Report(HudElement.Inventory, new UiRect(origin.X, origin.Y, total, height));

        // x starts one column and gap to the left, so the first column change lands it at origin.X
        // + 6.
        float x = origin.X + context.Px(6f) - width - gap;
        float y = 0f;
        column = int.MinValue;
        foreach (HudSlotView slot in model.Slots)
        {
            if (slot.Column != column)
            {
                column = slot.Column;
                x += width + gap;
                // Each new column restarts at the same top inset used in the height sum.
                y = origin.Y + context.Px(8f);
            }

            // The head tile sits above the slot's own name row, and y moves past it before that
            // row is drawn.
            if (slot.Head)
            {
                DrawHead(context, slot, new UiRect(x, y, width, head), opacity);
                y += head;
            }

            Bgra32 color = slot.Selected ? palette.Highlight : palette.Primary;
            if (slot.Selected)
            {
                context.Painter.FillRect(
                    new UiRect(x, y + context.Px(2f), Math.Max(1f, context.Px(2f)), row - context.Px(4f)),
                    HudDrawContext.Fade(palette.Highlight, opacity),
                    blend: UiBlend.Alpha);
            }

            float size = context.Px(15f);
            context.Painter.DrawLabel(
                context.Fonts.Name,
                slot.Name.AsSpan(),
                new UiVec2(x + context.Px(7f), y + context.Px(1f)),
                size,
                HudDrawContext.Fade(color, (slot.Selected ? 1f : 0.75f) * opacity),
                letterSpacing: 0.04f);

            // This row step matches the one counted per slot in the first pass.
            y += row;
        }
    }

    private static void DrawHead(HudDrawContext context, HudSlotView slot, UiRect rect, float opacity)
    {
        HudPalette palette = context.Palette;
        if (slot.Selected)
        {
            // Selection washes the tile and brackets it, so a key press reads at a
            // glance rather than as a colour nobody can place.
            context.Painter.FillRect(rect, HudDrawContext.Fade(palette.Primary, 0.12f * opacity), blend: UiBlend.Alpha);
            HudPanel.Brackets(context, rect, context.Px(6f), HudDrawContext.Fade(palette.Highlight, opacity));
        }

        // An empty key label skips the 15×15 key box entirely.
        if (slot.KeyLabel.Length > 0)
        {
            var box = new UiRect(rect.X + context.Px(3f), rect.Y + context.Px(3f), context.Px(15f), context.Px(15f));
            context.Painter.FillRect(box, HudDrawContext.Fade(slot.Selected ? palette.Highlight : palette.Dim, opacity), blend: UiBlend.Alpha);
            context.Painter.DrawLabel(
                context.Fonts.Value,
                slot.KeyLabel.AsSpan(),
                new UiVec2(box.X + context.Px(4f), box.Y + context.Px(0.5f)),
                context.Px(14f),
                HudDrawContext.Fade(palette.Glass.WithAlpha(255), opacity),
                letterSpacing: 0f);
        }

        if (slot.Icon.IsSome && context.Icons.TryMeasure(slot.Icon, out float iw, out float ih))
        {
            // The glyph fitted into a strip of its own below the key box, centred
            // both ways however tall or wide the art is.
            float fit = MathF.Min((rect.Width - context.Px(10f)) / MathF.Max(1f, iw), context.Px(30f) / MathF.Max(1f, ih));
            // The glyph strip starts 18 design pixels down, below the key box, and is 30 tall.
            // Example: a 96-wide tile and a 40×60 glyph give fit = min(86/40, 30/60) = 0.5, drawn
            // 20×30. MathF.Max(1, …) keeps a zero-sized measure from dividing by zero.
            const float art = 18f;
            context.DrawIcon(slot.Icon, rect.X + (rect.Width - (iw * fit)) * 0.5f, rect.Y + context.Px(art) + ((context.Px(30f) - (ih * fit)) * 0.5f), fit,
                HudDrawContext.Fade(Bgra32.White, opacity));
        }

        if (slot.Count.Length > 0)
        {
            float size = context.Px(15f);
            // Measured with the same size and spacing as drawn, so the count's right edge sits 3
            // pixels inside the tile.
            float measured = UiPainter.MeasureLabel(context.Fonts.Value, slot.Count.AsSpan(), size, 0.02f);
            context.Painter.DrawLabel(
                context.Fonts.Value,
                slot.Count.AsSpan(),
                new UiVec2(rect.Right - measured - context.Px(3f), rect.Bottom - size - context.Px(1f)),
                size,
                HudDrawContext.Fade(palette.Primary, opacity),
                letterSpacing: 0.02f);
        }
    }
}
