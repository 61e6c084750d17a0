/*
 * Holds the numbered kinds AI scripts work with: action flags, alarm access, archetypes, concrete
 * types, difficulty and the player's alert status.
 */
using FentaTec.Formats.Ai;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

[Flags]
public enum AiActionFlagWord
{
    None = 0,
    Pushable = 1 << 0
}

public enum AiAlarmAccess
{
    BeforeCombat = 0,
    AfterCombat = 1
}

/// <summary>
/// Values 0 to 6 match AiType member for member. From 7 on, AiArchetype has only Patrol and Guard,
/// while AiType splits these by prefix and weapon.
/// </summary>
public enum AiArchetype
{
    Rpg = 0,
    Gunner = 1,
    Sniper = 2,
    Anya = 3,
    Ekk = 4,
    Priboi = 5,
    Civilian = 6,
    Patrol = 7,
    Guard = 8,
}

public enum AiDifficulty
{
    Easy = 0,
    Normal = 1,
    Hard = 2
}

public enum AiType
{
    Rpg = 0,
    Gunner = 1,
    Sniper = 2,
    Anya = 3,
    Ekk = 4,
    Priboi = 5,
    Civilian = 6,
    PatrolUzi = 7,
    PatrolAk = 8,
    PatrolSpas = 9,
    PatrolPistol = 10,
    GuardUzi = 11,
    GuardAk = 12,
    GuardSpas = 13,
    GuardPistol = 14,
    SecurityPatrolUzi = 15,
    SecurityPatrolSpas = 16,
    MafiaPatrolUzi = 17,
    MafiaPatrolAk = 18,
    MafiaPatrolSpas = 19,
    MafiaGuardUzi = 20,
    MafiaGuardAk = 21,
    MafiaGuardSpas = 22,
    SpetnazPatrolUzi = 23,
    SpetnazPatrolAk = 24,
    SpetnazPatrolSpas = 25,
    SpetnazGuardUzi = 26,
    SpetnazGuardAk = 27,
    SpetnazGuardSpas = 28
}

/// <summary>
/// No explicit values are given, so each member's number is its place in the list, from None at 0
/// to Detected at 4.
/// </summary>
public enum PlayerAlertStatus
{
    None,
    Searching,
    Suspicious,
    Alarm,
    Detected
}
