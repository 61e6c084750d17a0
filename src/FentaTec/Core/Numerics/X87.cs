using System.Runtime.CompilerServices;

namespace FentaTec.Core.Numerics;

/// <summary>
/// 64-bit-double arithmetic whose results are rounded toward zero, the way x87 code
/// running under a truncating control word stored them, done on the SSE unit.
/// </summary>
/// <remarks>
/// <para>
/// Each operation takes the SSE result, which is rounded to nearest, recovers its exact
/// rounding error and steps the result one ulp toward zero when the rounding went away
/// from zero: Knuth's <c>TwoSum</c> for sums, <c>FusedMultiplyAdd</c> for products,
/// quotients and square roots.
/// </para>
/// </remarks>
public readonly struct X87 : IX87<X87>
{
    /// <summary>
    /// The value is held as given; only the operators and Sqrt round toward zero, so a constructed
    /// or converted value is not truncated.
    /// </summary>
    public X87(double value) => Value = value;

    /// <summary>
    /// The register value.
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// The register value stored as a <c>float</c>, rounding toward zero.
    /// </summary>
    public float F => ToFloat(Value);

    public static implicit operator X87(float value) => new(value);
    public static implicit operator X87(double value) => new(value);

    public static X87 operator +(X87 a, X87 b) => new(Add(a.Value, b.Value));
    /// <summary>
    /// Subtraction is addition of the negated operand; negation is exact, so the rounding is the
    /// same as a direct difference.
    /// </summary>
    public static X87 operator -(X87 a, X87 b) => new(Add(a.Value, -b.Value));
    public static X87 operator *(X87 a, X87 b) => new(Multiply(a.Value, b.Value));
    public static X87 operator /(X87 a, X87 b) => new(Divide(a.Value, b.Value));
    public static X87 operator -(X87 a) => new(-a.Value);

    public static X87 Sqrt(X87 a) => new(SquareRoot(a.Value));
    public static X87 Abs(X87 a) => new(Math.Abs(a.Value));

    /// <summary>
    /// A 64-bit double narrowed to 32, rounding toward zero and saturating at
    /// ±<see cref="float.MaxValue"/>.
    /// </summary>
    public static float ToFloat(double value)
    {
        float f = (float)value;

        // (float)double rounds to nearest. Toward zero moves one step back when the
        // rounding went away from zero, and an infinity that binary64 did not call
        // one is truncation producing FLT_MAX.
        if (float.IsInfinity(f) && !double.IsInfinity(value))
        {
            // A finite double beyond float range truncates to the largest finite float of its
            // sign, never to infinity.
            return value > 0 ? float.MaxValue : float.MinValue;
        }

        // Rounding to nearest overshot in magnitude, so the result steps one float toward zero;
        // NaN fails this test and passes through.
        if (Math.Abs(f) > Math.Abs(value))
        {
            return f > 0 ? MathF.BitDecrement(f) : MathF.BitIncrement(f);
        }

        return f;
    }

    public static double Add(double a, double b)
    {
        double s = a + b;
        // Infinities and NaN carry no meaningful rounding error, so they return as the SSE
        // produced them.
        if (!double.IsFinite(s))
        {
            return s;
        }

        // TwoSum recovers the exact rounding error (a + b) - s without the
        // |a| >= |b| precondition of FastTwoSum.
        double z = s - a;
        // For a = 1 and b = 2^-60, s is 1 and error is 2^-60; the error is positive, so s already
        // lies toward zero and stays.
        double error = (a - (s - z)) + (b - z);

        return TowardZero(s, error);
    }

    public static double Multiply(double a, double b)
    {
        double p = a * b;
        if (!double.IsFinite(p))
        {
            return p;
        }

        // FusedMultiplyAdd is exact, so product + (-rounded) is the error with no
        // term dropped.
        return TowardZero(p, Math.FusedMultiplyAdd(a, b, -p));
    }

    /// <summary>
    /// Divides, rounding the quotient toward zero.
    /// </summary>
    public static double Divide(double a, double b)
    {
        double q = a / b;
        // A zero quotient needs no step, and stepping it would turn an underflowed result into a
        // subnormal of the wrong kind.
        if (!double.IsFinite(q) || q == 0.0)
        {
            return q;
        }

        // fma((-q), b, a) is a - q·b; for a positive divisor it is positive when q
        // is short of the quotient and negative when it is over it.
        double remainder = Math.FusedMultiplyAdd(-q, b, a);

        // A negative divisor puts the error on the other side of the quotient.
        return TowardZero(q, b < 0 ? -remainder : remainder);
    }

    public static double SquareRoot(double a)
    {
        double r = Math.Sqrt(a);
        if (!double.IsFinite(r) || r == 0.0)
        {
            return r;
        }

        // The residual a - r² is exact under an fma of r by itself.
        double residual = Math.FusedMultiplyAdd(-r, r, a);

        // A negative residual means r is above the true root, so truncation steps
        // it down.
        return residual < 0 ? Math.BitDecrement(r) : r;
    }

    /// <summary>
    /// Steps a rounded result one ulp toward zero when its rounding error shows that
    /// the rounding went away from zero.
    /// </summary>
    private static double TowardZero(double rounded, double error)
    {
        // An exact result, or a zero one, has nothing to truncate; stepping a zero would create a
        // nonzero value.
        if (error == 0.0 || rounded == 0.0)
        {
            return rounded;
        }

        // Negative error, positive result: the rounding went up, away from zero.
        if (rounded > 0 && error < 0)
        {
            return Math.BitDecrement(rounded);
        }

        // Mirror case for negatives: a positive error means the rounding went down, away from
        // zero.
        if (rounded < 0 && error > 0)
        {
            return Math.BitIncrement(rounded);
        }

        return rounded;
    }

    public override string ToString() => Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
