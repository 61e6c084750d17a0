using FentaTec.Core.Graphics;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// The editor's push button: an icon and/or a caption in a control-height box, drawn in one of the
/// <see cref="ButtonStyle"/>s. A click raises <see cref="Pressable.Clicked"/>; a button built for an
/// <see cref="EditorAction"/> (a toolbar's) runs it, and takes its enabled and checked state from it.
/// </summary>
/// <remarks>
/// A toggle button only shows <see cref="IsChecked"/>; whoever owns the state flips it, so a click that is
/// refused leaves the button as it was.
/// </remarks>
public sealed class Button : Pressable
{
    private EditorAction? _action;

    /// <param name="theme">The theme the button draws with.</param>
    /// <param name="text">The caption; empty for an icon-only button.</param>
    /// <param name="icon">The glyph before the caption; <see cref="KitIcon.None"/> for none.</param>
    public Button(EditorTheme theme, string text, KitIcon icon = KitIcon.None) : base(theme)
    {
        Text = text ?? string.Empty;
        Icon = icon;
    }

    /// <summary>The caption; empty for an icon-only button.</summary>
    public string Text { get; set; }

    /// <summary>The glyph drawn before the caption, or centred when there is no caption.</summary>
    public KitIcon Icon { get; set; }

    /// <summary>The fill and border the button is drawn with.</summary>
    public ButtonStyle Style { get; set; }

    /// <summary>Whether the button shows an on/off state: checked, it is drawn selected.</summary>
    public bool IsToggle { get; set; }

    /// <summary>The on state of a toggle button.</summary>
    public bool IsChecked { get; set; }

    /// <summary>
    /// The command the button runs, or <see langword="null"/>. With one, the button is enabled while the
    /// action can run, checked while the action reports itself checked, and tells the action's title and
    /// shortcut as its tooltip unless it was given one.
    /// </summary>
    public EditorAction? Action
    {
        get => _action;
        set
        {
            _action = value;
            if (value is not null)
                Tooltip ??= value.Shortcut is { } chord ? $"{value.Title} ({chord})" : value.Title;
        }
    }

    public override bool Focusable => true;

    protected override void OnClick() => _action?.TryExecute();

    protected override void OnUpdate(float elapsedSeconds)
    {
        if (_action is null)
            return;
        IsEnabled = _action.IsEnabled;
        if (IsToggle)
            IsChecked = _action.Checked;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float height = Theme.ControlHeight;
        // An icon-only button is square.
        if (Text.Length == 0)
            return new UiVec2(height, height);
        float pad = Theme.Px(10f);
        float width = Theme.Font.MeasureWidth(Text.AsSpan(), Theme.TextSize) + pad * 2f;
        if (Icon != KitIcon.None)
            width += Theme.IconSize + Theme.Px(6f);
        return new UiVec2(MathF.Ceiling(width), height);
    }

    protected override void OnDraw(UiPainter painter)
    {
        bool on = IsToggle && IsChecked;
        bool accent = Style == ButtonStyle.Primary;
        Bgra32 border = IsFocused ? Theme.Accent : Theme.Border;
        switch (Style)
        {
            case ButtonStyle.Primary:
                EditorDraw.Frame(painter, Theme, Bounds, IsEnabled ? Theme.Accent : Theme.Button, IsEnabled ? Theme.Accent : Theme.Border);
                break;
            case ButtonStyle.Flat:
                // No fill of its own: only the checked state and the focus rim show.
                if (on)
                    EditorDraw.Fill(painter, Theme, Bounds, Theme.Selection);
                if (IsFocused)
                    painter.StrokeRect(Bounds, Theme.Hairline, Theme.Accent);
                break;
            default:
                EditorDraw.Frame(painter, Theme, Bounds, on ? Theme.Selection : Theme.Button, on ? Theme.Accent : border);
                break;
        }
        DrawFeedback(painter, Bounds);

        Bgra32 ink = !IsEnabled ? Theme.TextDisabled : accent ? Theme.OnAccent : Theme.Text;
        Bgra32 glyph = !IsEnabled ? Theme.TextDisabled : accent ? Theme.OnAccent : on ? Theme.Accent : Theme.Icon;
        float size = Theme.IconSize;
        if (Text.Length == 0)
        {
            EditorDraw.Icon(painter, Theme, Icon, Bounds, glyph);
            return;
        }

        // Icon and caption are centred together, the caption elided when the box is narrower than both.
        float gap = Theme.Px(6f);
        float pad = Theme.Px(10f);
        float iconWidth = Icon == KitIcon.None ? 0f : size + gap;
        float textWidth = MathF.Min(Theme.Font.MeasureWidth(Text.AsSpan(), Theme.TextSize), MathF.Max(0f, Bounds.Width - pad * 2f - iconWidth));
        float x = MathF.Round(Bounds.X + MathF.Max(pad, (Bounds.Width - iconWidth - textWidth) * 0.5f));
        if (Icon != KitIcon.None)
            EditorDraw.Icon(painter, Theme, Icon, new UiRect(x, Bounds.Y, size, Bounds.Height), glyph);
        EditorDraw.Label(painter, Theme, Text, new UiRect(x + iconWidth, Bounds.Y, Bounds.Right - pad - x - iconWidth, Bounds.Height), ink);
    }
}
