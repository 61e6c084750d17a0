using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

/// <summary>
/// The rotating flare at the head of an alarm light. While the alarm
/// runs, the flare spins about X by <see cref="TurnPerTick"/> each level
/// tick. It is drawn only while the camera is on the light's up side.
/// </summary>
public sealed class AlarmLightReflector(WorldPlacement placement, AlarmSpeaker light)
{
    // The spin per level tick: 6 degrees.
    public const float TurnPerTick = 0.10471976f;

    /// <summary>The flare's half-size: 1.5 world metres.</summary>
    public const float FlareHalfSizeUnits = 6144f;

    public WorldPlacement Placement { get; } = placement;
    public AlarmSpeaker Light { get; } = light;

    /// <summary>The spin angle in radians, before the X turn.</summary>
    public float Angle { get; private set; }

    /// <summary>The angle the previous level tick left, for interpolation.</summary>
    public float PreviousAngle { get; private set; }

    /// <summary>The light's own orientation; identity until it is set.</summary>
    public Matrix3f LightOrientation { get; set; } = Matrix3f.Identity;

    /// <summary>One level tick's spin, while the alarm runs.</summary>
    public void Run(bool on)
    {
        // The previous angle is copied every tick, even when the light is off or destroyed, so
        // interpolation then holds still instead of replaying the last 6 degree step.
        PreviousAngle = Angle;
        // A destroyed light stops spinning but keeps its angle.
        if (on && !Light.IsDestroyed)
            Angle += TurnPerTick;
    }

    /// <summary>The spin orientation, Placement × RotX(angle), at alpha.</summary>
    public Matrix3f Orientation(float alpha) =>
        Placement.Orientation *
        Matrix3f.RotationX(PreviousAngle +
            (Angle - PreviousAngle) * Math.Clamp(alpha, 0f, 1f));

    /// <summary>
    /// The flare at this eye: emitted while the light was on, is not
    /// destroyed and the camera is on the light's up side, in a red whose
    /// strength follows the spin.
    /// </summary>
    public bool TryGetFlare(Vector3d eyeUnits, float alpha, out WorldGlow glow)
    {
        glow = default;
        // WasOn is last tick's shown state, so the flare follows what was shown, not the trigger
        // this tick.
        if (!Light.WasOn || Light.IsDestroyed)
            return false;
        Vector3d toCamera = eyeUnits - Light.PositionUnits;
        var orientation = LightOrientation;
        // This dots the camera offset with the orientation's second column, the light's up axis.
        // The negated test also rejects a NaN product, so a degenerate offset draws no flare.
        if (!(toCamera.X * orientation.M12 + toCamera.Y * orientation.M22 +
            toCamera.Z * orientation.M32 > 0d))
            return false;
        // Magic vertex 0 anchors the flare on the model. Without a model or that vertex, the flare
        // sits at the placement origin.
        Vector3f anchor = Placement.Model is { } model &&
            model.TryGetMagicVertex(0, out var value)
            ? value : Vector3f.Zero;
        var spin = Orientation(alpha);
        // The anchor goes through the transposed spin, so it turns with the flare in the opposite
        // sense to Orientation.
        Vector3f offset = spin.Transposed().Transform(anchor);
        // The placement position is scaled by 4096 into level units, the same scale that makes
        // 6144 units equal 1.5 metres.
        Vector3d position = Placement.Position * 4096d +
            new Vector3d(offset.X, offset.Y, offset.Z);
        // For a positive angle, Angle % π / π runs from 0 to 1, so the result runs from 128 at 0
        // and π, down to 0 at π/2. For example, an angle of π/4 gives |0.25 - 0.5| * 256 = 64.
        var flicker = (byte)Math.Clamp(Math.Abs(
            Angle % Math.PI * (1f / MathF.PI) - 0.5) * 2 * 128, 0, 255);
        glow = new WorldGlow(position, FlareHalfSizeUnits,
            new Core.Graphics.Bgra32(0, 0, flicker, 0x80));
        return true;
    }
}
