using System;
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The console's content surface: the severity filter and the find field along the top,
/// a virtualised log filling the middle behind a slim scroll track, and the Source-style
/// highlighted input line with its suggestions dropdown across the bottom.
/// </summary>
/// <remarks>
/// Paints in display space; mouse points arrive there too.
/// </remarks>
public sealed class ConsoleBody : UiElement
{
    /// <summary>
    /// The order here is the order of the toggles drawn in the filter bar and of the indices
    /// SeverityAt maps.
    /// </summary>
    private static readonly ConsoleSeverity[] FilterableSeverities =
    {
        ConsoleSeverity.Output,
        ConsoleSeverity.Notice,
        ConsoleSeverity.Warning,
        ConsoleSeverity.Error,
    };

    private readonly ConsoleModel _model;
    private readonly DevConsoleTheme _theme;
    private readonly VirtualListView _log;
    private readonly List<UiRect> _toggles = new();
    private readonly LogSelection _selection = new();
    /// <summary>
    /// This is one shared scratch buffer, reused by every composition, so each caller must finish
    /// with the composed text before composing the next line.
    /// </summary>
    private readonly char[] _rowScratch = new char[1024];

    /// <summary>The prompt's blink state, advanced by the app on its own clock.</summary>
    public bool CaretVisible { get; set; } = true;

    /// <summary>The filter bar's find edit.</summary>
    public TextEditState FindEdit { get; } = new();

    /// <param name="model">The console model this surface draws and feeds.</param>
    /// <param name="theme">The shared console theme.</param>
    public ConsoleBody(ConsoleModel model, DevConsoleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(theme);
        _model = model;
        _theme = theme;

        // New lines keep the view on the latest output, and short logs sit against the prompt
        // rather than the filter bar.
        _log = new VirtualListView(theme.Ui) { StickToEnd = true, AnchorToBottom = true, ShowScrollBar = true };
        _log.DrawRow = DrawLogRow;
        AddChild(_log);
    }

    /// <summary>The virtualised log, for the app to pull after positioning.</summary>
    public VirtualListView Log => _log;

    /// <summary>True while the find edit holds the text the user is typing.</summary>
    public bool FindFocused { get; set; }

    /// <summary>The severity toggles' rects, for the app's hit testing.</summary>
    public IReadOnlyList<UiRect> SeverityToggles => _toggles;

    /// <summary>The find edit's rect.</summary>
    public UiRect FindRect { get; private set; }

    /// <summary>The app's shared surfaces.</summary>
    public UiSurfaces? Surfaces { get; set; }

    /// <summary>Log rows that fit the live log area.</summary>
    public int VisibleLines => Math.Max(1, (int)(_log.Bounds.Height / MathF.Max(1f, _theme.LineHeight)));

    /// <summary>The rect of the last-drawn suggestions dropdown, for hit testing.</summary>
    ///
    /// <remarks>
    /// Zero when none is shown — the body sits above the field, so the app captures it
    /// during drawing for the mouse routing that runs before the next frame.
    /// </remarks>
    public UiRect DropdownRect { get; private set; }

    /// <summary>The display-space selection over the log's visible lines.</summary>
    public LogSelection Selection => _selection;

    /// <summary>True while a thumb drag is in flight.</summary>
    public bool IsScrollDragging { get; private set; }

    /// <summary>
    /// Begins a slim-scroll-track thumb drag at <paramref name="point"/>.
    /// </summary>
    /// <returns><see langword="true"/> when the point was on the track.</returns>
    public bool BeginScrollDrag(UiVec2 point)
    {
        // A drag only begins when there is something to scroll; otherwise the press falls through
        // to other handlers.
        if (!_log.HasOverflow || !_log.TrackBounds.Contains(point))
        {
            return false;
        }

        IsScrollDragging = true;
        // Applying the first drag point at once lets a press on the track jump the thumb there.
        DragScroll(point);
        return true;
    }

    /// <summary>Continues a thumb drag, syncing the shared scroll model rows-wise.</summary>
    public void DragScroll(UiVec2 point)
    {
        if (!IsScrollDragging)
        {
            return;
        }

        _log.ScrollToThumb(point.Y);
        float rowHeight = MathF.Max(1f, _log.RowHeight);
        // The widget scrolls in pixels from the top, while the model counts whole rows back from
        // the end. With MaxScroll 400, offset 250 and 20px rows, this gives round(150 / 20) = 8
        // rows.
        int fromEnd = (int)MathF.Round((_log.MaxScroll - _log.ScrollOffset) / rowHeight);
        _model.ScrollOffset = Math.Max(0, fromEnd);
    }

