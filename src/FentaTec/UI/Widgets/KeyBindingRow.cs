using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// One Controls row in the menus: the action's name on the left, the key it's currently bound to in a
/// key-cap on the right. Activating it — keyboard, pad or click — puts it into “press a key…” mode, with the
/// key-cap pulsing; the next key, mouse button or wheel turn becomes the binding (Escape cancels).
/// </summary>
public class KeyBindingRow : Control
{
    // The cap's text, cached per bound-key name.
    private string? _shownName;
    private string _shownCap = string.Empty;

    private readonly Tween _pulse = new(0.0f, 0.6f, Ease.InOutQuad);

    public KeyBindingRow(UiTheme theme, string action, KeyCode boundKey, string? displayName = null) : base(theme)
    {
        Action = action ?? string.Empty;
        BoundKey = boundKey;
        BoundKeyName = displayName ?? KeyName(boundKey);
    }

    /// <summary>The action's name shown on the row.</summary>
    public string Action { get; set; }

    /// <summary>Raised when the operator rebinds the row to a key.</summary>
    public event Action<KeyCode>? BindingChanged;

    /// <summary>The key the row is bound to.</summary>
    public KeyCode BoundKey { get; private set; }

    /// <summary>The bound key's text in the key-cap.</summary>
    public string BoundKeyName { get; private set; }

    /// <summary>Updates the displayed binding without firing <see cref="BindingChanged"/>.</summary>
    public void SetBinding(KeyCode key, string displayName)
    {
        BoundKey = key;
        BoundKeyName = displayName ?? string.Empty;
    }

    /// <summary>True while the row is waiting for a new key.</summary>
    public bool IsListening { get; private set; }

    /// <summary>
    /// Captures a key while listening — call from the UI key-down interceptor. Returns true when the key was
    /// consumed (the row was listening). Escape stops listening and keeps the current binding.
    /// </summary>
    public bool TryCaptureKey(KeyCode key)
    {
        if (!IsListening)
            return false;

        // Listening ends before anything else is checked, so any key, Escape included, ends
        // capture.
        IsListening = false;
        if (key == KeyCode.Escape)
            return true;

        // Rebinding to the same key raises no BindingChanged.
        if (key != BoundKey)
        {
            BoundKey = key; BoundKeyName = KeyName(key);
            BindingChanged?.Invoke(key);
        }

        return true;
    }

    public bool TryCaptureMouseButton(MouseButton button)
    {
        if (!IsListening)
            return false;

        IsListening = false;
        // A mouse or wheel binding has no key code. BoundKey becomes Unknown, and the binding
        // lives only in the name and the mouse event.
        BoundKey = KeyCode.Unknown;
        // Buttons are shown 1-based, so enum value 0 reads as "Mouse Button 1". FriendlyName
        // parses this same prefix.
        BoundKeyName = $"Mouse Button {(int)button + 1}";
        MouseBindingChanged?.Invoke(button);
        return true;
    }

    public bool TryCaptureMouseWheel(float delta)
    {
        // A zero wheel delta has no direction, so it is not consumed and listening continues.
        if (!IsListening || delta == 0.0f)
            return false;

        IsListening = false;
        int direction = delta > 0 ? 1 : -1;
        BoundKey = KeyCode.Unknown;
        BoundKeyName = direction > 0 ? "Mouse Wheel Up" : "Mouse Wheel Down";
        MouseWheelBindingChanged?.Invoke(direction);
        return true;
    }

    public event Action<MouseButton>? MouseBindingChanged;
    public event Action<int>? MouseWheelBindingChanged;

    /// <summary>
    /// While listening, every direction is consumed so focus stays on the row. Otherwise navigation
    /// passes through.
    /// </summary>
    public override bool HandleNavigate(NavDirection direction) => IsListening;

