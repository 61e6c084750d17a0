namespace FentaTec.Frontend.Screens;

/// <summary>How much room the shell has to lay itself out in.</summary>
public enum ShellSize
{
    /// <summary>
    /// Ordered from most room to least, for the shell's available space.
    /// </summary>
    Wide,
    Medium,
    Compact,
}

/// <summary>The places the shell can navigate to.</summary>
public enum ShellTab
{
    Home,
    Campaign,
    Coop,
    Settings,
    Profile,
    Extras,
}
