/*
 * Shows a query line and a list of console suggestions for the command palette, and turns keys
 * into selection moves, edits, a run or a close. HandleKeys edits Query, and each change re-runs
 * Refresh, which asks the console for up to MaxRows suggestions and keeps the command, variable
 * and alias kinds. OnDraw paints the query strip and then the rows from _matches. EntryAt maps a
 * point to a row using the same header offset and row height as the drawing. Callers supply the
 * close and run actions, while this body holds only the query, matches and selection.
 */
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.Core.Graphics;

namespace FentaTec.Host.DevTools;
using FentaTec.Core.Configuration;

/// <summary>
/// What the command palette shows inside its frame: a query strip, then what it found.
///
/// The rows are the retained <see cref="ConsoleSystem.Suggest"/> list for the query.
/// </summary>
public sealed class CommandPaletteBody : UiElement
{
	// ------------------------------------------------------------------ model

	private const int MaxRows = 14;

	private readonly ConsoleSystem _console;
	private readonly DevConsoleTheme _theme;

	public TextEditState Query { get; } = new();

	public bool CaretVisible { get; set; } = true;

	public CommandPaletteBody(ConsoleSystem console, DevConsoleTheme theme)
	{
		ArgumentNullException.ThrowIfNull(console);
		ArgumentNullException.ThrowIfNull(theme);
		_console = console;
		_theme = theme;
	}

	/// <summary>
	/// _matches holds the current filtered rows, and _selected indexes into it; Refresh and
	/// SelectedIndex keep it in range.
	/// </summary>
	private readonly List<ConsoleSuggestion> _matches = [];
	private int _selected;

	public IReadOnlyList<ConsoleSuggestion> Matches => _matches;

	public int SelectedIndex
	{
		get => _selected;
		// Wraps rather than clamps, so moving up from the first row lands on the last: with 5
		// matches, -1 gives (-1 % 5 + 5) % 5 = 4 and 5 gives 0. With no matches it stays 0.
		set => _selected = _matches.Count == 0 ? 0 : (value % _matches.Count + _matches.Count) % _matches.Count;
	}

	/// <summary>
	/// Null when there are no matches.
	/// </summary>
	public ConsoleSuggestion? Selected => _selected >= 0 && _selected < _matches.Count ? _matches[_selected] : null;

	/// <summary>Clears the query and the selection, then refreshes the rows.</summary>
	public void Reset()
	{
		Query.SetText(string.Empty);
		_selected = 0;
		Refresh();
	}

	/// <summary>
	/// Recompute what shows: the suggestions for the query that are commands, variables or messages.
	/// </summary>
	public void Refresh()
	{
		_matches.Clear();
		// The MaxRows limit is applied before filtering, so dropped kinds can leave fewer than
		// MaxRows rows.
		foreach (ConsoleSuggestion suggestion in _console.Suggest(Query.Text, MaxRows))
			if (suggestion.Kind is ConsoleSuggestionKind.Command
				or ConsoleSuggestionKind.Variable
				or ConsoleSuggestionKind.Alias)
				_matches.Add(suggestion);
		// Keeps the previous selection when it still fits; with no matches this is 0.
		_selected = Math.Clamp(_selected, 0, Math.Max(0, _matches.Count - 1));
	}

	/// <summary>The row a point lands on, or -1 outside the rows.</summary>
	public int EntryAt(UiVec2 point)
	{
		float row = RowHeight;
		float top = Bounds.Y + HeaderHeight;
		if (!Bounds.Contains(point) || point.Y < top)
			return -1;
		// Rows start below the header at RowHeight spacing; with the top at 40 and rows 20 high, y
		// 85 gives 2.25, which truncates to row 2.
		int index = (int)((point.Y - top) / row);
		return index < 0 || index >= _matches.Count ? -1 : index;
	}

	// ----------------------------------------------------------- keys arrive here

	public UiSurfaces? Surfaces { get; set; }

	internal void HandleKeys(KeyboardState keyboard, float elapsed, bool control, PromptEditor editor, Action close, Action run)
	{
		// Escape and Enter return at once, so no edit or selection move happens in the same frame.
		if (keyboard.WasPressed(KeyCode.Escape))
		{
			close();
			return;
		}
		if (keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.Return))
		{
			run();
			return;
		}

		// Up and Down repeat through the editor's pollers, which are driven by elapsed time.
		if (editor.Up.Poll(keyboard, KeyCode.Up, elapsed))
			SelectedIndex--;
		if (editor.Down.Poll(keyboard, KeyCode.Down, elapsed))
			SelectedIndex++;

