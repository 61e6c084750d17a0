using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Gear-typed CPln component and its folding matrix half of CAnim::SetState.</summary>
public sealed class RetailPlaneGear : RetailPlanePart
{
    /// <summary>
    /// Each update keeps most of the angle and adds a small share of the target, so the gear eases
    /// toward its stance.
    /// </summary>
    private static readonly float Retention = BitConverter.Int32BitsToSingle(0x3F7F7CED);
    private static readonly float Approach = BitConverter.Int32BitsToSingle(0x3C23D70A);
    private static readonly float Snap = BitConverter.Int32BitsToSingle(0x3CA3D70A);
    private static readonly float Home = BitConverter.Int32BitsToSingle(unchecked((int)0xC0B9999A));

    public RetailPlaneGear(
        Vector3d local,
        float[] baseOrientation,
        MagicGear record,
        Vector3f vertex) : base(local, baseOrientation)
    {
        Record = record;
        Vertex = vertex;
    }

    public MagicGear Record { get; }
    public Vector3f Vertex { get; }

    /// <summary>Installs the finalized stance without treating seating as a CAnim update.</summary>
    public void Seat(bool gearDown)
    {
        // Down means an angle of zero; up means the full fold, converted from degrees to radians.
        Angle = gearDown ? 0 : ((X87)Record.FoldDegrees * DegreesToRadians).F;
    }

    public sbyte Update(bool gearDown, sbyte gearArgument)
    {
        X87 full = (X87)Record.FoldDegrees * DegreesToRadians;
        // The gear extends only when it is down and gearArgument is 1; in any other case it
        // retracts.
        X87 target = gearDown && gearArgument == 1 ? 0.0F : full;
        if (target.Value != Angle)
            Angle = ((X87)Angle * Retention + target * Approach).F;
        // Within Snap of the target the angle is set exactly to the target, so the easing always
        // finishes.
        if (X87.Abs((X87)Angle - target).Value < Snap) Angle = target.F;
        return PartState(full, Angle);
    }

    /// <summary>
    /// This returns 1 when the angle magnitude is below Home's magnitude in degrees, 0 when it is within 0.1 of the full
    /// fold, and -1 while in transit.
    /// </summary>
    internal static sbyte PartState(X87 full, float angle)
    {
        float value = Math.Abs(angle);
        if (value < -Home * DegreesToRadians) return 1;
        return X87.Abs(full - value).Value < 0.1 ? (sbyte)0 : (sbyte)-1;
    }

    /// <summary>The record vertex rotated by the part's final matrix.</summary>
    public Vector3d WheelOffset()
    {
        float[] target = M;
        X87 x = (X87)Vertex.X;
        float y = Vertex.Y;
        float z = Vertex.Z;
        // X and Z are rounded to float but Y stays in double, and WheelOffset's callers depend on
        // these exact roundings.
        double px = X87.ToFloat(((X87)z * target[2] + (X87)y * target[1] + x * target[0]).Value);
        double py = ((X87)z * target[5] + (X87)y * target[4] + x * target[3]).Value;
        double pz = X87.ToFloat(((X87)z * target[8] + (X87)y * target[7] + x * target[6]).Value);
        return new Vector3d(px, py, pz);
    }
}
