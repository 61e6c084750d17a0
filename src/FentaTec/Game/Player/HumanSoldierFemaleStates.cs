using System.Collections.Immutable;

namespace FentaTec.Game.Player;

/// <summary>
/// The machine's state numbers and its rendering table.
/// </summary>
public static class HumanSoldierFemaleStates
{
    /// <summary>
    /// Each value is also an index into Table, so the numbers must stay dense from 0 and in the
    /// same order as the table rows.
    /// </summary>
    public const int StandState = 0;
    public const int RunState = 1;
    public const int WalkState = 2;
    public const int FiringState = 3;
    public const int ReloadState = 4;
    public const int AimState = 5;
    public const int RaiseWeaponState = 6;
    public const int LowerWeaponState = 7;
    public const int AirborneState = 8;
    public const int FlinchState = 9;
    public const int DeathState = 10;
    public const int ScriptedAnimationState = 11;
    public const int UseObjectState = 12;

    /// <summary>
    /// Each row belongs to the state whose number equals its position, so adding or reordering a
    /// state means moving its row with it.
    /// </summary>
    public static HumanBodyStateTable Table { get; } = new(new[]
    {
        (6, 1),  // Stand
        (3, 1),  // Run
        (2, 1),  // Walk
        (9, 1),  // Firing
        (15, 0), // Reload
        (14, 0), // Aim
        (7, 0),  // RaiseWeapon
        (8, 0),  // LowerWeapon
        (6, 1),  // Airborne
        (0, 0),  // Flinch
        (0, 0),  // Death
        (0, 0),  // ScriptedAnimation
        (6, 0),  // UseObject
    });
}
