using System;
using System.Collections.Generic;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// Whether a bullet hit on a given collider leaves a hole.
/// </summary>
public static class Igi2BulletHoles
{
    /// <summary>
    /// Owner class names whose hits leave no hole.
    /// </summary>
    private static readonly HashSet<string> Unmarked = new(StringComparer.Ordinal)
    {
        "Switch",
        "Wire",
        "Rotor",
        "ElevatorFloorIndicator",
    };

    /// <summary>
    /// Rigid objects in group 2 take no hole, nor do those whose owner's class name is listed; spline segments and bone colliders always do.
    /// </summary>
    /// <param name="struck">The collider the caster struck. A rigid object without a collision owner takes a hole.</param>
    public static bool Takes(IWorldCollider struck) => struck switch
    {
        Igi2RigidObject { Group: 2 } => false,
        Igi2RigidObject { Owner: Igi2CollisionOwner owner } => !Unmarked.Contains(owner.TypeName),
        Igi2RigidObject => true,
        Igi2SplineSegment => true,
        Igi2BoneCollider => true,
        _ => false,
    };
}
