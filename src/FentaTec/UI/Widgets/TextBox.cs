using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A single-line text-entry field.
///
/// Hover and focus brighten its fill and border towards the accent; while it holds focus it
/// draws a caret after the text and scrolls a long value to its trailing end.
/// </summary>
public sealed class TextBox : Control
{
    private string _text = string.Empty;

    /// <summary>
    /// What the field shows, in the muted tone, while <see cref="Text"/> is empty — a hint of
    /// what belongs in the field, not an initial value a caller could not tell apart
    /// from one it typed. Gone the moment anything is entered.
    /// </summary>
    public string Placeholder { get; set; } = string.Empty;

    /// <summary>The most characters accepted, whether set or typed. 256 by default.</summary>
    public int MaxLength { get; set; } = 256;

    public TextBox(UiTheme theme) : base(theme)
    {
    }

    /// <summary>The entered text changed.</summary>
    public event Action<string>? TextChanged;

    /// <summary>The entered text — empty until something is typed.</summary>
    public string Text
    {
        get => _text;
        set
        {
            string next = value ?? string.Empty;
            // Values set from code are truncated to MaxLength the same way as typed ones, so Text
            // never exceeds it.
            if (next.Length > MaxLength)
            {
                next = next[..MaxLength];
            }

            // Unchanged text, including a too-long value that truncates to the current text,
            // raises no TextChanged.
            if (_text == next)
            {
                return;
            }

            _text = next;
            TextChanged?.Invoke(_text);
        }
    }

    /// <summary>
    /// A glyph drawn at the field's leading edge in the muted tone, with the text indented past
    /// it — a search field's magnifier. The caller draws it at the given centre and width.
    /// </summary>
    public Action<UiPainter, UiVec2, float, Bgra32>? LeadingGlyph { get; set; }

    /// <summary>
    /// Appends <paramref name="character"/> (unless it is a control character or
    /// <see cref="MaxLength"/> is already reached) and returns whether the text changed.
    /// </summary>
    public bool Append(char character)
    {
        // Control characters such as backspace or newline are rejected here, so a single-line
        // field never stores them; deletion goes through Backspace.
        if (char.IsControl(character) || _text.Length >= MaxLength)
        {
            return false;
        }

        Text = _text + character;
        return true;
    }

    /// <summary>Deletes the last character — a no-op that returns <c>false</c> on empty text.</summary>
    public bool Backspace()
    {
        if (_text.Length == 0)
        {
            return false;
        }

        // This removes one UTF-16 unit, so a surrogate pair is deleted half at a time.
        Text = _text[..^1];
        return true;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float size = context.Px(TextSize);
        // The field fills the available width and is one line tall plus 24 units of vertical
        // padding.
        return new UiVec2(available.X, Theme.Body.LineHeight(size) + context.Px(24f));
    }

    /// <summary>The theme's body size, capped at 17 on the large theme.</summary>
    private float TextSize => Theme.Large ? Math.Min(17f, Theme.BodyTextSize) : Theme.BodyTextSize;

    protected override void OnDraw(UiPainter painter)
    {
        // Pointer hover lights the field at 0.35; focus lights it at full strength.
        float highlight = MathF.Max(Visual.Focus, IsPointerOver ? 0.35f : 0f);
        float textSize = painter.Context.Px(TextSize);
        float pad = painter.Context.Px(14f);

        Bgra32 accent = Interpolate.Lerp(
            Theme.Large ? UiPalette.White(0.28f) : Theme.Border,
            Theme.Accent,
            highlight);
        Bgra32 textColor = IsEnabled ? Theme.Text : Theme.TextDisabled;
        string value = _text.Length == 0 ? Placeholder : _text;
        Bgra32 valueColor = _text.Length == 0 ? Theme.TextMuted : textColor;

        painter.FillRect(Bounds, Theme.Large
            ? UiPalette.InkAt(0.6f)
            : Theme.Panel.WithAlpha((byte)(175f + (45f * highlight))));
        painter.StrokeRect(Bounds, painter.Context.Px(1f), accent);

        float glyphWidth = 0f;
        if (LeadingGlyph is { } drawGlyph)
        {
            float glyph = painter.Context.Px(18f);
            drawGlyph(painter, new UiVec2(Bounds.X + pad + (glyph * 0.5f), Bounds.Center.Y), glyph, Theme.TextMuted);
            // A small gap so the glyph does not sit flush against the text.
            glyphWidth = glyph + painter.Context.Px(10f);
        }

        var textRegion = new UiRect(
            Bounds.X + pad + glyphWidth, Bounds.Y, MathF.Max(0f, Bounds.Width - (pad * 2f) - glyphWidth), Bounds.Height);
        // While the field is focused, a long value scrolls to its trailing end, the way a native
        // edit control follows its caret: what was just typed stays visible, and deleting brings
        // the start back into view.
        bool active = Visual.Focus > 0.45f && IsEnabled;
        float gap = painter.Context.Px(2f);
        float width = Theme.Body.MeasureWidth(value.AsSpan(), textSize);
        // With a 200-wide region and 250-wide text, textX = right - 252, so the text's start is
        // clipped off to the left. The placeholder never scrolls.
        float textX = active && _text.Length > 0 && width + gap > textRegion.Width
            ? textRegion.Right - width - gap
            : textRegion.X;
        // Unfocused, a value too wide for the field is shortened to fit it.
        string shown = active ? value
            : TextFit.ToWidth(Theme.Body, value, textSize, textRegion.Width);
        // Clipped to the field's content box so a value wider than the field never overruns it.
        painter.PushClip(textRegion);
        painter.DrawText(
            Theme.Body,
            shown.AsSpan(),
            new UiVec2(textX, UiRowStyle.CenterY(Theme.Body, textSize, Bounds)),
            textSize,
            valueColor);

        // A text caret at the end of the visible value — the point the next character would slot
        // into — shown only while this field holds focus.
        if (active)
        {
            float height = Theme.Body.LineHeight(textSize) * 0.78f;
            // With empty text the width measured is the placeholder's, so the caret sits at the
            // start and not after the hint.
            float caretX = textX + (_text.Length == 0 ? 0f : width);
            painter.FillRect(
                new UiRect(caretX, Bounds.Y + ((Bounds.Height - height) * 0.5f), gap, height),
                Theme.Accent);
        }

        painter.PopClip();
    }
}
