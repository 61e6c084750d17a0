using static FentaTec.Game.Ai.AiType;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Sorts creature classes into combat roles; anything unlisted, including unset classes, gets no
/// role.
/// </summary>
public static class AiCombatArms
{
    /// <summary>
    /// The sniper, Priboi and every guard class count as guards, every patrol class as patrol;
    /// Anya and Ekk fight as named characters and the civilian not at all.
    /// </summary>
    public static AiCombatArm For(FentaTec.Game.Ai.AiType type)
    {
        return type switch
        {
            Rpg => AiCombatArm.Rpg,
            Gunner => AiCombatArm.Gunner,
            Anya or Ekk => AiCombatArm.NamedCharacter,
            Civilian => AiCombatArm.None,

            Sniper or
                Priboi or
                GuardUzi or
                GuardAk or
                GuardSpas or
                GuardPistol or
                MafiaGuardUzi or
                MafiaGuardAk or
                MafiaGuardSpas or
                SpetnazGuardUzi or
                SpetnazGuardAk or
                SpetnazGuardSpas
                => AiCombatArm.Guard,

            PatrolUzi or
                PatrolAk or
                PatrolSpas or
                PatrolPistol or
                SecurityPatrolUzi or
                SecurityPatrolSpas or
                MafiaPatrolUzi or
                MafiaPatrolAk or
                MafiaPatrolSpas or
                SpetnazPatrolUzi or
                SpetnazPatrolAk or
                SpetnazPatrolSpas
                => AiCombatArm.Patrol,

            _ => AiCombatArm.None,
        };
    }
}
