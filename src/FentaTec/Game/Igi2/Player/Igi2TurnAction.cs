namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The activate states that start by turning the player to the target, by their slot in the
/// player's state table.
/// </summary>
public enum Igi2TurnAction
{
    ActivateDoorBeginning = Igi2PlayerState.ActivateDoor,
    ActivateTerminalBeginning = Igi2PlayerState.ActivateTerminal,
    ActivateGenericTbaBeginning = Igi2PlayerState.ActivateGenericTba,
}
