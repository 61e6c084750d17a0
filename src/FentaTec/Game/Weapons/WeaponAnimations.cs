namespace FentaTec.Game.Weapons;

// The clip selection for each weapon action. Clip indices are the weapon's animation ids
// (`WeaponType.StandAnimation` ... `ReloadAnimation`).

/// <summary>The body-model clips a weapon action plays; the negative sentinels mean "none".</summary>
/// <param name="FullBody">The full-body clip (-1: none).</param>
/// <param name="UpperBody">The upper-body overlay clip, or -1 for none.</param>
/// <param name="LoopFullBody">Whether the full-body clip loops rather than finishing once.</param>
/// <param name="LoopUpperBody">Whether the upper-body clip loops.</param>
/// <param name="FullBodyBlendSeconds">The cross-fade onto the full-body clip.</param>
/// <param name="UpperBodyBlendSeconds">The cross-fade onto the upper-body clip.</param>
public readonly record struct WeaponAnimations(
    int FullBody,
    int UpperBody,
    bool LoopFullBody,
    bool LoopUpperBody,
    float FullBodyBlendSeconds,
    float UpperBodyBlendSeconds);

/// <summary>
/// Decides what body-model clips each weapon action should play. Stand and walk drive the
/// looping full-body and upper-body clips; firing and reload play their one-shot clips once.
/// Actions without clips for the weapon resolve to "none".
/// </summary>
public static class WeaponAnimationTable
{
    /// <summary>The cross-fade onto a new looping clip, in seconds.</summary>
    public const float DefaultBlendSeconds = 0.4f;

    /// <summary>The animation timebase: animations play at a fixed 160 units per second.</summary>
    public const float ClipTimeScale = 160f;

    /// <summary>The random fire-animation delay window as a fraction of the weapon's refire,
    /// so the shot doesn't land on the exact refire cadence.</summary>
    public const float TimedFireSpread = 0.175f;

    /// <summary>
    /// The shell-shotgun reload opening sub-clip, selected by the engine rather than by a
    /// weapon animation table.
    /// </summary>
    public const int ShellReloadOpenClip = 61;

    /// <summary>The mid-reload shell-insert sub-clip.</summary>
    public const int ShellReloadInsertClip = 62;

    /// <summary>The final shell-reload close sub-clip.</summary>
    public const int ShellReloadCloseClip = 63;

    /// <summary>The weapon's animations for an action.</summary>
    public static WeaponAnimations Select(WeaponType weapon, WeaponAction action, int fireVariant = 0)
    {
        // A null weapon throws before any action is matched, including the engine-owned
        // shell-reload actions that never read it.
        ArgumentNullException.ThrowIfNull(weapon);
        switch (action)
        {
            // StandAlternate deliberately shares the stand clips; both layers loop and cross-fade
            // in.
            case WeaponAction.Stand:
            case WeaponAction.StandAlternate:
                return new WeaponAnimations(
                    weapon.StandAnimation,
                    weapon.UpperBodyStandAnimation,
                    true,
                    true,
                    DefaultBlendSeconds,
                    DefaultBlendSeconds);
            // Walk and Run share the full-body move clip and differ only in the upper-body
            // overlay.
            case WeaponAction.Walk:
                return new WeaponAnimations(
                    weapon.MoveAnimation,
                    weapon.UpperBodyWalkAnimation,
                    true,
                    true,
                    DefaultBlendSeconds,
                    DefaultBlendSeconds);
            case WeaponAction.Run:
                return new WeaponAnimations(
                    weapon.MoveAnimation,
                    weapon.UpperBodyRunAnimation,
                    true,
                    true,
                    DefaultBlendSeconds,
                    DefaultBlendSeconds);
            // Crouch keeps the stand clip on the full body; only the upper-body overlay marks the
            // crouch.
            case WeaponAction.Crouch:
                return new WeaponAnimations(
                    weapon.StandAnimation,
                    weapon.UpperBodyCrouchAnimation,
                    true,
                    true,
                    DefaultBlendSeconds,
                    DefaultBlendSeconds);
            case WeaponAction.CrouchRun:
                // Crouched running keeps the stand clip on the full body.
                return new WeaponAnimations(
                    weapon.StandAnimation,
                    weapon.UpperBodyCrouchRunAnimation,
                    true,
                    true,
                    DefaultBlendSeconds,
                    DefaultBlendSeconds);
            // Timed fire always uses the first fire clip, whatever variant the caller passes.
            case WeaponAction.FireTimed:
                return new WeaponAnimations(
                    weapon.FireAnimation1,
                    weapon.UpperBodyFireAnimation,
                    false,
                    false,
                    0f,
                    0f);
            // One-shot clips start with no cross-fade and play once, unlike the looping states.
            case WeaponAction.Reload:
                return new WeaponAnimations(
                    weapon.ReloadAnimation,
                    weapon.UpperBodyReloadAnimation,
                    false,
                    false,
                    0f,
                    0f);
            case WeaponAction.Fire:
                // Only variants 0, 1 and 2 map to clips; anything else resolves to "none" on both
                // layers instead of mixing a missing full-body clip with the upper-body fire
                // overlay.
                if (fireVariant is < 0 or >= 3)
                {
                    return new WeaponAnimations(-1, -1, false, false, 0f, 0f);
                }

                return new WeaponAnimations(
                    FireClip(weapon, fireVariant),
                    weapon.UpperBodyFireAnimation,
                    false,
                    false,
                    0f,
                    0f);
            // A non-medipack weapon falls through to the "none" result below.
            case WeaponAction.MedipackLoop:
                // Looping bandage on both layers.
                if (weapon.Category == WeaponCategory.Medipack)
                {
                    return new WeaponAnimations(weapon.FireAnimation2, weapon.UpperBodyFireAnimation, true, true, 0f, 0f);
                }

                break;
            // Only the opening sub-clip cross-fades in; insert and close cut straight in so the
            // chain doesn't blur.
            case WeaponAction.ShellReloadOpen:
                // Shell-shotgun reload is engine-owned, not driven by the weapon's animation table.
                return new WeaponAnimations(ShellReloadOpenClip, -1, false, false, DefaultBlendSeconds, 0f);
            case WeaponAction.ShellReloadInsert:
                return new WeaponAnimations(ShellReloadInsertClip, -1, false, false, 0f, 0f);
            case WeaponAction.ShellReloadClose:
                return new WeaponAnimations(ShellReloadCloseClip, -1, false, false, 0f, 0f);
            case WeaponAction.StandImmediate:
                // Immediate re-play of the stand loop on both layers, without a cross-fade.
                return new WeaponAnimations(
                    weapon.StandAnimation,
                    weapon.UpperBodyStandAnimation,
                    true,
                    true,
                    0f,
                    0f);
        }

        // Reached for unmatched actions and for MedipackLoop on other weapons; both layers are -1.
        return new WeaponAnimations(-1, -1, false, false, 0f, 0f);
    }

    /// <summary>The start delay of a timed fire animation for a uniform sample in [0,1].</summary>
    public static float TimedFireStart(float uniformSample) => ClipTimeScale * (uniformSample * TimedFireSpread) * 30f;

    /// <summary>
    /// The default arm is not reached through Select, which range-checks the variant first.
    /// </summary>
    private static int FireClip(WeaponType weapon, int variant) => variant switch
    {
        0 => weapon.FireAnimation1,
        1 => weapon.FireAnimation2,
        2 => weapon.FireAnimation3,
        _ => -1,
    };
}
