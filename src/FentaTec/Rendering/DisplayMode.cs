namespace FentaTec.Rendering;

/// <summary>A video resolution the graphics device reports it can show.</summary>
public readonly record struct DisplayMode(int Width, int Height, int BitsPerPixel, int RefreshRate)
{
    /// <summary>Matches the engine's legacy fallback.</summary>
    public static DisplayMode Default => new(640, 480, 32, 0);

    /// <summary>Width over height.</summary>
    public double AspectRatio => Height == 0 ? 0.0 : (double)Width / Height;

    /// <summary>
    /// A refresh rate of zero or less means unknown and is left out, so the default mode prints as
    /// 640x480x32.
    /// </summary>
    public override string ToString()
    {
        return RefreshRate > 0
            ? $"{Width}x{Height}x{BitsPerPixel} @ {RefreshRate} Hz"
            : $"{Width}x{Height}x{BitsPerPixel}";
    }
}
