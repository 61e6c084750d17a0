using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// The mode selector — one connected strip of tabs, optionally inside a filled, stroked tray.
///
/// The selected tab is marked by a solid block filling its segment, and the caption under that
/// block inverts to the accent's foreground. The block travels between tabs on a spring rather
/// than jumping the instant the selection changes; <see cref="SlideFrom"/> chooses which tab its
/// first placement starts from.
/// </summary>
public class TabStrip : Control
{
    private readonly List<string> _tabs;
    private int _selected;
    /// <summary>
    /// This is used once: PlaceBlock clears it after the first placement.
    /// </summary>
    private int? _slideFrom;
    // A tab's note is laid out right after its caption, inside that tab's own segment.
    private const float NoteSize = 11f;
    private const float NoteGap = 12f;

    /// <summary>
    /// The indicator's place and width, travelling between tabs rather than jumping.
    /// </summary>
    private readonly Spring _indicator = new(0f, 0.08f);
    private readonly Spring _indicatorWidth = new(0f, 0.08f);
    /// <summary>
    /// This caches upper-cased captions by their original text, so measuring and drawing each frame
    /// do not allocate new strings.
    /// </summary>
    private readonly Dictionary<string, string> _upper = new(StringComparer.Ordinal);
    /// <summary>
    /// Here -1 means the pointer is over no tab.
    /// </summary>
    private int _hovered = -1;

    private UiRect[] _tabRects = [];
    // Measured once, in arrange, rather than re-measured in draw every frame.
    private float[] _tabCenters = [];
    private float[] _tabWidths = [];

    public float Spacing { get; set; } = 4f;

    /// <summary>Horizontal room inside each segment on either side of its label.</summary>
    public float TabPadding { get; set; } = 28f;

    /// <summary>How tall every segment is, regardless of whether it carries a note.</summary>
    public float SegmentHeight { get; set; } = 44f;

    /// <summary>
    /// Whether every segment sits inside one filled and stroked tray.
    /// </summary>
    public bool ShowTray { get; set; } = true;

    /// <summary>Raised only when the selected index actually changes.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>
    /// Each tab's own note, parallel to <see cref="Tabs"/>; an empty entry means that tab
    /// carries no note.
    /// </summary>
    public IReadOnlyList<string>? Notes { get; set; }

    /// <summary>Overrides the theme's label size when positive.</summary>
    public float TextSize { get; set; }

    /// <summary>
    /// Fills the available width, splitting it into equal-width segments instead of sizing each
    /// one to its own label.
    /// </summary>
    public bool Stretch { get; set; }

    private float CaptionTracking => Theme.Large ? 0.12f : Theme.LabelTracking;

