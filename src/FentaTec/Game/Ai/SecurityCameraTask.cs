using FentaTec.Core.Numerics;
using FentaTec.Game.Level;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

/// <summary>
/// An <c>SCamera</c> task: one security-camera body (a stationary "head" with a turnable lens). The declared settings are its
/// <c>.tag</c> <c>#define</c> block — the holder's position/gamma, the camera's initial alpha/gamma, its model, the swing it's allowed
/// (<c>Rotate Gamma Right/Left</c> and <c>Gamma Delay</c>) and its viewcone.
/// <see cref="Cameras"/> and <see cref="Camera"/> are run-time wiring set by <see cref="SecurityCameraRegistry.AttachTo"/>: without
/// them, running this task merely runs its children.
/// </summary>
public sealed class SecurityCameraTask : DeclaredLevelTask, ISecurityCameraDeclaration
{
    public const string TypeName = "SCamera";

    internal SecurityCameraRegistry? Cameras { get; set; }

    internal SecurityCamera? Camera { get; set; }

    public Vector3d HolderPosition => DeclaredTaskValues.Vector(this, "Holder Position", default(Vector3d));

    public float HolderGamma => DeclaredTaskValues.RealFromFloatOrDouble(this, "Holder Gamma", 0f);

    public float CameraAlpha => DeclaredTaskValues.RealFromFloatOrDouble(this, "Camera Alpha", 0f);

    public float CameraGamma => DeclaredTaskValues.RealFromFloatOrDouble(this, "Camera Gamma", 0f);

    public string CameraModel => DeclaredTaskValues.TextTrimmed(this, "Camera Model");

    /// <summary>The swing's limit to the right, in degrees (45 unless declared).</summary>
    public int RotateGammaRight => DeclaredTaskValues.IntWidening(this, "Rotate Gamma Right (d)", 45);

    /// <summary>The swing's limit to the left, in degrees (45 unless declared).</summary>
    public int RotateGammaLeft => DeclaredTaskValues.IntWidening(this, "Rotate Gamma Left (d)", 45);

    /// <summary>The swing's speed, in degrees a second (45 unless declared).</summary>
    public int RotateGammaSpeed => DeclaredTaskValues.IntWidening(this, "Rotate Gamma Speed (d/s)", 45);

    /// <summary>The seconds the camera waits at an end of a swing before turning back (1 unless declared).</summary>
    public float GammaDelay => DeclaredTaskValues.RealFromFloatOrDouble(this, "Gamma Delay (s)", 1f);

    public int ViewconeAlpha => DeclaredTaskValues.IntWidening(this, "Viewcone Alpha (d)", 90);

    public int ViewconeGamma => DeclaredTaskValues.IntWidening(this, "Viewcone Gamma (d)", 90);

    public float ViewconeLength => DeclaredTaskValues.RealFromFloatOrDouble(this, "Viewcone length (m)", 10f);

    /// <summary>The computed expression that switches the camera on and off.</summary>
    public string? OnExpression => DeclaredTaskValues.TextTrimmed(this, "On Expression");

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Falls back to running the children when the camera is unwired or no scan is attached, so
        // the children always run exactly once either way.
        if (Camera is not { } camera || Cameras?.RunFromWalk(camera, this, level) != true)
            level.RunChildren(this);
    }
}
