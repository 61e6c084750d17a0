using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>A numeric value the user can type, or drag to change. It is a
/// <see cref="TextField"/> with a number where the text would go: click it to
/// type, or drag it to scrub, the way a value in a DCC tool behaves.</summary>
/// <remarks>
/// <para>
/// <b>Reading and typing are the same Edit.</b> A value stores the caret's
/// position as a byte offset into its text, so an inspector that writes
/// <c>Value</c> back while the user is typing would drag the caret onto other
/// digits. Here the committed value parses to the same number it was given, so
/// rewriting it changes the text and nothing else.
/// </para>
/// <para>
/// A value that won't parse — mid-edit, say — is simply not committed.
/// </para>
/// <para>
/// <b>Dragging is scrubbing, not selecting.</b> A press that does not move past
/// the drag threshold is a click and focuses the field, exactly like
/// <see cref="TextField"/>; one that moves adjusts the value and leaves focus
/// alone, so a direction can be fixed by eye while it is being dialled in.
/// Focus is given in <see cref="OnPointerUp"/>, once the press is known to be
/// a click.
/// </para>
/// </remarks>
public class NumberField : TextField
{
    /// <summary>
    /// Always already clamped; the setter and SetValue both clamp before storing, so Value never
    /// reads back outside Minimum..Maximum.
    /// </summary>
    private double _value;

    // a press that may still turn into a drag: `_pressValue` is the value it
    // scrubs from, so a drag is computed from where it started rather than from
    // the previous event — losing an event drops a pixel, it does not snowball
    private bool _pressArmed;
    /// <summary>
    /// True once the press has moved past the drag threshold; from then on the press can no longer
    /// end as a click.
    /// </summary>
    private bool _scrubbing;
    private float _pressX;
    private double _pressValue;

    /// <summary>What one pixel of drag is worth.</summary>
    public double Step { get; set; } = 0.01;

    /// <summary>How many decimals to show and accept; 0 is a whole number.</summary>
    public int Decimals { get; set; } = 3;

    /// <summary>The smallest value a drag and the box reach.</summary>
    public double Minimum { get; set; } = double.NegativeInfinity;

    /// <summary>The largest value a drag and the box reach.</summary>
    public double Maximum { get; set; } = double.PositiveInfinity;

    /// <summary>
    /// Validate and Committed share TryParse, so any text Validate passes will always also parse in
    /// the Committed handler.
    /// </summary>
    public NumberField(EditorTheme theme) : base(theme)
    {
        // a committed value must parse on its own: whatever this passes is what
        // is shown, so a rejected edit cannot be left on screen as the value
        Validate = text => TryParse(text, out _);
        Committed += text =>
        {
            if (TryParse(text, out var parsed))
            {
                // A typed commit is final, so the owner records it as a step, as it does a drag
                // release.
                SetValue(parsed, final: true);
            }
        };
    }

    /// <summary>Raised once per applied change: while a drag is in progress it
    /// comes per pixel with <c>final: false</c>; the closing
    /// <c>final: true</c> always comes on release, even if the total moved
    /// nothing — that is the one a setter records as a step, because a drag
    /// back to where it started was still dragged.</summary>
    public event Action<double, bool>? ValueChanged;

    /// <summary>The stored — and shown — value.</summary>
    public double Value
    {
        get => _value;
        set
        {
            // Math.Clamp throws when Minimum exceeds Maximum, so the two must be set in order.
            // Unlike SetValue, this never raises ValueChanged, so an owner writing back its own
            // value hears no echo.
            _value = Clamp(value);
            Text = Format(_value);
        }
    }

    /// <summary>A colour striped down this field's left edge — the editor's way
    /// of showing a light's own colour against the X/Y/Z registers around it.
    /// Null draws none.</summary>
    public Bgra32? Strip { get; set; }

    /// <summary>The text drawn at the left edge, clear of the <see cref="Strip"/>
    /// — an axis letter, a unit, an abbreviation. The caret and the text both
    /// start past it, so a click reaches the value and not the letter.</summary>
    public string? Prefix { get; set; }

    /// <summary>
    /// An unfocused press does not focus on the way down; whether it was a click or a drag is only
    /// known on release.
    /// </summary>
    public override bool FocusOnPress => IsFocused;

    public override EditorCursor Cursor => IsFocused ? EditorCursor.Text : EditorCursor.ResizeHorizontal;

    protected override UiRect TextBox
    {
        get
        {
            var box = base.TextBox;
            // The prefix takes a 12px well, so text and caret start past the 10px label drawn at
            // 6px.
            var well = Prefix is null ? 0f : Theme.Px(12f);
            return new UiRect(box.X + well, box.Y, box.Width - well, box.Height);
        }
    }

