/*
 * Pairs two fuse behaviour flags, with presets Igi1 (both off) and Igi2 (both on).
 */
namespace FentaTec.Game.Weapons;

public readonly record struct ProximityMineRules(bool ArmsWhenClear, bool ReachAddsHumanRadius)
{
    public static ProximityMineRules Igi1 { get; } = new(false, false);
    public static ProximityMineRules Igi2 { get; } = new(true, true);
}