    public TabStrip(UiTheme theme, IEnumerable<string> tabs)
        : base(theme)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        _tabs = tabs.ToList();
    }

    /// <summary>
    /// Makes the indicator's first placement start under <paramref name="index"/> rather than
    /// under the selected tab, so it slides from there. The selection itself is unchanged. An
    /// index outside the current <see cref="Tabs"/> is ignored.
    /// </summary>
    public void SlideFrom(int index)
    {
        if (index >= 0 && index < _tabs.Count)
        {
            _slideFrom = index;
        }
    }

    public IReadOnlyList<string> Tabs => _tabs;
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // With no tabs there is no valid index, and _selected stays 0.
            if (_tabs.Count == 0)
            {
                return;
            }

            // Out-of-range values clamp instead of throwing: 99 on three tabs selects index 2.
            int clamped = Math.Clamp(value, 0, _tabs.Count - 1);
            if (clamped == _selected)
            {
                return;
            }

            _selected = clamped;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>The segment one tab arranged into — for anything that needs its bounds back, e.g. a test.</summary>
    public UiRect RectOf(int index)
        => index >= 0 && index < _tabRects.Length ? _tabRects[index] : UiRect.Empty;

    /// <summary>Which tab a point lands in, or -1 — shared with <see cref="ActivateAt"/>.</summary>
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

    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            // No wrap-around: the first and last tabs are the ends of the row.
            case NavDirection.Left:
                // Returning false at an end leaves the direction unhandled, so focus navigation
                // can move on to a neighbour.
                if (_selected > 0)
                {
                    SelectedIndex--;
                    return true;
                }

                return false;
            case NavDirection.Right:
                if (_selected < _tabs.Count - 1)
                {
                    SelectedIndex++;
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Chooses whichever tab the pointer is over, same as an arrow key would've reached it.
    /// </summary>
    public override void ActivateAt(UiVec2 point)
    {
        int hit = IndexAt(point);
        if (hit >= 0)
        {
            SelectedIndex = hit;
        }

        // This runs even when the point hits no tab, so the strip is still activated.
        Activate();
    }

    public override void PointerMoved(UiVec2 point)
        => _hovered = IndexAt(point);

    protected override void OnPointerOverChanged(bool over)
    {
        if (!over)
        {
            _hovered = -1;
        }
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // Skipped until arrange has run once: before that the tab arrays are still empty.
        if (_selected < _tabCenters.Length)
        {
            PlaceBlock();
            // The spring is retargeted every frame, not only on selection change, so it follows
            // the rects again after a re-arrange such as a resize.
            _indicator.Target = _tabRects[_selected].X;
            _indicatorWidth.Target = _tabRects[_selected].Width;
        }

        _indicator.Update(elapsedSeconds);
        _indicatorWidth.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float captionSize = context.Px(CaptionSize);
        float spacing = context.Px(Spacing);
        float padding = context.Px(TabPadding);
        float width = spacing;
        for (int i = 0; i < _tabs.Count; i++)
        {
            float captionWidth = UiPainter.MeasureLabel(
                Theme.Heading,
                Upper(_tabs[i]).AsSpan(),
                captionSize,
                CaptionTracking);
            // The width runs spacing, then each segment and a spacing after it. With two tabs of
            // caption 60 and no notes at spacing 4 and padding 28: 4 + (116 + 4) × 2 = 244.
            width += captionWidth + NoteWidth(context, i) + (padding * 2f) + spacing;
        }

        return new UiVec2(
            Stretch && !float.IsPositiveInfinity(available.X) ? available.X : width,
            context.Px(SegmentHeight) + (spacing * 2f));
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float captionSize = context.Px(CaptionSize);
        float spacing = context.Px(Spacing);
        float padding = context.Px(TabPadding);
        float height = context.Px(SegmentHeight);

        _tabRects = new UiRect[_tabs.Count];
        _tabCenters = new float[_tabs.Count];
        _tabWidths = new float[_tabs.Count];
        float x = contentRect.X + spacing;
        for (int i = 0; i < _tabs.Count; i++)
        {
            float captionWidth = UiPainter.MeasureLabel(
                Theme.Heading,
                Upper(_tabs[i]).AsSpan(),
                captionSize,
                CaptionTracking);
            float width = captionWidth + NoteWidth(context, i);
            // _tabWidths keeps the caption-plus-note width without padding, which draw uses to
            // centre the label; Stretch leaves it unchanged.
            _tabWidths[i] = width;
            _tabRects[i] = new UiRect(
                x,
                contentRect.Y + spacing,
                width + (padding * 2f),
                height);
            _tabCenters[i] = _tabRects[i].Center.X;
            x += _tabRects[i].Width + spacing;
        }

        // Stretch replaces the content-sized segments above with equal shares of the content
        // width.
        if (Stretch && _tabs.Count > 0)
        {
            // Each share is the width left after the gaps, with one gap per tab plus one. For 300
            // wide, three tabs and spacing 4: (300 - 16) / 3 ≈ 94.67.
            float each = (contentRect.Width - spacing * (_tabs.Count + 1)) / _tabs.Count;
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabRects[i] = new UiRect(
                    contentRect.X + spacing + (i * (each + spacing)),
                    contentRect.Y + spacing,
                    each,
                    height);
                _tabCenters[i] = _tabRects[i].Center.X;
            }
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // This skips drawing until arrange has produced rects for the current tab list, so
        // _tabRects[_selected] below stays in range.
        if (_tabs.Count == 0 || _tabRects.Length != _tabs.Count)
        {
            return;
        }

        LayoutContext context = painter.Context;
        float appear = Visual.Appear;
        float focus = Visual.Focus;

        if (ShowTray)
        {
            // A translucent ink fill behind all the segments.
            painter.FillRect(
                Bounds,
                UiPalette.Fade(
                    UiPalette.Ink.WithAlpha(Theme.Large ? (byte)140 : (byte)153),
                    appear));

            // The tray's border brightens towards the accent as the strip takes focus.
            Bgra32 resting = Theme.Large ? UiPalette.White(0.28f) : Theme.Border;
            painter.StrokeRect(
                Bounds,
                context.Px(Theme.Large && focus > 0.5f ? 2f : 1f),
                UiPalette.Fade(
                    Interpolate.Lerp(resting,
                        Theme.Large ? Theme.AccentHover : UiPalette.AccentAt(0.45f), focus),
                    appear));
        }

        UiRect selected = _tabRects[_selected];
        // Placed without animation the first time there is anything to draw, so the indicator
        // does not slide in from the left edge.
        PlaceBlock();

        // The indicator block fills the segment it is travelling through.
        painter.FillRect(
            new UiRect(_indicator.Value, selected.Y, _indicatorWidth.Value, selected.Height),
            UiPalette.Fade(
                Theme.Large
                    ? Theme.Text
                    : _hovered == _selected ? Theme.AccentHover : Theme.Accent,
                appear));

        float captionSize = context.Px(CaptionSize);
        for (int i = 0; i < _tabs.Count; i++)
        {
            UiRect tab = _tabRects[i];
            // How much of this tab's width the travelling indicator currently covers drives the
            // inversion, so the caption flips as the block passes rather than snapping afterwards.
            float overlap = MathF.Max(0f,
                MathF.Min(tab.Right, _indicator.Value + _indicatorWidth.Value) - MathF.Max(tab.X, _indicator.Value));
            // A zero-width tab would divide by zero, so it counts as uncovered.
            float under = tab.Width <= 0f ? 0f : Math.Clamp(overlap / tab.Width, 0f, 1f);
            Bgra32 color = Interpolate.Lerp(
                _hovered == i
                    ? Theme.TextBright
                    : Theme.Large ? Theme.TextSecondary : UiPalette.TextTertiary,
                Theme.OnAccent,
                under);
            string caption = Upper(_tabs[i]);
            // Centred on the capitals rather than the line box, since an all-caps caption has no
            // descenders.
            UiVec2 pen = painter.DrawLabel(
                Theme.Heading,
                caption.AsSpan(),
                new UiVec2(
                    tab.X + ((tab.Width - _tabWidths[i]) * 0.5f),
                    UiRowStyle.CapsCenterY(Theme.Heading, captionSize, tab)),
                captionSize,
                UiPalette.Fade(color, appear),
                CaptionTracking);

            string? note = NoteOf(i);
            if (note != null)
            {
                // The note follows the caption inside the same segment.
                float noteSize = context.Px(NoteSize);
                Bgra32 noteColor = Interpolate.Lerp(UiPalette.TextTertiary, Theme.OnAccent, under);
                painter.DrawLabel(
                    Theme.Mono,
                    note.AsSpan(),
                    new UiVec2(
                        pen.X + context.Px(NoteGap),
                        UiRowStyle.CapsCenterY(Theme.Mono, noteSize, tab)),
                    noteSize,
                    UiPalette.Fade(noteColor, appear * 0.85f),
                    0.12f);
            }
        }
    }

    /// <summary>
    /// Snaps the indicator into place the first time it has no width yet — a fresh spring starts
    /// at 0, which would otherwise slide it in from the left edge. It starts under the
    /// <see cref="SlideFrom"/> tab when one was set, otherwise under the selected tab.
    /// </summary>
    private void PlaceBlock()
    {
        if (_indicatorWidth.Value > 0f)
        {
            return;
        }

        // A SlideFrom index can become stale if the rects shrink, so it is checked against them,
        // falling back to the selected tab.
        UiRect start = _tabRects[_slideFrom is { } from && from < _tabRects.Length ? from : _selected];
        _indicator.SnapTo(start.X);
        _indicatorWidth.SnapTo(start.Width);
        _slideFrom = null;
    }

    private float CaptionSize => TextSize > 0f ? TextSize : Theme.LabelTextSize;

    private string? NoteOf(int index)
    {
        IReadOnlyList<string>? notes = Notes;
        // A missing, short or empty notes entry means no note, so Notes may be shorter than Tabs.
        return notes == null || index >= notes.Count || notes[index].Length <= 0 ? null : notes[index];
    }

    private float NoteWidth(LayoutContext context, int index)
    {
        string? note = NoteOf(index);
        // A note adds its gap and width; a tab without one adds nothing, not even the gap.
        return note == null
            ? 0f
            : context.Px(NoteGap)
                + UiPainter.MeasureLabel(Theme.Mono, note.AsSpan(), context.Px(NoteSize), 0.12f);
    }

    private string Upper(string caption)
    {
        if (!_upper.TryGetValue(caption, out string? upper))
        {
            upper = caption.ToUpperInvariant();
            _upper[caption] = upper;
        }

        return upper;
    }
}
