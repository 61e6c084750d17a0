using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>
/// A render target for the remastered overhead map: a ground texture and
/// two-triangle passes over it.
/// </summary>
public interface IOverheadSink
{
    /// <summary>
    /// (Re)uploads the ground texture.
    /// <paramref name="pixels"/> holds one BGRA texel per pixel, row-major.
    /// </summary>
    void GroundTexture(int texture, int width, int height, ReadOnlySpan<Bgra32> pixels);

    /// <summary>
    /// Two-triangle pass over the ground texture.
    /// <paramref name="first"/> marks the first pass of the frame.
    /// </summary>
    void GroundPass(int texture, bool first, ReadOnlySpan<OverheadVertex> corners);
}
