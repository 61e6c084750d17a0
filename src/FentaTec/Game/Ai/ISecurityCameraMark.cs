using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>Where a security camera looks for a body, followed live as the body moves.</summary>
public interface ISecurityCameraMark
{
    Vector3d CameraMark();
}
