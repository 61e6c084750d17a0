using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;

namespace GarnoVik.UI.Widgets;

/// <summary>
/// A vertical list the player scrolls and picks from - the weapon list, most
/// obviously.
/// </summary>
/// <remarks>
/// <para>
/// <b>It is virtualised, in the measure and in the paint.</b>
/// <see cref="UiElement.MeasureContent"/> asks for at most
/// <see cref="VisibleRows"/> rows, so the list costs a fixed amount of layout
/// whatever it holds, and <see cref="OnDraw"/> paints only the rows inside the
/// visible window, under a clip.
/// </para>
/// <para>
/// <b>It draws the scroll, not the contents.</b> The rows ease between
/// offsets on a <see cref="Spring"/>, the selection highlight glides to the row
/// it lands on, and the list scrolls the moment a change of selection would
/// leave it. There is no separate scroll method to call -
/// <c>SelectedIndex = nextWeapon</c> is the whole story.
/// </para>
/// <para>
/// <b>Row <i>n</i> sits at <c>Bounds.Y + n * RowHeight - scroll</c>.</b> The
/// row height is in design units, which is why the measure and
/// <see cref="OnDraw"/> both go through <c>Px</c>.
/// </para>
/// <para>
/// The highlight's strength follows the control's focus ramp, so it dims when
/// the list does not hold focus.
/// </para>
/// </remarks>
public class ListView : Control
{
    // =====================================================================
    // State
    // =====================================================================

    private readonly List<string> _items;
    /// <summary>
    /// Always inside 0..Count-1 while there are rows, and 0 on an empty list; only the
    /// SelectedIndex setter and SetItems write it.
    /// </summary>
    private int _selected;

    // The scroll is the spring; the highlight is a second one, aimed at the
    // selected row's top. Both start at zero, which is the top row.
    private readonly Spring _scroll = new(0f, 0.12f);
    private readonly Spring _highlight = new(0f, 0.1f);

    // -1 when the pointer is nowhere over a row.
    private int _hovered = -1;

    /// <summary>
    /// The height of one row, in <em>design</em> units. <c>Px</c> scales it to
    /// the canvas; everything the list measures and paints does, so
    /// <see cref="VisibleRows"/> rows is the same height at 1080p and at 4K.
    /// </summary>
    public float RowHeight { get; set; } = 34f;

    /// <summary>
    /// How many rows the list asks for in its measure at most - the control's
    /// natural height is this many rows, or fewer when <see cref="Items"/>
    /// holds fewer (never less than one). Default 8.
    /// </summary>
    public int VisibleRows { get; set; } = 8;

    /// <summary>
    /// Creates a list, optionally already filled. <paramref name="items"/> is
    /// copied, so the caller's list stays the caller's.
    /// </summary>
    public ListView(UiTheme theme, IEnumerable<string>? items = null)
        : base(theme)
    {
        // A private copy, so a caller mutating its own sequence afterwards cannot change the rows
        // under the selection.
        _items = items is null ? [] : items.ToList();
    }

    /// <summary>
    /// A row was committed - an activation, or a click landing on a row, which
    /// moves the selection there first. The argument is the row. Not raised on
    /// an empty list.
    /// </summary>
    public event Action<int>? ItemActivated;

    /// <summary>
    /// The selection moved.
    /// </summary>
    public event Action<int>? SelectionChanged;

    /// <summary>
    /// The rows, in order. Read-only: swap the set with <see cref="SetItems"/>
    /// so the selection can be clamped to hold.
    /// </summary>
    public IReadOnlyList<string> Items => _items;

    /// <summary>
    /// The selected row, <c>0</c> on an empty list, set and clamped to the
    /// rows there are. Setting it raises <see cref="SelectionChanged"/> and
    /// scrolls the selection into view.
    /// </summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // An empty list pins the selection to 0 without raising SelectionChanged, so handlers
            // never see an index into nothing.
            if (_items.Count == 0)
            {
                _selected = 0;
                return;
            }

            // Clamped before the equality test, so assigning 99 to a 5-row list already at row 4
            // is a no-op rather than a second event.
            int next = Math.Clamp(value, 0, _items.Count - 1);
            if (next == _selected)
            {
                return;
            }

