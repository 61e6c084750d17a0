using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>
/// Vehicle wheel radius, spin rate and pose rotation.
/// </summary>
public static class DrawnWheel
{
    /// <summary>
    /// Speeds below this count as zero spin input.
    /// </summary>
    public const float SpeedDeadzoneUnits = 40.96f;
    public const float SpinBlend = 0.3f;

    public static float RadiusOf(PhysicsObjectType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var index = 1;
        // The second parameter of the vehicle definition, scaled by 4096 into world units.
        return VehicleTypeDefinition.Single(type.Parameters, ref index) * 4096f;
    }

    // Speeds below the deadzone count as zero; the new rate is a 0.3/0.7 mix with the previous one.
    public static double NextSpinRate(double speedUnits, double radiusUnits, double rate)
    {
        var speed = speedUnits < SpeedDeadzoneUnits ? 0d : speedUnits;
        // Radius cancels out of this expression: any positive radius gives speed * 0.3 + rate *
        // 0.7, e.g. 100 and 10 give 37.
        return (radiusUnits > 0 ? speed / (radiusUnits * Math.Tau) * Math.Tau * SpinBlend : 0d)
            + rate * (1d - SpinBlend);
    }

    public static Matrix3f Rotation(double roll, double steer)
    {
        var retailRoll = Matrix3f.RotationX(
            unchecked((float)-roll));
        // Steer rotation applies after the roll; zero steer skips the extra multiply.
        return steer == 0 ? retailRoll : Matrix3f.RotationZ((float)steer) * retailRoll;
    }
}
