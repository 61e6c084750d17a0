using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The bottom-right strip: a row of action glyphs, the first one framed and
/// pulsing — the control the player is about to use. An action with a second
/// glyph stacks it under the first, with its overlay drawn beneath it.
/// </summary>
public static class HudActions
{
    /// <summary>Spacing between the action glyphs, in design pixels.</summary>
    public const float Spacing = 64;

    /// <summary>Draws the bottom-right action strip; nothing when hidden or empty.</summary>
    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        if ((model.Show & HudParts.Actions) == 0 || model.Actions.Count == 0
            || context.Place(HudElement.Actions) is not { } bottom)
        {
            return;
        }

        HudPalette palette = context.Palette;
        float right = bottom.X;

        for (int i = 0; i < model.Actions.Count; i += 1)
        {
            HudActionView action = model.Actions[i];
            // Only the first glyph fades in with ActionAppear; the rest are always fully opaque.
            float opacity = i == 0 ? context.Reactive.ActionAppear : 1f;
            float height = Badge(context, action.Icon, HudIcon.None, right, bottom.Y, opacity);
            if (action.Second.IsSome)
            {
                // If the first glyph did not draw, the second glyph goes in its place, without the
                // 10-pixel gap.
                float under = height > 0f ? height + context.Px(10f) : 0f;
                height = under + Badge(context, action.Second, action.SecondOverlay, right, bottom.Y + under, opacity);
            }

            // The frame needs a glyph that drew, so a leading action whose icons are all missing
            // gets no brackets.
            if (i == 0 && height > 0f)
            {
                // This pulse moves between 0.1 and 1.0, at about 0.9 cycles per second.
                float pulse = 0.55f + (0.45f * MathF.Sin(context.Seconds * 5.5f));
                var panel = new UiRect(right - context.Px(34f), bottom.Y - context.Px(4f), context.Px(68f), height + context.Px(8f));
                context.Painter.FillRect(panel, HudDrawContext.Fade(palette.Primary, 0.14f * pulse * opacity), blend: UiBlend.Alpha);
                // The brackets begin 10 design pixels farther out at opacity 0 and close in as the
                // glyph fades in.
                float pop = context.Px(10f) * (1f - opacity);
                HudPanel.Brackets(context, new UiRect(panel.X - pop, panel.Y - pop, panel.Width + (pop * 2f), panel.Height + (pop * 2f)), context.Px(8f), HudDrawContext.Fade(palette.Highlight, opacity));
            }

            // Each later glyph sits 64 design pixels to the right, starting from the placed
            // anchor.
            right += context.Px(Spacing);
        }
    }

    private static float Badge(HudDrawContext context, HudIcon icon, HudIcon overlay, float x, float y, float opacity)
    {
        // A missing or unmeasurable icon returns zero height, which the caller reads as nothing
        // drawn.
        if (!icon.IsSome || !context.Icons.TryMeasure(icon, out float width, out float height))
        {
            return 0f;
        }

        // The glyphs carry no design scale of their own, so they are drawn at
        // the display's design scale, centred on the slot.
        float fit = context.DesignScale;
        float left = x - (width * fit * 0.5f);
        if (overlay.IsSome)
        {
            // The overlay is drawn first at the same position, so the glyph covers it.
            context.DrawIcon(overlay, left, y, fit, HudDrawContext.Fade(Bgra32.White, opacity));
        }

        context.DrawIcon(icon, left, y, fit, HudDrawContext.Fade(Bgra32.White, opacity));
        return height * fit;
    }
}
