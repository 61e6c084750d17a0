namespace FentaTec.Game.Igi2.Player;

/// <summary>The player state numbers.</summary>
public static class Igi2PlayerState
{
    /// <summary>
    /// Count (109) sizes the state tables. The members are not listed in number order, and many
    /// numbers (34, 35, 44, 58 to 67, 69 to 74 and more) have no name here, so look states up by
    /// value.
    /// </summary>
    public const int Count = 109;
    public const int Stand = 0;
    public const int StandTurn = 1;
    public const int RunForward = 3;
    public const int RunForwardRight = 4;
    public const int RunForwardLeft = 5;
    public const int RunBackward = 6;
    public const int RunBackwardRight = 7;
    public const int RunBackwardLeft = 8;
    public const int RunRight = 9;
    public const int RunLeft = 10;
    public const int WalkForward = 11;
    public const int WalkForwardRight = 12;
    public const int WalkForwardLeft = 13;
    public const int WalkBackward = 14;
    public const int WalkBackwardRight = 15;
    public const int WalkBackwardLeft = 16;
    public const int WalkRight = 17;
    public const int WalkLeft = 18;
    public const int SwimForward = 19;
    public const int SwimBackward = 20;
    public const int TreadWater = 21;
    public const int DieAlternate = 22;
    public const int Die = 55;
    public const int ClimbLadder = 45;
    public const int ClimbLadderGetOnTop = 46;
    public const int ClimbLadderGetOffTop = 47;
    public const int ClimbLadderSlideDown = 48;
    public const int ClimbFence = 49;
    public const int ActivateCabinet = 39;
    public const int ActivateStationaryGun = 41;
    public const int Peek = 52;
    public const int Computer = 53;
    public const int SilentKill = 108;
    public const int ClimbWire = 50;
    public const int SlideWire = 51;
    public const int NetworkWait = 56;
    public const int Fly = 57;

    /// <summary>The crouched state.</summary>
    public const int Crouch = 23;

    /// <summary>The state for turning while crouched.</summary>
    public const int CrouchTurn = 24;

    /// <summary>The state to start when walking crouched.</summary>
    public const int CrouchWalkForward = 26;

    /// <summary>The state to start when walking crouched forward-right.</summary>
    public const int CrouchWalkForwardRight = 27;

    /// <summary>The state to start when walking crouched forward-left.</summary>
    public const int CrouchWalkForwardLeft = 28;

    /// <summary>The state to start when walking crouched backward.</summary>
    public const int CrouchWalkBackward = 29;

    /// <summary>The state to start when walking crouched backward-right.</summary>
    public const int CrouchWalkBackwardRight = 30;

    /// <summary>The state to start when walking crouched backward-left.</summary>
    public const int CrouchWalkBackwardLeft = 31;

    /// <summary>The state to start when walking crouched right.</summary>
    public const int CrouchWalkRight = 32;

    /// <summary>The state to start when walking crouched left.</summary>
    public const int CrouchWalkLeft = 33;

    /// <summary>The state to start when jumping.</summary>
    public const int Jump = 36;

    /// <summary>The state to start when falling.</summary>
    public const int Fall = 37;

    /// <summary>
    /// The activate states run 38 Door, 39 Cabinet, 40 Terminal, 41 StationaryGun, 42 GenericTba
    /// and 43 C4 bomb, split across this listing.
    /// </summary>
    public const int ActivateDoor = 38;
    public const int ActivateTerminal = 40;
    public const int ActivateGenericTba = 42;
    public const int Hit = 54;
    public const int ActivateC4BombTba = 43;

    /// <summary>The flat-on-the-ground state a player lies in.</summary>
    public const int Flat = 75;

    /// <summary>The crawling state while lying flat.</summary>
    public const int FlatCrawl = 80;

    /// <summary>The standing animation state.</summary>
    public const int StandAnimation = 2;

    /// <summary>The crouched animation state.</summary>
    public const int CrouchAnimation = 25;

    /// <summary>The crouched jump animation state.</summary>
    public const int CrouchJumpAnimation = 68;
}
