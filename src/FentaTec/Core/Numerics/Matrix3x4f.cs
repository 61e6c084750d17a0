using System.Runtime.InteropServices;

namespace FentaTec.Core.Numerics;

/// <summary>
/// The top three rows of a <see cref="Matrix4f"/> whose last row is (0, 0, 0, 1), row-major
/// <c>M11</c> … <c>M34</c>: an affine transform packed in twelve floats, as lighting data hands
/// shadow matrices to the device.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct Matrix3x4f
{
    public Matrix3x4f(
        float m11, float m12, float m13, float m14,
        float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34)
    {
        M11 = m11; M12 = m12; M13 = m13; M14 = m14;
        M21 = m21; M22 = m22; M23 = m23; M24 = m24;
        M31 = m31; M32 = m32; M33 = m33; M34 = m34;
    }

    public float M11 { get; init; }
    public float M12 { get; init; }
    public float M13 { get; init; }
    public float M14 { get; init; }
    public float M21 { get; init; }
    public float M22 { get; init; }
    public float M23 { get; init; }
    public float M24 { get; init; }
    public float M31 { get; init; }
    public float M32 { get; init; }
    public float M33 { get; init; }
    public float M34 { get; init; }
}
