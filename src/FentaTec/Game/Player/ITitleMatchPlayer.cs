namespace FentaTec.Game.Player;

/// <summary>A title player that takes part in a match, which the host can hold still.</summary>
public interface ITitleMatchPlayer
{
    /// <summary>Stops the player's movement and look where it stands.</summary>
    void HoldStill();
}
