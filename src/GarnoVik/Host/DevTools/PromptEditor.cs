/*
 * Handles text editing for a developer console prompt and for a TextEditState. It covers
 * repeat-polled Backspace, Delete and arrow keys, Home/End, clipboard shortcuts through
 * caller-supplied delegates, and buffered typed characters filtered by IsPrintable. CaretVisible
 * flips on a fixed period as AdvanceCaret is fed frame time, and ResetBlink shows the caret again.
 * EditPrompt and EditText poll the same four private repeaters, so they share repeat state.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Input;
using GarnoVik.UI.Focus;

namespace GarnoVik.Host.DevTools;

/// <summary>
/// Caret motion, clipboard, key repeat and the blink.
/// </summary>
internal sealed class PromptEditor
{
    /// <summary>
    /// Callers poll these four themselves; EditPrompt and EditText drive only the private repeaters
    /// declared further down.
    /// </summary>
    public KeyRepeater Up { get; } = new(0.4f, 0.035f);
    public KeyRepeater Down { get; } = new(0.4f, 0.035f);
    public KeyRepeater PageUp { get; } = new(0.4f, 0.035f);
    public KeyRepeater PageDown { get; } = new(0.4f, 0.035f);

    public bool CaretVisible { get; private set; } = true;

    /// <summary>
    /// Clipboard access is injected: with a null delegate, reads give nothing to insert and writes
    /// are skipped.
    /// </summary>
    public Func<string?>? ReadClipboard { get; set; }
    public Action<string>? WriteClipboard { get; set; }

    private const float BlinkPeriod = 0.53f;
    private float _blink;

    public void AdvanceCaret(float elapsedSeconds)
    {
        // Time accumulates and visibility flips once per whole period, so a long frame toggles
        // several times. With _blink at 0 and 1.2 s elapsed, two periods are subtracted, leaving
        // 0.14 s and the caret in its original state.
        _blink += elapsedSeconds;
        while (_blink >= BlinkPeriod)
        {
            _blink -= BlinkPeriod;
            CaretVisible = !CaretVisible;
        }
    }

    /// <summary>Restarts the blink with the caret shown.</summary>
    public void ResetBlink()
    {
        _blink = 0f;
        CaretVisible = true;
    }

    public void PasteFromClipboard(ConsoleModel model)
    {
        string? clipboard = ReadClipboard?.Invoke();
        // Line breaks become spaces and the ends are trimmed, so "a\r\nb\n" goes in as "a b".
        if (!string.IsNullOrEmpty(clipboard))
            model.Insert(clipboard.ReplaceLineEndings(" ").Trim());
    }

    /// <summary>Ctrl+A / Ctrl+C / Ctrl+X / Ctrl+V over the field. True when one was handled.</summary>
    public bool HandleClipboardKeys(ConsoleModel model, ConsoleBody? body, KeyboardState keyboard)
    {
        // Ctrl is not checked here, so the caller decides when these letters count as shortcuts.
        // Checks run in order and the first match returns.
        if (keyboard.WasPressed(KeyCode.A)) { model.SelectAll(); return true; }
        // A copy prefers an active selection in the console body over one in the input field; with
        // neither, C falls through to the later checks.
        if (keyboard.WasPressed(KeyCode.C) && body is not null && body.Selection.IsActive)
        {
            WriteClipboard?.Invoke(body.SelectedText());
            return true;
        }
        if (keyboard.WasPressed(KeyCode.C) && model.Edit.HasSelection)
        {
            WriteClipboard?.Invoke(model.Edit.SelectedText);
            return true;
        }
        // A cut copies the field selection, then calls the model's Backspace.
        if (keyboard.WasPressed(KeyCode.X) && model.Edit.HasSelection)
        {
            WriteClipboard?.Invoke(model.Edit.SelectedText);
            model.Backspace();
            return true;
        }
        // V reports handled even when the clipboard is empty. Here the text is inserted unchanged,
        // line breaks included, unlike PasteFromClipboard.
        if (keyboard.WasPressed(KeyCode.V))
        {
            string? clipboard = ReadClipboard?.Invoke();
            if (!string.IsNullOrEmpty(clipboard)) model.Insert(clipboard);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Repeated editing keys, caret motion and printable input over the console prompt. Returns
    /// <see langword="true"/> when anything changed.
    /// </summary>
    public bool EditPrompt(ConsoleModel model, KeyboardState keyboard, float elapsed, bool control, bool shift)
    {
        bool changed = false;
        // changed is set for any polled key or Home/End, whatever the model does with it. This
        // method does not reset the blink.
        if (_backspace.Poll(keyboard, KeyCode.Backspace, elapsed))
        { model.Backspace(); changed = true; }
        if (_delete.Poll(keyboard, KeyCode.Delete, elapsed))
        { model.Delete(); changed = true; }
        if (_left.Poll(keyboard, KeyCode.LeftArrow, elapsed))
        {
            if (control) model.MoveCaretByWord(-1, shift);
            else model.MoveCaret(-1, shift);
            changed = true;
        }
        if (_right.Poll(keyboard, KeyCode.RightArrow, elapsed))
        {
            if (control) model.MoveCaretByWord(1, shift);
            else model.MoveCaret(1, shift);
            changed = true;
        }
        if (keyboard.WasPressed(KeyCode.Home)) { model.CaretToStart(shift); changed = true; }
        if (keyboard.WasPressed(KeyCode.End)) { model.CaretToEnd(shift); changed = true; }

        char character;
        // The whole character queue is drained, so characters IsPrintable rejects are consumed
        // rather than left for a later reader.
        while (keyboard.TryDequeueCharacter(out character))
        {
            if (!IsPrintable(character)) continue;
            model.Insert(character.ToString());
            changed = true;
        }
        return changed;
    }

    /// <summary>The editing clipboard keys plus buffered printable characters, over a <see cref="TextEditState"/>.</summary>
    public bool EditText(TextEditState edit, KeyboardState keyboard, float elapsed, bool control, bool shift)
    {
        bool changed = false;
        // Unlike HandleClipboardKeys, these shortcuts require control, and this path has no copy
        // or cut.
        if (control && keyboard.WasPressed(KeyCode.A)) edit.SelectAll();
        if (control && keyboard.WasPressed(KeyCode.V))
        {
            string? clipboard = ReadClipboard?.Invoke();
            if (!string.IsNullOrEmpty(clipboard)) changed |= edit.Insert(clipboard);
        }
        // changed follows the edit's own return values, so a key the edit reports as having no
        // effect leaves it false; caret moves never set it.
        if (_backspace.Poll(keyboard, KeyCode.Backspace, elapsed)) changed |= edit.Backspace();
        if (_delete.Poll(keyboard, KeyCode.Delete, elapsed)) changed |= edit.Delete();
        if (_left.Poll(keyboard, KeyCode.LeftArrow, elapsed)) edit.Move(-1, shift);
        if (_right.Poll(keyboard, KeyCode.RightArrow, elapsed)) edit.Move(1, shift);
        if (keyboard.WasPressed(KeyCode.Home)) edit.MoveToStart(shift);
        if (keyboard.WasPressed(KeyCode.End)) edit.MoveToEnd(shift);

        char character;
        while (keyboard.TryDequeueCharacter(out character))
            if (IsPrintable(character)) changed |= edit.Insert(character.ToString());

        // Only content changes restart the blink; pure caret motion leaves it running.
        if (changed) ResetBlink();
        return changed;
    }

    /// <summary>
    /// Shared by EditPrompt and EditText, so a held key's repeat timing carries over between them.
    /// </summary>
    private readonly KeyRepeater _backspace = new(0.4f, 0.035f);
    private readonly KeyRepeater _delete = new(0.4f, 0.035f);
    private readonly KeyRepeater _left = new(0.4f, 0.035f);
    private readonly KeyRepeater _right = new(0.4f, 0.035f);

    /// <summary>
    /// Rejects control characters plus backtick and tilde, so those two characters never reach the
    /// text.
    /// </summary>
    private static bool IsPrintable(char c) =>
        c is not ('\b' or '\t' or '\n' or '\v' or '\f' or '\r' or '`' or '~') && !char.IsControl(c);
}
