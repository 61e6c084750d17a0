using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;

namespace GarnoVik.UI.Widgets;

/// <summary>
/// A row of captions, one of which is the current choice - the settings menu's
/// strip. Left and Right move the choice and <b>claim</b> the step; at either
/// end the step falls through, and Up and Down are left to focus navigation.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SelectedIndex"/> is the strip's value, and the
/// <see cref="SelectionChanged"/> handler does whatever the screen needs.
/// </para>
/// <para>
/// The selection indicator - an accent fill under the selected cell - glides
/// between cells on two springs, one for its left edge and one for its width,
/// and each caption's colour follows how much of its cell the indicator
/// currently covers.
/// </para>
/// <para>
/// The strip's plate is a translucent ink fill with a 1-unit keyline that
/// leans toward the accent with focus. Captions are drawn in upper case with
/// the theme's label tracking.
/// </para>
/// <para>
/// The hover changes a <em>colour</em>, never a position: the hovered caption
/// lifts toward bright, and the indicator takes the hover accent when the
/// pointer is over the selected cell.
/// </para>
/// </remarks>
public class TabStrip : Control
{
    private readonly List<string> _tabs;
    private int _selected;

    // The indicator's left edge and width, each on its own spring.
    private readonly Spring _indicator = new(0f, 0.08f);
    /// <summary>
    /// A Value of zero or less on this spring means it has never been placed, which the snap in
    /// OnUpdate and OnDraw looks for.
    /// </summary>
    private readonly Spring _indicatorWidth = new(0f, 0.08f);

    // ToUpperInvariant computed once per caption: the tab row is drawn every
    // frame, and per-frame ToUpperInvariant was pure allocation.
    private readonly Dictionary<string, string> _upper = new(StringComparer.Ordinal);

    // The caption under the pointer, or none.
    private int _hovered = -1;

    // The arrange's measured cells, in tab order - what clicks hit and the
    // indicator is aimed at. Empty until the first arrange; RectOf returns
    // UiRect.Empty for those who ask earlier.
    private UiRect[] _tabRects = Array.Empty<UiRect>();
    private float[] _tabCenters = Array.Empty<float>();
    private float[] _tabWidths = Array.Empty<float>();

    /// <summary>
    /// The gap between cells, and the reserve at the ends of the strip, in
    /// design units.
    /// </summary>
    public float Spacing { get; set; } = 4f;

    /// <summary>
    /// The horizontal slack each cell adds on either side of its upper-case
    /// caption, in design units.
    /// </summary>
    public float TabPadding { get; set; } = 28f;

    /// <summary>
    /// The cell height, in design units.
    /// </summary>
    public float SegmentHeight { get; set; } = 44f;

    /// <summary>
    /// Creates a strip over <paramref name="theme"/>; the cells are
    /// <paramref name="tabs"/>, in order, copied - the caller's list stays the
    /// caller's.
    /// </summary>
    public TabStrip(UiTheme theme, IEnumerable<string> tabs)
        : base(theme)
    {
        ArgumentNullException.ThrowIfNull(tabs);

        // A private copy; the tab set is fixed from here on, since nothing else writes to it.
        _tabs = tabs.ToList();
    }

    /// <summary>
    /// The selection moved - by a step, a click, or a screen assigning
    /// <see cref="SelectedIndex"/>. The strip's own cells and indicator update
    /// themselves.
    /// </summary>
    public event Action<int>? SelectionChanged;

    /// <summary>
    /// The caption's em-size in design units; zero keeps
    /// <see cref="UiTheme.LabelTextSize"/>.
    /// </summary>
    public float TextSize { get; set; }

    /// <summary>The captions, in order.</summary>
    public IReadOnlyList<string> Tabs => _tabs;

    /// <summary>
    /// The current choice: the indicator's target and what
    /// <see cref="SelectionChanged"/> reports. Assigning clamps into range.
    /// </summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // With no tabs _selected stays 0 and nothing is raised.
            if (_tabs.Count == 0)
            {
                return;
            }

