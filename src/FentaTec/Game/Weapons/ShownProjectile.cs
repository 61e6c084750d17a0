using System;
using System.Collections.Generic;
using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>One projectile for the world renderer to show this frame.</summary>
public readonly record struct ShownProjectile(
    string Model,
    Vector3d PreviousPosition,
    Vector3d Position,
    Matrix3f Orientation,
    /// <summary>The body that fired it — <c>-1</c> the player, else an actor slot.</summary>
    int Owner = -1,
    /// <summary>Which of the owner's simultaneous launches it is.</summary>
    int Ordinal = 0)
{
    /// <summary>The mine's model name (<c>136_01_1</c>) — what a <c>Projectile_Proximity_01</c>
    /// template loads into its movable model slot.</summary>
    public const string MineModel = "136_01_1";

    /// <summary>
    /// A flying projectile's orientation along its travel: local Y along the flight, local X square
    /// to it and to the world's Z axis (the X axis when the flight is near vertical), local Z their
    /// cross product.
    /// </summary>
    public static bool TryAlongFlight(Vector3f velocity, out Matrix3f frame)
    {
        // This is the speed, used both to test for zero velocity and to normalise.
        float speed = MathF.Sqrt((velocity.X * velocity.X) + (velocity.Y * velocity.Y) + (velocity.Z * velocity.Z));
        // A still projectile has no direction. Identity and false are returned, and Collect then
        // skips that missile for this frame.
        if (speed <= float.Epsilon)
        {
            frame = Matrix3f.Identity;
            return false;
        }

        Vector3f forward = velocity * (1.0f / speed);
        // Past 0.95 the flight is nearly parallel to Z, and the cross product with Z would shrink
        // toward zero. X is used instead.
        Vector3f reference = MathF.Abs(forward.Z) < 0.95f ? Vector3f.UnitZ : Vector3f.UnitX;
        Vector3f sideways = Vector3f.Cross(reference, forward);
        // The reference is not square to the flight, so the cross product needs normalising.
        sideways *= 1.0f / MathF.Sqrt((sideways.X * sideways.X) + (sideways.Y * sideways.Y) + (sideways.Z * sideways.Z));
        // Forward and sideways are unit and square to each other, so their cross product is
        // already unit length.
        Vector3f up = Vector3f.Cross(forward, sideways);
        // The columns are sideways, forward and up, so the model's local X, Y and Z map onto them.
        frame = Matrix3f.FromRows(
            new Vector3f(sideways.X, forward.X, up.X),
            new Vector3f(sideways.Y, forward.Y, up.Y),
            new Vector3f(sideways.Z, forward.Z, up.Z));
        return true;
    }

    /// <summary>Every projectile the simulations left in flight or in place at the frame's sample time.</summary>
    public static void Collect(
        GrenadeSimulation grenades,
        MissileSimulation missiles,
        M203Simulation rounds,
        List<ShownProjectile> into)
    {
        // All four arguments are checked before anything is added, so a null never leaves a
        // half-filled list.
        ArgumentNullException.ThrowIfNull(grenades);
        ArgumentNullException.ThrowIfNull(missiles);
        ArgumentNullException.ThrowIfNull(rounds);
        ArgumentNullException.ThrowIfNull(into);

        // Live grenades are drawn with their presentation orientation.
        foreach (LiveGrenade grenade in grenades.Grenades)
        {
            // Entries are appended and the list is never cleared here; the caller empties it
            // between frames. Owner and Ordinal keep their defaults of -1 and 0.
            into.Add(new ShownProjectile(
                GrenadePhysics.ModelOf(grenade.Type),
                grenade.PreviousPosition,
                grenade.Position,
                GrenadePhysics.PresentationOrientation(grenade, 1.0f)));
        }

        // Placed mines are drawn with the mine model where they rest.
        foreach (PlacedMine mine in grenades.Mines)
        {
            // The previous position equals the current one, so a resting mine shows no motion
            // between samples.
            into.Add(new ShownProjectile(MineModel, mine.Position, mine.Position, mine.Orientation));
        }

        // A missile is drawn from its flight frame: its nose along its velocity.
        foreach (LiveMissile missile in missiles.Missiles)
        {
            // A missile with zero velocity is left out of the frame rather than drawn unrotated.
            if (TryAlongFlight(missile.Velocity, out Matrix3f rotation))
            {
                into.Add(new ShownProjectile(missile.ModelName, missile.PreviousPosition, missile.Position, rotation));
            }
        }

        // A grenade round is drawn with the orientation its simulation keeps.
        foreach (M203ProjectileState round in rounds.Projectiles)
        {
            // The simulation's own orientation is used as kept, with no flight frame derived.
            into.Add(new ShownProjectile(round.ModelName, round.PreviousPosition, round.Position, round.Orientation));
        }
    }
}
