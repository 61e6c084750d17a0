using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// Script text, edited as text: several lines in the monospaced face, each coloured by
/// <see cref="Highlight"/>, numbered down the side, with the line a parser complained about
/// marked. The same caret, selection and clipboard chords as a <see cref="TextField"/>, plus the
/// keys that only make sense over lines — up and down, a new line that keeps the indent, a tab.
/// </summary>
/// <remarks>
/// <para>Setting <see cref="Text"/> replaces the text without raising
/// <see cref="TextChanged"/>: only an edit made here is reported, so a panel that both shows and
/// saves the text never hears its own write back.</para>
/// <para>Line endings are kept as <c>\n</c> whatever was set; a tab is drawn to the next stop of
/// four columns.</para>
/// </remarks>
public sealed class CodeEditor : EditorElement
{
    private const float BlinkPeriod = 0.53f;
    private const int TabStop = 4;

    private readonly ScrollModel _scroll = new();
    private string _text = string.Empty;
    private List<int> _starts = [0];
    private int _caret;
    private int _anchor;
    /// <summary>The column up and down aim for, kept across short lines; null after any other move.</summary>
    private int? _wantedColumn;
    private float _scrollX;
    private bool _revealCaret;
    private bool _caretShown = true;
    private float _blink;

    public CodeEditor(EditorTheme theme)
        : base(theme)
    {
    }

    /// <summary>Raised after every edit typed, pasted or cut here.</summary>
    public event Action? TextChanged;

    /// <summary>The coloured runs of one line; null draws every line in the text colour.</summary>
    public Func<string, IReadOnlyList<CodeSpan>>? Highlight { get; set; }

    /// <summary>Whether the text can only be read, selected and copied.</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>The line, from 0, drawn as the one in error; null for none.</summary>
    public int? ErrorLine { get; set; }

    /// <summary>The whole text, its lines joined by <c>\n</c>. Setting it puts the caret at the start.</summary>
    public string Text
    {
        get => _text;
        set
        {
            var next = (value ?? string.Empty).ReplaceLineEndings("\n");
            if (next == _text)
            {
                return;
            }

            _text = next;
            Split();
            _caret = 0;
            _anchor = 0;
            _wantedColumn = null;
            _scroll.Offset = 0;
            _scrollX = 0;
        }
    }

    /// <summary>How many lines the text has; an empty text is one empty line.</summary>
    public int LineCount => _starts.Count;

    /// <summary>The caret's line, from 0.</summary>
    public int CaretLine => LineOf(_caret);

    /// <summary>The caret's column, from 0, counting characters rather than tab stops.</summary>
    public int CaretColumn => _caret - _starts[CaretLine];

    public override bool Focusable => true;
    public override bool AcceptsText => !IsReadOnly;
    public override EditorCursor Cursor => EditorCursor.Text;

    /// <summary>Puts the caret at <paramref name="line"/> and <paramref name="column"/>, both from
    /// 0 and held inside the text, and scrolls it into view.</summary>
    public void GoTo(int line, int column)
    {
        line = Math.Clamp(line, 0, LineCount - 1);
        MoveTo(_starts[line] + Math.Clamp(column, 0, LineLength(line)), extend: false);
    }

    private UiFont Font => Theme.MonoFont;

    private float LineHeight => MathF.Ceiling(Font.LineHeight(Theme.TextSize)) + Theme.Px(2);

    private float CharWidth => MathF.Max(1f, Font.MeasureWidth("M".AsSpan(), Theme.TextSize));

    private float GutterWidth =>
        CharWidth * Math.Max(3, LineCount.ToString(CultureInfo.InvariantCulture).Length) + Theme.Px(16);

