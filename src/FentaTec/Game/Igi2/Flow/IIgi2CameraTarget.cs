using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>The position and orientation the inventory's third-person view of a carried weapon sits at.</summary>
public interface IIgi2CameraTarget
{
    /// <summary>Where the view stands, in metres.</summary>
    Vector3d CameraTargetPosition { get; }

    /// <summary>The body's orientation rotation.</summary>
    IReadOnlyList<float> CameraTargetOrientation { get; }
}
