using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// A centred, scrim-backed modal surface carrying one <see cref="EditorElement"/> under a title bar with
/// a Close button.
/// </summary>
public sealed class Dialog : Popup
{
    private readonly EditorElement _content;
    private readonly Button _close;
    private readonly string _title;
    private readonly UiVec2 _size;

    private Dialog(EditorTheme theme, string title, EditorElement content, UiVec2 size) : base(theme)
    {
        _title = title;
        _content = content;
        _size = size;

        _close = new Button(theme, string.Empty, KitIcon.Close) { Style = ButtonStyle.Flat, Tooltip = "Close (Esc)" };
        _close.Clicked += Close;

        AddChild(_content);
        AddChild(_close);
    }

    public override bool IsModal => true;

    /// <summary>
    /// Opens <paramref name="content"/> in a dialog centred on the window at <paramref name="width"/> by
    /// <paramref name="height"/> (clamped so a window smaller than that still shows the whole dialog).
    /// </summary>
    public static Dialog Open(EditorRoot root, string title, EditorElement content, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(content);
        var theme = root.Theme;
        // Each side is capped at the window size minus 40 scaled pixels, so a small window shrinks
        // the dialog rather than clipping it.
        var size = new UiVec2(MathF.Min(theme.Px(width), root.Bounds.Width - theme.Px(40)), MathF.Min(theme.Px(height), root.Bounds.Height - theme.Px(40)));

        var dialog = new Dialog(theme, title, content, size);
        // The anchor's top-left is the dialog's top-left, centred for the clamped size; Below
        // then places it from there.
        dialog.Anchor = new UiRect(MathF.Round(root.Bounds.Center.X - size.X * 0.5f), MathF.Round(root.Bounds.Center.Y - size.Y * 0.5f), size.X, 0);
        dialog.Placement = PopupPlacement.Below;

        /* Dismiss anything else that might be open first. */
        root.CloseAllPopups();
        root.ShowPopup(dialog);
        return dialog;
    }

    private float TitleHeight => Theme.ControlHeight + Theme.Px(12);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => _size;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var button = Theme.ControlHeight;
        _close.Place(context, new UiRect(contentRect.Right - button - Theme.Px(6), contentRect.Y + (TitleHeight - button) * 0.5f, button, button));
        _content.Place(context, UiRect.FromEdges(contentRect.X, contentRect.Y + TitleHeight, contentRect.Right, contentRect.Bottom));
    }

    protected override void OnDraw(UiPainter painter)
    {
        // The scrim covers the whole editor and is drawn before the dialog body so it sits
        // underneath it.
        if (Root is { } root)
            painter.FillRect(root.Bounds, Core.Graphics.Bgra32.FromRgba(0, 0, 0, 110));

        base.OnDraw(painter);

        var titleRect = new UiRect(Bounds.X + Theme.Px(12), Bounds.Y, Bounds.Width - Theme.Px(48), TitleHeight);
        EditorDraw.Label(painter, Theme, _title, titleRect, Theme.Text, strong: true);
        painter.FillRect(new UiRect(Bounds.X, Bounds.Y + TitleHeight - Theme.Hairline, Bounds.Width, Theme.Hairline), Theme.Border);
    }

    /// <summary>
    /// A message plus one button per <paramref name="answers"/> entry, right-aligned with the last (the
    /// confirming one) rightmost and styled <see cref="ButtonStyle.Primary"/>. Any answer closes the
    /// dialog before running its action.
    /// </summary>
    public static Dialog Ask(EditorRoot root, string title, string message, params (string Label, Action Action)[] answers)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(answers);

        // Declared before it is assigned so the close callback can capture it; the lambda reads it
        // only when a button is clicked, by which point Open has returned.
        Dialog? dialog = null;
        var content = new Question(root.Theme, message, answers, () => dialog?.Close());
        dialog = Open(root, title, content, 460, 150);
        return dialog;
    }

    /// <summary>The message line and the right-aligned answers row under it.</summary>
    private sealed class Question : EditorElement
    {
        private readonly string _message;
        private readonly Button[] _answers;

        public Question(EditorTheme theme, string message, (string Label, Action Action)[] answers, Action close) : base(theme)
        {
            _message = message;
            _answers = answers.Select((answer, index) =>
            {
                var button = new Button(theme, answer.Label, KitIcon.None)
                {
                    Style = index == answers.Length - 1 ? ButtonStyle.Primary : ButtonStyle.Standard
                };
                // Closing first means an action that opens another dialog isn't closed along with
                // this one.
                button.Clicked += () => { close(); answer.Action(); };
                AddChild(button);
                return button;
            }).ToArray();
        }

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
        {
            var pad = Theme.Px(12);
            var x = contentRect.Right - pad;
            // Laid out from the right, so the last answer sits rightmost and the others extend
            // leftward.
            for (var i = _answers.Length - 1; i >= 0; i--)
            {
                /* Each button's own width from its label, right-aligned in a single row. */
                var width = MathF.Max(Theme.Px(90), Theme.Font.MeasureWidth(_answers[i].Text, Theme.TextSize) + Theme.Px(28));
                x -= width;
                _answers[i].Place(context, new UiRect(x, contentRect.Bottom - pad - Theme.ControlHeight, width, Theme.ControlHeight));
                x -= Theme.Px(8);
            }
        }

        protected override void OnDraw(UiPainter painter)
        {
            var pad = Theme.Px(12);
            EditorDraw.Label(painter, Theme, _message,
                new UiRect(Bounds.X + pad, Bounds.Y + pad, Bounds.Width - pad * 2, Theme.RowHeight), Theme.TextMuted);
        }
    }
}
