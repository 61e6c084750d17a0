using System;
using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>One renderable line of console output.</summary>
/// <param name="Text">The message text.</param>
/// <param name="Severity">How the line is styled and filtered.</param>
/// <param name="Category">An open tag for logs (e.g. "net", "asset"); empty when unset.</param>
/// <param name="Timestamp">A timestamp in seconds; zero when unset.</param>
public readonly record struct ConsoleLine(
    string Text,
    ConsoleSeverity Severity = ConsoleSeverity.Output,
    string Category = "",
    double Timestamp = 0)
{
	/// <summary>The message text.</summary>
	public override string ToString() => Text;
}

/// <summary>
/// What a console view shows: severities, categories and a search needle, with an observable <see cref="Changed"/> event.
/// Filters scope the view only; the scrollback keeps every line.
/// </summary>
public sealed class ConsoleLogFilter
{
	/// <summary>
	/// Starts with every severity shown, so a fresh filter hides nothing and IsActive is false.
	/// </summary>
	private readonly HashSet<ConsoleSeverity> _severities =
		[.. Enum.GetValues<ConsoleSeverity>()];

	/// <summary>
	/// Case-insensitive so a "Net" filter still shows lines tagged "net".
	/// </summary>
	private readonly HashSet<string> _categories = new(StringComparer.OrdinalIgnoreCase);

	private string _search = string.Empty;

	/// <summary>Raised once per actual change; setting an equal value is silent.</summary>
	public event EventHandler? Changed;

