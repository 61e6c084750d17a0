using System;
using System.Collections.Generic;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>One wizard page — step label, title, subtitle and content are required to build one.</summary>
/// <param name="Problem">What stops going on, or <c>null</c> — there's explanation under a greyed Next, never a silent no-op.</param>
/// <param name="NextText">Overrides the footer's label while this page is showing.</param>
/// <param name="Leave">Runs after Next passes the problem check — returning <c>true</c> fires <see cref="Wizard.Finished"/> at once, skipping any later pages.</param>
/// <param name="Entered">Runs when the page is shown.</param>
/// <param name="Skipped">Hides the page from direction changes — gated steps the user pre-acknowledged, advanced-only steps.</param>
public sealed record WizardPage(string Step, string Title, string Subtitle, EditorElement Content)
{
    public Func<string?> Problem { get; init; } = static () => null;

    public Func<string?> NextText { get; init; } = static () => null;

    public Func<bool>? Leave { get; init; }

    public Action? Entered { get; init; }

    public Func<bool> Skipped { get; init; } = static () => false;
}

/// <summary>
/// Navigates a page sequence owned elsewhere — the wizard never stores answers. Every page is a child element (so input, layout and drawing
/// come free) and only the current one shows; <see cref="WizardPage.Skipped"/> controls reachability and direction.
/// </summary>
public sealed class Wizard : EditorElement
{
    private readonly IReadOnlyList<WizardPage> _pages;
    private readonly Func<bool> _finish;
    private readonly string _finishText;
    private readonly Button _back;
    private readonly Button _next;
    /// <summary>
    /// -1 matches no index, so the constructor's Show(0) passes the "already current" early return
    /// and still runs page 0's Entered.
    /// </summary>
    private int _current = -1;

    /// <param name="finish">Runs when Finish passes its problem check — returns whether to close.</param>
    public Wizard(EditorTheme theme, IReadOnlyList<WizardPage> pages, string finishText, Func<bool> finish)
        : base(theme)
    {
        // There must be at least one page: with none, Show clamps to a range of 0..-1, which
        // Math.Clamp rejects by throwing.
        ArgumentNullException.ThrowIfNull(pages);
        _pages = pages;
        _finish = finish;
        _finishText = finishText;
        _back = new Button(theme, "Back", KitIcon.ArrowLeft);
        // Back goes to the nearest earlier page that isn't skipped. With none, Step returns the
        // current index and Show does nothing.
        _back.Clicked += () => Show(Step(-1));
        _next = new Button(theme, "Next", KitIcon.ArrowRight) { Style = ButtonStyle.Primary };
        _next.Clicked += Next;
        foreach (var page in pages)
            AddChild(page.Content);
        AddChild(_back);
        AddChild(_next);
        // Page 0 is shown even if it reports itself skipped. Skipped only affects Step.
        Show(0);
    }

    /// <summary>Fires when Next passes the last page's problem check and the <c>finish</c> callback returns <c>true</c>, or when a page's <see cref="WizardPage.Leave"/> returns <c>true</c>.</summary>
    public event Action? Finished;

    public int Current => _current;

    private WizardPage Page => _pages[_current];

    /// <summary>
    /// Step returns the current index when no unskipped page lies ahead, so "last" can change as
    /// pages become skipped or unskipped.
    /// </summary>
    private bool IsLast => Step(1) == _current;

    /// <summary>The nearest unskipped page index in <paramref name="direction"/>, or the current one if there is none.</summary>
    private int Step(int direction)
    {
        // Skipped is asked on every call, not cached, so a page's answer can change between calls.
        for (int i = _current + direction; i >= 0 && i < _pages.Count; i += direction)
            if (!_pages[i].Skipped())
                return i;
        return _current;
    }

    /// <summary>
    /// Room for the step strip row, the title and the subtitle rows plus gaps. This must stay in
    /// step with the offsets used in OnDraw.
    /// </summary>
    private float Header => Theme.Px(30f) + Theme.RowHeight * 2f + Theme.Px(14f);

    private float Foot => Theme.ControlHeight + Theme.Px(24f);

