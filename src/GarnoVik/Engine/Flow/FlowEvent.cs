namespace GarnoVik.Engine.Flow;

/// <summary>
/// States the program flow moves between; None means nothing is pending.
/// </summary>
public enum FlowEvent
{
    None,

    /// <summary>The program ends.</summary>
    Quit,

    /// <summary>Plays the intro screens.</summary>
    Intro,

    /// <summary>Player profiles, options, and the start of a game.</summary>
    MainMenu,

    /// <summary>A mission is running.</summary>
    Game,

    /// <summary>Unloads the level so the mission can be played again.</summary>
    RestartGame,

    /// <summary>Leaves the mission and returns to the main menu.</summary>
    EndGame,

    /// <summary>Plays the closing sequence.</summary>
    Outro,

    /// <summary>The demo loop shown after the main menu has been idle.</summary>
    AttractScreens
}
