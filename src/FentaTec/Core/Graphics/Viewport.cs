namespace FentaTec.Core.Graphics;

/// <summary>A rectangle of pixels in a render target, together with the depth
/// range draws into it are mapped to.</summary>
/// <param name="X">Pixels (left edge inclusive; (0,0) top-left).</param>
/// <param name="Y">Pixels (top edge inclusive).</param>
/// <param name="Width">Pixels wide.</param>
/// <param name="Height">Pixels tall.</param>
/// <param name="MinDepth">The near end of the depth range.</param>
/// <param name="MaxDepth">The far end of the depth range.</param>
public readonly record struct Viewport(int X, int Y, int Width, int Height,
    float MinDepth, float MaxDepth)
{
    /// <summary>The lowest depth of the foreground range.</summary>
    public const float ForegroundDepthFloor = 0.9f;

    /// <summary>The default range: the full span from 0 to 1.</summary>
    /// <param name="x">Pixels (left edge inclusive).</param>
    /// <param name="y">Pixels (top edge inclusive).</param>
    /// <param name="width">Pixels wide.</param>
    /// <param name="height">Pixels tall.</param>
    public Viewport(int x, int y, int width, int height)
        : this(x, y, width, height, 0f, 1f) { }

    /// <summary>The far edge, exclusive: Right pixels in.</summary>
    public int Right => X + Width;

    /// <summary>The far edge, exclusive: Bottom pixels down.</summary>
    public int Bottom => Y + Height;
}
