using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Draw-time visibility of a map placement: which placements are drawn from the current
/// camera, and to which rectangle their draw is clipped.</summary>
public interface IPlacementVisibility
{
    /// <summary>Whether placements are drawn when the camera has left every playable area.</summary>
    bool IsOutsideVisible { get; }

    /// <summary>Builds the per-frame answer at the current camera. <paramref name="eye"/> is the camera
    /// world placement and the tangents its projection's frustum half-angles.</summary>
    void BeginView(in Camera3D eye, float tangentHalfFovX, float tangentHalfFovY);

    /// <summary>Whether the placement is drawn from the camera.</summary>
    bool IsVisible(WorldPlacement placement);

    /// <summary>One-line dump of this frame's view for the reports.</summary>
    string DescribeView();

    /// <summary>Whether the placement is drawn from the camera at its draw-time position
    /// <paramref name="drawnAt"/>. The default tests the authored position.</summary>
    bool IsVisible(WorldPlacement placement, Vector3d drawnAt) => IsVisible(placement);

    /// <summary>The visible rectangle of <paramref name="placement"/> this frame, or null when its
    /// draw is unclipped. The default is unclipped.</summary>
    ViewClip? ClipOf(WorldPlacement placement) => null;

    /// <summary>The visible rectangle of <paramref name="placement"/> at its draw-time position
    /// <paramref name="drawnAt"/>, or null when its draw is unclipped. The default ignores the
    /// draw-time position.</summary>
    ViewClip? ClipOf(WorldPlacement placement, Vector3d drawnAt) => ClipOf(placement);

    /// <summary>Whether the camera's own position still lies inside the footprint
    /// <paramref name="placement"/> was last clipped to. The default is true.</summary>
    bool EnclosesEye(WorldPlacement placement) => true;

    /// <summary>The clip of the camera's own sector handed to outdoor draws, or null when there is
    /// none. The default is null.</summary>
    ViewClip? OutsideClip => null;
}
