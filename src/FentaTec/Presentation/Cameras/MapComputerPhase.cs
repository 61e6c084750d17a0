namespace FentaTec.Presentation.Cameras;

/// <summary>Stages of the map computer's camera sequence</summary>
public enum MapComputerPhase
{
    /// <summary>
    /// Idle and Done bracket the sequence; the stages between them are listed in play order.
    /// </summary>
    Idle,
    Ascend,
    Boot,
    Open,
    Shutdown,
    Descend,
    Done,
}
