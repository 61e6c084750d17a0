namespace FentaTec.Game.Igi2.Flow;

/// <summary>One message step: running, finished, then done.</summary>
public enum StatusMessageStep
{
    /// <summary>
    /// The values follow the order the summary gives, Running through Done.
    /// </summary>
    Running = 0,
    Finished = 1,
    Done = 2,
}

/// <summary>One timer status: waiting, running, then finished.</summary>
public enum Igi2MissionTimerStatus
{
    Waiting = 0,
    Running = 1,
    Finished = 2,
}
