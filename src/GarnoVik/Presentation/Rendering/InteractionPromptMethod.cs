namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// How the player makes a stock prompt resolve.
/// </summary>
public enum InteractionPromptMethod
{
    /// <summary>Put it down once to pick it up.</summary>
    Press,

    /// <summary>Hold the key down for the whole of it to open a door.</summary>
    Hold,
}