	/// <summary>Text every shown line must contain, ordinal-ignore-case; empty matches everything.</summary>
	public string Search
	{
		get => _search;
		set
		{
			// Null is stored as empty so Search never returns null and Matches can test its
			// length.
			var next = value ?? string.Empty;
			if (string.Equals(_search, next, StringComparison.Ordinal)) return;
			_search = next;
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Categories that are shown; when empty, every category is shown.</summary>
	public IReadOnlyCollection<string> Categories => _categories;

	/// <summary>True when anything at all is filtered.</summary>
	public bool IsActive =>
		_search.Length > 0 || _categories.Count > 0 ||
		_severities.Count != Enum.GetValues<ConsoleSeverity>().Length;

	/// <summary>Whether a severity is shown.</summary>
	public bool IsSeverityShown(ConsoleSeverity severity) => _severities.Contains(severity);

	/// <summary>Shows or hides a severity.</summary>
	public void SetSeverity(ConsoleSeverity severity, bool shown)
	{
		// Add and Remove report whether the set changed, so repeating a call raises no Changed.
		if (shown ? _severities.Add(severity) : _severities.Remove(severity))
			Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Adds a category to or removes it from the shown set.</summary>
	public void SetCategory(string category, bool shown)
	{
		// A null or empty category is ignored, so an empty Categories set keeps meaning "show
		// all".
		if (string.IsNullOrEmpty(category)) return;
		if (shown ? _categories.Add(category) : _categories.Remove(category))
			Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Shows every severity again and clears the categories and the search.</summary>
	public void Reset()
	{
		// Reset raises Changed even when nothing was filtered, so listeners always rebuild.
		_severities.Clear();
		foreach (var severity in Enum.GetValues<ConsoleSeverity>()) _severities.Add(severity);
		_categories.Clear();
		_search = string.Empty;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Whether one scrollback line passes every active criterion.</summary>
	public bool Matches(in ConsoleLine line)
	{
		if (!_severities.Contains(line.Severity)) return false;
		// An untagged line has an empty category, so any category filter hides it.
		if (_categories.Count > 0 && !_categories.Contains(line.Category)) return false;
		return _search.Length == 0 ||
			line.Text.Contains(_search, StringComparison.OrdinalIgnoreCase);
	}
}

/// <summary>
/// The UI-agnostic console: scrollback, history recall, completion and ranked
/// suggestions over one edit buffer. It draws nothing and knows no keys.
///
/// <para>
/// The model implements <see cref="IConsoleOutput"/> and registers itself in its constructor,
/// so attaching the model is attaching the output.
/// </para>
///
/// <para>
/// Filtering is a view over the scrollback, never a rewrite of it: lines hidden by the filter
/// stay in <see cref="Lines"/>.
/// </para>
/// </summary>
public sealed class ConsoleModel : IConsoleOutput
{
	/// <summary>
	/// Trimming a batch at a time avoids shifting the whole list on every write past capacity. With
	/// capacity 4096, line 4097 drops the oldest 64, leaving 4033.
	/// </summary>
	private const int TrimBatch = 64;
	private const int SuggestionLimit = 32;

	private readonly ConsoleSystem _console;
	private readonly List<ConsoleLine> _lines = [];
	private readonly List<string> _history = [];
	private readonly List<string> _suggestions = [];
	private readonly List<ConsoleSuggestion> _richSuggestions = [];

	/// <summary>
	/// Cached indices into _lines, rebuilt lazily whenever _visibleDirty is set.
	/// </summary>
	private readonly List<int> _visible = [];
	private readonly TextEditState _edit = new();
	/// <summary>
	/// -1 means the user is not browsing history; otherwise it indexes _history.
	/// </summary>
	private int _historyCursor = -1;
	/// <summary>
	/// The unsubmitted text saved on entering history, restored when moving past the newest entry.
	/// </summary>
	private string _historyDraft = string.Empty;
	private int _suggestionIndex = -1;
	private bool _visibleDirty = true;

	/// <summary>The severity and category filter the view renders through.</summary>
	public ConsoleLogFilter Filter { get; } = new();

	/// <param name="console">The console to drive; the model subscribes to its output.</param>
	/// <param name="scrollbackCapacity">How many lines to retain before trimming the oldest.</param>
	public ConsoleModel(ConsoleSystem console, int scrollbackCapacity = 4096)
	{
		ArgumentNullException.ThrowIfNull(console);
		// A zero capacity would trim on every write, and Math.Min with TrimBatch expects a
		// positive value.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(scrollbackCapacity);

		_console = console;
		ScrollbackCapacity = scrollbackCapacity;
		// Registers before the filter hook, so the console may write to this model from here on.
		console.AddOutput(this);
		// Any filter change invalidates the cached visible indices.
		Filter.Changed += (_, _) => _visibleDirty = true;
	}

	/// <summary>The console this model drives.</summary>
	public ConsoleSystem Console => _console;

	/// <summary>How many lines the scrollback retains before trimming the oldest.</summary>
	public int ScrollbackCapacity { get; }

	/// <summary>Whether the console is open.</summary>
	public bool IsOpen { get; set; }

	/// <summary>The whole scrollback, oldest first; the filter scopes the view, not this.</summary>
	public IReadOnlyList<ConsoleLine> Lines => _lines;

	/// <summary>Submitted input, oldest first.</summary>
	public IReadOnlyList<string> History => _history;

	/// <summary>Candidate completions for the current input.</summary>
	public IReadOnlyList<string> Suggestions => _suggestions;

	/// <summary>Ranked candidates for the current input: names plus the values a command accepts.</summary>
	public IReadOnlyList<ConsoleSuggestion> RichSuggestions => _richSuggestions;

	/// <summary>The focused suggestion, or -1 when none is focused.</summary>
	public int SuggestionIndex => _suggestionIndex;

	/// <summary>The shared single-line buffer: text plus a caret and selection anchor.</summary>
	public TextEditState Edit => _edit;

	/// <summary>The scrollback indices (into <see cref="Lines"/>) the filter shows, oldest first.</summary>
	public IReadOnlyList<int> VisibleLineIndices
	{
		get
		{
			if (_visibleDirty) RebuildVisible();
			return _visible;
		}
	}

	/// <summary>Lines scrolled up from the newest; zero follows the tail.</summary>
	public int ScrollOffset { get; set; }

	/// <summary>The pending input text.</summary>
	public string Input => _edit.Text;

	/// <summary>The caret position within <see cref="Input"/>.</summary>
	public int CaretIndex => _edit.Caret;

	/// <inheritdoc />
	public void Write(ConsoleLine line)
	{
		_lines.Add(line);
		if (_lines.Count > ScrollbackCapacity)
			_lines.RemoveRange(0, Math.Min(TrimBatch, ScrollbackCapacity));
		// A trim shifts every index, so the cache must be rebuilt even when the filter is
		// inactive.
		_visibleDirty = true;

		// While scrolled up, each new line moves the offset with it, so the view stays on the same
		// text instead of creeping toward the tail.
		if (ScrollOffset > 0) ScrollOffset++;
	}

	/// <summary>Clears the scrollback and snaps back to the tail.</summary>
	public void ClearScrollback()
	{
		_lines.Clear();
		_visible.Clear();
		// The empty cache already matches an empty scrollback, so no rebuild is needed.
		_visibleDirty = false;
		ScrollOffset = 0;
	}

	/// <summary>Replaces the input line wholesale, caret at the end.</summary>
	public void SetInput(string text)
	{
		_edit.SetText(text);
		// Every text change recomputes suggestions and clears the suggestion focus.
		RefreshSuggestions();
	}

	/// <summary>Inserts text at the caret, replacing any selection.</summary>
	public void Insert(string text)
	{
		if (_edit.Insert(text)) RefreshSuggestions();
	}

	/// <summary>Runs one edit step against the buffer, refreshing suggestions only when it changed.</summary>
	public bool EditWith(Func<TextEditState, bool> edit)
	{
		ArgumentNullException.ThrowIfNull(edit);
		var changed = edit(_edit);
		if (changed) RefreshSuggestions();
		return changed;
	}

	/// <summary>Deletes backward from the caret.</summary>
	public void Backspace()
	{
		if (_edit.Backspace()) RefreshSuggestions();
	}

	/// <summary>Deletes forward from the caret.</summary>
	public void Delete()
	{
		if (_edit.Delete()) RefreshSuggestions();
	}

	/// <summary>Moves the caret by characters; extending grows the selection from the anchor.</summary>
	public void MoveCaret(int delta, bool extend = false) => _edit.Move(delta, extend);

	/// <summary>Moves one whole word: negative one the way left, positive one the way right.</summary>
	public void MoveCaretByWord(int direction, bool extend = false)
	{
		if (direction != 0)
			_edit.MoveByWord(direction, extend);
	}

	/// <summary>Moves to the start of the input line.</summary>
	public void CaretToStart(bool extend = false) => _edit.MoveToStart(extend);

	/// <summary>Moves to the end of the input line.</summary>
	public void CaretToEnd(bool extend = false) => _edit.MoveToEnd(extend);

	/// <summary>Selects the whole input line.</summary>
	public void SelectAll() => _edit.SelectAll();

	/// <summary>
	/// Submits the input line: executes it, remembers it for history recall, resets both
	/// cursors and snaps the view back to the tail. Consecutive duplicates are not stored.
	/// </summary>
	public bool Submit()
	{
		// Reads and trims before SetInput clears the buffer.
		var line = _edit.Text.Trim();
		SetInput(string.Empty);
		_historyCursor = -1;
		_historyDraft = string.Empty;
		ScrollOffset = 0;

		// Blank input is still reported as success but is neither stored nor executed.
		if (line.Length == 0) return true;
		// Only an exact repeat of the newest entry is skipped; older duplicates still get stored.
		if (_history.Count == 0 || !string.Equals(_history[^1], line, StringComparison.Ordinal))
			_history.Add(line);
		return _console.Execute(line, true);
	}

	/// <summary>Recalls the previous submitted line, remembering the unsubmitted draft first.</summary>
	public void HistoryPrevious()
	{
		if (_history.Count == 0) return;
		// On first entry the cursor starts one past the newest, so the decrement below lands on
		// the newest line.
		if (_historyCursor < 0)
		{
			_historyDraft = _edit.Text;
			_historyCursor = _history.Count;
		}
		// At the oldest entry a further press does nothing, and the input is left as it is.
		if (_historyCursor > 0)
		{
			_historyCursor--;
			SetInput(_history[_historyCursor]);
		}
	}

	/// <summary>Moves toward the present, restoring the draft past the newest line.</summary>
	public void HistoryNext()
	{
		if (_historyCursor < 0) return;
		_historyCursor++;
		// Stepping past the newest entry leaves history browsing and brings back the draft.
		if (_historyCursor >= _history.Count)
		{
			_historyCursor = -1;
			SetInput(_historyDraft);
		}
		else
		{
			SetInput(_history[_historyCursor]);
		}
	}

	/// <summary>
	/// Completes the current input: accepts the focused suggestion if one is focused, else the
	/// console candidates, else the ranked suggestions.
	/// </summary>
	/// <returns>The candidates a listing should show.</returns>
	public IReadOnlyList<string> Complete()
	{
		// A focused suggestion wins over console completion, so Tab after arrowing accepts what is
		// highlighted.
		if (_suggestionIndex >= 0 && _suggestionIndex < _richSuggestions.Count)
		{
			AcceptSuggestion();
			return _suggestions;
		}

		var completion = _console.Complete(_edit.Text);
		if (completion.HasCandidates)
		{
			// A single candidate is completed with a trailing space so the next argument can be
			// typed; otherwise only the shared prefix is filled in.
			SetInput(completion.IsUnambiguous
				? completion.Candidates[0] + " "
				: completion.CommonPrefix);
			return completion.Candidates;
		}

		return CompleteFromRanked();
	}

	/// <summary>
	/// Tab over the ranked suggestions' common prefix, so Tab agrees with what is shown.
	/// </summary>
	private List<string> CompleteFromRanked()
	{
		if (_richSuggestions.Count == 0) return _suggestions;

		if (_richSuggestions.Count == 1)
		{
			// A single ranked suggestion is accepted directly, and gets a trailing space unless it
			// is a value.
			_suggestionIndex = 0;
			AcceptSuggestion();
			return _suggestions;
		}

		var common = CommonPrefixOfRanked();
		var token = TokenUnderCaret();
		// If the common prefix adds nothing, focus goes to the top suggestion, so the next Tab
		// accepts it.
		if (common.Length > token.Length)
		{
			ReplaceTokenUnderCaret(common, addTrailingSpace: false);
		}
		else
		{
			_suggestionIndex = 0;
		}
		return _suggestions;
	}

	/// <summary>Case-insensitive longest common prefix across the ranked suggestions.</summary>
	private string CommonPrefixOfRanked()
	{
		var first = _richSuggestions[0].Text;
		foreach (var suggestion in _richSuggestions)
		{
			var matched = 0;
			// Characters are compared lowercased, and the text comes from the first suggestion,
			// keeping its casing.
			while (matched < first.Length
				&& matched < suggestion.Text.Length
				&& char.ToLowerInvariant(first[matched]) == char.ToLowerInvariant(suggestion.Text[matched]))
			{
				matched++;
			}
			first = first[..matched];
		}
		return first;
	}

	/// <summary>The token being edited at the caret: a positional argument.</summary>
	private string TokenUnderCaret()
	{
		var text = _edit.Text;
		var start = TokenStart();
		return text[start.._edit.Caret];
	}

	/// <summary>Where the argument under the caret begins.</summary>
	private int TokenStart()
	{
		var text = _edit.Text;
		// Looks at the character just before the caret, so a caret right after a space starts a
		// new empty token. Example: "set a|" with the caret at 5 finds the space at 3, giving
		// start 4.
		if (_edit.Caret == 0) return 0;
		return Math.Min(text.LastIndexOfAny([' ', ';'], Math.Max(0, _edit.Caret - 1)) + 1, text.Length);
	}

	/// <summary>Replaces the argument under the caret, preserving everything before and after it.</summary>
	private void ReplaceTokenUnderCaret(string replacement, bool addTrailingSpace)
	{
		var text = _edit.Text;
		var start = TokenStart();
		var before = text[..start];
		// Text after the caret is kept, so completing mid-line does not drop the rest of the
		// statement.
		var after = text[_edit.Caret..];
		SetInput(before + replacement + (addTrailingSpace ? " " : string.Empty) + after);
	}

	/// <summary>
	/// Moves the suggestion focus, wrapping both ways: down off the end reaches the first and up
	/// off the front reaches the last. Unfocused, a downward move takes the first and an upward
	/// move the last.
	/// </summary>
	public void MoveSuggestion(int delta)
	{
		if (_richSuggestions.Count == 0 || delta == 0) return;
		var count = _richSuggestions.Count;
		var target = _suggestionIndex < 0
			? (delta > 0 ? 0 : count - 1)
			: _suggestionIndex + delta;
		// Double modulo keeps the result non-negative when target is negative. Example: count 5,
		// target -1 gives (-1 + 5) % 5 = 4.
		_suggestionIndex = (target % count + count) % count;
	}

	/// <summary>Clears the focused suggestion.</summary>
	public void ClearSuggestion() => _suggestionIndex = -1;

	/// <summary>
	/// Focuses a suggestion by index without accepting it, so a click can select before it commits.
	/// Out-of-range indices clear the focus and return false.
	/// </summary>
	public bool SelectSuggestion(int index)
	{
		if (index < 0 || index >= _richSuggestions.Count)
		{
			_suggestionIndex = -1;
			return false;
		}
		_suggestionIndex = index;
		return true;
	}

	/// <summary>
	/// Accepts the focused suggestion, replacing the argument under the caret and leaving a
	/// trailing space for anything but a value, which is replaced bare.
	/// </summary>
	/// <returns>False when no suggestion is focused.</returns>
	public bool AcceptSuggestion()
	{
		if (_suggestionIndex < 0 || _suggestionIndex >= _richSuggestions.Count) return false;

		var suggestion = _richSuggestions[_suggestionIndex];
		ReplaceTokenUnderCaret(suggestion.Text, addTrailingSpace: suggestion.Kind != ConsoleSuggestionKind.Value);
		return true;
	}

	/// <summary>Scrolls the view by a line count, clamping so it never scrolls past the oldest.</summary>
	public void Scroll(int lines, int visibleLines)
	{
		// visibleLines is clamped to at least 1; the maximum offset leaves a full page showing at
		// the oldest end.
		var maximum = Math.Max(0, VisibleLineIndices.Count - Math.Max(1, visibleLines));
		ScrollOffset = Math.Clamp(ScrollOffset + lines, 0, maximum);
	}

	private void RebuildVisible()
	{
		_visible.Clear();
		// With no filter, all indices are added without calling Matches.
		if (!Filter.IsActive)
		{
			for (var i = 0; i < _lines.Count; i++) _visible.Add(i);
		}
		else
		{
			for (var i = 0; i < _lines.Count; i++)
				if (Filter.Matches(_lines[i])) _visible.Add(i);
		}
		_visibleDirty = false;
	}

	private void RefreshSuggestions()
	{
		_suggestions.Clear();
		_richSuggestions.Clear();
		_suggestionIndex = -1;
		// Empty input shows no suggestions at all, though Suggest would list every name for it.
		if (_edit.Text.Length == 0) return;

		var completion = _console.Complete(_edit.Text);
		_suggestions.AddRange(completion.Candidates);
		foreach (var suggestion in _console.Suggest(_edit.Text, SuggestionLimit))
			_richSuggestions.Add(suggestion);
	}
}
