/*
 * Holds per-kind missile tuning as an immutable record with defaults. Each MissileType gets one
 * shared preset that differs from those defaults only in the properties it sets.
 */
namespace FentaTec.Game.Weapons;

/// <summary>
/// Per-kind missile flight and smoke tuning.
/// </summary>
public sealed record MissileConfig
{
    public required MissileType Type { get; init; }
    public bool Smoke { get; init; } = true;
    public float LaunchMetresPerSecond { get; init; } = 20f;
    public float CruiseMetresPerSecond { get; init; } = 75f;
    public float ThrottleRampSlow { get; init; } = 0.06f;
    public float ThrottleRampFast { get; init; } = 0.12f;
    public float Drag { get; init; } = 0.95f;
    /// <summary>
    /// Gravity defaults to false, and only the Bomb preset sets it.
    /// </summary>
    public bool Gravity { get; init; }
    public int MotorBurnTicks { get; init; } = 90;
    public int SmokeIntervalTicks { get; init; } = 1;
    public float SmokeStartRadiusUnits { get; init; } = 1024f;
    public float SmokeGrowthUnitsPerTick { get; init; } = 512f;
    public int SmokeLifeTicks { get; init; } = 34;

    /// <summary>
    /// Direct and Keyboard use every default.
    /// </summary>
    public static MissileConfig Direct { get; } = new() { Type = MissileType.MissileDirect };
    public static MissileConfig Keyboard { get; } = new() { Type = MissileType.MissileKeyboard };
    /// <summary>
    /// Ballistic, AntiTank and Hind differ from the defaults only in cruise speed.
    /// </summary>
    public static MissileConfig Ballistic { get; } = new()
    {
        Type = MissileType.MissileBallistic,
        CruiseMetresPerSecond = 60
    };
    public static MissileConfig AntiTank { get; } = new()
    {
        Type = MissileType.MissileAntiTank,
        CruiseMetresPerSecond = 90
    };
    public static MissileConfig Hind { get; } = new()
    {
        Type = MissileType.HindHelicopter,
        CruiseMetresPerSecond = 120
    };
    /// <summary>
    /// The bomb disables smoke and the motor, with zero speeds and zero burn ticks, and enables
    /// gravity.
    /// </summary>
    public static MissileConfig Bomb { get; } = new()
    {
        Type = MissileType.Bomb,
        Smoke = false,
        Gravity = true,
        LaunchMetresPerSecond = 0,
        CruiseMetresPerSecond = 0,
        MotorBurnTicks = 0
    };

    /// <summary>
    /// Returns the shared static instance for the type, so every caller gets the same object; any
    /// unlisted value falls back to Direct instead of throwing.
    /// </summary>
    public static MissileConfig ForType(MissileType type) => type switch
    {
        MissileType.MissileDirect => Direct,
        MissileType.MissileKeyboard => Keyboard,
        MissileType.MissileBallistic => Ballistic,
        MissileType.MissileAntiTank => AntiTank,
        MissileType.HindHelicopter => Hind,
        MissileType.Bomb => Bomb,
        _ => Direct
    };
}
