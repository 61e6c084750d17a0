namespace FentaTec.Core.Configuration;

/// <summary>
/// Edit state shared by the console line and the settings window's text fields: text, a
/// caret, and an optional selection.
/// </summary>
/// <remarks>
/// A selection is the pair anchor/caret; with no selection they are equal, so typing never
/// has to distinguish the two cases. State is always clamped and never throws, so a frame
/// mid-event cannot leave it inconsistent.
/// </remarks>
public sealed class TextEditState
{
	private string _text = string.Empty;
	private int _caret;
	private int _anchor;

	public string Text
	{
		get
		{
			return _text;
		}
	}

	/// <summary>The moving end of the selection, and the insertion point with none.</summary>
	public int Caret
	{
		get
		{
			return _caret;
		}
	}

	public int Anchor
	{
		get
		{
			return _anchor;
		}
	}

	public bool HasSelection
	{
		get
		{
			return _caret != _anchor;
		}
	}

	public int SelectionStart
	{
		get
		{
			return Math.Min(_caret, _anchor);
		}
	}

	public int SelectionEnd
	{
		get
		{
			return Math.Max(_caret, _anchor);
		}
	}

	public string SelectedText
	{
		get
		{
			if (!HasSelection)
			{
				return string.Empty;
			}
			var text = _text;
			var start = SelectionStart;
			// SelectionStart and SelectionEnd are ordered, so the length is never negative
			// whichever way the selection was made.
			return text.Substring(start, SelectionEnd - start);
		}
	}

	public void SetText(string? text)
	{
		_text = text ?? string.Empty;
		// Replacing the text moves the caret to the end and drops the selection, keeping both
		// within the new length.
		_caret = _text.Length;
		_anchor = _caret;
	}

	/// <summary>
	/// Inserts printable characters at the caret, replacing any selection; control
	/// characters are dropped so pasted text can never inject edit commands. Returns
	/// whether the text changed.
	/// </summary>
	public bool Insert(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		// Tabs and newlines are control characters too, so a pasted multi-line text becomes a
		// single line.
		var filtered = string.Concat(text.Where(static c => !char.IsControl(c)));
		if (filtered.Length == 0)
		{
			return false;
		}
		// The selection is removed first, so the caret sits at its start before the insertion.
		DeleteSelection();
		_text = _text.Insert(_caret, filtered);
		_caret += filtered.Length;
		_anchor = _caret;
		return true;
	}

	public bool Backspace()
	{
		if (DeleteSelection())
		{
			return true;
		}
		if (_caret == 0)
		{
			return false;
		}
		// The character before the caret goes away and the caret steps back with it, for example
		// "abc" with caret 3 becomes "ab" with caret 2.
		_text = _text.Remove(_caret - 1, 1);
		_caret--;
		_anchor = _caret;
		return true;
	}

	public bool Delete()
	{
		if (DeleteSelection())
		{
			return true;
		}
		if (_caret >= _text.Length)
		{
			return false;
		}
		// Forward delete leaves the caret where it is, because the text after it moves up.
		_text = _text.Remove(_caret, 1);
		return true;
	}

	public bool DeleteSelection()
	{
		if (!HasSelection)
		{
			return false;
		}
		var start = SelectionStart;
		_text = _text.Remove(start, SelectionEnd - start);
		_caret = start;
		_anchor = start;
		return true;
	}

	public void MoveTo(int index, bool extend = false)
	{
		// Out-of-range indexes are clamped, so MoveTo(-5) goes to 0 and never throws.
		_caret = Math.Clamp(index, 0, _text.Length);
		if (!extend)
		{
			_anchor = _caret;
		}
	}

	/// <summary>
	/// Arrow-key movement. Without extending, a selection collapses to its own end rather
	/// than stepping past it.
	/// </summary>
	public void Move(int delta, bool extend = false)
	{
		if (!extend && HasSelection)
		{
			// Left collapses to the selection start and right to its end, whichever end the caret
			// was on.
			_caret = delta < 0 ? SelectionStart : SelectionEnd;
			_anchor = _caret;
			return;
		}
		MoveTo(_caret + delta, extend);
	}

	/// <summary>Ctrl+move: word by word, like a native text editor.</summary>
	public void MoveByWord(int direction, bool extend = false)
	{
		MoveTo(direction < 0 ? PreviousWord(_caret) : NextWord(_caret), extend);
	}

	public void MoveToStart(bool extend = false)
	{
		MoveTo(0, extend);
	}

	public void MoveToEnd(bool extend = false)
	{
		MoveTo(_text.Length, extend);
	}

	public void SelectAll()
	{
		_anchor = 0;
		// The anchor goes to 0 and the caret to the end, so a following extend grows from the end.
		_caret = _text.Length;
	}

	public void ClearSelection()
	{
		_anchor = _caret;
	}

	/// <summary>Double-click selection: the word under the caret.</summary>
	public void SelectWord()
	{
		// A caret at a space between words gives an empty selection, since neither boundary moves.
		_anchor = PreviousWordBoundary(_caret);
		_caret = NextWordBoundary(_caret);
	}

	private int PreviousWord(int from)
	{
		var i = from;
		// Whitespace before the caret is skipped first, then the word, so the caret lands on the
		// start of the previous word.
		while (i > 0 && char.IsWhiteSpace(_text[i - 1]))
		{
			i--;
		}
		while (i > 0 && !char.IsWhiteSpace(_text[i - 1]))
		{
			i--;
		}
		return i;
	}

	private int NextWord(int from)
	{
		var i = from;
		// The rest of the current word is passed first, then the whitespace after it, so the caret
		// lands on the start of the next word.
		while (i < _text.Length && !char.IsWhiteSpace(_text[i]))
		{
			i++;
		}
		while (i < _text.Length && char.IsWhiteSpace(_text[i]))
		{
			i++;
		}
		return i;
	}

	private int PreviousWordBoundary(int from)
	{
		var i = Math.Clamp(from, 0, _text.Length);
		while (i > 0 && !char.IsWhiteSpace(_text[i - 1]))
		{
			i--;
		}
		return i;
	}

	private int NextWordBoundary(int from)
	{
		var i = Math.Clamp(from, 0, _text.Length);
		while (i < _text.Length && !char.IsWhiteSpace(_text[i]))
		{
			i++;
		}
		return i;
	}
}