    /// <summary>Where the lines are drawn: inside the frame, right of the numbers.</summary>
    private UiRect TextArea
    {
        get
        {
            var inner = Bounds.Deflate(new Thickness(Theme.Px(1)));
            var left = inner.X + GutterWidth;
            return UiRect.FromEdges(left, inner.Y + Theme.Px(2), MathF.Max(left, inner.Right - Theme.Px(10)), MathF.Max(inner.Y, inner.Bottom - Theme.Px(2)));
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(320),
            float.IsFinite(available.Y) ? available.Y : LineHeight * Math.Clamp(LineCount, 3, 20));

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button != PointerButton.Primary)
        {
            return false;
        }

        if (_scroll.TryGrab(Theme, Bounds, e.Position))
        {
            return true;
        }

        var index = IndexAt(e.Position);
        switch (e.ClickCount)
        {
            case 2:
                MoveTo(index, extend: false);
                SelectWord();
                break;
            case >= 3:
                // A third click takes the whole line, its ending included.
                var line = LineOf(index);
                _anchor = _starts[line];
                _caret = line + 1 < LineCount ? _starts[line + 1] : _text.Length;
                break;
            default:
                MoveTo(index, e.Shift);
                break;
        }

        ShowCaret();
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_scroll.FollowGrab(Theme, Bounds, e.Position))
        {
            return;
        }

        // Only a single click drags a selection; a word or a line picked stays picked.
        if (IsCapturing && e.ClickCount == 1)
        {
            MoveTo(IndexAt(e.Position), extend: true);
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e) => _scroll.ReleaseGrab();

    protected internal override void OnCaptureLost() => _scroll.ReleaseGrab();

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        if ((modifiers & KeyModifiers.Shift) != 0)
        {
            var before = _scrollX;
            _scrollX = MathF.Max(0, _scrollX - notches * CharWidth * 8);
            return _scrollX != before;
        }

        return _scroll.Wheel(notches, LineHeight * 3);
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        var shift = e.Shift;
        var control = e.Control;
        switch (e.Key)
        {
            case KeyCode.Up:
            case KeyCode.Down:
            {
                var line = CaretLine + (e.Key == KeyCode.Up ? -1 : 1);
                var column = _wantedColumn ?? VisualColumn(CaretLine, CaretColumn);
                if (line < 0)
                {
                    MoveTo(0, shift);
                }
                else if (line >= LineCount)
                {
                    MoveTo(_text.Length, shift);
                }
                else
                {
                    MoveTo(_starts[line] + ColumnAtVisual(line, column), shift);
                }

                _wantedColumn = column;
                return true;
            }

            case KeyCode.PageUp:
            case KeyCode.PageDown:
            {
                var page = Math.Max(1, (int)(TextArea.Height / LineHeight) - 1);
                var line = Math.Clamp(CaretLine + (e.Key == KeyCode.PageUp ? -page : page), 0, LineCount - 1);
                var column = _wantedColumn ?? VisualColumn(CaretLine, CaretColumn);
                MoveTo(_starts[line] + ColumnAtVisual(line, column), shift);
                _wantedColumn = column;
                return true;
            }

            case KeyCode.Home:
            {
                if (control)
                {
                    MoveTo(0, shift);
                    return true;
                }

                // Home goes to the first character past the indent, and from there to the very
                // start of the line.
                var line = CaretLine;
                var indent = _starts[line];
                while (indent < _starts[line] + LineLength(line) && _text[indent] is ' ' or '\t')
                {
                    indent++;
                }

                MoveTo(_caret == indent ? _starts[line] : indent, shift);
                return true;
            }

            case KeyCode.End:
                MoveTo(control ? _text.Length : _starts[CaretLine] + LineLength(CaretLine), shift);
                return true;

            case KeyCode.LeftArrow:
            case KeyCode.RightArrow:
            {
                var direction = e.Key == KeyCode.LeftArrow ? -1 : 1;
                if (!shift && HasSelection && !control)
                {
                    MoveTo(direction < 0 ? SelectionStart : SelectionEnd, extend: false);
                }
                else
                {
                    MoveTo(control ? WordStep(_caret, direction) : _caret + direction, shift);
                }

                return true;
            }

            case KeyCode.A when control:
                _anchor = 0;
                _caret = _text.Length;
                return true;

            case KeyCode.C when control:
                if (HasSelection && Root?.Clipboard is { } copy)
                {
                    copy.Text = SelectedText;
                }

                return true;
        }

        if (IsReadOnly)
        {
            return false;
        }

        switch (e.Key)
        {
            case KeyCode.X when control:
                if (HasSelection && Root?.Clipboard is { } cut)
                {
                    cut.Text = SelectedText;
                    Replace(string.Empty);
                }

                return true;

            case KeyCode.V when control:
                if (Root?.Clipboard is { Text: { Length: > 0 } pasted })
                {
                    Replace(pasted.ReplaceLineEndings("\n"));
                }

                return true;

            case KeyCode.Enter:
            case KeyCode.NumPadEnter:
            {
                // A new line starts with the indent of the one it breaks.
                var start = _starts[CaretLine];
                var end = start;
                while (end < _caret && _text[end] is ' ' or '\t')
                {
                    end++;
                }

                Replace("\n" + _text[start..end]);
                return true;
            }

            case KeyCode.Tab:
                Replace("\t");
                return true;

            case KeyCode.Backspace:
                if (!HasSelection)
                {
                    if (_caret == 0)
                    {
                        return true;
                    }

                    _anchor = control ? WordStep(_caret, -1) : _caret - 1;
                }

                Replace(string.Empty);
                return true;

            case KeyCode.Delete:
                if (!HasSelection)
                {
                    if (_caret == _text.Length)
                    {
                        return true;
                    }

                    _anchor = control ? WordStep(_caret, 1) : _caret + 1;
                }

                Replace(string.Empty);
                return true;
        }

        return false;
    }

    protected internal override bool OnText(char character)
    {
        if (IsReadOnly || !TextEditKeys.IsPrintable(character))
        {
            return false;
        }

        Replace(character.ToString());
        return true;
    }

    protected internal override void OnFocusChanged(bool focused)
    {
        if (focused)
        {
            ShowCaret();
        }
        else
        {
            _anchor = _caret;
        }
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        _blink += elapsedSeconds;
        if (_blink >= BlinkPeriod)
        {
            // Subtracting the period keeps the blink steady over uneven frames.
            _blink -= BlinkPeriod;
            _caretShown = !_caretShown;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        if (Bounds.Width <= 0f || Bounds.Height <= 0f)
        {
            return;
        }

        var border = ErrorLine is not null ? Theme.Error : IsFocused ? Theme.Accent : Theme.Border;
        EditorDraw.Frame(painter, Theme, Bounds, Theme.Input, border);

        var area = TextArea;
        var font = Font;
        var size = Theme.TextSize;
        var lineHeight = LineHeight;
        var charWidth = CharWidth;
        _scroll.Measure(LineCount * lineHeight, area.Height);
        if (_revealCaret)
        {
            _revealCaret = false;
            _scroll.Reveal(CaretLine * lineHeight, lineHeight);
            var x = VisualColumn(CaretLine, CaretColumn) * charWidth;
            if (x - _scrollX > area.Width - charWidth * 2)
            {
                _scrollX = x - area.Width + charWidth * 2;
            }
            else if (x - _scrollX < 0)
            {
                _scrollX = MathF.Max(0, x - charWidth * 4);
            }
        }

        var first = Math.Max(0, (int)(_scroll.Offset / lineHeight));
        var last = Math.Min(LineCount - 1, (int)((_scroll.Offset + area.Height) / lineHeight));
        var gutter = UiRect.FromEdges(Bounds.X + Theme.Px(1), area.Y, area.X - Theme.Px(6), area.Bottom);
        var (selectionStart, selectionEnd) = (SelectionStart, SelectionEnd);

        painter.PushClip(UiRect.FromEdges(Bounds.X, area.Y, area.Right, area.Bottom));
        for (var line = first; line <= last; line++)
        {
            var top = area.Y + line * lineHeight - _scroll.Offset;
            if (line == ErrorLine)
            {
                painter.FillRect(new UiRect(Bounds.X + Theme.Px(1), top, area.Right - Bounds.X - Theme.Px(1), lineHeight), Theme.Error.WithAlpha(48));
            }

            var number = (line + 1).ToString(CultureInfo.InvariantCulture);
            var numberX = gutter.Right - font.MeasureWidth(number.AsSpan(), size);
            painter.DrawText(font, number.AsSpan(), new UiVec2(MathF.Round(numberX), top), size,
                line == CaretLine && IsFocused ? Theme.TextMuted : Theme.TextDisabled);
        }

        painter.PopClip();

        painter.PushClip(area);
        for (var line = first; line <= last; line++)
        {
            var top = area.Y + line * lineHeight - _scroll.Offset;
            var start = _starts[line];
            var length = LineLength(line);
            var left = area.X - _scrollX;

            // The selection covers its part of the line, and one column past its end where it
            // runs on into the next line.
            if (selectionEnd > selectionStart && selectionStart <= start + length && selectionEnd >= start)
            {
                var from = Math.Max(selectionStart, start) - start;
                var to = Math.Min(selectionEnd, start + length) - start;
                var trailing = selectionEnd > start + length ? 1 : 0;
                var x0 = left + VisualColumn(line, from) * charWidth;
                var x1 = left + (VisualColumn(line, to) + trailing) * charWidth;
                painter.FillRect(new UiRect(x0, top, MathF.Max(0, x1 - x0), lineHeight), Theme.Selection);
            }

            DrawLine(painter, line, left, top);

            if (IsFocused && _caretShown && line == CaretLine)
            {
                var caretX = MathF.Round(left + VisualColumn(line, CaretColumn) * charWidth);
                painter.FillRect(new UiRect(caretX, top, Theme.Hairline, lineHeight), Theme.Text);
            }
        }

        painter.PopClip();
        _scroll.DrawVertical(painter, Theme, Bounds, IsPointerOver ? Root?.PointerPosition : null);
    }

    /// <summary>One line's characters in their colours: the highlighter's runs over the text colour.</summary>
    private void DrawLine(UiPainter painter, int line, float left, float top)
    {
        var length = LineLength(line);
        if (length == 0)
        {
            return;
        }

        var text = _text.Substring(_starts[line], length);
        var colours = new Bgra32[length];
        Array.Fill(colours, IsEnabled ? Theme.Text : Theme.TextDisabled);
        if (Highlight?.Invoke(text) is { } spans)
        {
            foreach (var span in spans)
            {
                // Runs past the line's end are cut to it, so a careless highlighter cannot throw here.
                var from = Math.Clamp(span.Start, 0, length);
                var to = Math.Clamp(span.Start + span.Length, from, length);
                colours.AsSpan(from, to - from).Fill(span.Colour);
            }
        }

        // Drawn in runs of one colour, split at tabs so each run starts at its own column.
        var run = 0;
        for (var i = 1; i <= length; i++)
        {
            if (i < length && colours[i] == colours[run] && text[i] != '\t' && text[i - 1] != '\t')
            {
                continue;
            }

            if (text[run] != '\t')
            {
                var x = left + VisualColumn(line, run) * CharWidth;
                painter.DrawText(Font, text.AsSpan(run, i - run), new UiVec2(MathF.Round(x), top), Theme.TextSize, colours[run]);
            }

            run = i;
        }
    }

    private bool HasSelection => _caret != _anchor;
    private int SelectionStart => Math.Min(_caret, _anchor);
    private int SelectionEnd => Math.Max(_caret, _anchor);
    private string SelectedText => _text[SelectionStart..SelectionEnd];

    /// <summary>The text between the caret and the anchor replaced by <paramref name="insert"/>,
    /// the caret after it, and the edit reported.</summary>
    private void Replace(string insert)
    {
        var start = SelectionStart;
        _text = string.Concat(_text.AsSpan(0, start), insert, _text.AsSpan(SelectionEnd));
        Split();
        _caret = start + insert.Length;
        _anchor = _caret;
        _wantedColumn = null;
        _revealCaret = true;
        ShowCaret();
        TextChanged?.Invoke();
    }

    private void MoveTo(int index, bool extend)
    {
        _caret = Math.Clamp(index, 0, _text.Length);
        if (!extend)
        {
            _anchor = _caret;
        }

        _wantedColumn = null;
        _revealCaret = true;
        ShowCaret();
    }

    private void SelectWord()
    {
        static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';
        var start = _caret;
        var end = _caret;
        while (start > 0 && IsWord(_text[start - 1]))
        {
            start--;
        }

        while (end < _text.Length && IsWord(_text[end]))
        {
            end++;
        }

        _anchor = start;
        _caret = end;
    }

    /// <summary>The index one word away: past any spaces, then past the word or the run of
    /// punctuation, never across a line break.</summary>
    private int WordStep(int from, int direction)
    {
        static int Kind(char c) => char.IsLetterOrDigit(c) || c == '_' ? 1 : c is ' ' or '\t' ? 0 : c == '\n' ? 3 : 2;
        var i = from;
        if (direction < 0)
        {
            while (i > 0 && Kind(_text[i - 1]) == 0)
            {
                i--;
            }

            if (i > 0)
            {
                var kind = Kind(_text[i - 1]);
                i--;
                while (kind != 3 && i > 0 && Kind(_text[i - 1]) == kind)
                {
                    i--;
                }
            }
        }
        else
        {
            while (i < _text.Length && Kind(_text[i]) == 0)
            {
                i++;
            }

            if (i < _text.Length)
            {
                var kind = Kind(_text[i]);
                i++;
                while (kind != 3 && i < _text.Length && Kind(_text[i]) == kind)
                {
                    i++;
                }
            }
        }

        return i;
    }

    /// <summary>The index under a point: its line by height, its column by the nearer side of the
    /// character.</summary>
    private int IndexAt(UiVec2 point)
    {
        var area = TextArea;
        var line = Math.Clamp((int)MathF.Floor((point.Y - area.Y + _scroll.Offset) / LineHeight), 0, LineCount - 1);
        var visual = (point.X - area.X + _scrollX) / CharWidth;
        return _starts[line] + ColumnAtVisual(line, (int)MathF.Round(MathF.Max(0, visual)));
    }

    /// <summary>The drawn column of the character at <paramref name="column"/>, tabs taken to their stops.</summary>
    private int VisualColumn(int line, int column)
    {
        var start = _starts[line];
        var visual = 0;
        for (var i = 0; i < column && i < LineLength(line); i++)
        {
            visual = _text[start + i] == '\t' ? (visual / TabStop + 1) * TabStop : visual + 1;
        }

        return visual;
    }

    /// <summary>The character column whose drawn column is nearest <paramref name="visual"/>
    /// without passing it, held to the line.</summary>
    private int ColumnAtVisual(int line, int visual)
    {
        var length = LineLength(line);
        for (var column = 0; column < length; column++)
        {
            if (VisualColumn(line, column + 1) > visual)
            {
                return column;
            }
        }

        return length;
    }

    private int LineLength(int line) =>
        (line + 1 < _starts.Count ? _starts[line + 1] - 1 : _text.Length) - _starts[line];

    private int LineOf(int index)
    {
        var found = _starts.BinarySearch(index);
        return found >= 0 ? found : ~found - 1;
    }

    /// <summary>Where each line starts, read again after the text changed.</summary>
    private void Split()
    {
        _starts = [0];
        for (var i = 0; i < _text.Length; i++)
        {
            if (_text[i] == '\n')
            {
                _starts.Add(i + 1);
            }
        }
    }

    /// <summary>A move or a keystroke restarts the blink visible, so the caret never vanishes while it moves.</summary>
    private void ShowCaret()
    {
        _blink = 0;
        _caretShown = true;
    }
}