    protected internal override bool OnPointerDown(in PointerEvent pointer)
    {
        // a click that lands inside the field edits it, the way any field's does
        if (IsFocused) return base.OnPointerDown(in pointer);
        // Only a primary press can scrub; returning false for any other button leaves it
        // uncaptured.
        if (pointer.Button != PointerButton.Primary) return false;

        _pressArmed = true;
        _scrubbing = false;
        _pressX = pointer.Position.X;
        _pressValue = _value;
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent pointer)
    {
        if (!_pressArmed) { base.OnPointerMove(in pointer); return; }

        var dx = pointer.Position.X - _pressX;
        // Movement under 3px either way is treated as hand jitter on a click and changes nothing.
        if (!_scrubbing && MathF.Abs(dx) < Theme.Px(3f)) return;

        // the first time past it stops being a click: take keyboard focus away,
        // so nothing types into a field being dragged
        if (!_scrubbing)
        {
            _scrubbing = true;
            Root?.SetFocus(null);
        }

        // Shift outranks Control when both are held. With the default Step of 0.01, a 50px drag
        // moves 0.5, 5 with Shift, and 0.05 with Control.
        var magnitude = pointer.Shift ? 10.0 : pointer.Control ? 0.1 : 1.0;
        // The offset is applied to the value at press time, so dragging back to the start restores
        // it exactly, before clamping.
        SetValue(_pressValue + (dx * Step * magnitude), final: false);
    }

    protected internal override void OnPointerUp(in PointerEvent pointer)
    {
        if (!_pressArmed) { base.OnPointerUp(in pointer); return; }

        _pressArmed = false;
        if (_scrubbing)
        {
            _scrubbing = false;
            // the closing event: a drag commits its value on release
            SetValue(_value, final: true);
            return;
        }

        // a press that never moved is a click on a field, and a click focuses it
        Focus();
    }

    protected internal override void OnCaptureLost()
    {
        // a scrub taken from — alt-tab mid-drag, say — still answers, with the
        // value it arrived with, or the owner stops knowing what the field holds
        if (_pressArmed && _scrubbing) SetValue(_pressValue, final: true);
        _pressArmed = false;
        _scrubbing = false;
    }

    protected internal override bool OnKeyDown(in KeyEvent key)
    {
        // Up and Down step the value; Shift steps ten times as far, Control a tenth
        if (key.Key is KeyCode.Up or KeyCode.Down)
        {
            // A whole-number field steps by 1; otherwise a key press is worth ten pixels of drag,
            // e.g. 0.1 at the default Step.
            var step = Decimals == 0 ? 1.0 : Step * 10.0;
            var magnitude = key.Shift ? 10.0 : key.Control ? 0.1 : 1.0;
            SetValue(_value + (key.Key == KeyCode.Up ? 1 : -1) * step * magnitude, final: true);
            // SetValue leaves the text alone while focused, and a key step only happens while
            // focused, so the edit is rewritten here and selected so the next digit replaces it.
            Edit.SetText(Format(_value));
            Edit.SelectAll();
            return true;
        }

        return base.OnKeyDown(in key);
    }

    protected override void OnDraw(UiPainter painter)
    {
        base.OnDraw(painter);

        if (Strip is { } strip)
        {
            painter.FillRect(new UiRect(Bounds.X + Theme.Hairline, Bounds.Y + Theme.Hairline,
                Theme.Px(2f), Bounds.Height - Theme.Hairline * 2), strip);
        }

        // the prefix is drawn through Label, in the strip's colour or muted,
        // the same way a field's own placeholder is
        if (Prefix is { } prefix)
        {
            var well = new UiRect(
                Bounds.X + Theme.Px(6f), Bounds.Y,
                Theme.Px(10f), Bounds.Height);
            EditorDraw.Label(painter, Theme, prefix, well, Strip ?? Theme.TextMuted);
        }
    }

    /// <summary>Whether a typed value is one this field understands: a finite
    /// number. Not clamped — that happens when the value is set.</summary>
    private static bool TryParse(string text, out double value) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        double.IsFinite(value);

    private void SetValue(double value, bool final)
    {
        // Rounding comes before clamping, so a bound with decimals can leave a whole-number field
        // holding a non-integer.
        var clamped = Clamp(Decimals == 0 ? Math.Round(value) : value);
        // the text is left alone while the field is focused, so a value set
        // mid-edit does not move the caret
        var changed = clamped != _value;

        _value = clamped;
        if (!IsFocused) Text = Format(_value);
        // Nothing is raised for a non-final value that did not change; a final one always goes
        // out, unchanged or not.
        if (changed || final) ValueChanged?.Invoke(_value, final);
    }

    private double Clamp(double value) => Math.Clamp(value, Minimum, Maximum);

    /// <summary>
    /// Trailing zeros are dropped: with Decimals 3, 2.5 shows "2.5" and 2 shows "2"; longer
    /// fractions round to three places.
    /// </summary>
    private string Format(double value) => Decimals == 0
        ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
        : value.ToString("0." + new string('#', Decimals), CultureInfo.InvariantCulture);
}
