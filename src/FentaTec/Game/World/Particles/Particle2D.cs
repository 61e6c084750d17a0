/*
 * Holds the settable state of one 2D particle: positions in double precision, and speed, spin,
 * fade and size in single precision.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

/// <summary>The state of one 2D particle.</summary>
public sealed class Particle2D
{
    public Vector3d Position { get; set; }
    public Vector3f Speed { get; set; }
    public short CollisionCountdown { get; set; }
    public short LifeTime { get; set; }
    public short Frame { get; set; }
    public short FrameTicks { get; set; }
    public float RotationDelta { get; set; }
    public float Intensity { get; set; }
    public float Fade { get; set; }
    public float Rotation { get; set; }
    public float Size { get; set; }
    /// <summary>
    /// A second double-precision position, kept apart from Position.
    /// </summary>
    public Vector3d LastCheckedPosition { get; set; }
}
