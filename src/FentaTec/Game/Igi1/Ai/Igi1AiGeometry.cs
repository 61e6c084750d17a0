using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Pure IGI-1 spatial rules (box containment, target aim point, node edges), shared by
/// the navigator/path player and the combat layer.
/// </summary>
internal static class Igi1AiGeometry
{
    /// <summary>
    /// One metre is taken as 4096 world units; the radius, the deviance and the aim heights below
    /// are all scaled by this factor.
    /// </summary>
    private const double HeightWorldUnit = 4096.0;
    /// <summary>
    /// In metres this is 6021.12 / 4096 = 1.47 for standing and 2908.16 / 4096 = 0.71 for
    /// crouching.
    /// </summary>
    private const double AimHeightWorld = 6021.12;
    private const double CrouchAimHeightWorld = 2908.16;
    /// <summary>
    /// This is the bit in the node criteria that marks a door operation; IsDoorNode tests only this
    /// bit and ignores any others.
    /// </summary>
    private const int NodeCriteriaDoorOperation = 1;

    /// <summary>
    /// Whether a point lies inside a node's box: the normal ground bounds plus the
    /// movement deviance area. The box extends (radius + deviance) * 4096 world units
    /// on each side of the node centre, in the node's rotated frame.
    /// </summary>
    public static bool IsInsideNodeBox(Vector3d position, GraphNode node, double devianceMetres)
    {
        ArgumentNullException.ThrowIfNull(node);

        double dx = position.X - node.Position.X;
        double dy = position.Y - node.Position.Y;
        // A point exactly on the node centre counts as outside the box, even though the centre
        // lies inside it.
        if (dx == 0.0 && dy == 0.0)
        {
            return false;
        }

        double sine = Math.Sin(node.Gamma);
        double cosine = Math.Cos(node.Gamma);
        // This rotates the offset by the node's Gamma angle so the box is tested in the node's own
        // frame; with Gamma at 0, localX equals dx.
        double localX = (cosine * dx) + (sine * dy);
        double localY = (cosine * dy) - (sine * dx);
        // The box is square, so one extent serves both axes; a radius of 1 and a deviance of 0.5
        // give an extent of 6144 units on each side.
        double extent = (node.Radius + devianceMetres) * HeightWorldUnit;
        return localX >= -extent && localX <= extent && localY >= -extent && localY <= extent;
    }

    /// <summary>The point an AI fires at: the target origin raised by the standing or crouching aim height.</summary>
    public static Vector3d AimPointOf(Vector3d target, bool crouching = false)
    {
        return new Vector3d(target.X, target.Y, target.Z + (crouching ? CrouchAimHeightWorld : AimHeightWorld));
    }

    /// <summary>Where a direction leaves (exit) or enters the node's box; the node centre when it stays inside.</summary>
    public static Vector3d EdgePoint(GraphNode node, Vector3d direction, bool exit)
    {
        double radius = node.Radius * HeightWorldUnit;
        double directionX = direction.X;
        double directionY = direction.Y;
        double offsetX;
        double offsetY;
        // The direction is scaled onto whichever square face it crosses; the division is reached
        // only when that component exceeds the radius, so it is never a division by zero.
        if (Math.Abs(directionX) > radius
            && Math.Abs(radius / directionX * directionY) <= radius)
        {
            offsetX = Math.CopySign(radius, directionX);
            offsetY = Math.Abs(radius / directionX) * directionY;
        }
        else if (Math.Abs(directionY) > radius
            && Math.Abs(radius / directionY * directionX) <= radius)
        {
            offsetX = Math.Abs(radius / directionY) * directionX;
            offsetY = Math.CopySign(radius, directionY);
        }
        else
        {
            // A direction whose components both stay within the radius does not reach the box
            // edge, so the centre is returned.
            return node.Position;
        }

        // The entry point is the exit point mirrored through the centre, and Z is always the
        // node's height, whatever the direction's Z.
        return exit
            ? new Vector3d(node.Position.X + offsetX, node.Position.Y + offsetY, node.Position.Z)
            : new Vector3d(node.Position.X - offsetX, node.Position.Y - offsetY, node.Position.Z);
    }

    /// <summary>Whether the node governs a door.</summary>
    public static bool IsDoorNode(GraphNode node)
    {
        return ((int)node.Criteria & NodeCriteriaDoorOperation) != 0;
    }

    /// <summary>Wraps an angle into [-PI, PI].</summary>
    public static float Wrap(float radians)
    {
        // The loops accept any finite input, so a large angle such as 10 pi takes several passes
        // to reduce. An infinite input would never leave the loop, and a NaN input comes back
        // unchanged.
        while (radians > MathF.PI)
        {
            radians -= 2f * MathF.PI;
        }

        while (radians < -MathF.PI)
        {
            radians += 2f * MathF.PI;
        }

        return radians;
    }
}
