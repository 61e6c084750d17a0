namespace GarnoVik.Presentation;

/// <summary>
/// The cutscene presenter's window onto the retail menus, so a cutscene that
/// fires a menu action can open the screen it names.
/// </summary>
public interface IRetailMenus : IDisposable
{
    /// <summary>Opens the screen a menu expression names.</summary>
    /// <remarks>
    /// An empty expression closes instead, because that is what stopping at the
    /// end of a mission cutscene is; anything else goes through the same action
    /// parser a live menu input does, so a malformed command alerts and
    /// continues rather than throwing into the cutscene tick.
    /// </remarks>
    void RunAction(string expression);

    /// <summary>Closes whatever stacked screens are open without opening a new stack.</summary>
    void CloseScreens();
}
