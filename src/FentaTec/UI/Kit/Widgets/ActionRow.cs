using System;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A command row for command input: a caption on the left, and a monospace command whose
/// tag button glows amber on focus, with an optional left-hand field showing the value.
/// </summary>
public class ActionRow : Control
{
    private string _action;

    /// <summary>Gets or sets the text shown in the field left of the tag button. Empty hides the field.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Gets or sets the widest the value field is for the command tag.</summary>
    public float FieldWidth { get; set; } = 260f;

    /// <summary>Initializes a new instance of the <see cref="ActionRow"/> class.</summary>
    public ActionRow(UiTheme theme, string caption, string action)
        : base(theme)
    {
        Caption = caption ?? string.Empty;
        // The command is upper-cased on every path in, so drawing and measuring never case it
        // again.
        _action = (action ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>Gets or sets the caption beside the tag button.</summary>
    public string Caption { get; set; }

    /// <summary>Gets or sets the command rendered in monospace.</summary>
    public string Action
    {
        get => _action;
        set => _action = (value ?? string.Empty).ToUpperInvariant();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        UiRowStyle.Measure(this, context, available);

    protected override void OnDraw(UiPainter painter)
    {
        float focused = UiRowStyle.Highlight(this);
        var context = painter.Context;
        float appear = Visual.Appear;

        float buttonHeight = context.Px(36f);
        float buttonTop = Bounds.Center.Y - buttonHeight * 0.5f;
        float right = Bounds.Right - context.Px(Theme.RowInset);
        float actionSize = context.Px(16f);

        // Tag width is the tracked label plus 28 px of padding, 14 px each side, matching the 14
        // px text offset below.
        float actionWidth = UiPainter.MeasureLabel(Theme.Heading, Action.AsSpan(), actionSize, 0.16f)
                            + context.Px(28f);
        var button = new UiRect(right - actionWidth, buttonTop, actionWidth, buttonHeight);
        // An empty Value skips the field entirely, so the frame's caption lane runs up to the
        // button instead.
        UiRect? field = Value.Length == 0 ? null : FieldRect(context, button, buttonTop, buttonHeight);

        // The frame is told where the right-hand content starts, the field if shown, else the
        // button, so the caption lane stops short of it.
        UiRowStyle.DrawFrame(painter, this, Caption, focused,
            field?.X ?? button.X);

        var border = Interpolate.Lerp(UiPalette.White(0.18f), Theme.Accent, focused);
        var label = Interpolate.Lerp(Theme.Text, Theme.Accent, focused);
        painter.StrokeRect(button, context.Px(1f), UiPalette.Fade(border, appear));
        painter.DrawLabel(Theme.Heading, Action.AsSpan(),
            new UiVec2(button.X + context.Px(14f), UiRowStyle.CapsCenterY(Theme.Heading, actionSize, button)),
            actionSize, UiPalette.Fade(label, appear), 0.16f);

        // Nothing past here applies without a field; the button alone is the row.
        if (field is not { } fieldRect)
        {
            return;
        }

        painter.FillRect(fieldRect, UiPalette.White(0.04f * appear));
        painter.StrokeRect(fieldRect, context.Px(1f), UiPalette.White(0.1f * appear));

        float valueSize = context.Px(15f);
        // Clipping 12 px in from both sides keeps a long value from spilling over the field's
        // border or into the button.
        painter.PushClip(fieldRect.Deflate(new Thickness(context.Px(12f), 0f)));
        painter.DrawText(Theme.Mono, Value.AsSpan(),
            new UiVec2(fieldRect.X + context.Px(12f), UiRowStyle.CenterY(Theme.Mono, valueSize, fieldRect)),
            valueSize, UiPalette.Fade(UiPalette.TextBody, appear));
        painter.PopClip();
    }

    // The field sits left of the button and takes half the space the lane can spare,
    // capped at FieldWidth.
    private UiRect FieldRect(LayoutContext context, UiRect button, float top, float height)
    {
        // Gap is the space between the left inset and the button, less the 8 px spacing before the
        // button.
        float gap = button.X - context.Px(8f) - (Bounds.X + context.Px(Theme.RowInset));
        // Half the gap, capped at FieldWidth and floored at zero. With a 400 px gap and width 260
        // the field is 200 px; a negative gap yields a zero-width field rather than a flipped
        // rect.
        float width = MathF.Max(0f, MathF.Min(context.Px(FieldWidth), gap * 0.5f));
        return new UiRect(button.X - context.Px(8f) - width, top, width, height);
    }
}
