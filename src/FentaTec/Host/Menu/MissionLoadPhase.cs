namespace FentaTec.Host.Menu;

/// <summary>The stages a mission load passes through on its way to play.</summary>
public enum MissionLoadPhase
{
    /// <summary>
    /// Idle, then Depart, Hold and Reveal in this order.
    /// </summary>
    Idle,
    Depart,
    Hold,
    Reveal,
}
