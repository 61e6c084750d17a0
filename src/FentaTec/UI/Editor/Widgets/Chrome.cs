using System;
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// The vertical scroll state of one pane: how far it is scrolled, how tall its
/// content and viewport are, and the scrollbar thumb that can be dragged.
/// </summary>
public sealed class ScrollModel
{
    /// <summary>
    /// NaN marks "not dragging"; IsDragging tests for it, so no separate flag can fall out of step
    /// with the grab point.
    /// </summary>
    private float _grabOffset = float.NaN;
    private float _grabPointer;

    private float _offset;
    public float Offset
    {
        get => _offset;
        set => _offset = Math.Clamp(value, 0, MaxOffset);
    }

    public float Content { get; set; }
    public float Viewport { get; set; }
    public float MaxOffset => MathF.Max(0, Content - Viewport);
    /// <summary>
    /// Half a unit of slack keeps a rounding difference between content and viewport from showing a
    /// scrollbar.
    /// </summary>
    public bool CanScroll => Content > Viewport + 0.5f;
    public bool IsDragging => !float.IsNaN(_grabOffset);

    public void Measure(float content, float viewport)
    {
        Content = content;
        Viewport = viewport;
        // Re-clamps after a resize; shrinking content or growing the viewport can leave the old
        // offset past the new end.
        Offset = Math.Min(Offset, MaxOffset);
    }

    /// <summary>Returns false at the end of travel, so the event can bubble.</summary>
    public bool Wheel(float notches, float step)
    {
        var before = Offset;
        // Positive notches scroll back toward the top. The setter clamps, so at either end the
        // offset stays the same and false is returned.
        Offset -= notches * step;
        return Offset != before;
    }

    public void Reveal(float start, float length)
    {
        // Scrolls the least needed to bring [start, start + length) into view; a span taller than
        // the viewport is aligned to its bottom edge, since the second branch is tested only when
        // the start is already visible.
        if (start < Offset)
        {
            Offset = start;
        }
        else if (start + length > Offset + Viewport)
        {
            Offset = start + length - Viewport;
        }
    }

    /// <summary>The rail along a pane's trailing edge — one place, so drawing
    /// and grabbing can never disagree about where it is.</summary>
    public static UiRect VerticalTrack(EditorTheme theme, UiRect view)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var width = theme.Px(10);
        return new UiRect(view.Right - width, view.Y, width, view.Height);
    }

    public UiRect Thumb(UiRect track)
    {
        // Thumb length is the visible share of the track, but never under 24 px (or the whole
        // track if shorter). Example: track 200, viewport 300, content 1200 gives 50; content
        // 12000 would give 5, so 24 is used.
        var length = MathF.Max(track.Height * (Viewport / MathF.Max(Content, 1f)), MathF.Min(24f, track.Height));
        var travel = track.Height - length;
        // With nothing to scroll the thumb sits at the top of the track rather than dividing by a
        // zero MaxOffset.
        var y = track.Y + (MaxOffset > 0 ? travel * (Offset / MaxOffset) : 0);
        return new UiRect(track.X, y, track.Width, length);
    }

    public void BeginDrag(UiRect track, float pointerY)
    {
        var thumb = Thumb(track);
        // A press on the rail outside the thumb pages by one viewport toward the pointer, then the
        // drag starts from the new offset.
        if (pointerY < thumb.Y || pointerY > thumb.Bottom)
        {
            Offset += (pointerY < thumb.Y ? -1 : 1) * Viewport;
        }

        _grabOffset = Offset;
        _grabPointer = pointerY;
    }

    public void Drag(UiRect track, float pointerY)
    {
        if (!IsDragging)
        {
            return;
        }

        var travel = track.Height - Thumb(track).Height;
        // When the thumb fills the track there is no travel, and dividing by it would give
        // infinity; the offset is left as it is.
        if (travel > 0)
        {
            // Pointer travel maps onto offset travel by MaxOffset / travel. Example: MaxOffset 900
            // over 150 px of travel moves 6 units per pixel. The Offset setter clamps the result,
            // so dragging past either end pins at 0 or MaxOffset.
            Offset = _grabOffset + (pointerY - _grabPointer) * (MaxOffset / travel);
        }
    }

    public void EndDrag() => _grabOffset = float.NaN;

    public void Draw(UiPainter painter, EditorTheme theme, UiRect track, bool hot)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        if (!CanScroll)
        {
            return;
        }

        // Drawn slim unless under the pointer or being dragged.  The track
        // stays at full width so it remains grabbable.
        var thumb = Thumb(track);
        var width = hot || IsDragging ? theme.Px(8) : theme.Px(4);
        var rim = new UiRect(track.Right - width - theme.Px(1), thumb.Y + theme.Px(1), width, thumb.Height - theme.Px(2));
        // Half the width as radius rounds the bar's ends fully.
        EditorDraw.Fill(painter, theme, rim, hot || IsDragging ? theme.BorderStrong : theme.Border, width * 0.5f);
    }

    public bool TryGrab(EditorTheme theme, UiRect view, UiVec2 point)
    {
        var rail = VerticalTrack(theme, view);
        if (!CanScroll || !rail.Contains(point))
        {
            return false;
        }

        BeginDrag(rail, point.Y);
        return true;
    }

    public bool FollowGrab(EditorTheme theme, UiRect view, UiVec2 point)
    {
        if (!IsDragging)
        {
            return false;
        }

        Drag(VerticalTrack(theme, view), point.Y);
        return true;
    }

    public bool ReleaseGrab()
    {
        // Reports whether a drag was in progress, so the caller can tell whether the release was
        // its own.
        var grabbed = IsDragging;
        EndDrag();
        return grabbed;
    }

    /// <summary>Draws the scrollbar on the pane's vertical track, highlighted
    /// when the pointer is over it.</summary>
    public void DrawVertical(UiPainter painter, EditorTheme theme, UiRect view, UiVec2? pointer) =>
        Draw(painter, theme, VerticalTrack(theme, view), pointer is { } point && VerticalTrack(theme, view).Contains(point));
}

