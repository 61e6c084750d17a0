using System;
using System.Collections.Generic;
using System.Globalization;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.World;

/// <summary>Extraction helpers for declaration-bound task argument values.</summary>
internal static class DeclaredTaskValues
{
    /// <summary>Text parameter, or empty when unset or not a bare string.</summary>
    internal static string TextOrEmpty(DeclaredTask task, string name)
    {
        // A value stored under the name but of another type, such as a boxed char or a parsed
        // number, also yields empty, so callers cannot tell "unset" from "wrong type".
        return task.TryGetValue(name, out object? value) && value is string text ? text : string.Empty;
    }

    /// <summary><see cref="TextOrEmpty"/> with trailing CR/LF trimmed.</summary>
    internal static string TextTrimmed(DeclaredTask task, string name)
    {
        // Only trailing CR and LF are removed; leading whitespace, tabs and trailing spaces stay,
        // so a value read from a CRLF line keeps any padding before the line break.
        return TextOrEmpty(task, name).TrimEnd('\r', '\n');
    }

    /// <summary>Text parameter, or <paramref name="fallback"/> when unset, not a bare string, or empty.</summary>
    internal static string TextOrFallback(DeclaredTask task, string name, string fallback)
    {
        // An empty string counts as unset here, unlike TextOrEmpty, but whitespace-only text is
        // returned as is.
        return task.TryGetValue(name, out object? value) && value is string text && text.Length > 0 ? text : fallback;
    }

    /// <summary>First text parameter whose declared name contains the fragment, or empty.</summary>
    internal static string FirstTextNamed(DeclaredTask task, string fragment)
    {
        for (int i = 0; i < task.Type.Parameters.Count; i++)
        {
            // The match is a case-insensitive substring match, so "Name" also matches "ModelName";
            // the earliest declared parameter wins even when a later one fits better.
            if (task.Type.Parameters[i].Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)
                && task.GetValue(i) is string text)
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// First text parameter whose declared name contains the fragment, skipping values that
    /// are blank -- for walks over several parameters that may all contain the fragment but
    /// only some carry the value.
    /// </summary>
    internal static string FirstNonBlankTextNamed(DeclaredTask task, string fragment)
    {
        IReadOnlyList<TaskParameter> parameters = task.Type.Parameters;
        for (int i = 0; i < parameters.Count; i++)
        {
            // A blank or whitespace-only match is skipped rather than returned, so the walk
            // carries on to later parameters that also contain the fragment.
            if (parameters[i].Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)
                && task.GetValue(i) is string text
                && !string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>Bool parameter, or false when unset or not a bare bool.</summary>
    internal static bool BoolStrict(DeclaredTask task, string name)
    {
        // Only a boxed true passes; a byte or int 1 reads as false, which differs from
        // BoolLenient.
        return task.TryGetValue(name, out object? value) && value is true;
    }

    /// <summary>Bool parameter reading <see langword="bool"/>/<see langword="byte"/>/<see langword="int"/>, or false.</summary>
    internal static bool BoolLenient(DeclaredTask task, string name)
    {
        return task.TryGetValue(name, out object? value)
            && value switch
            {
                bool b => b,
                byte b => b != 0,
                int i => i != 0,
                _ => false,
            };
    }

    /// <summary>Numeric parameter, or <paramref name="fallback"/> when unset or not a bare int.</summary>
    internal static int IntStrict(DeclaredTask task, string name, int fallback = 0)
    {
        // A short, byte or float value falls back rather than converting; use IntWidening or
        // IntTruncating to accept those.
        return task.TryGetValue(name, out object? value) && value is int number ? number : fallback;
    }

    /// <summary>Bare <see langword="int"/> parameter, or null when unset or any other value type.</summary>
    internal static int? IntStrictOrNull(DeclaredTask task, string name)
    {
        return task.TryGetValue(name, out object? value) && value is int number ? number : null;
    }

    /// <summary>
    /// Integer parameter of any width (<see langword="short"/>/<see langword="int"/>/<see langword="byte"/>),
    /// or <paramref name="fallback"/> when unset or of another type.
    /// </summary>
    internal static int IntWidening(DeclaredTask task, string name, int fallback)
    {
        // Each case widens to int without loss, so no range check is needed; a float or double
        // value falls back.
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                short number => number,
                int number => number,
                byte number => number,
                _ => fallback,
            };
    }

    /// <summary>
    /// Integer parameter of any width or a floating value truncated toward zero, or
    /// <paramref name="fallback"/> when unset or of another type.
    /// </summary>
    internal static int IntTruncating(DeclaredTask task, string name, int fallback)
    {
        // The casts truncate toward zero, so 2.9f gives 2 and -2.9f gives -2. A NaN or
        // out-of-range value has no defined int result in C#, so it gives a platform-dependent
        // value and never the fallback. A byte value falls back here, unlike IntWidening.
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                int number => number,
                short number => number,
                float number => (int)number,
                double number => (int)number,
                _ => fallback,
            };
    }

    /// <summary>Float parameter, or <paramref name="fallback"/> when unset or not a bare float.</summary>
    internal static float RealStrict(DeclaredTask task, string name, float fallback = 0f)
    {
        return task.TryGetValue(name, out object? value) && value is float number ? number : fallback;
    }

    /// <summary>
    /// Float parameter whose declared name, compared with spaces removed, equals
    /// <paramref name="compactName"/>; or <paramref name="fallback"/>.
    /// </summary>
    internal static float RealStrictIgnoringSpaces(DeclaredTask task, string compactName, float fallback = 0f)
    {
        // Only the ordinary space character is removed from both sides, so "Max Range" matches a
        // declared "MaxRange" or "Max  Range", but tabs still count.
        string wanted = compactName.Replace(" ", string.Empty, StringComparison.Ordinal);
        for (int i = 0; i < task.Type.Parameters.Count; i++)
        {
            string parameter = task.Type.Parameters[i].Name.Replace(" ", string.Empty, StringComparison.Ordinal);
            // A matching name whose value is not a bare float is skipped, and the search continues
            // to later parameters.
            if (parameter.Equals(wanted, StringComparison.OrdinalIgnoreCase) && task.GetValue(i) is float number)
            {
                return number;
            }
        }

        return fallback;
    }

    /// <summary>Float parameter, or a <see langword="double"/> value converted to float, or <paramref name="fallback"/>.</summary>
    internal static float RealFromFloatOrDouble(DeclaredTask task, string name, float fallback = 0f)
    {
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                float number => number,
                double number => (float)number,
                _ => fallback,
            };
    }

