/*
 * Packs a float, int, uint or bool constant into one value holding its kind, raw 32-bit pattern
 * and a double copy; only the Of factories can build it.
 */
using System;

namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiConstant
{
    private RhiConstant(RhiConstantKind kind, uint bits, double number)
    {
        Kind = kind;
        Bits = bits;
        Number = number;
    }

    public RhiConstantKind Kind { get; }
    public uint Bits { get; }
    public double Number { get; }

    public static RhiConstant Of(float value) =>
        new(RhiConstantKind.Float, BitConverter.SingleToUInt32Bits(value), value);
    /// <summary>
    /// The unchecked cast keeps the two's-complement bits, so -1 gives Bits 0xFFFFFFFF while Number
    /// stays -1.
    /// </summary>
    public static RhiConstant Of(int value) =>
        new(RhiConstantKind.Int, unchecked((uint)value), value);
    public static RhiConstant Of(uint value) =>
        new(RhiConstantKind.UInt, value, value);
    public static RhiConstant Of(bool value) =>
        new(RhiConstantKind.Bool, value ? 1u : 0u, value ? 1.0 : 0.0);
}
