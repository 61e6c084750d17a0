using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>
/// A scene vertex: position, normal, the diffuse texture coordinate, the lightmap texture
/// coordinate, the colour, and the surface normal packed as a colour.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct Vertex3D
{
    /// <summary>The size of one vertex in bytes.</summary>
    public const int Size = 48;

    /// <summary>The byte offset of <see cref="Colour" />.</summary>
    public const int ColourOffset = 40;

    /// <summary>The byte offset of <see cref="SurfaceNormal" />.</summary>
    public const int SurfaceNormalOffset = 44;

    /// <summary>
    /// A vertex from its position, normal and diffuse coordinate; the lightmap coordinate, the
    /// colour and the packed surface normal are zero unless given.
    /// </summary>
    public Vertex3D(Vector3f position, Vector3f normal, float u, float v, float u2 = 0f, float v2 = 0f,
        Bgra32 color = default, Bgra32 surfaceNormal = default)
    {
        Position = position;
        Normal = normal;
        DiffuseU = u;
        DiffuseV = v;
        LightmapU = u2;
        LightmapV = v2;
        Colour = color;
        SurfaceNormal = surfaceNormal;
    }

    /// <summary>
    /// Size and the offsets above are fixed by hand. Reordering or resizing these properties moves
    /// the real layout without changing those constants.
    /// </summary>
    public Vector3f Position { get; }

    public Vector3f Normal { get; }

    public float DiffuseU { get; }

    public float DiffuseV { get; }

    public float LightmapU { get; }

    public float LightmapV { get; }

    public Bgra32 Colour { get; }

    public Bgra32 SurfaceNormal { get; }

    /// <summary>Packs a normal into a colour: after normalising, x, y and z go to blue, green and red,
    /// each mapped from -1..1 to 0..255; alpha is opaque.</summary>
    public static Bgra32 PackSurfaceNormal(Vector3f normal)
    {
        // Maps -1 to 0, 0 to 128 (127.5 rounds to even) and 1 to 255. The clamp absorbs any
        // rounding just past ±1.
        static byte Encode(float v) => (byte)Math.Clamp((int)MathF.Round((v * 0.5f + 0.5f) * 255f), 0, 255);
        float length = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // A degenerate normal packs as all zero.
        if (length < 1e-6f) return default;
        return new Bgra32(
            Encode(normal.X / length),
            Encode(normal.Y / length),
            Encode(normal.Z / length),
            0xFF);
    }

    public override string ToString() => $"{Position} uv=({DiffuseU}, {DiffuseV})";
}
