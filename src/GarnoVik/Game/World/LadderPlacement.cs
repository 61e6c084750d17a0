/*
 * Models a ladder. LadderClimbLine splits the bottom-to-top segment into whole steps and
 * interpolates positions along it. LadderPlacement derives mount points and yaws from an
 * orientation matrix, and decides whether a player at a given position and yaw may start climbing
 * from below or from the top.
 */
using System;
using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.World;

public readonly struct LadderClimbLine
{
    public const double StepLengthUnits = 1228.8;
    public const int TopStepMargin = 6;

    public LadderClimbLine(Vector3d bottom, Vector3d top)
    {
        Bottom = bottom;
        Top = top;
        var height = Math.Abs(top.Z - bottom.Z);
        // Vertical span divided by step length, truncated, with a minimum of 1. A 5000-unit rise
        // gives 5000 / 1228.8 ≈ 4.07, so 4 steps. A flat ladder still gets 1, which keeps
        // PositionAtStep from dividing by zero.
        StepCount = Math.Max(1, (int)(height / StepLengthUnits));
    }

    public Vector3d Bottom { get; }

    public Vector3d Top { get; }

    public int StepCount { get; }

    /// <summary>
    /// Floored at 0, so 4 steps give max(0, 4 − 6) = 0.
    /// </summary>
    public int TopStep => Math.Max(0, StepCount - TopStepMargin);

    public Vector3d PositionAtStep(int step)
    {
        // Clamping makes step StepCount return exactly Top and negative steps return Bottom.
        var clamped = Math.Clamp(step, 0, StepCount);
        var fraction = (double)clamped / StepCount;
        return new Vector3d(
            Bottom.X + (Top.X - Bottom.X) * fraction,
            Bottom.Y + (Top.Y - Bottom.Y) * fraction,
            Bottom.Z + (Top.Z - Bottom.Z) * fraction);
    }
}

public sealed class LadderPlacement
{
    public const double ActivateRadiusUnits = 8192.0;
    public const double ActivateHalfWidthUnits = 2867.2;
    public const double FacingCosine = 0.70710678;
    public const double BottomStandoffUnits = 1515.52;
    public const double BottomVerticalOffsetUnits = 3915.776;
    public const double TopVerticalOffsetUnits = 3481.6;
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
        // Heading of the matrix's first column in the XY plane, turned by half a turn; PlayerYaw
        // is its negation.
        Facing = (float)Math.Atan2(orientation.M21, orientation.M11) + MathF.PI;
        PlayerYaw = -Facing;
        var transverse = orientation.Column2;
        var lengthwise = orientation.Column3;
        // Each mount adds two scaled matrix columns to a ladder end; the top mount uses the
        // negated standoff.
        BottomMount = Offset(Bottom, transverse, BottomStandoffUnits, lengthwise, BottomVerticalOffsetUnits);
        TopMount = Offset(Top, lengthwise, TopVerticalOffsetUnits, transverse, -TopStandoffUnits);
    }

    public Vector3d Origin { get; }

    public Vector3d ActivationTop { get; }

    public LadderClimbLine ClimbLine { get; }

    public Matrix3f Orientation { get; }

    public Vector3d Bottom => ClimbLine.Bottom;

    public Vector3d Top => ClimbLine.Top;

    public Vector3d BottomMount { get; }

    public Vector3d TopMount { get; }

    public float Facing { get; }

    public float PlayerYaw { get; }

    public bool CanActivate(Vector3d playerPosition, float playerYaw, out bool atTop)
        => CanActivate(playerPosition, playerYaw, out atTop, out _);

    /// <summary>
    /// Sets angle in radians for the end that matched, or leaves it at double.MaxValue when neither
    /// test passes.
    /// </summary>
    public bool CanActivate(Vector3d playerPosition, float playerYaw, out bool atTop, out double angle)
    {
        atTop = false;
        angle = double.MaxValue;

        var delta = Subtract(playerPosition, Origin);
        var transverse = Orientation.Column1;
        var lengthwise = Orientation.Column2;
        var alongTransverse = Vector3d.Dot(delta, Widen(transverse));
        var alongLengthwise = Vector3d.Dot(delta, Widen(lengthwise));
        var sin = Math.Sin(playerYaw);
        var cos = Math.Cos(playerYaw);
        // The lengthwise axis is flipped toward the player's side, so the facing test works from
        // either side.
        var outwardX = alongLengthwise > 0.0 ? -lengthwise.X : lengthwise.X;
        var outwardY = alongLengthwise > 0.0 ? -lengthwise.Y : lengthwise.Y;
        var outwardLength = Math.Sqrt(outwardX * outwardX + outwardY * outwardY);
        // Forward is (sin yaw, cos yaw); it must fall within about 45 degrees of the outward
        // direction. An axis with no XY part yields −1 and fails.
        var forwardDot = outwardLength > 0.0
            ? (sin * outwardX + cos * outwardY) / outwardLength
            : -1.0;
        var main = Math.Abs(alongLengthwise) < ActivateRadiusUnits
            && alongTransverse > -ActivateHalfWidthUnits
            && alongTransverse < ActivateHalfWidthUnits
            && forwardDot > FacingCosine
            && playerPosition.Z > Origin.Z
            && playerPosition.Z < ActivationTop.Z;
        if (main)
            angle = Math.Acos(Math.Clamp(forwardDot, -1.0, 1.0));

        var topDelta = Subtract(playerPosition, ActivationTop);
        var activationFromPlayer = Subtract(ActivationTop, playerPosition);
        var distance = activationFromPlayer.Length;
        var topForwardProjection = sin * activationFromPlayer.X + cos * activationFromPlayer.Y;

        // Runs after the main test and wins when it passes, overwriting angle. Distance is nonzero
        // here because the projection must be positive.
        if (Vector3d.Dot(topDelta, Widen(lengthwise)) < 0.0
            && distance < ActivateRadiusUnits
            && topForwardProjection > 0.0)
        {
            atTop = true;
            angle = Math.Acos(Math.Clamp(topForwardProjection / distance, -1.0, 1.0));
            return true;
        }

        return main;
    }

    private static Vector3d Offset(Vector3d origin, Vector3f first, double firstScale, Vector3f second, double secondScale)
        => new(
            origin.X + first.X * firstScale + second.X * secondScale,
            origin.Y + first.Y * firstScale + second.Y * secondScale,
            origin.Z + first.Z * firstScale + second.Z * secondScale);

    private static Vector3d Subtract(Vector3d left, Vector3d right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    private static Vector3d Widen(Vector3f axis) => new(axis.X, axis.Y, axis.Z);
}
