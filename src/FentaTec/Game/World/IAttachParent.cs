using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// A carrier other objects ride on: an attached child keeps its place in the carrier's frame and
/// follows the carrier's current position and orientation.
/// </summary>
public interface IAttachParent
{
    /// <summary>Where the carrier stands now: the origin of its frame.</summary>
    Vector3d AttachPosition { get; }

    /// <summary>The carrier's current 3 x 3 orientation, row-major.</summary>
    IReadOnlyList<float> AttachOrientation { get; }
}