		if (editor.EditText(Query, keyboard, elapsed, control, keyboard.IsDown(KeyCode.LeftShift) || keyboard.IsDown(KeyCode.RightShift)))
		{
			Refresh();
			SelectedIndex = 0;
		}
	}

	// ------------------------------------------------------------------ layout

	private float RowHeight => _theme.RowHeight;
	/// <summary>
	/// Rows begin this far below Bounds.Y, both when drawn and in EntryAt.
	/// </summary>
	private float HeaderHeight => _theme.ControlHeight + _theme.Unit * 4;

	protected override void OnDraw(UiPainter painter)
	{
		DrawQuery(painter);
		DrawEntries(painter);
	}

	private void DrawQuery(UiPainter painter)
	{
		// The strip is one row plus 6 tall, and the rows begin lower, at HeaderHeight.
		var field = new UiRect(Bounds.X, Bounds.Y, Bounds.Width, RowHeight + 6);
		painter.FillRect(field, _theme.Ui.Surface);

		float textTop = field.Y + (field.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f;
		float textLeft = field.X + _theme.Cell;

		// The prompt sigil marks this strip as the place keystrokes go.
		painter.DrawText(_theme.BodyFont, "›".AsSpan(), new UiVec2(textLeft, textTop), _theme.BodySize, _theme.Ui.Accent);

		// Query text starts two cells past the sigil; the caret's x counts Query.Caret in whole
		// cells from here.
		float inputLeft = textLeft + _theme.Cell * 2f;
		if (Query.Text.Length == 0)
			painter.DrawText(_theme.BodyFont, "run a command or find a setting".AsSpan(), new UiVec2(inputLeft, textTop), _theme.BodySize, _theme.Ui.TextDisabled);
		else
			painter.DrawText(_theme.BodyFont, Query.Text.AsSpan(), new UiVec2(inputLeft, textTop), _theme.BodySize, _theme.Ui.Text);

		// The caret sits before the character its index names.
		if (CaretVisible)
			painter.FillRect(
				new UiRect(inputLeft + Query.Caret * _theme.Cell, field.Y + 4, MathF.Max(1f, _theme.Cell * 0.12f), field.Height - 8),
				_theme.Ui.Accent);

		painter.FillRect(new UiRect(field.X, field.Bottom - 1, field.Width, 1), _theme.Ui.Border);
	}

	private void DrawEntries(UiPainter painter)
	{
		float row = RowHeight;
		float rowTop = Bounds.Y + HeaderHeight;
		if (_matches.Count == 0)
		{
			painter.DrawText(_theme.BodyFont, "no matches".AsSpan(), new UiVec2(Bounds.X + _theme.Cell * 3f, rowTop + row * 0.25f), _theme.BodySize, _theme.Ui.TextDisabled);
			return;
		}

		// Drawing stops when the next row would pass the bottom edge, so matches beyond the height
		// stay in _matches but are not shown.
		for (int i = 0; i < _matches.Count && rowTop + row <= Bounds.Bottom; i++, rowTop += row)
		{
			ConsoleSuggestion entry = _matches[i];
			var rect = new UiRect(Bounds.X, rowTop, Bounds.Width, row);
			if (i == _selected)
			{
				painter.FillRect(rect, _theme.Ui.Selection);
				painter.FillRect(new UiRect(rect.X, rect.Y, 3f, rect.Height), _theme.Ui.Accent);
			}

			float textTop = rect.Y + (rect.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f;
			// Blocked entries are greyed whatever their kind.
			Bgra32 color = entry.IsBlocked ? _theme.Ui.TextDisabled : _theme.ColorFor(entry.Kind);

			// Columns, not a flow: the name, then the detail, then the help -- in the same
			// places on every frame.
			painter.DrawText(_theme.BodyFont, TextFit.ToColumns(entry.Text, 34).AsSpan(), new UiVec2(rect.X + _theme.Cell * 2f, textTop), _theme.BodySize, color);
			if (entry.Detail.Length > 0)
				painter.DrawText(_theme.BodyFont, TextFit.ToColumns(entry.Detail, 14).AsSpan(), new UiVec2(rect.X + _theme.Cell * 37f, textTop), _theme.BodySize, _theme.Ui.Text);
			if (entry.Help.Length > 0)
			{
				// The help column starts 53 cells in and takes the cells left, less one; at 80
				// cells wide that is 26 columns, and 4 or fewer are not drawn.
				int helpColumns = Math.Max(0, (int)((rect.Right - rect.X - _theme.Cell * 53f) / _theme.Cell) - 1);
				if (helpColumns > 4)
					painter.DrawText(_theme.BodyFont, TextFit.ToColumns(entry.Help, helpColumns).AsSpan(), new UiVec2(rect.X + _theme.Cell * 53f, textTop), _theme.BodySize, _theme.Ui.TextMuted);
			}
		}
	}
}
