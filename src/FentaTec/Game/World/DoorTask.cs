/*
 * Exposes a door task's declared settings as typed properties, each read from the declared values
 * with a default when absent. It also hands the placed door to its registry when the level run
 * reaches the task. Lock and open/close expressions come back as text, position and timing values
 * as floats or a vector, and the orientation as a nine-float 3×3 matrix. Run first runs the child
 * tasks, then passes the door to the registry only when both Door and Doors are set.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// Base <c>Door</c> task. Exposes the declared door settings and runs the
/// placed door from the level walk.
/// </summary>
public sealed class DoorTask : DeclaredLevelTask
{
    public const string TypeName = "Door";
    /// <summary>
    /// Both Doors and Door are assigned from outside; if either is unset, Run does nothing beyond
    /// running the children.
    /// </summary>
    internal DoorRegistry? Doors { get; set; }
    internal PlacedDoor? Door { get; set; }
    public bool IsPickable => DeclaredTaskValues.BoolStrict(this, "Pickable");
    /// <summary>
    /// Falls back to 4 seconds when no value is declared.
    /// </summary>
    public float PickLockSeconds => DeclaredTaskValues.RealFromNumber(
        this,
        "Pick lock time (s)",
        4F);

    public string? LockedExpression
        => DeclaredTaskValues.TextOrFallback(this, "Locked expression");

    public string? OpenExpression
        => DeclaredTaskValues.TextOrFallback(this, "Open door expression");

    public string? CloseExpression
        => DeclaredTaskValues.TextOrFallback(this, "Close door expression");

    public Vector3d PositionStart
        => this.Declared<Vector3d>(
               "Position start",
               default);

    public float PositionStopX
        => this.Declared("Position stop X", 0F);

    public float PositionStopY
        => this.Declared("Position stop Y", 0F);

    public float PositionSlider
        => this.Declared("Position slider", 0F);

    public float MaxAngle
        => this.Declared("Max angle", 0F);

    public float OpenTime
        => this.Declared("Open time", 1F);

    /// <summary>
    /// Sound names default to an empty string rather than null.
    /// </summary>
    public string OpenSound
        => this.Declared("Open sound", string.Empty);

    public string CloseSound
        => this.Declared("Close sound", string.Empty);

    public string MoveSound
        => this.Declared("Move sound", string.Empty);

    public float[] BaseOrientation
    {
        get
        {
            float[] baseOrientation;
            // Accepts Orientation as a Vector3f of Euler angles, or as a single float used as the
            // Z angle with X and Y at zero; any other type, or no value, gives the identity
            // matrix.
            if (TryGetValue("Orientation", out object? value))
            {
                if (value is Vector3f euler)
                {
                    baseOrientation = RetailOrientation.Euler(
                        euler.X,
                        euler.Y,
                        euler.Z);
                }
                else if (value is float yaw)
                {
                    baseOrientation = RetailOrientation.Euler(
                        0F,
                        0F,
                        yaw);
                }
                else
                {
                    // A new array is built on each read, so a caller that changes it does not
                    // affect later reads.
                    baseOrientation = new float[] { 1F, 0F, 0F, 0F, 1F, 0F, 0F, 0F, 1F };
                }
            }
            else
            {
                baseOrientation = new float[] { 1F, 0F, 0F, 0F, 1F, 0F, 0F, 0F, 1F };
            }

            return baseOrientation;
        }
    }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        PlacedDoor? door = this.Door;
        if (door is not null)
        {
            this.Doors?.RunFromWalk(door);
        }
    }
}
