namespace GarnoVik.Presentation.Cameras;

/// <summary>Where the opening sequence is; `Idle` outside one.</summary>
public enum MissionEntryPhase
{
    /// <summary>No sequence running; the world draws and the input the world reads is live.</summary>
    Idle,

    /// <summary>World hidden, opening cut applied, waiting out the opening pause.</summary>
    Reveal,

    /// <summary>Orbit from the opening framing down to the bottom rail.</summary>
    Ascend,

    /// <summary>Along the submarine to the logo-reveal, the instructions sweeping overhead.</summary>
    Travel,

    /// <summary>At the stop, waiting out the hold.</summary>
    Hold,

    /// <summary>Orbit from the stop back up to the top rail.</summary>
    Descend,

    /// <summary>Chrome drawn, controls live, no input applied yet.</summary>
    Chrome,

    /// <summary>Returned to the input cut; world, input and cursor all live.</summary>
    Done,
}
