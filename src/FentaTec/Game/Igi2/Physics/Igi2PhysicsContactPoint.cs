/*
 * Mutable holder of per-contact physics values (local position, normal, distance, friction,
 * bounce, material and state flags) with no behaviour of its own, so the code that owns it reads
 * and writes every field.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Physics;

public sealed class Igi2PhysicsContactPoint
{
    public int Type { get; set; }

    public int Material { get; set; }

    public float Bounce { get; set; }

    public Vector3f LocalPosition { get; set; }

    public bool IsActive { get; set; }

    public bool IsUsed { get; set; }

    public bool IsContact { get; set; }

    public float FrictionX { get; set; }

    public float FrictionY { get; set; }

    public Vector3f Normal { get; set; }

    public float Distance { get; set; }

    public float ZDisplacement { get; set; }
}