/// <summary>A horizontal slider between <see cref="Minimum"/> and
/// <see cref="Maximum"/>, on a linear or logarithmic scale.  It reports every
/// change while dragging and flags the last one as final.</summary>
public sealed class Slider : EditorElement
{
    private bool _dragging;
    private double _value;

    public Slider(EditorTheme theme)
        : base(theme)
    {
    }

    public double Minimum { get; set; }
    public double Maximum { get; set; } = 1;
    public bool Logarithmic { get; set; }

    public event Action<double, bool>? ValueChanged;

    public double Value
    {
        get => _value;
        // Maximum below Minimum would make Math.Clamp throw, so the upper bound is raised to
        // Minimum in that case.
        set => _value = Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum));
    }

    public override EditorCursor Cursor => EditorCursor.Hand;
    public bool IsDragging => _dragging;

    private UiRect Track
    {
        get
        {
            var inset = Theme.Px(7);
            // The track is inset by the thumb's largest radius so the dot never draws past the
            // bounds; width is kept at least 1 so SetFrom never divides by zero.
            return new UiRect(Bounds.X + inset, Bounds.Center.Y - Theme.Px(2), MathF.Max(1, Bounds.Width - inset * 2), Theme.Px(4));
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(available.X, Theme.ControlHeight);

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button != PointerButton.Primary || !IsEnabled)
        {
            return false;
        }

        _dragging = true;
        SetFrom(e.Position.X, false);
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_dragging)
        {
            SetFrom(e.Position.X, false);
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        if (_dragging)
        {
            _dragging = false;
            SetFrom(e.Position.X, true);
        }
    }

    protected internal override void OnCaptureLost()
    {
        if (_dragging)
        {
            _dragging = false;
            // A lost capture still ends the drag with a final report, so listeners waiting for
            // final are never left hanging.
            ValueChanged?.Invoke(_value, true);
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        var track = Track;
        var thumb = track.X + track.Width * (float)Fraction(_value);
        EditorDraw.Fill(painter, Theme, track, Theme.Input, Theme.Px(2));
        EditorDraw.Fill(painter, Theme, new UiRect(track.X, track.Y, thumb - track.X, track.Height), IsEnabled ? Theme.Accent : Theme.TextDisabled, Theme.Px(2));
        var radius = Theme.Px(_dragging || IsPointerOver ? 7 : 6);
        painter.FillDot(new UiVec2(thumb, track.Center.Y), radius, IsEnabled ? Theme.Text : Theme.TextDisabled);
    }

    private double Fraction(double value)
    {
        if (Maximum <= Minimum)
        {
            return 0;
        }

        // The logarithmic scale only applies with a positive Minimum; otherwise the log is
        // undefined and the slider falls back to linear. Example: 1 to 100 puts 10 at fraction
        // 0.5.
        return Logarithmic && Minimum > 0
            ? Math.Log(value / Minimum) / Math.Log(Maximum / Minimum)
            : (value - Minimum) / (Maximum - Minimum);
    }

    private void SetFrom(float x, bool final)
    {
        var track = Track;
        var fraction = Math.Clamp((x - track.X) / track.Width, 0, 1);
        // Inverse of Fraction. Example: Minimum 1, Maximum 100, fraction 0.5 gives 10.
        var raw = Logarithmic && Minimum > 0
            ? Minimum * Math.Pow(Maximum / Minimum, fraction)
            : Minimum + (Maximum - Minimum) * fraction;
        // Clamping also covers rounding in Math.Pow landing just outside the range.
        _value = Math.Clamp(raw, Minimum, Math.Max(Minimum, Maximum));
        ValueChanged?.Invoke(_value, final);
    }
}