    protected override void OnActivate()
    {
        IsListening = true;
        // Snapping to 0 makes every capture start its pulse from the dim end.
        _pulse.SnapTo(0.0f);
        _pulse.Retarget(1.0f);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        if (!IsListening)
            return;

        _pulse.Update(elapsedSeconds);
        // On each end of the tween the target flips, so the 0.6 s ease runs back and forth for as
        // long as the row listens.
        if (_pulse.IsComplete)
            _pulse.Retarget(_pulse.Value >= 0.5f ? 0.0f : 1.0f); // ping-pong — the prompt keeps breathing
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => UiRowStyle.Measure(this, context, available);

    protected override void OnDraw(UiPainter painter)
    {
        float highlight = UiRowStyle.Highlight(this);
        LayoutContext context = painter.Context;
        float appear = Visual.Appear;
        float capSize = context.Px(13);
        // Resolve the cached cap text; rebinds change BoundKeyName, so key on the name reference.
        if (!ReferenceEquals(_shownName, BoundKeyName))
        {
            _shownName = BoundKeyName;
            _shownCap = Theme.Large ? FriendlyName(BoundKeyName) : BoundKeyName.ToUpperInvariant();
        }

        bool unbound =
            !IsListening
            && (_shownCap.Length == 0 || string.Equals(BoundKeyName, "Unbound", StringComparison.OrdinalIgnoreCase));
        string shown = IsListening
            ? Theme.Large
                ? "Press a key…"
                : "PRESS A KEY…"
            : unbound
              && Theme.Large // a Large row pins a key-cap regardless: an em dash reads as “not bound”
            ? "—"
            : _shownCap;
        float tracking = Theme.Large ? 0.02f : 0.08f;
        float textWidth = UiPainter.MeasureLabel(Theme.Mono, shown, capSize, tracking);
        float padX = context.Px(Theme.Large ? 12 : 10);
        float boxHeight = context.Px(Theme.Large ? 36 : 28);
        // The key-cap is right-aligned inside the row; a Large one has a minimum width, otherwise it fits
        // its text plus padding.
        float boxWidth = MathF.Max(Theme.Large ? context.Px(104) : 0, textWidth + padX * 2f);
        float right = Bounds.Right - context.Px(Theme.RowInset);
        UiRect box = new(right - boxWidth, Bounds.Y + (Bounds.Height - boxHeight) * 0.5f, boxWidth, boxHeight);
        UiRowStyle.DrawFrame(painter, this, Action, highlight, box.X);

        Bgra32 hairline = IsListening
            ? Interpolate.Lerp(UiPalette.AccentAt(0.35f), Theme.Accent, _pulse.Value) // the listening pulse
            : Interpolate.Lerp(Theme.Large ? UiPalette.White(unbound ? 0.25f : 0.38f) : UiPalette.KeyBorder, UiPalette.AccentAt(0.45f), highlight);
        if (IsListening)
            painter.FillRect(box, UiPalette.Fade(UiPalette.AccentAt(0.08f), appear));
        else if (Theme.Large && !unbound)
            painter.FillRect(box, UiPalette.White(0.06f * appear));

        painter.StrokeRect(box, context.Px(1), UiPalette.Fade(hairline, appear));
        if (Theme.Large && !unbound)
            painter.FillRect(new(box.X, box.Bottom - context.Px(2), box.Width, context.Px(2)), UiPalette.Fade(hairline, appear));

        Bgra32 textColor = !IsEnabled
            ? Theme.TextDisabled
            : IsListening
                ? Theme.Accent
                : unbound
                    ? Theme.TextMuted
                    : Theme.Text;
        painter.DrawLabel(Theme.Mono, shown, new(box.X + (box.Width - textWidth) * 0.5f, UiRowStyle.CenterY(Theme.Mono, capSize, box)), capSize, UiPalette.Fade(textColor, appear), tracking);
    }

    /// <summary>Readable key names for the large theme — D1..D9 read as their digit.</summary>
    public static string FriendlyName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Empty;

        // Prefixes are tested before the table, so "Mouse Button 3" becomes "Mouse 3" and "Mouse
        // Wheel Up" becomes "Wheel up".
        if (name.StartsWith("Mouse Button ", StringComparison.OrdinalIgnoreCase))
            return string.Concat("Mouse ".AsSpan(), name.AsSpan("Mouse Button ".Length));

        if (name.StartsWith("Mouse Wheel ", StringComparison.OrdinalIgnoreCase))
            return "Wheel " + name["Mouse Wheel ".Length..].ToLowerInvariant();

        // A digit-row name such as "D7" becomes "7". Only a capital D followed by one ASCII digit
        // matches.
        if (name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1]))
            return name[1..];

        string friendly = name switch
        {
            "LeftControl" or "ControlLeft" => "Left Ctrl",
            "RightControl" or "ControlRight" => "Right Ctrl",
            "LeftShift" or "ShiftLeft" => "Left Shift",
            "RightShift" or "ShiftRight" => "Right Shift",
            "LeftAlt" or "AltLeft" => "Left Alt",
            "RightAlt" or "AltRight" => "Right Alt",
            "Return" => "Enter",
            "Escape" => "Esc",
            "Equals" or "Equal" => "=",
            "Minus" => "-",
            "Comma" => ",",
            "Period" => ".",
            "Slash" => "/",
            "Backslash" or "BackSlash" => "\\",
            "Semicolon" => ";",
            "Apostrophe" => "'",
            "LeftBracket" => "[",
            "RightBracket" => "]",
            "GraveAccent" or "Grave" => "`",
            "CapsLock" => "Caps Lock",
            _ => string.Empty
        };

        if (friendly.Length > 0)
            return friendly;

        // Otherwise spell camel-cased names as words ("MediaPlayPause" → "Media Play Pause",
        // "GamePadLeftShoulder" → "Game Pad Left Shoulder").
        System.Text.StringBuilder spelled = new(name.Length + 4);
        for (int index = 0; index < name.Length; index++)
        {
            char character = name[index];
            // A space goes before an upper-case letter that follows a lower-case one, and before a
            // digit that follows a letter. A run of capitals stays joined, and a name that already
            // has spaces gets no doubled space.
            if (
                index > 0
                && name[index - 1] != ' '
                && (
                    (char.IsUpper(character) && char.IsLower(name[index - 1]))
                    || (char.IsAsciiDigit(character) && char.IsLetter(name[index - 1]))
                )
            )
                spelled.Append(' ');

            spelled.Append(character);
        }

        return spelled.ToString();
    }

    private static string KeyName(KeyCode key) => key.ToString();
}
