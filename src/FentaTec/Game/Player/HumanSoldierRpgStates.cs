using System.Collections.Immutable;

namespace FentaTec.Game.Player;

/// <summary>
/// The RPG body's state numbers and its rendering table.
/// </summary>
public static class HumanSoldierRpgStates
{
    /// <summary>
    /// Each value is also an index into Table, so the numbers must stay dense from 0 and in the
    /// same order as the table rows.
    /// </summary>
    public const int StandState = 0;
    public const int WalkState = 1;
    public const int RunState = 2;
    public const int HipFiringState = 3;
    public const int HipRaiseState = 4;
    public const int ShoulderRaiseState = 5;
    public const int ShoulderLowerState = 6;
    public const int AimState = 7;
    public const int AimedFiringState = 8;
    public const int ReloadState = 9;
    public const int AimToFireState = 10;
    public const int AirborneState = 11;
    public const int FlinchState = 12;
    public const int DeathState = 13;
    public const int ScriptedAnimationState = 14;

    /// <summary>
    /// Each row belongs to the state whose number equals its position. This machine has 15 states,
    /// so the table needs 15 rows. Adding or reordering a state means moving its row too.
    /// </summary>
    public static HumanBodyStateTable Table { get; } = new(new[]
    {
        (2, 1),  // Stand
        (3, 1),  // Walk
        (4, 1),  // Run
        (6, 1),  // HipFiring
        (5, 0),  // HipRaise
        (7, 0),  // ShoulderRaise
        (9, 0),  // ShoulderLower
        (8, 0),  // Aim
        (11, 1), // AimedFiring
        (19, 0), // Reload
        (10, 0), // AimToFire
        (2, 1),  // Airborne
        (0, 0),  // Flinch
        (0, 0),  // Death
        (0, 0),  // ScriptedAnimation
    });
}
