using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// Builds a UI control for a single console variable: bool → Toggle, enum → Dropdown,
/// numeric with "min .. max" metadata → Slider, everything else → null (read-only list row).
/// The control is two-way bound and tracks external value changes.
/// </summary>
public static class CVarBinding
{
    /// <summary>Whether <see cref="CreateControl"/> can build an interactive control for this cvar.</summary>
    public static bool CanBind(ICVar cvar)
    {
        ArgumentNullException.ThrowIfNull(cvar);
        return cvar.ValueType == typeof(bool)
            || cvar.ValueType.IsEnum
            || TryParseBounds(cvar.RangeText, out _, out _);
    }

    /// <summary>
    /// A control two-way bound to <paramref name="cvar"/>, or <c>null</c> when it has no
    /// interactive shape (read-only list row material).
    /// </summary>
    /// <param name="theme">Theme for the control.</param>
    /// <param name="cvar">Bound console variable.</param>
    /// <param name="label">Caption to show; defaults to <see cref="Humanize"/>.</param>
    /// <param name="lifetime">Collection to dispose the built binding into.</param>
    /// <param name="choiceCaptions">Display captions for enum/choice tokens (token → caption); token-equal fallback for tokens not present.</param>
    /// <param name="step">Slider step override; defaults to 1 (integer cvars) or (max − min) / 20.</param>
    public static Control? CreateControl(UiTheme theme, ICVar cvar, string? label = null,
        ICollection<IDisposable>? lifetime = null, IReadOnlyDictionary<string, string>? choiceCaptions = null, float? step = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(cvar);

        string caption = label ?? Humanize(cvar.Name);
        Binding binding;
        if (cvar.ValueType == typeof(bool))
        {
            binding = BindBool(theme, caption, cvar);
        }
        else if (cvar.ValueType.IsEnum)
        {
            // Enum tokens come from the range descriptor, e.g. "Low | Medium | High"; the
            // separator includes its spaces.
            string[] tokens = cvar.RangeText.Split(" | ", StringSplitOptions.RemoveEmptyEntries);
            binding = BindChoices(theme, caption, cvar,
                [.. tokens.Select(v => (v, choiceCaptions?.GetValueOrDefault(v) ?? v))]);
        }
        else if (choiceCaptions is { Count: > 0 })
        {
            binding = BindChoices(theme, caption, cvar,
                [.. choiceCaptions.Select(pair => (pair.Key, pair.Value))]);
        }
        else if (TryParseBounds(cvar.RangeText, out float min, out float max))
        {
            binding = BindNumeric(theme, caption, cvar, min, max, step);
        }
        else
        {
            // Nothing is subscribed on this path, so there is nothing to add to lifetime.
            return null;
        }

        // Without a lifetime the subscriptions live as long as the cvar does and are never
        // removed.
        lifetime?.Add(binding);
        return binding.Control;
    }

    /// <summary>A dropdown two-way bound to <paramref name="cvar"/> over arbitrary <paramref name="choices"/> (value → display label).</summary>
    public static Dropdown CreateChoiceControl(UiTheme theme, ICVar cvar, string label,
        IReadOnlyList<(string Value, string Label)> choices, ICollection<IDisposable>? lifetime = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(cvar);
        ArgumentNullException.ThrowIfNull(choices);

        // Keep the current value selectable even when no choice matches it.
        List<(string Value, string Label)> entries = [.. choices];
        // Adds the current value as its own entry so opening the dropdown does not appear to
        // change it.
        if (!entries.Exists(choice => choice.Value == cvar.ValueText))
            entries.Add((cvar.ValueText, cvar.ValueText));
        Binding binding = BindChoices(theme, label, cvar, entries);
        lifetime?.Add(binding);
        return (Dropdown)binding.Control;
    }

    /// <summary>Convert a console-variable name (<c>r_max_particles</c>) to a panel caption (<c>Max Particles</c>): drop a leading type-prefix segment, split on <c>_</c>, capitalize words, and render the bare <c>hud</c> as the all-caps <c>HUD</c>.</summary>
    public static string Humanize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Special case that is matched before prefix stripping.
        if (name.Equals("r_computer_tactical", StringComparison.OrdinalIgnoreCase))
            return "Tactical Computer";

