/*
 * Exposes a rotating object's per-axis speeds and accelerations, its on expression, its sound and
 * its destructible flag from declared values, and runs the object during the level walk. When both
 * a placed rotator and its registry are set, Run hands the rotator to the registry; otherwise it
 * runs the task's children instead.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// <c>RotatingObject</c> task: a per-axis spinner with velocity and
/// acceleration in degrees per second, gated by <c>On expression</c>.
/// </summary>
public sealed class RotatingObjectTask : DeclaredLevelTask
{
    public const string TypeName = "RotatingObject";
    internal RotatingObjectRegistry? Rotators { get; set; }
    internal PlacedRotatingObject? Rotator { get; set; }
    /// <summary>
    /// All six rates are read through RealFromNumberOrShort, with no explicit default given here.
    /// </summary>
    public float DegreesPerSecondX => DeclaredTaskValues.RealFromNumberOrShort(this, "Degrees per second X-axis");
    public float DegreesPerSecondY => DeclaredTaskValues.RealFromNumberOrShort(this, "Degrees per second Y-axis");
    public float DegreesPerSecondZ => DeclaredTaskValues.RealFromNumberOrShort(this, "Degrees per second Z-axis");
    public float AccelerationX => DeclaredTaskValues.RealFromNumberOrShort(this, "Acceleration, degrees per second X-axis");
    public float AccelerationY => DeclaredTaskValues.RealFromNumberOrShort(this, "Acceleration, degrees per second Y-axis");
    public float AccelerationZ => DeclaredTaskValues.RealFromNumberOrShort(this, "Acceleration, degrees per second Z-axis");
    /// <summary>
    /// Text values in this task are trimmed, unlike the fallback reads in the door and generator
    /// tasks.
    /// </summary>
    public string? OnExpression => DeclaredTaskValues.TextTrimmed(this, "On expression");
    public string? RotateSound
        => DeclaredTaskValues.TextTrimmed(this, "Rotate sound");

    /// <summary>
    /// Defaults to false when not declared.
    /// </summary>
    public bool IsDestructable
        => this.Declared("Destructable", false);

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        PlacedRotatingObject? rotator = this.Rotator;
        if (rotator is not null && this.Rotators is { } rotators)
        {
            // Children are not run on this path; only the fallback branch runs them.
            rotators.RunFromWalk(rotator);
        }
        else
        {
            level.RunChildren(this);
        }
    }
}
