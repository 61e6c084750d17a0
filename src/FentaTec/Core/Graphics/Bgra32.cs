using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FentaTec.Core.Graphics;

/// <summary>
/// A texel: four octets in blue, green, red, alpha order.
/// </summary>
/// <remarks>
/// <para>
/// Blue comes first because a texel packed into one little-endian 32-bit word has
/// blue in the low octet, so B, G, R, A is the memory order.
/// </para>
/// <para>
/// A four-byte record, which lets a run of texels be read as a single span of pixels.
/// </para>
/// </remarks>
[StructLayout(LayoutKind.Sequential, Size = Size)]
public readonly struct Bgra32 : IEquatable<Bgra32>
{
    /// <summary>Octets per texel.</summary>
    public const int Size = 4;

    public Bgra32(byte b, byte g, byte r, byte a)
    {
        B = b;
        G = g;
        R = r;
        A = a;
    }

    /// <summary>The low octet of a packed word.</summary>
    public byte B { get; }

    public byte G { get; }

    public byte R { get; }

    public byte A { get; }

    public static Bgra32 Black => new(0, 0, 0, 255);

    public static Bgra32 White => new(255, 255, 255, 255);

    public static Bgra32 Transparent => default;

    /// <summary>
    /// Arguments come in R, G, B order, but the constructor takes B first.
    /// </summary>
    public static Bgra32 FromRgb(byte r, byte g, byte b) => new(b, g, r, 255);

    public static Bgra32 FromRgba(byte r, byte g, byte b, byte a) => new(b, g, r, a);

    /// <summary>
    /// FromPacked and ToPacked are inverses: 0x80FF0000 gives R = 255, A = 128.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Bgra32 FromPacked(uint value) => new(
        (byte)value,
        (byte)(value >> 8),
        (byte)(value >> 16),
        (byte)(value >> 24));

    public static bool operator ==(Bgra32 left, Bgra32 right) => left.Equals(right);

    public static bool operator !=(Bgra32 left, Bgra32 right) => !left.Equals(right);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint ToPacked() => (uint)(B | (G << 8) | (R << 16) | (A << 24));

    public Bgra32 WithAlpha(byte alpha) => new(B, G, R, alpha);

    /// <summary>
    /// Equality compares the packed word, so all four octets must match.
    /// </summary>
    public bool Equals(Bgra32 other) => ToPacked() == other.ToPacked();

    public override bool Equals(object? obj) => obj is Bgra32 other && Equals(other);

    public override int GetHashCode() => (int)ToPacked();

    /// <summary>
    /// The text is R, G, B, A order even though storage is B, G, R, A.
    /// </summary>
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
}