    /// <summary>Float parameter, or an <see langword="int"/>/<see langword="double"/> value converted to float, or <paramref name="fallback"/>.</summary>
    internal static float RealFromNumber(DeclaredTask task, string name, float fallback)
    {
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                float number => number,
                double number => (float)number,
                int number => number,
                _ => fallback,
            };
    }

    /// <summary>Float parameter converted from a float, double, int, or short value, or <paramref name="fallback"/>.</summary>
    internal static float RealFromNumberOrShort(DeclaredTask task, string name, float fallback = 0f)
    {
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                float number => number,
                double number => (float)number,
                int number => number,
                short number => number,
                _ => fallback,
            };
    }

    /// <summary>Float parameter converted from any invariant-convertible value, or <paramref name="fallback"/>.</summary>
    internal static float RealConverted(DeclaredTask task, string name, float fallback)
    {
        // Any IConvertible is accepted, including strings, so "1.5" parses with invariant culture.
        // An unparsable string or a non-numeric type such as DateTime gives the fallback.
        if (!task.TryGetValue(name, out object? value) || value is not IConvertible convertible)
        {
            return fallback;
        }

        try
        {
            return convertible.ToSingle(CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return fallback;
        }
    }

    /// <summary>Double parameter, or an <see langword="int"/>/<see langword="float"/> value converted to double, or <paramref name="fallback"/>.</summary>
    internal static double DoubleFromNumber(DeclaredTask task, string name, double fallback)
    {
        return !task.TryGetValue(name, out object? value)
            ? fallback
            : value switch
            {
                double number => number,
                float number => number,
                int number => number,
                _ => fallback,
            };
    }

    /// <summary>Vector3d parameter, or <paramref name="fallback"/> when unset or not one.</summary>
    internal static Vector3d Vector(DeclaredTask task, string name, Vector3d fallback = default)
    {
        return task.TryGetValue(name, out object? value) && value is Vector3d vector ? vector : fallback;
    }

    /// <summary>Vector3f parameter, or the zero vector when unset or not one.</summary>
    internal static Vector3f Vector32(DeclaredTask task, string name)
    {
        return task.TryGetValue(name, out object? value) && value is Vector3f vector ? vector : default;
    }
}