/// <summary>
/// A line of text.  One notion of caret, selection, clipboard and scrolling for
/// every field in the editor, so nothing reinvents text editing.
/// </summary>
/// <remarks>
/// <para>Built on <see cref="TextEditState"/>.  The field only adds what only a
/// widget knows: where it is, how it draws and what a commit is.</para>
/// <para>The displayed text is clipped to the field and scrolled under the
/// caret, so a long value never pushes past its own edge.</para>
/// <para>Edits are live via <see cref="TextChanged"/>, but the
/// <see cref="Committed"/> event fires only once the value makes sense — blur,
/// or Enter — so a half-typed value is never applied.</para>
/// </remarks>
public class TextField : EditorElement
{
    private const float BlinkPeriod = 0.53f;

    private readonly TextEditState _edit = new();
    private string _committed = string.Empty;
    private float _scroll;
    private bool _caretShown = true;
    private float _blink;

    public TextField(EditorTheme theme)
        : base(theme)
    {
    }

    public event Action<string>? TextChanged;
    public event Action<string>? Committed;

    /// <summary>What entering focus does with the existing text.  A field being
    /// read selects so it reads as one value; a numeric edit box turns it off,
    /// because there a click means "place the caret" — select-all there makes
    /// the first click (which brings the window forward) destroy the text.</summary>
    public bool SelectAllOnFocus { get; set; } = true;

    /// <summary>The committed value.  Setting it while the field is focused is
    /// ignored, so it never overwrites an edit in progress.</summary>
    public string Text
    {
        get => _edit.Text;
        set
        {
            var next = value ?? string.Empty;
            // Unchanged in both the edit and the committed copy means nothing to do; otherwise a
            // focused field keeps the user's edit and ignores the value.
            if (next == _edit.Text && next == _committed)
            {
                return;
            }

            if (!IsFocused)
            {
                _edit.SetText(next);
                _committed = next;
                _scroll = 0;
            }
        }
    }

    public string? Placeholder { get; set; }
    public bool Monospace { get; set; }
    public Func<string, bool>? Validate { get; set; }
    protected IUiClipboard? Clipboard => Root?.Clipboard;

    public override bool Focusable => true;
    public override bool AcceptsText => true;
    public override EditorCursor Cursor => EditorCursor.Text;

    protected TextEditState Edit => _edit;

    /// <summary>The area the text is drawn in, inside any border.</summary>
    protected virtual UiRect TextBox => Bounds.Deflate(new Thickness(Theme.Px(6), 0));

    private UiFont Font => Monospace ? Theme.MonoFont : Theme.Font;
    private bool IsValid => Validate?.Invoke(_edit.Text) ?? true;

