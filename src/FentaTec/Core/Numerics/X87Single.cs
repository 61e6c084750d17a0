using System.Runtime.CompilerServices;

namespace FentaTec.Core.Numerics;

/// <summary>
/// 32-bit floats computed in a wider register and stored back between operations.
/// </summary>
/// <remarks>
/// <para>
/// Sums, differences, products, quotients and square roots go through <see cref="X87"/>
/// and are then chopped back to the 24 significand bits of a float. The trigonometric
/// functions are computed in double precision and not chopped.
/// </para>
/// </remarks>
public readonly struct X87Single : IX87<X87Single>
{
    /// <summary>
    /// The 29 low bits of the 52-bit fraction, which a float's 23 do not hold.
    /// </summary>
    private const long DroppedFractionMask = 0x1FFFFFFF;

    public X87Single(double value) => Value = value;

    /// <summary>
    /// The register value.
    /// </summary>
    public double Value { get; }

    /// <inheritdoc cref="X87.F"/>
    public float F => X87.ToFloat(Value);

    public static implicit operator X87Single(float value) => new(value);
    public static implicit operator X87Single(double value) => new(value);

    /// <summary>The register value stored back to a float, as <see cref="F"/>.</summary>
    public static explicit operator float(X87Single value) => value.F;

    /// <summary>The register value, unrounded.</summary>
    public static explicit operator double(X87Single value) => value.Value;

    /// <summary>Truncation toward zero, as <see cref="ToInt32"/>.</summary>
    public static explicit operator int(X87Single value) => ToInt32(value);

    /// <summary>
    /// Each operator truncates twice, first to double and then to 24 bits, so every result is a
    /// value a float can hold unless it lies outside float range.
    /// </summary>
    public static X87Single operator +(X87Single a, X87Single b) => new(Chop(X87.Add(a.Value, b.Value)));
    public static X87Single operator -(X87Single a, X87Single b) => new(Chop(X87.Add(a.Value, -b.Value)));

    public static X87Single operator *(X87Single a, X87Single b) => new(Chop(X87.Multiply(a.Value, b.Value)));

    public static X87Single operator /(X87Single a, X87Single b) => new(Chop(X87.Divide(a.Value, b.Value)));

    /// <summary>
    /// Negation is exact and needs no chop.
    /// </summary>
    public static X87Single operator -(X87Single a) => new(-a.Value);

    public static X87Single Sqrt(X87Single a) => new(Chop(X87.SquareRoot(a.Value)));

    /// <remarks>
    /// No rounding: the absolute value is exact.
    /// </remarks>
    public static X87Single Abs(X87Single a) => new(Math.Abs(a.Value));

    /// <summary>
    /// The sine, in double precision.
    /// </summary>
    public static X87Single Sin(X87Single a) => new(Math.Sin(a.Value));

    /// <summary>
    /// The cosine, in double precision; see <see cref="Sin"/>.
    /// </summary>
    public static X87Single Cos(X87Single a) => new(Math.Cos(a.Value));

    /// <summary>
    /// The angle of (<paramref name="x"/>, <paramref name="y"/>), in double precision.
    /// </summary>
    public static X87Single Atan2(X87Single y, X87Single x) => new(Math.Atan2(y.Value, x.Value));

    /// <summary>
    /// Truncation toward zero: 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    public static int ToInt32(X87Single a) => (int)Math.Truncate(a.Value);

    /// <summary>
    /// Clears the 29 low fraction bits of a normal <c>double</c>, so it carries the 24
    /// significand bits a float holds. Zeros, subnormals, infinities and NaN pass
    /// through unchanged.
    /// </summary>
    /// <remarks>
    /// Truncation rather than rounding, as a store under a truncating control word.
    /// </remarks>
    public static double Chop(double value) => double.IsNormal(value)
        ? BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) & ~DroppedFractionMask)
        : value;

    public override string ToString() => Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