        string[] parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // A prefix is only dropped when a word remains after it, so "r" alone stays "R".
        int first = parts.Length > 1 && Array.Exists(KnownPrefixes, prefix => prefix == parts[0]) ? 1 : 0;
        List<string> words = new(parts.Length);
        for (int i = first; i < parts.Length; i++)
            words.Add(parts[i].Equals("hud", StringComparison.OrdinalIgnoreCase)
                ? "HUD"
                : (parts[i].Length is 0 ? parts[i] : char.ToUpperInvariant(parts[i][0]) + parts[i][1..]));
        // An all-underscore name yields no words and is returned unchanged.
        return words.Count > 0 ? string.Join(' ', words) : name;
    }

    private static readonly string[] KnownPrefixes = ["r", "snd", "ui", "g"];

    /// <summary>
    /// The control plus the disposal that should follow its lifetime. Disposing unhooks
    /// the change subscriptions but leaves the control itself usable.
    /// </summary>
    private sealed class Binding : IDisposable
    {
        private Action? _unhook;

        public Binding(Control control, Action unhook)
        {
            _unhook = unhook;
            Control = control;
        }

        public Control Control { get; }

        public void Dispose()
        {
            // Cleared after the first call so a second Dispose is a no-op.
            _unhook?.Invoke();
            _unhook = null;
        }
    }

    private static Binding BindBool(UiTheme theme, string caption, ICVar cvar)
    {
        var gate = new BindingGate();
        var toggle = new Toggle(theme, caption, cvar.ValueText == "1");

        Action<bool> valueChanged = value =>
        {
            // Stops the toggle's echo from writing back while the cvar-to-toggle update runs.
            if (gate.Busy) return;
            // A rejected write is ignored; the control keeps the value the user picked.
            cvar.TrySetText(value ? "1" : "0", out _);
        };
        EventHandler<CVarChangedEventArgs> cvarChanged = (_, _) =>
            gate.Run(() => toggle.Value = cvar.ValueText == "1");

        toggle.ValueChanged += valueChanged;
        cvar.Changed += cvarChanged;
        return new Binding(toggle, () =>
        {
            toggle.ValueChanged -= valueChanged;
            cvar.Changed -= cvarChanged;
        });
    }

    private static Binding BindChoices(UiTheme theme, string caption, ICVar cvar, IReadOnlyList<(string Value, string Label)> choices)
    {
        // Selection indices refer to the typed value list, never the displayed strings.
        string[] options = [.. choices.Select(choice => choice.Value)];
        // When the current value is not among the choices the dropdown opens on the first entry.
        int initial = Math.Max(0, Array.IndexOf(options, cvar.ValueText));

        var gate = new BindingGate();
        var dropdown = new Dropdown(theme, caption, [.. choices.Select(choice => choice.Label)], initial);

        Action<int> selectionChanged = index =>
        {
            // Ignores out-of-range indices and echoes raised while the cvar side is applying its
            // value.
            if (gate.Busy || index < 0 || index >= options.Length) return;
            cvar.TrySetText(options[index], out _);
        };
        EventHandler<CVarChangedEventArgs> cvarChanged = (_, _) => gate.Run(() =>
        {
            int index = Array.IndexOf(options, cvar.ValueText);
            // A cvar value outside the choice list leaves the previous selection showing.
            if (index >= 0) dropdown.SelectedIndex = index;
        });

        dropdown.SelectionChanged += selectionChanged;
        cvar.Changed += cvarChanged;
        return new Binding(dropdown, () =>
        {
            dropdown.SelectionChanged -= selectionChanged;
            cvar.Changed -= cvarChanged;
        });
    }

    private static Binding BindNumeric(UiTheme theme, string caption, ICVar cvar, float min, float max, float? requestedStep)
    {
        bool isInteger = cvar.ValueType == typeof(int) || cvar.ValueType == typeof(long)
            || cvar.ValueType == typeof(short) || cvar.ValueType == typeof(byte);
        // Step is never below 0.01; a range of 0 .. 100 gives (100 − 0) / 20 = 5 per notch.
        float step = requestedStep ?? (isInteger ? 1f : MathF.Max(0.01f, (max - min) / 20f));
        float initial = ParseFloat(cvar.ValueText, min);

        var gate = new BindingGate();
        var slider = new Slider(theme, caption, min, max, initial, step)
        {
            Format = v => isInteger
                ? ((long)MathF.Round(v)).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.##", CultureInfo.InvariantCulture)
        };

        Action<float> valueChanged = v =>
        {
            if (gate.Busy) return;
            // Writes through the slider's own formatter so integer cvars receive whole numbers and
            // floats at most two decimals; 3.14159 becomes "3.14".
            cvar.TrySetText(slider.Format(v), out _);
        };
        EventHandler<CVarChangedEventArgs> cvarChanged = (_, _) =>
            gate.Run(() => slider.Value = ParseFloat(cvar.ValueText, slider.Value));

        slider.ValueChanged += valueChanged;
        cvar.Changed += cvarChanged;
        return new Binding(slider, () =>
        {
            slider.ValueChanged -= valueChanged;
            cvar.Changed -= cvarChanged;
        });
    }

    /// <summary>Parse the registry's "min .. max" descriptor (floats, invariant culture).</summary>
    private static bool TryParseBounds(string rangeText, out float min, out float max)
    {
        min = default;
        max = default;
        if (string.IsNullOrEmpty(rangeText)) return false;

        const string separator = " .. ";
        // Ordinal search of the exact " .. " text; "0..1" without spaces does not parse as a
        // range.
        int split = rangeText.IndexOf(separator, StringComparison.Ordinal);
        if (split < 0) return false;

        return float.TryParse(rangeText[..split], NumberStyles.Float, CultureInfo.InvariantCulture, out min)
            && float.TryParse(rangeText[(split + separator.Length)..], NumberStyles.Float, CultureInfo.InvariantCulture, out max)
            && max > min;
    }

    private static float ParseFloat(string text, float fallback)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
}
