namespace FentaTec.Game.Igi2.Player;

/// <summary>The swim strokes by their slot in the player's state table.</summary>
public enum Igi2SwimLocomotionState
{
    SwimForward = Igi2PlayerState.SwimForward,
    SwimBackward = Igi2PlayerState.SwimBackward,
    TreadWater = Igi2PlayerState.TreadWater,
}
