using FentaTec.Game.Level;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

/// <summary>
/// An <c>SCameraControl</c> task: the detection-indicator panel that follows the security cameras rather than turning itself. Its one
/// setting is the computed <c>Detection Expression</c> that sets the panel's <c>isDetection</c>.
/// </summary>
public sealed class SecurityCameraControlTask : TerminalTask
{
    public const string TypeName = "SCameraControl";

    internal SecurityCameraRegistry? Cameras { get; set; }

    internal SecurityCameraRegistry.ControlState? Control { get; set; }

    public string? DetectionExpression => DeclaredTaskValues.TextTrimmed(this, "Detection Expression");

    public override void Run(LevelRun level)
    {
        // The children run first, so the panel's expression sees any state they set during this
        // walk.
        base.Run(level);

        if (Control is { } control)
            Cameras?.UpdateDetectionFromWalk(control);
    }
}
