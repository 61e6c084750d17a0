/*
 * Maps coordinates authored on a 640 by 480 canvas onto the real screen, picks palette colours and
 * lightens them for selected items, splits a box into four one-pixel edge rectangles, turns
 * colours whose channels run up to 128 into 8-bit pixels, and builds frame sprite file names.
 * Every member is static and keeps no state. A colour goes from GetColour through ToPixel, where
 * Channel rescales each channel by FullIntensity.
 */
namespace FentaTec.Game.Menus;

/// <summary>
/// Coordinate transforms and colour-book mathematics for the menu library.
/// </summary>
public static class MenuLayout
{
    public const int AuthoredWidth = 640;
    public const int AuthoredHeight = 480;
    /// <summary>
    /// Channel values in this class run from 0 to 128, so 128 is the brightest level; Channel maps
    /// it to 255.
    /// </summary>
    public const float FullIntensity = 128f;
    public const int GreenIndex = 2;
    public const float BoxFillAlpha = 0.50f;
    public const int FramePieceCount = 8;

    /// <summary>
    /// GetColour masks its index with 15, so only indices whose low four bits are 0 to 3 fall
    /// inside this four-entry list.
    /// </summary>
    public static IReadOnlyList<(float Red, float Green, float Blue)> Colours { get; } =
    [
        (0f, 0f, 0f),
        (128f, 128f, 128f),
        (0f, 128f, 0f),
        (128f, 95f, 0f)
    ];

    public static (int X, int Y) ToScreen(int x, int y, int screenWidth, int screenHeight, int scale = 1)
    {
        // The authored centre (320, 240) lands on the screen centre, and offsets from it are
        // multiplied by the scale, with scales below 1 treated as 1. Example: x=0 on a 1024-wide
        // screen with scale 2 gives 512 + (0 - 320) * 2 = -128.
        var ratio = scale < 1 ? 1 : scale;
        return (screenWidth / 2 + (x - AuthoredWidth / 2) * ratio,
            screenHeight / 2 + (y - AuthoredHeight / 2) * ratio);
    }

    public static (float Red, float Green, float Blue) GetColour(int colourIndex, bool selected)
    {
        var colour = Colours[colourIndex & 15];
        // A selected colour is mixed half and half with full intensity. Example: green (0, 128, 0)
        // becomes (64, 128, 64).
        return selected
            ? (colour.Red * BoxFillAlpha + FullIntensity * (1f - BoxFillAlpha),
                colour.Green * BoxFillAlpha + FullIntensity * (1f - BoxFillAlpha),
                colour.Blue * BoxFillAlpha + FullIntensity * (1f - BoxFillAlpha))
            : colour;
    }

    public static (int X, int Y, int Width, int Height)[] GetBoxOutline(int x, int y, int width, int height)
    {
        // top is one past x and left is one past y. The result holds the top, right, bottom and
        // left edges in that order, each one pixel thick. Example: (10, 20, 5, 3) gives
        // (11,21,4,1), (15,21,1,2), (11,23,4,1) and (11,21,1,2). Math.Max gives a zero length when
        // width or height is 1 or less.
        var top = x + 1;
        var left = y + 1;
        var right = x + width;
        var bottom = y + height;
        var horizontalWidth = Math.Max(0, right - top);
        var verticalHeight = Math.Max(0, bottom - left);
        return
        [
            (top, left, horizontalWidth, 1),
            (right, left, 1, verticalHeight),
            (top, bottom, horizontalWidth, 1),
            (top, left, 1, verticalHeight)
        ];
    }

    public static FentaTec.Core.Graphics.Bgra32 ToPixel((float Red, float Green, float Blue) colour)
        => FentaTec.Core.Graphics.Bgra32.FromRgb(Channel(colour.Red), Channel(colour.Green), Channel(colour.Blue));

    /// <summary>
    /// Pieces are numbered 1 to FramePieceCount. Example: "frame" with piece 3 gives "frame_3.spr".
    /// </summary>
    public static string GetFramePieceName(string spriteResource, int piece)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spriteResource);
        ArgumentOutOfRangeException.ThrowIfLessThan(piece, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(piece, FramePieceCount);
        return $"{spriteResource}_{piece}.spr";
    }

    /// <summary>
    /// Example: 128 becomes 255, and 95 becomes 95 * 255 / 128 ≈ 189.3, which rounds to 189.
    /// Results above 255 or below 0 are clamped.
    /// </summary>
    private static byte Channel(float value)
        => (byte)Math.Clamp(MathF.Round(value * 255f / FullIntensity), 0f, 255f);
}