    /// <summary>Reports the value now if an edit is pending — what Enter does.</summary>
    public void Commit()
    {
        // An invalid value is never reported; the field falls back to the last committed text
        // instead.
        if (!IsValid)
        {
            Revert();
            return;
        }

        // Committed fires only on a real change, so Enter twice or blur after Enter reports once.
        if (_edit.Text != _committed)
        {
            _committed = _edit.Text;
            Committed?.Invoke(_committed);
        }
    }

    /// <summary>
    /// Takes <paramref name="text"/> and makes it the committed value.
    /// </summary>
    /// <remarks>
    /// Sets the text and commits it in one step, even while the field is
    /// focused, so the value goes through the same validation and raises the
    /// same <see cref="Committed"/> event as a typed edit.
    /// </remarks>
    public void Accept(string text)
    {
        // Not guarded by focus, unlike the Text setter, so it replaces an edit in progress.
        _edit.SetText(text ?? string.Empty);
        _scroll = 0;
        Commit();
    }

    /// <summary>Gives an uncommitted edit back — what Escape does.</summary>
    public void Revert()
    {
        if (_edit.Text != _committed)
        {
            _edit.SetText(_committed);
            TextChanged?.Invoke(_committed);
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(120), Theme.ControlHeight);

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button != PointerButton.Primary)
        {
            return false;
        }

        switch (e.ClickCount)
        {
            case 2:
                _edit.MoveTo(IndexAt(e.Position.X));
                _edit.SelectWord();
                break;
            case >= 3:
                // Three or more clicks grab the whole value.
                _edit.SelectAll();
                break;
            default:
                _edit.MoveTo(IndexAt(e.Position.X), e.Shift);
                break;
        }

        ShowCaret();
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        // Drag-selection only follows single clicks, so moving after a double or triple click
        // keeps the word or whole-value selection.
        if (IsCapturing && e.ClickCount == 1)
        {
            _edit.MoveTo(IndexAt(e.Position.X), true);
            ShowCaret();
        }
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        switch (e.Key)
        {
            case KeyCode.Enter or KeyCode.NumPadEnter:
                Commit();
                return true;
            // Escape is consumed only with something to revert; otherwise it passes on, for
            // example to close a dialog.
            case KeyCode.Escape when _edit.Text != _committed:
                Revert();
                return true;
        }

        if (!TextEditKeys.Apply(_edit, e.Key, e.Control, e.Shift, Clipboard, out var changed))
        {
            return false;
        }

        ShowCaret();
        if (changed)
        {
            TextChanged?.Invoke(_edit.Text);
        }

