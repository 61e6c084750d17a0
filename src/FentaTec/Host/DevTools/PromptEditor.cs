using FentaTec.Core.Configuration;
using FentaTec.Input;
using FentaTec.UI.Focus;
using FentaTec.UI.Text;

namespace FentaTec.Host.DevTools;

/// <summary>
/// Gives the developer console a work editor instead of a keystroke log: a key that stays
/// held to keep deleting or moving, the keyboard's own clipboard chords, and a caret that
/// blinks where the typing is.
/// </summary>
/// <remarks>
/// The shared editing keys come from <c>FentaTec.UI.Text</c>; held keys repeat through
/// <c>Focus/KeyRepeater</c>.
/// </remarks>
internal sealed class PromptEditor
{
    /// <summary>The period of one open/closed phase of the caret blink, in seconds.</summary>
    /// <remarks>
    /// Classic console, and deliberately not a parameter. 530 ms is a cadence terminals use
    /// as comfortably readable.
    /// </remarks>
    private const float BlinkPeriod = 0.53f;

    private static readonly KeyCode[] ClipboardChords = { KeyCode.C, KeyCode.X, KeyCode.V };
    private readonly DelegateClipboard _clipboard;
    private readonly KeyRepeater _backspace = new(0.4f, 0.035f);
    private readonly KeyRepeater _delete = new(0.4f, 0.035f);
    private readonly KeyRepeater _left = new(0.4f, 0.035f);
    private readonly KeyRepeater _right = new(0.4f, 0.035f);
    private float _blink;

    /// <summary>Initializes a new instance of the <see cref="PromptEditor"/> class.</summary>
    public PromptEditor()
    {
        _clipboard = new DelegateClipboard(this);
    }

    /// <summary>Gets the key-repeaters history navigation repeats with, one per direction.</summary>
    public KeyRepeater Up { get; } = new(0.4f, 0.035f);

    /// <summary>Gets the key-repeaters history navigation repeats with, one per direction.</summary>
    public KeyRepeater Down { get; } = new(0.4f, 0.035f);

    /// <summary>Gets the key-repeaters history navigation repeats with, one per direction.</summary>
    public KeyRepeater PageUp { get; } = new(0.4f, 0.035f);

    /// <summary>Gets the key-repeaters history navigation repeats with, one per direction.</summary>
    public KeyRepeater PageDown { get; } = new(0.4f, 0.035f);

    /// <summary>Gets whether the caret is in its lit phase right now.</summary>
    public bool CaretVisible { get; private set; } = true;

    /// <summary>
    /// Gets or sets where paste text comes from.
    /// </summary>
    public Func<string?>? ReadClipboard { get; set; }

    /// <summary>Gets or sets where cut and copy text go.</summary>
    public Action<string>? WriteClipboard { get; set; }

    /// <summary>Advances the caret by <paramref name="elapsedSeconds"/> of the
    /// console's own clock.</summary>
    public void AdvanceCaret(float elapsedSeconds)
    {
        _blink += elapsedSeconds;
        // Loops rather than a single check so that a long frame still toggles once per elapsed
        // period; 1.2 s at 0.53 s per phase flips twice and leaves 0.14 s carried.
        while (_blink >= BlinkPeriod)
        {
            // Subtracting instead of zeroing keeps the remainder, so the cadence does not drift
            // with uneven frame times.
            _blink -= BlinkPeriod;
            CaretVisible = !CaretVisible;
        }
    }

    /// <summary>Rewinds the blink to its lit phase, called whenever the caret moves.</summary>
    /// <remarks>
    /// A caret still blinking on a key you just pressed reads as lag rather than as a
    /// caret.
    /// </remarks>
    public void ResetBlink()
    {
        _blink = 0f;
        CaretVisible = true;
    }

    /// <summary>
    /// Inserts the clipboard at the caret.
    /// </summary>
    /// <remarks>
    /// The newlines are squashed into spaces rather than honoured: the composer is
    /// single-line and a pasted newline would submit against the developer's intent.
    /// </remarks>
    public void PasteFromClipboard(ConsoleModel model)
    {
        // Without a reader hooked up, paste does nothing and the prompt stays as it was.
        string? clipboard = ReadClipboard?.Invoke();
        if (clipboard is not null && clipboard.Length > 0)
        {
            // Leading and trailing whitespace is trimmed too, so a copied line with a trailing
            // newline does not leave a stray space.
            model.Insert(clipboard.ReplaceLineEndings(" ").Trim());
        }
    }

