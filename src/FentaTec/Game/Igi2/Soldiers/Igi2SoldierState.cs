/*
 * Numbers the soldier body states in a table of 153 entries. Only some states are named, and the
 * death states come as ranges, with one chosen member for each range.
 */
namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The soldier state numbers, the state names' order. Ordinary soldier body states.</summary>
public static class Igi2SoldierState
{
    /// <summary>
    /// Named states stop at 101, so numbers 102 to 152 are in range but have no name here.
    /// </summary>
    public const int Count = 153;
    public const int Stand = 0;
    public const int StandTurn = 1;
    public const int PanicForward = 3;
    public const int RunForward = 5;
    public const int WalkForward = 6;
    public const int StandRollLeft = 8;
    public const int StandRollRight = 9;
    public const int StandThrowGrenade = 12;
    public const int StandCloseCombat = 14;
    public const int StandToKneel = 19;
    public const int KneelToStand = 20;
    public const int StandToLieDown = 21;
    public const int LieDownToStand = 22;
    public const int TenseRunForward = 23;
    public const int TenseRunLeft = 24;
    public const int TenseRunRight = 25;
    public const int TenseRunBackward = 26;
    public const int Kneel = 27;
    public const int KneelTurn = 29;
    public const int KneelRollLeft = 30;
    public const int KneelRollRight = 31;
    public const int KneelToLieDown = 35;
    public const int LieDown = 36;
    public const int LieDownFire = 37;
    public const int LieDownReload = 38;
    public const int Fall = 39;
    public const int SilentKill = 40;
    public const int Hit = 41;
    public const int LieDownHit = 42;
    /// <summary>
    /// Lie-down deaths span 43 to 48, kneel deaths 49 to 63 and standing deaths 64 to 83. A check
    /// against a First and Last pair covers every variant in that range.
    /// </summary>
    public const int FirstLieDownDie = 43;
    public const int LastLieDownDie = 48;
    public const int FirstKneelDie = 49;
    public const int LastKneelDie = 63;
    public const int FirstDie = 64;
    public const int LastDie = 83;
    /// <summary>
    /// LieDownDie, KneelDie and Die each sit inside their range, at 45, 55 and 71.
    /// </summary>
    public const int LieDownDie = 45;
    public const int KneelDie = 55;
    public const int Die = 71;
    public const int StandAction = 84;
    public const int StationaryGun = 85;
    public const int Door = 86;
    public const int StandPressSwitch = 100;
    public const int Dead = 101;
}
