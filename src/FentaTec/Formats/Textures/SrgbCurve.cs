namespace FentaTec.Formats.Textures;

/// <summary>
/// The sRGB decoding curve, shared by the companions that consume the documented algorithm
/// (BinaryOrdinalCodec.md): colour-compaction guard decoration and JPEG diffuse-companion
/// decoration.
/// </summary>
/// <remarks>
/// A decimated store is a sample mean computed in encoded space (standard filtering maths), so the
/// area mean belongs in linear light to render right: decode every guarded channel back to the linear
/// working space it was filtered in, with the standard 256-entry table (values from the sRGB EOTF
/// definition, games/igi/sources/sRGB-EOTF.md).
/// </remarks>
public static class SrgbCurve
{
    /// <summary>The sRGB electro-optical transfer function, tabulated per the sRGB EOTF.</summary>
    private static readonly float[] Table = Build();

    /// <summary>The linear twin of an encoded byte per the standard sRGB EOTF.</summary>
    public static float ToLinear(byte encoded)
    {
        return Table[encoded];
    }

    private static float[] Build()
    {
        var table = new float[256];
        for (var step = 0; step < 256; step++)
        {
            // Byte values map to 0 through 1 inclusive, so 0 gives 0 and 255 gives 1.
            float chromatic = step / 255f;
            // Below the 0.04045 knee the curve is linear; above it the power segment applies, so
            // for example byte 128 gives about 0.216.
            table[step] = chromatic <= 0.04045f
                ? chromatic / 12.92f
                : MathF.Pow((chromatic + 0.055f) / 1.055f, 2.4f);
        }

        return table;
    }
}
