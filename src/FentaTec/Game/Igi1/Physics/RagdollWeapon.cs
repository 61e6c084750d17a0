using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// A weapon body's shape and mass, measured off its bounding box.
/// </summary>
public static class RagdollWeapon
{
    /// <summary>The weapon body's mass, in kilograms.</summary>
    public const double MassInKilograms = 4.0;

    /// <summary>The smallest radius the weapon's skin is given, in the rig's units.</summary>
    public const float MinimumRadiusInUnits = 123f;

    /// <summary>The grip's allowance, in radians (30 degrees).</summary>
    public const float GripAllowance = 0.5235988f;

    /// <summary>The body's shape and mass off a weapon's bounding box.</summary>
    public static RagdollBone FromBounds(Vector3f minimum, Vector3f maximum)
    {
        // An inverted box gives negative extents; the result then depends on which is least
        // negative.
        Vector3f extent = maximum - minimum;
        Vector3f centre = (minimum + maximum) * 0.5f;

        // The longest dimension is its length; the larger of the two shorter is its thickness.
        Vector3f axis;
        float length;
        float thickness;
        if (extent.X >= extent.Y && extent.X >= extent.Z)
        {
            axis = Vector3f.UnitX;
            length = extent.X;
            thickness = MathF.Max(extent.Y, extent.Z);
        }
        else if (extent.Y >= extent.Z)
        {
            axis = Vector3f.UnitY;
            length = extent.Y;
            thickness = MathF.Max(extent.X, extent.Z);
        }
        else
        {
            axis = Vector3f.UnitZ;
            length = extent.Z;
            thickness = MathF.Max(extent.X, extent.Y);
        }

        // Its skin is half its thickness, never below the minimum radius.
        float radius = MathF.Max(thickness * 0.5f, MinimumRadiusInUnits);

        // Its ends are a sphere each; the half-length runs between their two centres.
        float halfLength = MathF.Max(length * 0.5f - radius, 0f);

        // Its inertia: a solid cylinder of the weapon's mass, about its own length and about
        // either other axis.
        double alongTheBody = 0.5 * MassInKilograms * radius * radius;
        double aboutAnyOtherAxis = MassInKilograms * (3.0 * radius * radius + length * length) / 12.0;

        Vector3f across = Physics.RagdollSkeleton.Perpendicular(axis);
        Matrix3f frame = Physics.RagdollSkeleton.FrameAlignedTo(axis, across);
        var localInverseInertia = new Matrix3f(
            (float)(1.0 / aboutAnyOtherAxis), 0, 0,
            0, (float)(1.0 / aboutAnyOtherAxis), 0,
            0, 0, (float)(1.0 / alongTheBody));

        // 0.25 is 1 / MassInKilograms, the inverse mass for 4 kg; change both together.
        return new RagdollBone(
            centre, axis, across, halfLength, radius, 0.25f,
            frame * localInverseInertia * frame.Transposed());
    }
}
