using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>A security camera as the level declares it: its holder, head, swing and view cone.</summary>
public interface ISecurityCameraDeclaration
{
    /// <summary>Where the holder stands, in world units.</summary>
    Vector3d HolderPosition { get; }

    float HolderGamma { get; }

    float CameraAlpha { get; }

    float CameraGamma { get; }

    /// <summary>The head's model name; empty for the default head.</summary>
    string CameraModel { get; }

    /// <summary>The swing's limit to the right, in degrees.</summary>
    int RotateGammaRight { get; }

    /// <summary>The swing's limit to the left, in degrees.</summary>
    int RotateGammaLeft { get; }

    /// <summary>The swing's speed, in degrees a second.</summary>
    int RotateGammaSpeed { get; }

    /// <summary>The seconds the camera waits at an end of its swing.</summary>
    float GammaDelay { get; }

    /// <summary>The view cone's vertical opening, in degrees.</summary>
    int ViewconeAlpha { get; }

    /// <summary>The view cone's horizontal opening, in degrees.</summary>
    int ViewconeGamma { get; }

    /// <summary>How far the camera sees, in metres.</summary>
    float ViewconeLength { get; }

    /// <summary>The expression that switches the camera on and off; null or empty for always on.</summary>
    string? OnExpression { get; }
}
