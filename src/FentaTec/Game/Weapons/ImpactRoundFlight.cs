using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Per-step flight constants for impact rounds.
/// </summary>
public static class ImpactRoundFlight
{
    public const float Gravity = 35.68071f;
    /// <summary>
    /// Speed is multiplied by this each step, so after 100 steps about 61% is left.
    /// </summary>
    public const float Drag = 0.995f;

    /// <summary>
    /// One flight step at <typeparamref name="TFpu"/> precision: gravity comes off the vertical
    /// speed, the drag scales the whole velocity, and the round moves by the result, so the step
    /// already carries this tick's pull.
    /// </summary>
    public static void Step<TFpu>(ref Vector3f velocity, ref Vector3d position) where TFpu : struct, IX87<TFpu>
    {
        TFpu x = (TFpu)velocity.X * (TFpu)Drag;
        TFpu y = (TFpu)velocity.Y * (TFpu)Drag;
        TFpu z = ((TFpu)velocity.Z - (TFpu)Gravity) * (TFpu)Drag;
        velocity = new Vector3f(x.F, y.F, z.F);
        position = new Vector3d(
            ((TFpu)position.X + (TFpu)velocity.X).Value,
            ((TFpu)position.Y + (TFpu)velocity.Y).Value,
            ((TFpu)position.Z + (TFpu)velocity.Z).Value);
    }
}