            _selected = next;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>
    /// Replaces the rows and clamps the selection into the new set. The scroll
    /// clamps itself the next time the list is drawn.
    /// </summary>
    public void SetItems(IEnumerable<string> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        _items.Clear();
        _items.AddRange(items);
        // Assigned to the field directly, so swapping the rows never raises SelectionChanged even
        // when the clamp moves the selection.
        _selected = _items.Count > 0 ? Math.Clamp(_selected, 0, _items.Count - 1) : 0;
    }

    // =====================================================================
    // Input
    // =====================================================================

    /// <summary>
    /// Up/Down move the selection one row each and claim the step. At an end of
    /// the list the step falls through, so focus can leave the list.
    /// </summary>
    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            // The guards make an end of the list return false, leaving the step for focus
            // navigation instead of swallowing it.
            case NavDirection.Up when _selected > 0:
                SelectedIndex = _selected - 1;
                return true;
            case NavDirection.Down when _selected < _items.Count - 1:
                SelectedIndex = _selected + 1;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The row under <paramref name="point"/>, or <c>-1</c> - the single test
    /// behind hover and <see cref="ActivateAt"/>, so they never disagree about
    /// a row. It accounts for the current scroll offset.
    /// </summary>
    public int IndexAt(UiVec2 point)
    {
        float rowHeight = Context?.Px(RowHeight) ?? RowHeight;
        if (rowHeight <= 0f || !Bounds.Contains(point))
        {
            return -1;
        }

        // The offset is clamped the same way OnDraw clamps it, so the hit test matches the painted
        // rows. Example: rows 34 px high, scroll 50, pointer 20 px below the top gives floor(70 /
        // 34) = row 2.
        int index = (int)MathF.Floor((point.Y - Bounds.Y + Math.Clamp(_scroll.Value, 0f, MaxScrollPixels(rowHeight))) / rowHeight);
        // The area below the last row of a short list is inside Bounds but holds no row, so it
        // reports -1 too.
        return index >= 0 && index < _items.Count ? index : -1;
    }

    /// <summary>
    /// Moves the selection to the row under the point, if any, and activates.
    /// </summary>
    public override void ActivateAt(UiVec2 point)
    {
        int index = IndexAt(point);
        // A click between rows keeps the old selection but still activates it.
        if (index >= 0)
        {
            SelectedIndex = index;
        }

        Activate();
    }

    /// <summary>Tracks the row under the pointer for the hover tint.</summary>
    public override void PointerMoved(UiVec2 point)
    {
        _hovered = IndexAt(point);
    }

    /// <inheritdoc />
    protected override void OnPointerOverChanged(bool over)
    {
        if (!over)
        {
            _hovered = -1;
        }
    }

    /// <summary>
    /// Raises <see cref="ItemActivated"/> for the selected row, if there is one.
    /// </summary>
    protected override void OnActivate()
    {
        if (_items.Count > 0)
        {
            ItemActivated?.Invoke(_selected);
        }
    }

    /// <summary>The scroll's reach, in pixels, for a row height already scaled.</summary>
    private float MaxScrollPixels(float rowHeight) => MathF.Max(0f, _items.Count * rowHeight - Bounds.Height);

