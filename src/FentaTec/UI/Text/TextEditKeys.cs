using FentaTec.Core.Configuration;
using FentaTec.Input;

namespace FentaTec.UI.Text;

/// <summary>
/// Translates a key press into what it does to a <see cref="TextEditState"/>.
///
/// This is the glue between a single-line edit box and the keyboard: Home and End, word steps
/// with the control modifier, deletion by words, and the usual editing chords.  The
/// widgets hand it a key and two modifier flags; everything about how a text field behaves then
/// lives in one place.
/// </summary>
///
/// <remarks>
/// The return value reports whether the key was handled; <c>changed</c> reports whether the
/// text changed, and the caller decides what that means.
/// </remarks>
public static class TextEditKeys
{
  /// <summary>
  /// Applies <paramref name="key"/> to <paramref name="edit"/>.
  /// </summary>
  public static bool Apply(TextEditState edit, KeyCode key, bool control, bool shift,
    IUiClipboard? clipboard, out bool changed)
  {
    ArgumentNullException.ThrowIfNull(edit);
    changed = false;

    switch (key)
    {
      case KeyCode.LeftArrow:
        // The control modifier turns an arrow into a word step; shift extends the selection either
        // way.
        if (control) { edit.MoveByWord(-1, shift); return true; }
        edit.Move(-1, shift);
        return true;

      case KeyCode.RightArrow:
        if (control) { edit.MoveByWord(1, shift); return true; }
        edit.Move(1, shift);
        return true;

      case KeyCode.Home:
        edit.MoveToStart(shift);
        return true;

      case KeyCode.End:
        edit.MoveToEnd(shift);
        return true;

      case KeyCode.Backspace:
        // With a selection, control+Backspace deletes just the selection, through the plain
        // Backspace path.
        if (control && !edit.HasSelection)
        {
          // Delete the word before the caret.
          edit.MoveByWord(-1, extend: true);
          changed = edit.DeleteSelection();
          return true;
        }
        changed = edit.Backspace();
        return true;

      case KeyCode.Delete:
        if (control && !edit.HasSelection)
        {
          edit.MoveByWord(1, extend: true);
          changed = edit.DeleteSelection();
          return true;
        }
        changed = edit.Delete();
        return true;

      case KeyCode.A:
        if (control) { edit.SelectAll(); return true; }
        break;

      case KeyCode.C:
        // Without a clipboard the chord falls through as unhandled, so the caller may use the key
        // elsewhere.
        if (control && clipboard is not null)
        {
          // Copy with nothing selected is still handled, and leaves the clipboard as it was.
          if (edit.HasSelection) clipboard.Text = edit.SelectedText;
          return true;
        }
        break;

      case KeyCode.X:
        if (control && clipboard is not null)
        {
          if (edit.HasSelection)
          {
            clipboard.Text = edit.SelectedText;
            changed = edit.DeleteSelection();
          }
          return true;
        }
        break;

      case KeyCode.V:
        if (control && clipboard is not null)
        {
          string pasted = clipboard.Text;
          // An empty or null paste reports no change and skips Insert.
          changed = !string.IsNullOrEmpty(pasted) && edit.Insert(SingleLine(pasted));
          return true;
        }
        break;
    }

    // Letters without control, and any key not listed, are left to the caller.
    return false;
  }

  /// <summary>Whether a typed character belongs in the field at all — control codes do not.</summary>
  public static bool IsPrintable(char c) => !char.IsControl(c);

  /// <summary>
  /// Collapses each line ending to a space — the edit is single-line, and a pasted
  /// newline appearing to vanish would be worse than it appearing as a gap.
  /// </summary>
  private static string SingleLine(string text)
    => text.Contains('\n', StringComparison.Ordinal) || text.Contains('\r', StringComparison.Ordinal)
      ? text.ReplaceLineEndings(" ")
      : text;
}