    /// <summary>Ends the thumb drag.</summary>
    public void EndScrollDrag()
    {
        IsScrollDragging = false;
    }

    /// <summary>
    /// Begins a log selection at <paramref name="point"/>.
    /// </summary>
    ///
    /// <returns>
    /// <see langword="true"/> when the point was on the log area.
    /// </returns>
    public bool BeginSelect(UiVec2 point)
    {
        if (!_log.Bounds.Contains(point))
        {
            return false;
        }

        (int row, int column) = RowColumnAt(point);
        _selection.Begin(row, column);
        return true;
    }

    /// <summary>Extends the in-flight selection to <paramref name="point"/>.</summary>
    public void ExtendSelect(UiVec2 point)
    {
        if (!_selection.IsDragging)
        {
            return;
        }

        (int row, int column) = RowColumnAt(point);
        _selection.Extend(row, column);
    }

    /// <summary>Ends the selection drag.</summary>
    public void EndSelect() => _selection.End();

    /// <summary>Selects every visible row, columns spanning the last row.</summary>
    public void SelectAllLines()
    {
        // Selection rows index into the filtered, visible list, not into the model's full line
        // list.
        IReadOnlyList<int> visible = _model.VisibleLineIndices;
        if (visible.Count == 0)
        {
            _selection.Clear();
            return;
        }

        // The column count is the last row's composed length, so the selection ends at the final
        // glyph of that row.
        int columns = Compose(_model.Lines[visible[^1]], _rowScratch);
        _selection.SelectAll(visible.Count, columns);
    }

    /// <summary>Clears the selection.</summary>
    public void ClearSelection() => _selection.Clear();

