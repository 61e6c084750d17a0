namespace FentaTec.Presentation.Cameras;

/// <summary>Stages of the mission entry camera sequence</summary>
public enum MissionEntryPhase
{
    /// <summary>
    /// Idle and Done bracket the sequence; the stages between them are listed in play order.
    /// </summary>
    Idle,
    Reveal,
    Ascend,
    Travel,
    Hold,
    Descend,
    Chrome,
    Done,
}
