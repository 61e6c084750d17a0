/*
 * Holds a human's weapon and activation flags and the counters saved with them. Hit probability
 * and visibility start at 1 and health at 100; every other value starts at zero or false.
 */
namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The human's struct tail - the flags, the hit probability and the
/// visibility factor.
/// </summary>
public sealed class Igi2HumanSaveExtras
{
    public bool IsWeaponReady { get; set; }

    public bool IsWeaponFire { get; set; }

    public bool IsWeaponAlternateFire { get; set; }

    public bool IsWeaponFired { get; set; }

    public bool IsDisableDeltaTranslationScale { get; set; }

    public bool IsLockActivate { get; set; }

    public bool IsCheckActivateButton { get; set; }

    public int ActivateTime { get; set; }

    public float WeaponHitProbability { get; set; } = 1f;

    public float VisibilityFactor { get; set; } = 1f;

    public int Health { get; set; } = 100;

    public int Difficulty { get; set; }

    public int MissionId { get; set; }

    public int TimesAlarmTriggered { get; set; }
}