    // =====================================================================
    // Layout and drawing
    // =====================================================================

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Never fewer than one row, so an empty list keeps a height and stays clickable.
        float visible = Math.Min(VisibleRows, Math.Max(1, _items.Count));
        return new UiVec2(available.X, context.Px(RowHeight) * visible);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        _scroll.Update(elapsedSeconds);
        _highlight.Update(elapsedSeconds);
    }

    protected override void OnDraw(UiPainter painter)
    {
        float rowHeight = painter.Context.Px(RowHeight);
        float textSize = painter.Context.Px(Theme.BodyTextSize);

        // Where the selection stands in row space. The scroll keeps it on
        // screen - judged against where we are heading, so a selection sweep
        // carries the scroll along instead of trailing the highlight - and both
        // targets are clamped to the list's reach before they are read.
        float selectionTop = _selected * rowHeight;
        float selectionBottom = selectionTop + rowHeight;

        // Compared against the target rather than the eased value, so repeated steps keep moving
        // the scroll instead of lagging a frame behind.
        float headed = _scroll.Target;
        if (selectionTop < headed)
        {
            _scroll.Target = selectionTop;
        }
        else if (selectionBottom > headed + Bounds.Height)
        {
            // Scrolls just far enough that the selected row's bottom meets the window's bottom
            // edge.
            _scroll.Target = selectionBottom - Bounds.Height;
        }

        float maxScroll = MaxScrollPixels(rowHeight);
        // Clamped after the reveal adjustment, so a shrunken list or a tall window never targets a
        // scroll past the last row.
        _scroll.Target = Math.Clamp(_scroll.Target, 0f, maxScroll);
        // The drawn offset is clamped separately because the spring can overshoot or still be
        // easing from a range that no longer exists.
        float scroll = Math.Clamp(_scroll.Value, 0f, maxScroll);
        _highlight.Target = selectionTop;

        // The whole window is clipped: the part rows at either end are real
        // rows and must not be drawn outside the control.
        painter.PushClip(Bounds);

        // The keyboard cursor is the bar at the selected row, gliding on its
        // own spring. Its strength follows the focus ramp, never below half.
        if (_items.Count > 0 && CanFocus)
        {
            float highlightTop = Bounds.Y + _highlight.Value - scroll;
            painter.FillRect(
                new UiRect(Bounds.X, highlightTop, Bounds.Width, rowHeight),
                Theme.Selection.WithAlpha((byte)(Theme.Selection.A * MathF.Max(0.5f, Visual.Focus))),
                UiBlend.AlphaBlend);

            // The accent bar marks the row the Enter key will take, so it sits
            // on the focus ramp, not the hover one - otherwise merely pointing
            // at another row would read as having chosen it.
            painter.FillRect(
                new UiRect(Bounds.X, highlightTop, painter.Context.Px(3f), rowHeight),
                Theme.Accent.WithAlpha((byte)(255f * MathF.Max(0.5f, Visual.Focus))),
                UiBlend.AlphaBlend);
        }

        // The window: the rows the scroll can actually show. Row n sits at
        // Bounds.Y + n * rowHeight - scroll.
        float textInset = painter.Context.Px(10f);
        for (int index = 0; index < _items.Count; index++)
        {
            // Rows are walked from zero and culled, so painting cost grows with Count even though
            // only the visible ones draw.
            float rowTop = Bounds.Y + index * rowHeight - scroll;
            // Rows that only partly overlap the window still draw, leaving the clip to trim them.
            if (rowTop + rowHeight < Bounds.Y || rowTop > Bounds.Bottom)
            {
                continue; // off the scroll's edge - painting it would paint outside
            }

            bool isSelected = index == _selected;

            // Hover under the keyboard cursor: absent, because the selected row
            // already has the accent wash and a second tint under it reads as a
            // third state rather than the same one.
            if (index == _hovered && !isSelected)
            {
                painter.FillRect(
                    new UiRect(Bounds.X, rowTop, Bounds.Width, rowHeight),
                    Theme.FocusFill.WithAlpha((byte)(Theme.FocusFill.A * 0.5f)),
                    UiBlend.AlphaBlend);
            }

            // Disabled rows are dimmed; the selected row leans toward the
            // accent with focus, the hovered one lifts to the plain text colour.
            Bgra32 glyphs = !IsEnabled
                ? Theme.TextDisabled
                : isSelected
                    ? Interpolate.Lerp(Theme.Text, Theme.Accent, Visual.Focus)
                    : index == _hovered ? Theme.Text : Theme.TextMuted;

            // The text is centred vertically in its row.
            float glyphsBaseline = rowTop + (rowHeight - Theme.Body.LineHeight(textSize)) * 0.5f;

            painter.DrawText(
                Theme.Body,
                _items[index],
                new UiVec2(Bounds.X + textInset, glyphsBaseline),
                textSize,
                glyphs,
                UiBlend.AlphaBlend);
        }

        // Must pair with the PushClip above, or every later draw stays clipped to this list.
        painter.PopClip();
    }
}