    /// <summary>
    /// Handles the clipboard chords: Ctrl+C copies, Ctrl+X cuts, Ctrl+V pastes,
    /// Ctrl+A selects all.
    /// </summary>
    /// <param name="body">The output, for Ctrl+C — copies the selection when there is one.</param>
    /// <param name="keyboard">The keyboard to read.</param>
    /// <returns>True if a chord was used.</returns>
    public bool HandleClipboardKeys(ConsoleModel model, ConsoleBody? body, KeyboardState keyboard)
    {
        // Copy from the output only takes effect while a selection exists there; otherwise Ctrl+C
        // falls through to the prompt's own copy below.
        if (keyboard.WasPressed(KeyCode.C) && body is { Selection.IsActive: true })
        {
            WriteClipboard?.Invoke(body.SelectedText());
            return true;
        }

        // Ctrl+A is checked before the chord loop, so it selects all of the prompt and never
        // reaches the shared editing keys.
        if (keyboard.WasPressed(KeyCode.A))
        {
            model.SelectAll();
            return true;
        }

        // Only the first pressed chord is applied per call, in the order C, X, V.
        foreach (KeyCode chord in ClipboardChords)
        {
            if (keyboard.WasPressed(chord))
            {
                // Applies the chord as if Control were held, whatever the keyboard reports, since
                // the caller has already decided a chord is meant.
                model.EditWith(edit => ApplyKey(edit, chord, control: true, shift: false).Changed);
                return true;
            }
        }

        return false;
    }

    /// <summary>Applies the console's editing keys to its prompt, one per frame at most.</summary>
    /// <returns>True if a key was used, so the caller can hold its own keys back.</returns>
    public bool EditPrompt(ConsoleModel model, KeyboardState keyboard, float elapsed, bool control, bool shift)
    {
        bool used = false;

        model.EditWith(edit =>
        {
            (bool Used, bool Changed) result = ApplyKeys(edit, keyboard, elapsed, control, shift, clipboardChords: false);
            used = result.Used;
            return result.Changed;
        });

        return used;
    }

    /// <summary>
    /// Applies the composer's editing keys to a text, with the clipboard chords.
    /// </summary>
    /// <param name="edit">The text being edited.</param>
    /// <param name="keyboard">The keyboard to read.</param>
    /// <param name="elapsed">The frame time, which the held-key accumulator measures against.</param>
    /// <param name="control">The control key's state.</param>
    /// <param name="shift">The shift key's state.</param>
    /// <returns>True if the text changed.</returns>
    public bool EditText(TextEditState edit, KeyboardState keyboard, float elapsed, bool control, bool shift)
    {
        // Unlike EditPrompt, this path resets the blink itself when the text changes.
        var result = ApplyKeys(edit, keyboard, elapsed, control, shift, clipboardChords: true);
        if (result.Changed)
        {
            ResetBlink();
        }

        return result.Changed;
    }

    private (bool Used, bool Changed) ApplyKeys(
        TextEditState edit, KeyboardState keyboard, float elapsed, bool control, bool shift, bool clipboardChords)
    {
        bool used = false;
        bool changed = false;

        // Each key's Used and Changed are ORed in, so one frame can report both a movement and an
        // edit.
        void Key(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                (bool Used, bool Changed) result = ApplyKey(edit, key, control, shift);
                used |= result.Used;
                changed |= result.Changed;
            }
        }

        // Repeatable keys go through their repeaters.
        Key(KeyCode.Backspace, _backspace.Poll(keyboard, KeyCode.Backspace, elapsed));
        // All four repeaters are polled every frame, including keys that stay up, so each one sees
        // the time pass and its held state resets on release.
        Key(KeyCode.Delete, _delete.Poll(keyboard, KeyCode.Delete, elapsed));
        Key(KeyCode.Left, _left.Poll(keyboard, KeyCode.Left, elapsed));
        Key(KeyCode.Right, _right.Poll(keyboard, KeyCode.Right, elapsed));
        // Home and End jump straight to an end, so they fire once per press and do not repeat.
        Key(KeyCode.Home, keyboard.WasPressed(KeyCode.Home));
        Key(KeyCode.End, keyboard.WasPressed(KeyCode.End));

        // Clipboard chords only where the caller asks for them.
        if (control && clipboardChords)
        {
            // Ctrl+X is not routed here, so cut is available only through HandleClipboardKeys.
            Key(KeyCode.C, keyboard.WasPressed(KeyCode.C));
            Key(KeyCode.V, keyboard.WasPressed(KeyCode.V));
        }

        // Printable characters by queue, so typing outruns the frame rate.
        while (keyboard.TryDequeueCharacter(out char c))
        {
            // A character that is rejected by the edit is still dequeued and dropped; it does not
            // stay in the queue.
            if (IsPrintable(c) && edit.Insert(c.ToString()))
            {
                used = true;
                changed = true;
            }
        }

        return (used, changed);
    }

    private (bool Used, bool Changed) ApplyKey(TextEditState edit, KeyCode key, bool control, bool shift)
    {
        bool changed = TextEditKeys.Apply(edit, key, control, shift, _clipboard, out bool used);
        return (used, changed);
    }

    private static bool IsPrintable(char c)
    {
        // The backtick and tilde are filtered out because they would otherwise be typed into the
        // prompt along with whatever the key does in the console.
        return !char.IsControl(c) && c != '`' && c != '~';
    }

    private sealed class DelegateClipboard(PromptEditor owner) : IUiClipboard
    {
        public string Text
        {
            // With no reader set, a read returns an empty string rather than null, so TextEditKeys
            // always receives a string.
            get => owner.ReadClipboard?.Invoke() ?? string.Empty;
            set => owner.WriteClipboard?.Invoke(value);
        }
    }
}
