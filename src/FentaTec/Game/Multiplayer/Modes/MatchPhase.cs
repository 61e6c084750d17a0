namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>Where a match stands (<see cref="MatchFlow.Phase"/>); sent in one byte.</summary>
public enum MatchPhase : byte
{
    /// <summary>Play before the match counts.</summary>
    Warmup,
    Live,
    /// <summary>A round is decided and its result shown.</summary>
    RoundOver,
    /// <summary>The pause between maps or matches.</summary>
    Intermission,
    /// <summary>The match is decided: the intermission under the name its readers give it.</summary>
    Final = Intermission,
}
