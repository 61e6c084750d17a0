/*
 * Shows one string from a settable list of options and lets the user change it through a menu.
 * Clicking builds one menu command per option and shows them in a popup placed below the control's
 * bounds. Choosing a command stores its index in SelectedIndex and then raises SelectionChanged
 * with it. Drawing shows the selected option, or the placeholder when the index is out of range.
 */
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// One of a fixed list of labels. Opens a menu below itself with the options and reports which one was
/// chosen.
/// </summary>
public sealed class Dropdown : Pressable
{
    private IReadOnlyList<string> _options = [];

    public Dropdown(EditorTheme theme) : base(theme) { }

    public IReadOnlyList<string> Options
    {
        get => _options;
        // Assigning null stores an empty list, so later reads of Count and the indexer never meet
        // null.
        set => _options = value ?? [];
    }

    /// <summary>Whichever option is shown; -1 for none (the placeholder instead)</summary>
    public int SelectedIndex { get; set; } = -1;

    public string Placeholder { get; set; } = string.Empty;

    /// <summary>Fires with the new index after the user chooses one</summary>
    public event Action<int>? SelectionChanged;

    public override bool Focusable => true;

    protected override void OnClick()
    {
        // A control with no root or no options opens nothing.
        if (Root is not { } root || _options.Count == 0)
            return;

        var items = new List<MenuItem>();
        for (var i = 0; i < _options.Count; i++)
        {
            // Each lambda captures its own copy; capturing i itself would leave every command
            // seeing the final loop value.
            var index = i;
            items.Add(MenuItem.Command(_options[i], () =>
            {
                SelectedIndex = index;
                SelectionChanged?.Invoke(index);
            }));
        }

        root.CloseAllPopups();
        root.ShowPopup(new MenuPopup(Theme, items) { Anchor = Bounds, Placement = PopupPlacement.Below });
    }

    /// <summary>
    /// Unbounded width falls back to 140 theme pixels.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(140), Theme.ControlHeight);

    protected override void OnDraw(UiPainter painter)
    {
        var border = IsFocused ? Theme.Accent : IsPointerOver ? Theme.BorderStrong : Theme.Border;
        EditorDraw.Frame(painter, Theme, Bounds, Theme.Button, border);
        DrawFeedback(painter, Bounds);

        // An index left stale, such as 3 after Options shrinks to two entries, shows Placeholder
        // rather than throwing.
        var label = SelectedIndex >= 0 && SelectedIndex < _options.Count ? _options[SelectedIndex] : Placeholder;
        var caret = Theme.Px(20);
        EditorDraw.Label(painter, Theme, label,
            new UiRect(Bounds.X + Theme.Px(8), Bounds.Y, Bounds.Width - caret - Theme.Px(8), Bounds.Height),
            IsEnabled ? Theme.Text : Theme.TextDisabled);
        painter.DrawChevron(new UiVec2(Bounds.Right - caret * 0.5f, Bounds.Center.Y), Theme.Px(3.5f), UiDirection.Down, Theme.Hairline * 1.5f, Theme.TextMuted);
    }
}
