namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The dead states by their slot in the player's state table. Dying is the Die slot the body
/// falls in; Drowned and LyingDead are the two slots after it, in which the body no longer moves
/// (the player's state table gives them no entry function).
/// </summary>
public enum Igi2DeadLocomotionState
{
    Dying = Igi2PlayerState.Die,
    Drowned = Igi2PlayerState.Die + 1,
    LyingDead = Igi2PlayerState.Die + 2,
}
