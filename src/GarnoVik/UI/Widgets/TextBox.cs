/*
 * Keeps a single-line string value capped at MaxLength and raises TextChanged only when the stored
 * value actually changes. Append and Backspace both go through the Text setter, so the cap and the
 * event apply to every edit. Drawing blends the frame from border to accent by focus and shows the
 * placeholder in a muted tone while empty. With the caret visible, the full text is drawn and
 * shifted left when it overflows, so its end stays in view; otherwise the text is cut to fit the
 * width.
 */
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Focus;
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Text;

namespace GarnoVik.UI.Widgets;

/// <summary>Single-line text entry. The host routes printable characters and Backspace while
/// the box holds focus; the widget itself only maintains its bounded value.</summary>
public sealed class TextBox : Control
{
    /// <summary>
    /// Never null, because the setter maps a null assignment to the empty string.
    /// </summary>
    private string _text = string.Empty;

    public TextBox(UiTheme theme) : base(theme) { }
    public event Action<string>? TextChanged;
    /// <summary>Shown in a muted tone while the value is empty, and not at all once anything is typed.</summary>
    public string Placeholder { get; set; } = string.Empty;
    /// <summary>
    /// Only applied when a value is assigned, so lowering it leaves the current text untouched
    /// until the next edit.
    /// </summary>
    public int MaxLength { get; set; } = 256;

    public string Text
    {
        get => _text;
        set
        {
            string next = value ?? string.Empty;
            // Truncates before the comparison, so with MaxLength 4 both "hello" and "hell" store
            // "hell".
            if (next.Length > MaxLength) next = next[..MaxLength];
            // Reassigning a value that truncates to the current text raises no event.
            if (_text == next) return;
            _text = next;
            TextChanged?.Invoke(_text);
        }
    }

    /// <summary>Appends one printable character, ignoring control characters and a full box.</summary>
    public bool Append(char character)
    {
        // A false return tells the caller the key was not consumed.
        if (char.IsControl(character) || _text.Length >= MaxLength) return false;
        Text = string.Concat(Text, character);
        return true;
    }

    /// <summary>Removes the last character.</summary>
    public bool Backspace()
    {
        if (_text.Length == 0) return false;
        // Drops the last UTF-16 char and raises TextChanged through the setter.
        Text = _text[..^1];
        return true;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float size = context.Px(Theme.BodyTextSize);
        // Takes all the offered width, and is one body line tall plus 24 units of padding.
        return new(available.X, Theme.Body.LineHeight(size) + context.Px(24));
    }

    protected override void OnDraw(UiPainter painter)
    {
        // Hover alone tints the frame to 35% of the accent; focus can raise it to 100%.
        float focus = MathF.Max(Visual.Focus, IsPointerOver ? .35f : 0);
        float size = painter.Context.Px(Theme.BodyTextSize), pad = painter.Context.Px(14);
        Bgra32 frame = Interpolate.Lerp(Theme.Border, Theme.Accent, focus), color = IsEnabled ? Theme.Text : Theme.TextDisabled;
        string value = _text.Length == 0 ? Placeholder : _text;
        Bgra32 shown = _text.Length == 0 ? Theme.TextMuted : color;
        // Panel alpha runs from 175 when unfocused to 220 at full focus.
        painter.FillRect(Bounds, Theme.Panel.WithAlpha((byte)(175 + 45 * focus)), UiBlend.AlphaBlend);
        painter.StrokeRect(Bounds, painter.Context.Px(1f), frame, UiBlend.AlphaBlend);
        UiRect usable = new(Bounds.X + pad, Bounds.Y, MathF.Max(0, Bounds.Width - pad * 2), Bounds.Height);
        bool caret = Visual.Focus > .45f && IsEnabled;
        float caretPx = painter.Context.Px(2f);
        float width = Theme.Body.MeasureWidth(value.AsSpan(), size);
        // Example: usable width 200, text 250 and caret 2 put x at usable.Right - 252, so the
        // start is clipped and the end plus caret show.
        float x = caret && _text.Length > 0 && width + caretPx > usable.Width ? usable.Right - width - caretPx : usable.X;
        // With the caret shown, the full string is kept so the offset above can scroll it; without
        // it, TextFit cuts it to the usable width.
        string visible = caret ? value : TextFit.ToWidth(Theme.Body, value, size, usable.Width);
        painter.PushClip(usable);
        painter.DrawText(Theme.Body, visible, new(x, UiRowStyle.CenterY(Theme.Body, size, Bounds)), size, shown, UiBlend.AlphaBlend);
        if (caret)
        {
            // A solid accent-coloured caret after the text.
            float caretHeight = Theme.Body.LineHeight(size) * .78f;
            // While empty, the width belongs to the placeholder, so the caret sits at the start
            // instead.
            float caretX = x + (_text.Length == 0 ? 0 : width);
            painter.FillRect(new(caretX, Bounds.Y + (Bounds.Height - caretHeight) * .5f, caretPx, caretHeight), Theme.Accent, UiBlend.AlphaBlend);
        }
        painter.PopClip();
    }
}
