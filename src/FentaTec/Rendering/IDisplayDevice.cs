using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// The HUD, backdrop and map members have default bodies, so a device can leave them out. In that
/// case BeginHudLayer returns false, ComposeHudLayer and DrawScopeGlints do nothing, and
/// DrawMapFeed returns false. Callers must check those results and fall back to drawing into the
/// frame themselves.
/// </summary>
public interface IDisplayDevice
{
    GraphicsCapabilities Capabilities { get; }

    DisplayMode CurrentMode { get; }

    bool VSyncEnabled { get; set; }

    /// <summary>
    /// DisplayMode and Viewport are passed as in, read-only references, so the method cannot change
    /// the caller's value.
    /// </summary>
    void SetMode(in DisplayMode mode);

    void Clear(Bgra32 color);

    void ClearDepth();

    void SwapBuffers();

    void SetViewport(in Viewport viewport);

    void BlitPixels(int x, int y, int width, int height, ReadOnlySpan<Bgra32> pixels);

    /// <summary>
    /// Reads back the frame into <paramref name="destination"/>, which holds width times
    /// height pixels.
    /// </summary>
    void CaptureFrame(int width, int height, Span<Bgra32> destination);

    /// <summary>
    /// Copies the current frame into <paramref name="texture"/>, which is
    /// <paramref name="width"/> by <paramref name="height"/> pixels.
    /// </summary>
    void CopyFrameToTexture(TextureHandle texture, int width, int height);

    /// <summary>
    /// Draws <paramref name="texture"/> as the loading backdrop, laid out by
    /// <paramref name="settings"/>.
    /// </summary>
    void DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings);

    /// <summary>
    /// Blurs the frame on the device for the loading backdrop and returns which blur it
    /// applied; by default none.
    /// </summary>
    BackdropBlur BlurFrameForBackdrop() => BackdropBlur.None;

    /// <summary>Starts drawing the HUD into a layer of its own, rather than the frame.</summary>
    bool BeginHudLayer() => false;

    /// <summary>Presents the HUD layer through the visor effects of <paramref name="fx"/>.</summary>
    void ComposeHudLayer(in HudFxSettings fx)
    {
    }

    /// <summary>
    /// Draws the glint of each sniper's scope on the view at <paramref name="seconds"/>.
    /// </summary>
    void DrawScopeGlints(ReadOnlySpan<ScopeGlint> glints, float seconds)
    {
    }

    /// <summary>
    /// Draws the map computer's feed and returns true, or returns false where the device
    /// does not draw it.
    /// </summary>
    bool DrawMapFeed(in MapFeedSettings feed) => false;
}