        return true;
    }

    protected internal override bool OnText(char character)
    {
        if (!TextEditKeys.IsPrintable(character) || !_edit.Insert(character.ToString()))
        {
            return false;
        }

        ShowCaret();
        TextChanged?.Invoke(_edit.Text);
        return true;
    }

    protected internal override void OnFocusChanged(bool focused)
    {
        if (focused)
        {
            if (SelectAllOnFocus)
            {
                _edit.SelectAll();
            }

            ShowCaret();
        }
        else
        {
            // Blur commits, then drops the selection and scroll so the unfocused field shows from
            // its start.
            Commit();
            _edit.ClearSelection();
            _scroll = 0;
        }
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        _blink += elapsedSeconds;
        if (_blink >= BlinkPeriod)
        {
            // Subtracting the period rather than zeroing keeps the blink rate steady when frames
            // are uneven.
            _blink -= BlinkPeriod;
            _caretShown = !_caretShown;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        var border = !IsValid
            ? Theme.Error
            : IsFocused ? Theme.Accent : IsPointerOver ? Theme.BorderStrong : Theme.Border;
        EditorDraw.Frame(painter, Theme, Bounds, Theme.Input, border);

        var text = TextBox;
        var font = Font;
        var size = Theme.TextSize;
        var baseline = MathF.Round(text.Y + (text.Height - font.LineHeight(size)) * 0.5f);

        if (IsFocused)
        {
            // Scroll is adjusted during drawing, after layout has fixed the text box width.
            KeepCaretVisible(font, size, text.Width);
        }
        else
        {
            _scroll = 0;
        }

        painter.PushClip(text);

        if (_edit.Text.Length == 0 && !IsFocused && Placeholder is not null)
        {
            painter.DrawText(font, Placeholder, new UiVec2(text.X, baseline), size, Theme.TextDisabled);
        }
        else
        {
            var left = text.X - _scroll;

            if (IsFocused && _edit.HasSelection)
            {
                var from = left + font.MeasureWidth(_edit.Text.AsSpan(0, _edit.SelectionStart), size);
                var to = left + font.MeasureWidth(_edit.Text.AsSpan(0, _edit.SelectionEnd), size);
                painter.FillRect(new UiRect(from, baseline, to - from, font.LineHeight(size)), Theme.Selection);
            }

            painter.DrawText(font, _edit.Text, new UiVec2(MathF.Round(left), baseline), size, IsEnabled ? Theme.Text : Theme.TextDisabled);

            if (IsFocused && _caretShown)
            {
                var caret = MathF.Round(left + font.MeasureWidth(_edit.Text.AsSpan(0, _edit.Caret), size));
                painter.FillRect(new UiRect(caret, baseline, Theme.Hairline, font.LineHeight(size)), Theme.Text);
            }
        }

        painter.PopClip();
    }

    /// <summary>The index at <paramref name="x"/>, in window coordinates,
    /// snapping to whichever side of a glyph the pointer was nearer.</summary>
    protected int IndexAt(float x)
    {
        var font = Font;
        var size = Theme.TextSize;
        var target = x - TextBox.X + _scroll;
        var text = _edit.Text;
        var previous = 0f;

        for (var i = 1; i <= text.Length; i++)
        {
            var measured = font.MeasureWidth(text.AsSpan(0, i), size);
            // Returns the earlier index when the pointer is left of the glyph's midpoint. Example:
            // glyph from 10 to 18, pointer at 13 gives the index before it, at 15 the one after.
            if (target < (previous + measured) * 0.5f)
            {
                return i - 1;
            }

            previous = measured;
        }

        return text.Length;
    }

    private void KeepCaretVisible(UiFont font, float size, float width)
    {
        var caret = font.MeasureWidth(_edit.Text.AsSpan(0, _edit.Caret), size);
        var margin = Theme.Px(4);

        // Keeps a small margin to the right of the caret so it is not drawn on the clipped edge.
        if (caret - _scroll > width - margin)
        {
            _scroll = caret - width + margin;
        }
        else if (caret - _scroll < 0)
        {
            // Scrolling back also leaves a margin to the caret's left, but never scrolls before
            // the start of the text.
            _scroll = MathF.Max(0, caret - margin);
        }
    }

    /// <summary>
    /// Typing or clicking restarts the blink visible, so the caret never disappears while it moves.
    /// </summary>
    private void ShowCaret()
    {
        _blink = 0;
        _caretShown = true;
    }
}

/// <summary>
/// What is needed to show a shelf of assets: which items there are, what each
/// is called, and how to picture and drag it.
/// </summary>
public sealed class TileSource<T> where T : class
{
    /// <summary>The items the shelf offers.</summary>
    public required Func<IReadOnlyList<T>> Items { get; init; }

    public required Func<T, string> Label { get; init; }

    /// <summary>An icon for a tile, for when there is no thumbnail to show.</summary>
    public Func<T, FentaTec.UI.Kit.KitIcon>? Icon { get; init; }

    /// <summary>A colour for the icon.  <see langword="null"/> leaves the
    /// icon's colour to the theme.</summary>
    public Func<T, FentaTec.Core.Graphics.Bgra32?>? IconTint { get; init; }

    /// <summary>The preview, and the preview's display size, or
    /// <see langword="null"/> when there is none.</summary>
    public Func<T, (FentaTec.UI.Drawing.UiImage Image, int Width, int Height)?>? Thumbnail { get; init; }

    /// <summary>The second line of a tile.</summary>
    public Func<T, string>? Detail { get; init; }

    public Func<T, FentaTec.UI.Editor.Input.DragDropData>? Drag { get; init; }
}
