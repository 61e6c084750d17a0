/*
 * Maps each AI character type to the combat arm it fights with, using one switch expression that
 * groups every guard variant under Guard and every patrol variant under Patrol.
 */
using GarnoVik.Game.Ai;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Selects the combat arm used by each AI character type.
/// </summary>
public static class AiCombatArms
{
    /// <summary>
    /// Checkpoint is named explicitly but gets the same None result as any type not listed.
    /// </summary>
    public static AiCombatArm For(AiType type) => type switch
    {
        AiType.RpgSoldier => AiCombatArm.Rpg,
        AiType.Gunner => AiCombatArm.Gunner,
        AiType.PlayerPreset or AiType.HumanCharacter => AiCombatArm.NamedCharacter,
        AiType.Checkpoint => AiCombatArm.None,
        AiType.StandGuard or AiType.SitGuard or AiType.KneelGuard or AiType.TiedGuard or AiType.LockedGuard
            or AiType.BlockGuard or AiType.DefenseGuard or AiType.DefenseGuardCrawl or AiType.DefenseGuardLoop
            or AiType.DefenseGuardSquat or AiType.DefenseGuardLie or AiType.OfficeGuard or AiType.VipGuard
            => AiCombatArm.Guard,
        AiType.Patrol or AiType.PatrolWalkOnly or AiType.PatrolStopKneelIdle or AiType.PatrolSitLowAlarm
            or AiType.PatrolSideStepping or AiType.PatrolRunning or AiType.PatrolStepOut or AiType.PatrolTalking
            or AiType.PatrolCowering or AiType.PatrolFleeting or AiType.PatrolSkipping or AiType.PatrolMonsterMash
            => AiCombatArm.Patrol,
        _ => AiCombatArm.None,
    };
}
