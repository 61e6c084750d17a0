namespace GarnoVik.Presentation.Cameras;

/// <summary>Where an open-or-close sequence is; `Idle` outside one.</summary>
public enum MapComputerPhase
{
    /// <summary>No sequence running; the screen is wherever the dolly cut left it.</summary>
    Idle,

    /// <summary>The orbit, rising toward the bottom rail like the entry's ascent.</summary>
    Ascend,

    /// <summary>The quad's own `OpenComputerScreen` clip, the same one the scope uses.</summary>
    Boot,

    /// <summary>
    /// The map dolly: down a notch, over the click, then along the quad to its
    /// left edge and back. Opening only.
    /// </summary>
    Open,

    /// <summary>
    /// The called-instance back half of the quad clip, the `pcScreenClosed` tail
    /// keyframes, which leaves it at its screen-off pose. Closing only.
    /// </summary>
    Shutdown,

    /// <summary>The orbit, settling onto the top rail; the inverse of `Ascend`.</summary>
    Descend,

    /// <summary>Everything plays again and the dolly cut retakes the vantage.</summary>
    Done,
}
