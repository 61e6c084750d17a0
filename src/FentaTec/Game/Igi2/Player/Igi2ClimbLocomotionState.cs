namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The wire states by their slot in the player's state table, and the fall a player letting go
/// of a wire drops into.
/// </summary>
public enum Igi2ClimbLocomotionState
{
    InitFall = Igi2PlayerState.Fall,
    ClimbWire = Igi2PlayerState.ClimbWire,
    SlideWire = Igi2PlayerState.SlideWire,
}
