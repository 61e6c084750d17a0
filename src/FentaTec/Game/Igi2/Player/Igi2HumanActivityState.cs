namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The player's locomotion states by the slot they take in the 109-slot state table
/// (<see cref="Igi2PlayerState"/> gives the same numbers). The value is also the animation state
/// the slot plays.
/// </summary>
public enum Igi2HumanActivityState
{
    Stand = Igi2PlayerState.Stand,
    Turn = Igi2PlayerState.StandTurn,
    /// <summary>Swimming along; the stroke states run forward, backward, then treading water.</summary>
    Swim1 = Igi2PlayerState.SwimForward,
    /// <summary>Swimming in place.</summary>
    Swim2 = Igi2PlayerState.SwimBackward,
    /// <summary>The state a player entering water starts in.</summary>
    Swim3 = Igi2PlayerState.TreadWater,
    Crouch = Igi2PlayerState.Crouch,
    CrouchTurn = Igi2PlayerState.CrouchTurn,
    Jump = Igi2PlayerState.Jump,
    Fall = Igi2PlayerState.Fall,
    Cabinet = Igi2PlayerState.ActivateCabinet,
    ActivateStationaryGun = Igi2PlayerState.ActivateStationaryGun,
    ClimbLadder = Igi2PlayerState.ClimbLadder,
    ClimbLadderGetOnTop = Igi2PlayerState.ClimbLadderGetOnTop,
    ClimbLadderGetOffTop = Igi2PlayerState.ClimbLadderGetOffTop,
    ClimbLadderSlideDown = Igi2PlayerState.ClimbLadderSlideDown,
    ClimbFence = Igi2PlayerState.ClimbFence,
    ClimbWire = Igi2PlayerState.ClimbWire,
    SlideWire = Igi2PlayerState.SlideWire,
    Peek = Igi2PlayerState.Peek,
    Computer = Igi2PlayerState.Computer,
    GetHit = Igi2PlayerState.Hit,
    Die = Igi2PlayerState.Die,
    LieOnStomach = Igi2PlayerState.Flat,
    LieOnStomachCrawl = Igi2PlayerState.FlatCrawl,
    SilentKill = Igi2PlayerState.SilentKill,
}