            int next = Math.Clamp(value, 0, _tabs.Count - 1);
            if (next == _selected)
            {
                return;
            }

            _selected = next;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>
    /// The rect of a choice's cell, or <see cref="UiRect.Empty"/> before the
    /// first arrange or for an index out of range.
    /// </summary>
    public UiRect RectOf(int index) => index >= 0 && index < _tabRects.Length ? _tabRects[index] : UiRect.Empty;

    /// <summary>
    /// The choice whose cell holds <paramref name="point"/>, or <c>-1</c>.
    /// </summary>
    public int IndexAt(UiVec2 point)
    {
        for (int i = 0; i < _tabRects.Length; i++)
        {
            if (_tabRects[i].Contains(point))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Left and Right move the choice one cell each and claim the step; at an
    /// end of the strip the step falls <em>through</em>, so focus can leave it.
    /// </summary>
    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            case NavDirection.Left when _selected > 0:
                SelectedIndex = _selected - 1;
                return true;
            case NavDirection.Right when _selected < _tabs.Count - 1:
                SelectedIndex = _selected + 1;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Chooses the cell under the point, if any, and activates.
    /// </summary>
    public override void ActivateAt(UiVec2 point)
    {
        int index = IndexAt(point);
        if (index >= 0)
        {
            SelectedIndex = index;
        }

        Activate();
    }

    /// <summary>Tracks the cell under the pointer for the hover colours.</summary>
    public override void PointerMoved(UiVec2 point) => _hovered = IndexAt(point);

    /// <summary>The hover clears when the pointer leaves the strip.</summary>
    protected override void OnPointerOverChanged(bool over)
    {
        if (!over)
        {
            _hovered = -1;
        }
    }

    /// <summary>
    /// Aims the indicator at the selected cell and advances the glide. The
    /// arrange only lays out the cells; the glide lives here.
    /// </summary>
    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);

        // Skipped until the first arrange fills the arrays, so reading a cell can never go out of
        // range.
        if (_selected < _tabCenters.Length)
        {
            // The first time there is a cell, the indicator snaps to it rather
            // than gliding in from zero width.
            if (_indicatorWidth.Value <= 0f)
            {
                // Snapping while the width is still zero stops the indicator growing in from the
                // strip's left edge on first show.
                _indicator.SnapTo(_tabRects[_selected].X);
                _indicatorWidth.SnapTo(_tabRects[_selected].Width);
            }

            // Retargeted every frame, so re-arranges such as a new scale or caption size also
            // carry the indicator to the new place.
            _indicator.Target = _tabRects[_selected].X;
            _indicatorWidth.Target = _tabRects[_selected].Width;
        }

        _indicator.Update(elapsedSeconds);
        _indicatorWidth.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Padding, the captions' widths at the caption size, spacing between,
        // and end reserves - one height for the whole strip.
        float captionSize = context.Px(CaptionSize);
        float gap = context.Px(Spacing);
        float pad = context.Px(TabPadding);

        float width = gap;
        foreach (string caption in _tabs)
        {
            // Each cell is caption + 2 x pad wide and followed by a gap, plus a leading gap;
            // ArrangeContent must use the same sum or cells overflow the measured width.
            width += UiPainter.MeasureLabel(Theme.Heading, Upper(caption).AsSpan(), captionSize, Theme.LabelTracking) + pad * 2f + gap;
        }

        // One gap above and below the cells.
        return new UiVec2(width, context.Px(SegmentHeight) + gap * 2f);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float captionSize = context.Px(CaptionSize);
        float gap = context.Px(Spacing);
        float pad = context.Px(TabPadding);
        float cellHeight = context.Px(SegmentHeight);

        // New arrays every arrange; only ArrangeContent fills them, so their lengths always match
        // the tab count at that time.
        _tabRects = new UiRect[_tabs.Count];
        _tabCenters = new float[_tabs.Count];
        _tabWidths = new float[_tabs.Count];

        // Measure and arrange walk the captions in the same order and with the
        // same arithmetic.
        float x = contentRect.X + gap;
        for (int i = 0; i < _tabs.Count; i++)
        {
            float captionWidth = UiPainter.MeasureLabel(Theme.Heading, Upper(_tabs[i]).AsSpan(), captionSize, Theme.LabelTracking);
            _tabWidths[i] = captionWidth;

            _tabRects[i] = new UiRect(x, contentRect.Y + gap, captionWidth + pad * 2f, cellHeight);
            _tabCenters[i] = _tabRects[i].Center.X;
            x += _tabRects[i].Width + gap;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // Also bails out when the captions no longer match the last arrange, so a stale cell is
        // never indexed.
        if (_tabs.Count == 0 || _tabRects.Length != _tabs.Count)
        {
            return;
        }

        var context = painter.Context;
        float appear = Visual.Appear;
        float focus = Visual.Focus;

        // Plate: translucent ink, and a 1-unit keyline ramping from the
        // theme's border toward the accent with focus.
        painter.FillRect(Bounds, UiPalette.Fade(UiPalette.Ink.WithAlpha((byte)0x99), appear), UiBlend.AlphaBlend);
        painter.StrokeRect(Bounds, context.Px(1f), UiPalette.Fade(Interpolate.Lerp(Theme.Border, UiPalette.AccentAt(0.45f), focus), appear), UiBlend.AlphaBlend);

        UiRect cell = _tabRects[_selected];
        // Same first-show snap as OnUpdate, for a draw that arrives before any update has run.
        if (_indicatorWidth.Value <= 0f)
        {
            _indicator.SnapTo(cell.X);
            _indicatorWidth.SnapTo(cell.Width);
        }

        // The glided indicator - the selected span, in the accent.
        painter.FillRect(
            new UiRect(_indicator.Value, cell.Y, _indicatorWidth.Value, cell.Height),
            UiPalette.Fade(_hovered == _selected ? Theme.AccentHover : Theme.Accent, appear),
            UiBlend.AlphaBlend);

        // Captions: each blends from its resting colour to the on-accent colour
        // by how much of its cell the indicator currently covers.
        float captionSize = context.Px(CaptionSize);
        for (int i = 0; i < _tabs.Count; i++)
        {
            UiRect rect = _tabRects[i];
            // Overlap of the indicator span with this cell; e.g. cell 100..200 and indicator
            // 150..260 gives 50, so under is 0.5.
            float reach = MathF.Max(0f, MathF.Min(rect.Right, _indicator.Value + _indicatorWidth.Value) - MathF.Max(rect.X, _indicator.Value));
            float under = rect.Width <= 0f ? 0f : Math.Clamp(reach / rect.Width, 0f, 1f);

            // A hovered caption rests at bright instead of tertiary; under the
            // indicator the on-accent colour wins.
            Bgra32 ink = Interpolate.Lerp(_hovered == i ? Theme.TextBright : UiPalette.TextTertiary, Theme.OnAccent, under);
            string caption = Upper(_tabs[i]);
            painter.DrawLabel(
                Theme.Heading,
                caption.AsSpan(),
                new UiVec2(rect.X + (rect.Width - _tabWidths[i]) * 0.5f, UiRowStyle.CapsCenterY(Theme.Heading, captionSize, rect)),
                captionSize,
                UiPalette.Fade(ink, appear),
                Theme.LabelTracking);
        }
    }

    /// <summary>
    /// The captions' em-size in <em>design</em> units - the strip's own size,
    /// or <see cref="UiTheme.LabelTextSize"/> when it leaves that unset.
    /// </summary>
    private float CaptionSize => TextSize > 0f ? TextSize : Theme.LabelTextSize;

    /// <summary>
    /// The cached upper-case form of a caption - the same string
    /// <c>ToUpperInvariant</c> returns, computed once per distinct caption.
    /// </summary>
    private string Upper(string caption)
    {
        // Entries are never removed, so each distinct caption ever drawn stays cached for the
        // strip's lifetime.
        if (!_upper.TryGetValue(caption, out string? upper))
        {
            upper = caption.ToUpperInvariant();
            _upper[caption] = upper;
        }

        return upper;
    }
}
