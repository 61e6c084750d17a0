using System.Numerics;

namespace FentaTec.Core.Numerics;

/// <summary>
/// A value held in double precision that also exposes a <see cref="float"/> view through <see cref="F"/>.
/// </summary>
public interface IX87<TSelf> where TSelf : struct, IX87<TSelf>
{
    /// <summary>
    /// This holds full precision, while F gives the narrowed single-precision view.
    /// </summary>
    double Value { get; }

    float F { get; }

    static abstract implicit operator TSelf(float value);

    static abstract implicit operator TSelf(double value);

    static abstract TSelf operator +(TSelf a, TSelf b);

    static abstract TSelf operator -(TSelf a, TSelf b);

    static abstract TSelf operator *(TSelf a, TSelf b);

    static abstract TSelf operator /(TSelf a, TSelf b);

    static abstract TSelf operator -(TSelf a);

    static abstract TSelf Sqrt(TSelf a);

    static abstract TSelf Abs(TSelf a);
}
