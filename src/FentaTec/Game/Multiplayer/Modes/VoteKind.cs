namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>What a player vote asks for (<see cref="VoteResult"/>).</summary>
public enum VoteKind
{
    /// <summary>Put the player in the vote's slot off the server.</summary>
    Kick,
    /// <summary>Change to the vote's mission, in its mode when it names one.</summary>
    Map,
    /// <summary>Deal the teams again and start over.</summary>
    Scramble,
    /// <summary>Start the match over.</summary>
    Restart,
}
