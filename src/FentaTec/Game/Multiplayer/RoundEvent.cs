namespace FentaTec.Game.Multiplayer;

/// <summary>What a tick of an <see cref="ObjectiveRound"/> brought about.</summary>
public enum RoundEvent
{
    None,
    /// <summary>The current objective was won or failed and the next one is up.</summary>
    ObjectiveResolved,
    /// <summary>The last objective is resolved, or the mission failed.</summary>
    MissionOver,
    /// <summary>The round began again after its restart delay.</summary>
    Restart,
}
