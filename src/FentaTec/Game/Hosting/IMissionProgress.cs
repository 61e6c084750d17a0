namespace FentaTec.Game.Hosting;

/// <summary>What the host drives of a mission's progression each frame and reads back from it.</summary>
public interface IMissionProgress
{
    /// <summary>Extra seconds each status message stays up.</summary>
    float ExtraMessageHoldSeconds { get; set; }

    /// <summary>Whether the objectives readout and messages are held back, as in an arena level.</summary>
    bool Silenced { get; set; }

    /// <summary>Whether the mission has failed.</summary>
    bool IsFailed { get; }

    /// <summary>Whether the mission's objectives are all met, which the host reads to close it as won.</summary>
    bool IsComplete { get; }

    /// <summary>Publishes what the level tick just computed and advances the mission clock.</summary>
    void TickAfterLevelState();
}
