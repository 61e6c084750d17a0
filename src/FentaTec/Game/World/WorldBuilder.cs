using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <param name="Scene">The MEF objects placed in the world.</param>
/// <param name="UnresolvedCount">Placed instances with no model bound (wrong variant, and so forth).</param>
/// <param name="LightmappedCount">MEF objects whose model records carry surviving offline lightmap data.</param>
/// <param name="Ground">The level's displacement grid, which stands the player's feet on the terrain
/// (null when the level ships no heightfield).</param>
/// <param name="Spins">The per-object spin played on the level's spinning items.</param>
/// <param name="Solids">The placed static objects' collision shapes.</param>
/// <param name="Visibility">How the scene shows its placements.</param>
/// <param name="Models">Binds a placement's model record to its resolved decoded models, or returns null
/// when they resolve to nothing.</param>
/// <param name="Animators">Builds the per-placement frame driver for a model's animations.</param>
/// <param name="AnimationFiles">Reads a .rai file into its compiled tracks.</param>
/// <summary>The result of loading a level's placed world.</summary>
public readonly record struct WorldBuildResult(
    WorldScene Scene,
    int UnresolvedCount,
    int LightmappedCount,
    IGroundHeightField? Ground = null,
    IPlacementSpin? Spins = null,
    ObjectCollisionIndex? Solids = null,
    IPlacementVisibility? Visibility = null,
    Func<string, WorldModelBinding?>? Models = null,
    Func<MefModel, string, IModelAnimator?>? Animators = null,
    Func<ReadOnlyMemory<byte>, AnimationFilePreview?>? AnimationFiles = null);

/// <summary>One engine ladder object's climb line, split into the fixed-length steps the engine walks
/// it in.</summary>
public readonly struct LadderClimbLine
{
    /// <summary>The engine's ladder step length in world units.</summary>
    public const double StepLengthUnits = 1228.8;

    /// <summary>The engine's grab margin, in steps, below the top stop.</summary>
    public const int TopStepMargin = 6;

    /// <summary>
    /// Only Z differences set the step count; horizontal offset between the ends does not lengthen
    /// the climb.
    /// </summary>
    public LadderClimbLine(Vector3d bottom, Vector3d top)
    {
        Bottom = bottom;
        Top = top;
        double length = Math.Abs(top.Z - bottom.Z);
        // Partial steps are dropped and a ladder shorter than one step still gets one, so
        // StepCount is never zero and PositionAtStep never divides by zero. A 6144-unit rise gives
        // 6144 / 1228.8 = 5 steps.
        StepCount = Math.Max(1, (int)(length / StepLengthUnits));
    }

    public Vector3d Bottom { get; }

    public Vector3d Top { get; }

    /// <summary>How many steps the climb splits into (at least one).</summary>
    public int StepCount { get; }

    /// <summary>The highest reachable step: the grab margin below the top.</summary>
    public int TopStep => Math.Max(0, StepCount - TopStepMargin);

    /// <summary>The authored position at an engine step, climbing from Bottom to Top.</summary>
    public Vector3d PositionAtStep(int step)
    {
        // Steps outside 0..StepCount clamp to the ends, so the result always lies on the segment
        // from Bottom to Top.
        double fraction = (double)Math.Clamp(step, 0, StepCount) / StepCount;
        return new Vector3d(
            Bottom.X + ((Top.X - Bottom.X) * fraction),
            Bottom.Y + ((Top.Y - Bottom.Y) * fraction),
            Bottom.Z + ((Top.Z - Bottom.Z) * fraction));
    }
}

/// <summary>
/// One ladder placement of the game's engine ladder object: the geometry behind its activation.
/// </summary>
/// <remarks>
/// The bottom is the climb's start and the top its end; the player is placed at the bottom or top mount
/// depending on where the activation test passes.
/// </remarks>
public sealed class LadderPlacement
{
    /// <summary>The activation radius around the origin, in units.</summary>
    public const double ActivateRadiusUnits = 8192.0;

    /// <summary>The activation filter's half-width along the ladder's first axis, in units.</summary>
    public const double ActivateHalfWidthUnits = 2867.2;

    /// <summary>45 degrees: the facing cosine the ladder's filter requires.</summary>
    public const double FacingCosine = 0.70710678;

    /// <summary>The origin offset standing the player off the ladder at the bottom.</summary>
    public const double BottomStandoffUnits = 1515.52;

    /// <summary>The vertical origin offset at the bottom.</summary>
    public const double BottomVerticalOffsetUnits = 3915.776;

    /// <summary>The vertical origin offset at the top.</summary>
    public const double TopVerticalOffsetUnits = 3481.6;

    /// <summary>The standoff offset at the top.</summary>
    public const double TopStandoffUnits = 1638.4;

    public LadderPlacement(
        Vector3d origin,
        Vector3d activationTop,
        Vector3d bottom,
        Vector3d top,
        Matrix3f orientation)
    {
        Origin = origin;
        ActivationTop = activationTop;
        Orientation = orientation;
        ClimbLine = new LadderClimbLine(bottom, top);

        // The mounts stand off along the orientation's second and third columns.
        Vector3f xAxis = orientation.Column2;
        Vector3f yAxis = orientation.Column3;
        // Atan2 of the first column's X and Y gives the ladder's angle; adding π turns it to face
        // back toward the ladder.
        Facing = (float)Math.Atan2(orientation.M21, orientation.M11) + MathF.PI;
        PlayerYaw = -Facing;
        // The bottom mount stands off along the second column and rises along the third; with an
        // identity-like orientation that is 1515.52 units out and 3915.776 up.
        BottomMount = Offset(Bottom, xAxis, BottomStandoffUnits, yAxis, BottomVerticalOffsetUnits);
        // The top mount rises along the third column and steps back along the second, the opposite
        // way from the bottom standoff.
        TopMount = Offset(Top, yAxis, TopVerticalOffsetUnits, xAxis, -TopStandoffUnits);
    }

