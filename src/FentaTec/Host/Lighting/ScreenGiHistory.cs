using FentaTec.Core.Numerics;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host.Lighting;

/// <summary>
/// The screen gather's temporal history: its ping-pong textures, the camera they were written
/// from, and the resolve's own history.
/// </summary>
internal sealed class ScreenGiHistory
{
    public TextureHandle Filtered { get; set; }

    public TextureHandle Raw { get; set; }

    public TextureHandle Pixels { get; set; }

    public int PixelsWidth { get; set; }

    public int PixelsHeight { get; set; }

    /// <summary>The frame number the pixels texture was last stamped with.</summary>
    public uint PixelFrame { get; set; }

    /// <summary>The size of the texture the gather writes into.</summary>
    public int IndirectWidth { get; set; }

    public int IndirectHeight { get; set; }

    public int Frame { get; set; }

    public bool HasHistory { get; set; }

    /// <summary>The camera's offset from the cache origin when the history was written.</summary>
    public Vector3f PrevCameraToCache { get; set; }

    /// <summary>The depth unprojection the history was gathered under.</summary>
    public DepthUnprojection? PrevUnprojection { get; set; }

    /// <summary>
    /// Two-slot ping-pong arrays; LastWrite names the slot most recently written.
    /// </summary>
    public TextureHandle[] Accum { get; } = new TextureHandle[2];

    public TextureHandle[] Position { get; } = new TextureHandle[2];

    /// <summary>The world-to-view rotation the history was written under.</summary>
    public Matrix3f PrevWorldToView { get; set; } = Matrix3f.Identity;

    /// <summary>The resolve's own history.</summary>
    public TextureHandle[] Resolve { get; } = new TextureHandle[2];

    /// <summary>
    /// Paired slot for slot with Resolve, like Position with Accum.
    /// </summary>
    public TextureHandle[] ResolvePosition { get; } = new TextureHandle[2];

    public int ResolveFrame { get; set; }

    /// <summary>
    /// Kept apart from PrevWorldToView so the resolve's history can be reprojected under its own
    /// camera.
    /// </summary>
    public Matrix3f ResolvePrevWorldToView { get; set; } = Matrix3f.Identity;

    public Vector3f ResolvePrevCameraToCache { get; set; }

    public DepthUnprojection? ResolvePrevUnprojection { get; set; }

    /// <summary>Which ping-pong slot was written last.</summary>
    public int LastWrite { get; set; }

    public int CadenceCursor { get; set; }

    public int ResolveWidth { get; set; }

    public int ResolveHeight { get; set; }

    public bool ResolveHasHistory { get; set; }

    /// <summary>
    /// Together with LastEye, LastUnprojection and LastCards, the state the next frame is compared
    /// against.
    /// </summary>
    public bool ContinuityValid { get; set; }

    public Vector3d LastEye { get; set; }

    public DepthUnprojection LastUnprojection { get; set; }

    public SurfaceCacheLighting? LastCards { get; set; }
}
