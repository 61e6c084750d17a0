using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// An optional backend roof for producing card art: a pass that rasterizes into memory instead of
/// the presented window buffer. machine/card holds that buffer's resolution at the mission's own
/// state, which for a card captured several megapixels above the display cannot be dumped at
/// card size - the card is 128 pixels a side.
/// </summary>
/// <remarks>
/// A backend that can only present must not declare this: returning false would throw and leave
/// the pass open, so the viewer treats absence as "this backend dumps the buffer". Onto an
/// incomplete viewport every draw is refused and ReadFramebuffer returns zeroes - the death
/// screen's 12287 flat pixels were exactly this.
/// </remarks>
public interface ICardCaptureDevice
{
    /// <summary>Opens a card-sized pass and clears it.</summary>
    /// <remarks>
    /// OpenGL takes the size alone: its default framebuffer is whatever window the host created,
    /// and binding a card-sized attachment framebuffer reports incomplete on some drivers.
    /// D3D12's one render pass shares a resolution with the lighting chain, so it renders at the
    /// window's own size and the card is the top-left corner afterwards - both yield the card's
    /// pixels at content offset (0,0) and the same readback size.
    /// </remarks>
    bool BeginCardCapture(int width, int height);

    /// <summary>
    /// Centres the card's ground on the view, OpenGL's viewport-origin trick: MachineOpen clears
    /// colours only, so depth keeps whatever it holds, and shifting where the projection lands
    /// decides which of those stale depths survives the depth test. The coordinates are
    /// bottom-left as glViewport takes them.
    /// </summary>
    void SetCardPage(int x, int y, int width, int height);

    /// <summary>
    /// Closes the pass opened by BeginCardCapture; a capture left open keeps the off-screen target
    /// bound.
    /// </summary>
    void EndCardCapture();

    /// <summary>
    /// The card's G-buffer as the shading pipeline left it, one attachment at a time.
    /// </summary>
    void ReadCardAtlas(int attachment, Span<Bgra32> destination);

    /// <summary>
    /// G-buffer attachments written by the card pass, readable after EndCardCapture.
    /// </summary>
    TextureHandle CardAlbedo { get; }
    TextureHandle CardNormal { get; }
    TextureHandle CardMaterial { get; }
    TextureHandle CardDepth { get; }
}