    /// <summary>The object's activation origin.</summary>
    public Vector3d Origin { get; }

    /// <summary>The upper bound of the activation volume, and the point the top mount test measures from.</summary>
    public Vector3d ActivationTop { get; }

    /// <summary>The authored climb line.</summary>
    public LadderClimbLine ClimbLine { get; }

    public Vector3d Bottom => ClimbLine.Bottom;

    public Vector3d Top => ClimbLine.Top;

    /// <summary>The placement's orientation.</summary>
    public Matrix3f Orientation { get; }

    /// <summary>Where the player is placed to mount at the bottom.</summary>
    public Vector3d BottomMount { get; }

    /// <summary>
    /// Where the player is placed to mount at the top.
    /// </summary>
    public Vector3d TopMount { get; }

    /// <summary>The engine's yaw that faces the player at the ladder: the ladder's angle plus a half turn.</summary>
    public float Facing { get; }

    /// <summary>The player's yaw on the ladder: the negated facing.</summary>
    public float PlayerYaw { get; }

    /// <summary>Whether the activation test passes for a player state, and whether it mounts at the top.</summary>
    public bool CanActivate(Vector3d playerPosition, float playerYaw, out bool atTop)
        => CanActivate(playerPosition, playerYaw, out atTop, out _);

    /// <summary>The same test, returning the angle between the facing direction and the player.</summary>
    public bool CanActivate(Vector3d playerPosition, float playerYaw, out bool atTop, out double angle)
    {
        atTop = false;
        // MaxValue marks "no angle" when neither test passes.
        angle = double.MaxValue;

        Vector3d fromOrigin = Subtract(playerPosition, Origin);
        Vector3f xAxis = Orientation.Column1;
        Vector3f yAxis = Orientation.Column2;
        double horizontal = Vector3d.Dot(fromOrigin, Widen(xAxis));
        double vertical = Vector3d.Dot(fromOrigin, Widen(yAxis));

        double sine = Math.Sin(playerYaw);
        double cosine = Math.Cos(playerYaw);
        // The required facing flips with the side of the ladder: a player on the positive side of
        // the second column must face along its negation, so either side can grab it.
        double facingX = vertical > 0.0 ? -yAxis.X : yAxis.X;
        double facingZ = vertical > 0.0 ? -yAxis.Y : yAxis.Y;
        double facingLength = Math.Sqrt((facingX * facingX) + (facingZ * facingZ));
        // A zero-length facing direction yields -1, which always fails the facing cosine, rather
        // than dividing by zero.
        double facingDot = facingLength > 0.0 ? ((sine * facingX) + (cosine * facingZ)) / facingLength : -1.0;

        // The climb test needs all six: within the radius along the second column, inside the
        // half-width band along the first, facing within 45 degrees, and between the origin and
        // the activation top in height.
        bool climb = Math.Abs(vertical) < ActivateRadiusUnits &&
            horizontal > -ActivateHalfWidthUnits &&
            horizontal < ActivateHalfWidthUnits &&
            facingDot > FacingCosine &&
            playerPosition.Z > Origin.Z &&
            playerPosition.Z < ActivationTop.Z;
        if (climb)
        {
            // Clamping keeps Acos defined when rounding pushes the dot just past ±1.
            angle = Math.Acos(Math.Clamp(facingDot, -1.0, 1.0));
        }

        // The top test runs even when the climb test passed and wins over it, so a player meeting
        // both mounts at the top.
        Vector3d fromTop = Subtract(playerPosition, ActivationTop);
        Vector3d toTop = Subtract(ActivationTop, playerPosition);
        double topDistance = toTop.Length;
        // This projects toTop's X and Y onto the yaw direction; positive means the player faces
        // toward the activation top.
        double topDot = (sine * toTop.X) + (cosine * toTop.Y);
        if (Vector3d.Dot(fromTop, Widen(yAxis)) < 0.0 && topDistance < ActivateRadiusUnits && topDot > 0.0)
        {
            atTop = true;
            // Normalising by the distance turns the dot into a cosine; topDot > 0 already implies
            // a nonzero distance, so the division is defined.
            angle = Math.Acos(Math.Clamp(topDot / topDistance, -1.0, 1.0));
            return true;
        }

        return climb;
    }

    private static Vector3d Offset(Vector3d origin, Vector3f first, double firstScale, Vector3f second, double secondScale)
        => new(
            origin.X + (first.X * firstScale) + (second.X * secondScale),
            origin.Y + (first.Y * firstScale) + (second.Y * secondScale),
            origin.Z + (first.Z * firstScale) + (second.Z * secondScale));

    private static Vector3d Subtract(Vector3d left, Vector3d right)
        => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    private static Vector3d Widen(Vector3f axis)
        => new(axis.X, axis.Y, axis.Z);
}