    /// <summary>Selects page <paramref name="index"/> (clamped), reveals its content and fires its <see cref="WizardPage.Entered"/>.</summary>
    public void Show(int index)
    {
        // The clamp keeps an outside caller's out-of-range index on the first or last page,
        // whether or not that page is skipped.
        index = Math.Clamp(index, 0, _pages.Count - 1);
        if (index == _current)
            return;
        _current = index;
        for (int i = 0; i < _pages.Count; i++)
            _pages[i].Content.Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        Page.Entered?.Invoke();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void OnUpdate(float elapsedSeconds)
    {
        // This is re-evaluated every frame, so Next greys out or re-enables as soon as the page's
        // owned state changes.
        var problem = Page.Problem();
        _next.IsEnabled = problem is null;
        // A page's own label wins. Otherwise the last reachable page shows the finish text.
        _next.Text = Page.NextText() ?? (IsLast ? _finishText : "Next");
        _back.Visibility = Step(-1) != _current ? Visibility.Visible : Visibility.Hidden;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float pad = Theme.Px(18f);
        var body = UiRect.FromEdges(contentRect.X + pad, contentRect.Y + Header, contentRect.Right - pad, contentRect.Bottom - Foot - Theme.Px(6f));
        foreach (var page in _pages)
            page.Content.Place(context, page.Content.Visibility == Visibility.Visible ? body : default);

        float y = contentRect.Bottom - Foot + (Foot - Theme.ControlHeight) * 0.5f;
        // Next is at least 110px wide and grows with its label (plus 44px for icon and padding),
        // so a long finish text never gets elided.
        float width = MathF.Max(Theme.Px(110f), Theme.Font.MeasureWidth(_next.Text, Theme.TextSize) + Theme.Px(44f));
        _next.Place(context, new UiRect(contentRect.Right - pad - width, y, width, Theme.ControlHeight));
        // Back sits 8px left of Next at a fixed 96px, so Next's width shifts where it goes.
        _back.Place(context, new UiRect(contentRect.Right - pad - width - Theme.Px(8f) - Theme.Px(96f), y, Theme.Px(96f), Theme.ControlHeight));
    }

    protected override void OnDraw(UiPainter painter)
    {
        float pad = Theme.Px(18f);
        float x = Bounds.X + pad;
        float y = Bounds.Y + Theme.Px(10f);
        int number = 0;
        // This finds the last unskipped index so that no separator trails the final visible step.
        // LastOrDefault yields 0 when every page is skipped.
        int last = System.Linq.Enumerable.LastOrDefault(System.Linq.Enumerable.Range(0, _pages.Count), i => !_pages[i].Skipped());
        for (int i = 0; i < _pages.Count; i++)
        {
            if (_pages[i].Skipped())
                continue;
            // Numbers count only unskipped pages, so they stay 1..n with no gaps when pages skip.
            string mark = $"{++number}  {_pages[i].Step}";
            // The current step is accent and strong. Earlier steps are normal text, and later ones
            // are disabled.
            float width = EditorDraw.Label(painter, Theme, mark, new UiRect(x, y, Theme.Px(200f), Theme.RowHeight), i == _current ? Theme.Accent : i < _current ? Theme.Text : Theme.TextDisabled, strong: i == _current);
            x += width + Theme.Px(10f);
            if (i < last)
            {
                EditorDraw.Label(painter, Theme, "›", new UiRect(x, y, Theme.Px(12f), Theme.RowHeight), Theme.TextDisabled);
                x += Theme.Px(18f);
            }
        }

        float heading = y + Theme.RowHeight + Theme.Px(8f);
        EditorDraw.Label(painter, Theme, Page.Title, new UiRect(Bounds.X + pad, heading, Bounds.Width - pad * 2f, Theme.Px(24f)), Theme.Text, strong: true);
        EditorDraw.Label(painter, Theme, Page.Subtitle, new UiRect(Bounds.X + pad, heading + Theme.Px(24f), Bounds.Width - pad * 2f, Theme.RowHeight), Theme.TextMuted);

        float footTop = Bounds.Bottom - Foot;
        painter.FillRect(new UiRect(Bounds.X, footTop, Bounds.Width, Theme.Hairline), Theme.Border);
        if (Page.Problem() is { } problem)
        {
            // 230px is held back on the right for the buttons (at least 110 + 8 + 96 = 214px) so
            // the warning never runs under them.
            float space = Bounds.Width - pad * 2f - Theme.Px(230f);
            EditorDraw.Label(painter, Theme, problem, new UiRect(Bounds.X + pad, footTop + (Foot - Theme.RowHeight) * 0.5f, space, Theme.RowHeight), Theme.Warning);
        }
    }

    private void Next()
    {
        // This is checked again because the problem may have appeared since the last update greyed
        // the button.
        if (Page.Problem() is not null)
            return;
        // When Leave returns true it ends the wizard directly, so the finish callback is not run.
        if (Page.Leave?.Invoke() is true)
        {
            Finished?.Invoke();
            return;
        }
        if (!IsLast)
            Show(Step(1));
        else if (_finish())
            Finished?.Invoke();
    }
}
