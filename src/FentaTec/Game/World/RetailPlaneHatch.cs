/*
 * Turns a hatch part whose angle eases toward its Degrees fold only once the gear is up and
 * reported folded, and otherwise decays toward zero; Seat sets either stance directly.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Ramp-typed CPln component driven by its owning gear's state.</summary>
public sealed class RetailPlaneHatch : RetailPlanePart
{
    private static readonly float Retention = BitConverter.Int32BitsToSingle(0x3F7F7CED);
    private static readonly float Approach = BitConverter.Int32BitsToSingle(0x3C23D70A);

    public RetailPlaneHatch(
        Vector3d local,
        float[] baseOrientation,
        float degrees,
        int order) : base(local, baseOrientation)
    {
        Degrees = degrees;
        Order = order;
    }

    public float Degrees { get; }
    public int Order { get; }

    /// <summary>Installs its owning gear's initial stance during aircraft reset.</summary>
    public void Seat(bool gearDown)
    {
        Angle = gearDown ? 0 : ((X87)Degrees * DegreesToRadians).F;
    }

    /// <summary>
    /// Retention is applied on every call, so without the Approach term the angle shrinks
    /// geometrically toward zero, the stance Seat gives with the gear down; the state uses the
    /// gear's PartState rule against Degrees.
    /// </summary>
    public sbyte Update(bool gearDown, sbyte gearState)
    {
        X87 target = (X87)Degrees * DegreesToRadians;
        Angle = !gearDown && gearState == 0
            ? ((X87)Angle * Retention + target * Approach).F
            : ((X87)Angle * Retention).F;
        return RetailPlaneGear.PartState(target, Angle);
    }
}
