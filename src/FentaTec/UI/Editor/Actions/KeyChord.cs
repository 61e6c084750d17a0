/*
 * A key plus its exact modifier set, matched against key events and converted to and from the
 * Ctrl+Shift+Z text that the action table saves. Parse treats every part but the last as a
 * modifier and the last as the key. ToString writes modifiers in a fixed Ctrl, Shift, Alt order
 * and uses the same short key names that ParseKey reads, so a printed chord parses back to itself.
 */
using System;
using System.Text;
using FentaTec.Input;
using FentaTec.UI.Editor.Input;

namespace FentaTec.UI.Editor.Actions;

/// <summary>One key and the modifiers that must accompany it.</summary>
public readonly record struct KeyChord(KeyCode Key, KeyModifiers Modifiers = KeyModifiers.None)
{
    /// <summary>A chord matches on the exact modifier set: Ctrl+Shift+Z is not Ctrl+Z.</summary>
    public bool Matches(in KeyEvent e) => e.Key == Key && e.Modifiers == Modifiers;

    /// <summary><c>+</c>-separated, case-insensitive:
    /// <c>Ctrl+Shift+Z</c>, <c>Ctrl+1</c>, <c>Ctrl+Num0</c>, <c>F3</c>.</summary>
    public static KeyChord Parse(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        var modifiers = KeyModifiers.None;
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Modifiers are ORed together, so a repeated one such as Ctrl+Control+Z gives the same
        // chord as Ctrl+Z. An unknown name throws FormatException, which LoadBindings catches.
        for (var i = 0; i < parts.Length - 1; i++)
            modifiers |= parts[i].ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => KeyModifiers.Control,
                "SHIFT" => KeyModifiers.Shift,
                "ALT" => KeyModifiers.Alt,
                _ => throw new FormatException($"'{parts[i]}' is not a modifier."),
            };
        return new(ParseKey(parts[^1]), modifiers);
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        if ((Modifiers & KeyModifiers.Control) != 0) sb.Append("Ctrl+");
        if ((Modifiers & KeyModifiers.Shift) != 0) sb.Append("Shift+");
        if ((Modifiers & KeyModifiers.Alt) != 0) sb.Append("Alt+");
        return sb.Append(KeyName(Key)).ToString();
    }

    // Keys that are not themselves a name.
    private static string KeyName(KeyCode key) => key switch
    {
        >= KeyCode.Key1 and <= KeyCode.Key9 => ((byte)(key - KeyCode.Key1) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
        KeyCode.Num0 => "0",
        KeyCode.Del => "Del",
        KeyCode.Escape => "Esc",
        KeyCode.Enter => "Enter",
        _ => key.ToString(),
    };

    private static KeyCode ParseKey(string name)
    {
        // Digits count up from Key1, so "3" gives Key1 + 2, and "0" maps to Num0.
        if (name.Length == 1 && char.IsAsciiDigit(name[0]))
            return name[0] == '0' ? KeyCode.Num0 : KeyCode.Key1 + (name[0] - '1');

        // Any other name falls back to a case-insensitive lookup of the KeyCode member name.
        return name.ToUpperInvariant() switch { "DEL" => KeyCode.Del, "ESC" => KeyCode.Escape, "ENTER" => KeyCode.Enter,
            _ => Enum.TryParse(name, ignoreCase: true, out KeyCode key) ? key : throw new FormatException($"'{name}' is not a key.") };
    }
}
