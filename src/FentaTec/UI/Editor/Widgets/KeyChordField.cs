using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;
using KeyCode = FentaTec.Input.KeyCode;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// Records the next chord pressed after the field is clicked. Modifier-only presses are ignored, Escape
/// stops listening without a change, and Backspace on its own clears the binding.
/// </summary>
public sealed class KeyChordField : EditorElement
{
    private bool _listening;

    public KeyChordField(EditorTheme theme) : base(theme) { }

    /// <summary>The currently-bound chord, or null for none</summary>
    public KeyChord? Chord { get; set; }

    /// <summary>Whether <see cref="Chord"/> differs from its shipped default: drawn italic</summary>
    public bool IsModified { get; set; }

    /// <summary>Fired once a chord is recorded - or null if the user removed the binding with Backspace</summary>
    public event Action<KeyChord?>? Changed;

    public override bool Focusable => true;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : Theme.Px(140), Theme.ControlHeight);

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button is not PointerButton.Left)
            return false;

        // Listening starts on a left press only; focus is what later delivers the key presses.
        _listening = true;
        Focus();
        return true;
    }

    protected internal override void OnFocusChanged(bool focused)
    {
        if (!focused)
            _listening = false;    /* clicking away cancels rather than committing whatever was half-pressed */
    }

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        // Keys are ignored unless the field is recording, so a focused but idle field lets
        // shortcuts pass through.
        if (!_listening)
            return false;

        switch (e.Key)
        {
            case KeyCode.Escape:
                // Escape ends recording and leaves the existing chord untouched, with no Changed
                // event.
                _listening = false;
                return true;
            case KeyCode.Backspace:
                /* Backspace on its own removes the binding; with modifiers it is recorded like any chord. */
                if (e.Modifiers is KeyModifiers.None)
                {
                    _listening = false;
                    Chord = null;
                    Changed?.Invoke(null);
                    return true;
                }
                // With modifiers held, Backspace falls through and is recorded like any other key.
                break;
            case KeyCode.LeftControl or KeyCode.RightControl:
            case KeyCode.LeftShift or KeyCode.RightShift:
            case KeyCode.LeftAlt or KeyCode.RightAlt:
                return true;    /* a modifier alone isn't a chord yet - keep listening without committing */
        }

        // Any other key, with whatever modifiers are down, ends recording and becomes the new
        // chord.
        _listening = false;
        Chord = new KeyChord(e.Key, e.Modifiers);
        Changed?.Invoke(Chord);
        return true;
    }

    protected override void OnDraw(UiPainter painter)
    {
        EditorDraw.Frame(painter, Theme, Bounds, Theme.Input, _listening ? Theme.Accent : IsPointerOver ? Theme.BorderStrong : Theme.Border);

        var text = _listening
            ? "Press keys…  (Esc keeps, Backspace clears)"
            : Chord?.ToString() ?? "—";
        EditorDraw.Label(painter, Theme, text, Bounds.Deflate(new Thickness(Theme.Px(8), 0)),
            _listening ? Theme.Accent : Chord.HasValue ? (IsModified ? Theme.Text : Theme.TextMuted) : Theme.TextDisabled, strong: IsModified && !_listening);
    }
}
