/*
 * Holds a number of any INumber type with optional inclusive bounds. Text parses under the
 * invariant culture, Coerce clamps a value to the nearest bound, and RangeText describes whichever
 * bounds are set.
 */
using System.Globalization;
using System.Numerics;

namespace FentaTec.Core.Configuration;

/// <summary>A variable constrained to an optional inclusive range.</summary>
public sealed partial class NumericCVar<T> : CVar<T>
    where T : struct, INumber<T>
{
    public NumericCVar(string name, T defaultValue, T? minimum = null, T? maximum = null,
        CVarOptions flags = CVarOptions.None, string help = "")
        : base(name, defaultValue, flags, help)
    {
        Minimum = minimum;
        Maximum = maximum;
    }

    public T? Minimum { get; }
    public T? Maximum { get; }

    public override string RangeText
    {
        get
        {
            // With a minimum of 0 and a maximum of 16 this gives "0 .. 16"; with only a minimum of
            // 1 it gives "1 or more"; with no bounds it gives empty text.
            return (Minimum, Maximum) switch
            {
                (null, null) => string.Empty,
                ({ } min, null) => Render(min) + " or more",
                (null, { } max) => Render(max) + " or less",
                ({ } min, { } max) => Render(min) + " .. " + Render(max),
            };
        }
    }

    /// <summary>
    /// Reads invariant-culture numbers, so "1.5" means one and a half under any locale; the range
    /// is not applied here but in <see cref="Coerce"/>.
    /// </summary>
    protected override bool TryParse(string text, out T value)
    {
        // NumberStyles.Float accepts a sign, a decimal point and an exponent, but not thousands
        // separators.
        return T.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    protected override string Format(T value)
    {
        return Render(value);
    }

    protected override T Coerce(T value)
    {
        return Constrain(value, Minimum, Maximum);
    }

    private static T Constrain(T value, T? minimum, T? maximum)
    {
        // With bounds 0 and 16, a value of 20 becomes 16 and -3 becomes 0. The minimum is tested
        // first.
        if (minimum is { } min && value < min) return min;
        if (maximum is { } max && value > max) return max;
        return value;
    }

    private static string Render(T value)
    {
        return value.ToString(null, CultureInfo.InvariantCulture);
    }
}
