using System.Globalization;
using System.Numerics;

namespace FentaTec.Core.Configuration;

/// <summary>A variable constrained to an optional inclusive range.</summary>
public sealed partial class NumericCVar<T> : CVar<T>
    where T : struct, INumber<T>
{
    public T? Minimum { get; }
    public T? Maximum { get; }

    public override string RangeText
    {
        get
        {
            // Either bound may be missing, for example only a minimum of 0 renders as "0 or more".
            return (Minimum, Maximum) switch
            {
                (null, null) => string.Empty,
                ({ } min, null) => Render(min) + " or more",
                (null, { } max) => Render(max) + " or less",
                ({ } min, { } max) => Render(min) + " .. " + Render(max),
            };
        }
    }

    protected override string Format(T value)
    {
        return Render(value);
    }

    /// <summary>
    /// Out-of-range input is clamped to the nearest bound instead of rejected, so 20 with a range
    /// of 0 .. 16 stores 16.
    /// </summary>
    protected override T Coerce(T value)
    {
        return Constrain(value, Minimum, Maximum);
    }

    private static string Render(T value)
    {
        // Invariant culture keeps "1.5" rather than "1,5" in files, so a file reads the same under
        // any locale.
        return value.ToString(null, CultureInfo.InvariantCulture);
    }
}
