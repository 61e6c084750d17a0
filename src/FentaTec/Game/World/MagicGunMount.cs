namespace FentaTec.Game.World;

/// <summary>
///     A magic gun mount's data sheet: the per-placement constants taken from the attached gun record.
/// </summary>
/// <remarks>
///     The yaw limit is the half-swing of the traverse the gunner runs, <paramref name="MaximumPitchDegrees" /> and
///     <paramref name="MinimumPitchDegrees" /> the elevation span above and below the mount's cradle.
///     <paramref name="PitchRateDegreesPerSecond" /> and <paramref name="YawRateDegreesPerSecond" /> name the turret's
///     servo speeds, <paramref name="TurnSound" /> the sound played while turning, <paramref name="SpinDegreesPerSecond" />
///     the spin speed and <paramref name="MinimumRangeMetres" /> the minimum track distance.
/// </remarks>
public sealed record MagicGunMount(string WeaponModel, float YawLimitDegrees, float MaximumPitchDegrees, float MinimumPitchDegrees,
    int Ammunition, float PitchRateDegreesPerSecond, float YawRateDegreesPerSecond, string TurnSound, float SpinDegreesPerSecond,
    float MinimumRangeMetres);