    /// <summary>Selected glyphs as text — empty when nothing is active.</summary>
    public string SelectedText()
    {
        if (!_selection.IsActive)
        {
            return string.Empty;
        }

        IReadOnlyList<int> visible = _model.VisibleLineIndices;
        var sb = new System.Text.StringBuilder();
        // The row bound guards against the visible list shrinking, through filtering or trimming,
        // after the selection was made.
        for (int row = _selection.FirstRow; row <= _selection.LastRow && row < visible.Count; row++)
        {
            int length = Compose(_model.Lines[visible[row]], _rowScratch);
            if (_selection.TryRangeFor(row, length, out int from, out int to))
            {
                sb.Append(_rowScratch, from, to - from);
            }

            // No line break is written after the last selected row, so a single-row copy has no
            // trailing newline.
            if (row < _selection.LastRow)
            {
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>Every visible composed row as text.</summary>
    public string AllVisibleText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (int index in _model.VisibleLineIndices)
        {
            int length = Compose(_model.Lines[index], _rowScratch);
            sb.AppendLine(new string(_rowScratch, 0, length));
        }

        return sb.ToString();
    }

    /// <summary>The visible-row index and column under a display point.</summary>
    ///
    /// <remarks>
    /// Rows anchor to the log's bottom; the column rounds against the mono cell.
    /// </remarks>
    public (int Row, int Column) RowColumnAt(UiVec2 point)
    {
        int count = _model.VisibleLineIndices.Count;
        if (count == 0)
        {
            return (0, 0);
        }

        float rowHeight = MathF.Max(1f, _log.RowHeight);
        // When there are fewer rows than fit, the log anchors them to the bottom, leaving an empty
        // band above. That band is subtracted so row 0 is the first drawn row, not the top of the
        // area. For example, 3 rows of 20px in a 200px area leave a 140px band.
        float anchoredBonus = MathF.Max(0f, _log.Bounds.Height - count * rowHeight);
        int localIndex = (int)MathF.Floor((point.Y - _log.Bounds.Y - anchoredBonus + _log.ScrollOffset) / rowHeight);
        // This must match the text origin DrawLogRow uses, two units in from the log's left edge,
        // or hit columns drift from the drawn glyphs.
        float textStart = MathF.Round(_log.Bounds.X + _theme.Unit * 2f);
        // Rounding picks the nearer glyph boundary, so a click past a glyph's midpoint lands after
        // it. Columns left of the text clamp to zero.
        int column = (int)MathF.Round((point.X - textStart) / MathF.Max(1f, _theme.Cell));
        // Points above or below the rows clamp to the first or last visible row, so a drag past
        // the log's edges keeps selecting.
        return (Math.Clamp(localIndex, 0, count - 1), Math.Max(0, column));
    }

    /// <summary>The severity behind a toggle index (the render tab's order).</summary>
    public static ConsoleSeverity SeverityAt(int index)
    {
        // The unsigned cast rejects negative indices and ones past the end with a single compare.
        if ((uint)index >= (uint)FilterableSeverities.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return FilterableSeverities[index];
    }

    /// <summary>The suggestion row under a display point — -1 when none.</summary>
    public int SuggestionAt(UiVec2 point)
    {
        if (DropdownRect.IsEmpty || !DropdownRect.Contains(point))
        {
            return -1;
        }

        // The first unit is the dropdown's inner padding, matching the row layout in DrawDropdown.
        // A point in that padding gives a negative index and returns -1.
        int index = (int)((point.Y - DropdownRect.Y - _theme.Unit) / MathF.Max(1f, _theme.RowHeight));
        // Hits are checked against the full suggestion count, not the capped number drawn.
        return index < 0 || index >= _model.RichSuggestions.Count ? -1 : index;
    }

    // ----- Structure ---------------------------------------------------------

    private float PromptHeight => _theme.ControlHeight + _theme.Unit * 2f;

    private float FilterBarHeight => _theme.ControlHeight + _theme.Unit * 2f;

    // ----- Measure / arrange --------------------------------------------------

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // The row height comes from the theme's line height before measuring, so the widget's rows
        // match the hit-testing maths.
        _log.RowHeight = _theme.LineHeight;
        _log.Measure(context, available);
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float filterTop = MathF.Round(contentRect.Y + FilterBarHeight);
        float promptTop = MathF.Round(contentRect.Bottom - PromptHeight);
        _log.Arrange(UiRect.FromEdges(
            contentRect.X + _theme.Gutter,
            filterTop + _theme.Unit,
            contentRect.Right - _theme.Gutter,
            MathF.Max(filterTop + _theme.Unit, promptTop - _theme.Unit)));
    }

    // ----- Drawing ------------------------------------------------------------

    protected override void OnDraw(UiPainter painter)
    {
        // The row count and scroll are brought up to date each frame before the log child draws,
        // since filtering can change the visible count at any time.
        _log.RowCount = _model.VisibleLineIndices.Count;
        SyncScroll();
        DrawFilterBar(painter);
    }

    /// <summary>
    /// Keeps the shared model's scroll offset (rows from the end) and the widget
    /// in agreement, so the app's scroll keys and paging keep working.
    /// </summary>
    private void SyncScroll()
    {
        // Zero or less means the view follows the newest line. Sticking to the end lets new output
        // keep the view pinned without a pixel offset.
        if (_model.ScrollOffset <= 0)
        {
            _log.StickToEnd = true;
            return;
        }

        _log.StickToEnd = false;
        // This converts the model's rows-from-end back into a pixel offset from the top. It is the
        // inverse of the conversion in DragScroll, so a drag and the app's paging keys stay in
        // agreement.
        _log.ScrollOffset = _log.MaxScroll - (_model.ScrollOffset * _log.RowHeight);
    }

    /// <summary>
    /// The prompt and dropdown paint in the overlay pass so they sit above the log, letting the
    /// dropdown cover log rows.
    /// </summary>
    protected override void OnDrawOverlay(UiPainter painter)
    {
        DrawPrompt(painter);
        DrawDropdown(painter);
    }

    private void DrawFilterBar(UiPainter painter)
    {
        float unit = _theme.Unit;
        var bar = new UiRect(Bounds.X, Bounds.Y, Bounds.Width, FilterBarHeight);

        // Toggles read as independent buttons — neighbours with a gap between. A lit
        // toggle reads by its coloured caption and underline; a dim one by its muted
        // caption alone.
        float textY = MathF.Round(bar.Y + (bar.Height - _theme.ControlHeight) * 0.5f);
        float x = MathF.Round(bar.X + _theme.Gutter);

        float toggleWidth = MathF.Round(_theme.Cell * 5.5f);
        float gap = _theme.Unit;
        _toggles.Clear();
        foreach (ConsoleSeverity severity in FilterableSeverities)
        {
            bool shown = _model.Filter.IsSeverityShown(severity);
            var rect = new UiRect(x, bar.Y, toggleWidth, bar.Height);
            _toggles.Add(rect);

            Bgra32 color = _theme.ColorFor(severity);
            string label = Label(severity);
            painter.DrawText(_theme.BodyFont, label, CentreText(_theme.BodyFont, _theme.BodySize, label, rect),
                _theme.BodySize, shown ? color : _theme.Ui.TextDisabled);
            // The active underline — the toggle's lit state.
            float underlineHeight = MathF.Max(2f, unit * 0.5f);
            painter.FillRect(new UiRect(rect.X, MathF.Round(bar.Bottom - underlineHeight), rect.Width, underlineHeight),
                shown ? color : Bgra32.Transparent);

            x = MathF.Round(rect.Right + gap);
        }

        // The find field — the trailing, growing cell.
        float end = MathF.Round(bar.Right - _theme.Gutter - (_model.Filter.IsActive ? _theme.Cell * 12f : 0f));
        // The find field keeps at least eight cells of width even when the bar is narrow.
        var edit = new UiRect(x + unit, textY, MathF.Max(_theme.Cell * 8f, end - x - unit), _theme.ControlHeight);
        FindRect = edit;
        float editTextY = MathF.Round(edit.Y + (edit.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f);
        float editTextX = MathF.Round(edit.X + unit * 2f);
        string findText = FindEdit.Text.Length > 0 ? FindEdit.Text : "search the log";
        painter.DrawText(_theme.BodyFont, findText, new UiVec2(editTextX, editTextY), _theme.BodySize,
            FindEdit.Text.Length > 0 ? _theme.Ui.Text : _theme.Ui.TextDisabled);
        if (FindFocused && CaretVisible)
        {
            painter.FillRect(
                new UiRect(MathF.Round(editTextX + (FindEdit.Caret * _theme.Cell)), edit.Y + unit, MathF.Max(1f, MathF.Round(_theme.Cell * 0.1f)), edit.Height - (unit * 2f)),
                _theme.Ui.Accent);
        }

        if (_model.Filter.IsActive)
        {
            // This is the number of lines the current filter hides from the full list.
            int hidden = _model.Lines.Count - _model.VisibleLineIndices.Count;
            painter.DrawText(
                _theme.SmallFont, FormattableString.Invariant($"{hidden} hidden"),
                new UiVec2(MathF.Round(edit.Right + (unit * 2f)), MathF.Round(edit.Y + ((edit.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f))),
                _theme.SmallSize, _theme.Ui.Accent);
        }

        // A divider fading the bar into the log's own background.
        painter.FillRect(new UiRect(bar.X, MathF.Round(bar.Bottom - 1f), bar.Width, 1f), _theme.Ui.Border);
    }

    private void DrawLogRow(UiPainter painter, int row, UiRect rect)
    {
        IReadOnlyList<int> visible = _model.VisibleLineIndices;
        if (row < 0 || row >= visible.Count)
        {
            return;
        }

        ConsoleLine line = _model.Lines[visible[row]];
        // Line positions are measured in cells, so the prefix and message must be composed in the
        // same order that PrefixLength counts.
        int length = Compose(in line, _rowScratch);
        var span = ((ReadOnlySpan<char>)_rowScratch).Slice(0, length);

        float textY = MathF.Round(rect.Y + ((rect.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f));
        float x = MathF.Round(rect.X + (_theme.Unit * 2f));

        // The selection paints under the glyphs.
        DrawRowSelection(painter, row, rect, x, length);

        // Prefix (timestamp/category) reads muted; the message takes its severity colour.
        int prefix = PrefixLength(in line);
        if (prefix > 0)
        {
            painter.DrawText(_theme.BodyFont, span.Slice(0, prefix), new UiVec2(x, textY),
                _theme.BodySize, _theme.Ui.TextMuted);
        }

        // The message starts where the prefix's cells end, keeping colours aligned with the
        // selection columns.
        painter.DrawText(_theme.BodyFont, span.Slice(prefix), new UiVec2(MathF.Round(x + (prefix * _theme.Cell)), textY),
            _theme.BodySize, _theme.ColorFor(line.Severity));
    }

    private void DrawRowSelection(UiPainter painter, int row, UiRect rect, float textX, int length)
    {
        if (!_selection.TryRangeFor(row, length, out int from, out int to))
        {
            return;
        }

        painter.FillRect(
            new UiRect(MathF.Round(textX + (from * _theme.Cell)), rect.Y,
                MathF.Round((to - from) * _theme.Cell), rect.Height),
            _theme.Ui.Selection);
    }

    /// <summary>
    /// Composes a line's glyph rendition — timestamp, category, then the message —
    /// into <paramref name="into"/>, the exact order the prefix measurement assumes.
    /// </summary>
    private static int Compose(in ConsoleLine line, Span<char> into)
    {
        int length = 0;
        if (DevConsoleCVars.Timestamps.Value)
        {
            var span = TimeSpan.FromSeconds(line.Timestamp);
            // Hours come from TimeSpan.Hours, which wraps at 24, so a timestamp of 90000 seconds
            // composes as "01:00:00.000". The width advances by the fixed field size, not by the
            // written count.
            span.Hours.TryFormat(into[length..], out _, "00".AsSpan(), System.Globalization.CultureInfo.InvariantCulture);
            length += 2;
            into[length++] = ':';
            span.Minutes.TryFormat(into[length..], out _, "00".AsSpan(), System.Globalization.CultureInfo.InvariantCulture);
            length += 2;
            into[length++] = ':';
            span.Seconds.TryFormat(into[length..], out _, "00".AsSpan(), System.Globalization.CultureInfo.InvariantCulture);
            length += 2;
            into[length++] = '.';
            span.Milliseconds.TryFormat(into[length..], out _, "000".AsSpan(), System.Globalization.CultureInfo.InvariantCulture);
            length += 3;
            into[length++] = ' ';
        }

        if (DevConsoleCVars.Categories.Value && line.Category.Length > 0)
        {
            into[length++] = '[';
            // Three glyphs are held back for "[", "]" and the space so the brackets always fit in
            // the scratch buffer. The result can go negative near the end of the buffer, which is
            // why it is clamped to zero below.
            int catLength = Math.Min(line.Category.Length, into.Length - length - 3);
            line.Category.AsSpan(0, Math.Max(0, catLength)).CopyTo(into[length..]);
            length += Math.Max(0, catLength);
            into[length++] = ']';
            into[length++] = ' ';
        }

        // The message gets whatever room the prefix leaves, so an overlong line is clipped at the
        // scratch buffer's 1024 glyphs. Selection, copy and drawing all see the same clipped row.
        int room = Math.Max(0, into.Length - length);
        int textLength = Math.Min(line.Text.Length, room);
        line.Text.AsSpan(0, textLength).CopyTo(into[length..]);
        return length + textLength;
    }

    /// <summary>The composed glyph count of just the timestamp/category prefix.</summary>
    private static int PrefixLength(in ConsoleLine line)
    {
        int prefix = 0;
        if (DevConsoleCVars.Timestamps.Value)
        {
            // A formatted timestamp is always 13 glyphs: "hh:mm:ss.fff" plus the trailing space,
            // matching what Compose writes when timestamps are on.
            prefix += 13;
        }

        if (DevConsoleCVars.Categories.Value && line.Category.Length > 0)
        {
            // The category adds its length plus "[", "]" and a space. This assumes Compose did not
            // clip the category; a clipped one leaves this count longer than the composed prefix.
            prefix += line.Category.Length + 3;
        }

        return prefix;
    }

    private void DrawPrompt(UiPainter painter)
    {
        float unit = _theme.Unit;
        var strip = new UiRect(Bounds.X, MathF.Round(Bounds.Bottom - PromptHeight), Bounds.Width, PromptHeight);
        painter.FillRect(strip, _theme.Ui.Surface);
        painter.FillRect(new UiRect(strip.X, strip.Y, strip.Width, 1f), _theme.Ui.Border);

        // The prompt field.
        var field = new UiRect(
            MathF.Round(strip.X + _theme.Gutter),
            MathF.Round(strip.Y + ((strip.Height - _theme.ControlHeight) * 0.5f)),
            MathF.Round(strip.Width - (_theme.Gutter * 2f)),
            _theme.ControlHeight);

        // The prompt owns focus whenever the find field does not, so only one caret is ever drawn.
        bool promptFocused = !FindFocused;

        // The chevron, then the editing area the mouse owns.
        float textY = MathF.Round(field.Y + ((field.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f));
        float x = MathF.Round(field.X + (unit * 2f));
        painter.DrawText(_theme.BodyFont, "›", new UiVec2(x, textY), _theme.BodySize, _theme.Ui.Accent);
        float textX = MathF.Round(x + (_theme.Cell * 2f));

        DrawSelection(painter, textX, field);
        DrawInputTokens(painter, textX, textY);
        DrawGhost(painter, textX, textY);
        // The placeholder only shows on an empty prompt with no selection; it shares the text
        // origin and would overlap any typed text.
        if (_model.Input.Length == 0 && !_model.Edit.HasSelection)
        {
            painter.DrawText(_theme.BodyFont, "type a command, or press Tab", new UiVec2(textX, textY),
                _theme.BodySize, _theme.Ui.TextDisabled);
        }

        if (promptFocused && CaretVisible)
        {
            painter.FillRect(
                new UiRect(MathF.Round(textX + (_model.CaretIndex * _theme.Cell)), field.Y + unit, MathF.Max(1f, MathF.Round(_theme.Cell * 0.1f)), field.Height - (unit * 2f)),
                _theme.Ui.Accent);
        }
    }

    private void DrawSelection(UiPainter painter, float textX, UiRect field)
    {
        TextEditState edit = _model.Edit;
        if (!edit.HasSelection)
        {
            return;
        }

        painter.FillRect(
            new UiRect(MathF.Round(textX + (edit.SelectionStart * _theme.Cell)), field.Y + _theme.Unit,
                MathF.Round((edit.SelectionEnd - edit.SelectionStart) * _theme.Cell), field.Height - (_theme.Unit * 2f)),
            _theme.Ui.Selection);
    }

    /// <summary>
    /// Draws the prompt text split into a classified head and a neutral remainder —
    /// the whole head colour-coded, Source-style, by what it resolves to.
    /// </summary>
    private void DrawInputTokens(UiPainter painter, float textX, float y)
    {
        string input = _model.Input;
        if (input.Length == 0)
        {
            return;
        }

        // The head is everything before the first space. A leading space makes the head empty,
        // which classifies as unknown.
        int space = input.IndexOf(' ', StringComparison.Ordinal);
        string head = space < 0 ? input : input[..space];
        string rest = space < 0 ? string.Empty : input[space..];

        painter.DrawText(_theme.BodyFont, head, new UiVec2(textX, y), _theme.BodySize, ClassifyHead(head));
        if (rest.Length > 0)
        {
            painter.DrawText(_theme.BodyFont, rest,
                new UiVec2(MathF.Round(textX + (head.Length * _theme.Cell)), y), _theme.BodySize, _theme.Ui.Text);
        }
    }

    private Bgra32 ClassifyHead(string head)
    {
        ConsoleSystem console = _model.Console;
        // Aliases are checked first, so a name that is both an alias and a command colours as an
        // alias.
        if (console.Aliases.ContainsKey(head))
        {
            return _theme.SyntaxAlias;
        }

        if (console.Commands.TryGet(head, out _))
        {
            return _theme.SyntaxCommand;
        }

        if (console.Variables.Contains(head))
        {
            return _theme.SyntaxVariable;
        }

        // A head that resolves to nothing is coloured as a danger while typing.
        return _theme.Ui.Danger;
    }

    /// <summary>
    /// The completion marked-up but not yet taken: the dimmed remainder of the
    /// selected suggestion past what is typed.
    /// </summary>
    private void DrawGhost(UiPainter painter, float textX, float y)
    {
        if (_model.RichSuggestions.Count == 0 || _model.Edit.HasSelection)
        {
            return;
        }

        ReadOnlySpan<char> input = _model.Input.AsSpan();
        // With no suggestion selected, the ghost previews the first one.
        string candidate = _model.RichSuggestions[_model.SuggestionIndex >= 0 ? _model.SuggestionIndex : 0].Text;
        // The match ignores case, but the ghost draws only the candidate's tail after the typed
        // length, so the typed casing stays as entered.
        if (!candidate.AsSpan().StartsWith(input, StringComparison.OrdinalIgnoreCase) || candidate.Length <= input.Length)
        {
            return;
        }

        painter.DrawText(_theme.BodyFont, candidate.AsSpan(input.Length),
            new UiVec2(MathF.Round(textX + (input.Length * _theme.Cell)), y), _theme.BodySize, _theme.SyntaxGhost);
    }

    private void DrawDropdown(UiPainter painter)
    {
        IReadOnlyList<ConsoleSuggestion> list = _model.RichSuggestions;
        int show = Math.Min(list.Count, DevConsoleCVars.MaxSuggestions.Value);
        // The dropdown hides while the find field has focus, and an empty rect tells SuggestionAt
        // there is nothing to hit.
        if (show == 0 || FindFocused)
        {
            DropdownRect = UiRect.Empty;
            return;
        }

        float unit = _theme.Unit;
        float rowHeight = _theme.RowHeight;
        float height = MathF.Round((show * rowHeight) + (unit * 2f));
        // The width is capped at 82 cells, enough for the 28-, 11- and help columns laid out
        // below.
        float width = MathF.Round(MathF.Min(Bounds.Width - (_theme.Gutter * 2f), _theme.Cell * 82f));
        var rect = new UiRect(
            MathF.Round(Bounds.X + _theme.Gutter),
            MathF.Round(Bounds.Bottom - PromptHeight - height - unit),
            width,
            height);
        DropdownRect = rect;
        painter.FillRect(rect, _theme.Ui.SurfaceRaised);
        painter.StrokeRect(rect, 1f, _theme.Ui.Border);

        for (int i = 0; i < show; i++)
        {
            ConsoleSuggestion suggestion = list[i];
            var row = new UiRect(rect.X + unit, MathF.Round(rect.Y + unit + (i * rowHeight)), rect.Width - (unit * 2f), rowHeight);
            if (i == _model.SuggestionIndex)
            {
                painter.FillRect(row, _theme.Ui.Selection);
            }

            float textY = MathF.Round(row.Y + ((row.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f));
            Bgra32 color = suggestion.IsBlocked ? _theme.Ui.TextDisabled : _theme.ColorFor(suggestion.Kind);
            float x = MathF.Round(row.X + (unit * 2f));
            painter.DrawText(
                _theme.BodyFont, TextFit.ToColumns(suggestion.Text, 28),
                new UiVec2(x, textY), _theme.BodySize, color);
            if (suggestion.Detail.Length > 0)
            {
                painter.DrawText(
                    _theme.BodyFont, TextFit.ToColumns(suggestion.Detail, 11),
                    new UiVec2(MathF.Round(x + (_theme.Cell * 29f)), textY), _theme.BodySize, _theme.Ui.Text);
            }

            // The help text is preferred, and the range is shown only when there is no help.
            string annotation = suggestion.Help.Length > 0 ? suggestion.Help : suggestion.Range;
            if (annotation.Length != 0)
            {
                float helpX = MathF.Round(x + (_theme.Cell * 41f));
                // Help only draws when more than six columns fit; narrower space would show little
                // but an ellipsis.
                int helpColumns = Math.Max(0, (int)((row.Right - helpX - (unit * 2f)) / _theme.Cell));
                if (helpColumns > 6)
                {
                    painter.DrawText(
                        _theme.SmallFont, TextFit.ToColumns(annotation, helpColumns),
                        new UiVec2(helpX, MathF.Round(row.Y + ((row.Height - _theme.SmallFont.LineHeight(_theme.SmallSize)) * 0.5f))),
                        _theme.SmallSize, _theme.Ui.TextMuted);
                }
            }
        }
    }

    private static UiVec2 CentreText(UiFont font, float size, string text, UiRect within)
    {
        float width = font.MeasureWidth(text, size);
        return new UiVec2(
            MathF.Round(within.X + ((within.Width - width) * 0.5f)),
            MathF.Round(within.Y + ((within.Height - font.LineHeight(size)) * 0.5f)));
    }

    private static string Label(ConsoleSeverity severity) => severity switch
    {
        ConsoleSeverity.Notice => "note",
        ConsoleSeverity.Warning => "warn",
        ConsoleSeverity.Error => "error",
        _ => "info",
    };
}
