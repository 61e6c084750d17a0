namespace FentaTec.Game.Player;

/// <summary>
/// How the player's mouse movement turns into view change.
/// </summary>
/// <remarks>
/// Yaw and pitch share one scale, and the pitch axis can be inverted. The
/// sensitivity slider (0.0 .. 1.0) maps logarithmically onto
/// <see cref="MinRadiansPerCount"/> .. <see cref="MaxRadiansPerCount"/>.
/// </remarks>
public readonly record struct MouseLookSettings(
    float RadiansPerCount,
    bool InvertPitch)
{
    /// <summary>
    /// RadiansPerCount at sensitivity = 1.0, the top of the slider.
    /// </summary>
    public const float MaxRadiansPerCount     = 0.0035f;

    /// <summary>
    /// RadiansPerCount at sensitivity = 0.0, the bottom of the slider:
    /// 20x less sensitive than the top.
    /// </summary>
    public const float MinRadiansPerCount = 0.000175f;

    /// <summary>
    /// The slider value used when there is no profile.
    /// </summary>
    public const float DefaultSensitivity = 0.4f;

    /// <summary>Settings at <see cref="DefaultSensitivity"/> with the pitch
    /// not inverted.</summary>
    public static MouseLookSettings Default { get; } =
        FromSensitivity(DefaultSensitivity, false);

    /// <summary>Settings for a slider value in (0.0 .. 1.0); values outside
    /// that range are clamped.</summary>
    public static MouseLookSettings FromSensitivity(
        float sensitivity,
        bool invertPitch)
    {
        // Clamping first keeps the exponent in 0..1, so the result never leaves
        // MinRadiansPerCount..MaxRadiansPerCount, even for NaN-free out-of-range profile values.
        float s = Math.Clamp(sensitivity, 0f, 1f);

        // Logarithmic: the top of the slider is 20x the bottom.
        return new MouseLookSettings(
            MinRadiansPerCount * MathF.Pow(MaxRadiansPerCount / MinRadiansPerCount, s),
            invertPitch);
    }

    /// <summary>The profile's two mouse settings, or the documented defaults
    /// when there isn't one.</summary>
    public static MouseLookSettings FromProfile(
        FentaTec.Game.Config.PlayerProfile? profile)
        => profile is null
            ? Default
            : FromSensitivity(profile.MouseSensitivity, profile.InvertMouse);

    /// <summary>
    /// How far the mouse travels, in centimetres, for a full 360 degree turn
    /// at the given mouse resolution.
    /// </summary>
    public double TurnDistanceCentimetres(int dotsPerInch = 800)
        => (2 * Math.PI / RadiansPerCount) / dotsPerInch * 2.54;

    /// <summary>
    /// Yaw takes the horizontal mouse delta unchanged in sign; only pitch can be inverted.
    /// </summary>
    public float YawDelta(float mouseDeltaX)
        => mouseDeltaX * RadiansPerCount;

    /// <summary>
    /// Uses the same RadiansPerCount as yaw, so both axes turn equally per count. Example: the
    /// default slider 0.4 gives 0.000175 * 20^0.4 ≈ 0.00058 rad per count, about 34 cm of mouse
    /// travel per full turn at 800 DPI.
    /// </summary>
    public float PitchDelta(float mouseDeltaY)
    {
        // Without inversion the sign of mouseDeltaY is flipped; with InvertPitch the raw sign is
        // kept.
        float signed = InvertPitch ? mouseDeltaY : -mouseDeltaY;
        return signed * RadiansPerCount;
    }

    /// <summary>
    /// Sensitivity scale while zoomed: the tangent of the current horizontal
    /// half field of view, clamped to (0.0 .. 1.0), so a 90 degree view
    /// (tan = 1.0) keeps full sensitivity.
    /// </summary>
    public static float ZoomSensitivityScale(float currentTanX)
        => Math.Clamp(currentTanX / 1f, 0f, 1f);
}
