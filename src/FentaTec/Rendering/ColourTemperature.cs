using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Maps a correlated colour temperature to a linear sRGB chromaticity,
/// with the luminance folded out so a cool key and a warm fill of equal
/// lux are equal lights rather than one of them brighter.
/// </summary>
public static class ColourTemperature
{
    /// <summary>
    /// The chromaticity at a temperature in kelvin, unit luminance.
    /// </summary>
    public static Vector3f ToLinearRgb(float kelvin)
    {
        // The locus fit only holds in this range, so a temperature outside it takes the colour of
        // the nearer end.
        double t = Math.Clamp(kelvin, 1_667.0, 25_000.0);
        double t2 = t * t;
        double t3 = t2 * t;

        // Chromaticity on the blackbody locus from a correlated colour temperature.
        double x = t <= 4_000.0
            ? -2.661239e8 / t3 - 2.343589e5 / t2 + 8.776956e2 / t + 0.179910
            : -3.0258469e9 / t3 + 2.1070379e6 / t2 + 2.226347e2 / t + 0.240390;

        double x2 = x * x;
        double x3 = x2 * x;
        double y = t <= 2_222.0
            ? -1.1063814 * x3 - 1.34811020 * x2 + 2.18555832 * x - 0.20219683
            : t <= 4_000.0
                ? -0.9549476 * x3 - 1.37418593 * x2 + 2.09137015 * x - 0.16748867
                : 3.0817580 * x3 - 5.87338670 * x2 + 3.75112997 * x - 0.37001483;

        // Chromaticity to tristimulus at unit luminance, then XYZ to sRGB.
        double yy = x / y;
        // With Y held at 1, X = x / y and Z = (1 − x − y) / y; this is where luminance is folded
        // out.
        double zz = (1.0 - x - y) / y;
        double r = 3.2404542 * yy - 1.5371385 - 0.4985314 * zz;
        double g = -0.9692660 * yy + 1.8760108 + 0.0415560 * zz;
        double b = 0.0556434 * yy - 0.2040259 + 1.0572252 * zz;

        // Out-of-gamut temperatures give negative channels; they are floored at zero before
        // normalising so they cannot subtract light.
        r = Math.Max(r, 0.0);
        g = Math.Max(g, 0.0);
        b = Math.Max(b, 0.0);

        // Normalised to luminance one, so the scale carries brightness.
        double luminance = (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
        // Below the threshold the colour is returned unscaled rather than divided by near zero.
        double norm = luminance > 1.0e-6 ? 1.0 / luminance : 1.0;

        return new Vector3f((float)(r * norm), (float)(g * norm), (float)(b * norm));
    }
}
