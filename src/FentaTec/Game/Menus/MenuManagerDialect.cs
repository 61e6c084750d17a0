/*
 * Sets out how one game encodes menu-manager states as integers: a state's index in Statuses is
 * its encoded value, and StateOf and ValueOf convert in each direction. Igi1 takes enum values 0
 * to 17 in order, has no stack limit and keeps LeavePopsStack off. Igi2 lists its states
 * explicitly, has a stack depth of 64 and turns LeavePopsStack on.
 */
namespace FentaTec.Game.Menus;

/// <summary>
/// The shared menu-manager state table with its game-specific value encodings.
/// </summary>
public sealed record MenuManagerDialect(IReadOnlyList<MenuManagerState> Statuses, bool LeavePopsStack, int StackDepth)
{
    /// <summary>
    /// Casting 0 through 17 makes each encoded value equal to the enum's own numeric value.
    /// </summary>
    public static MenuManagerDialect Igi1 { get; } = new(
        [..Enumerable.Range(0, 18).Select(static v => (MenuManagerState)v)],
        LeavePopsStack: false,
        StackDepth: int.MaxValue);

    public static MenuManagerDialect Igi2 { get; } = new(
    [
        MenuManagerState.EnterScreen, MenuManagerState.ReturnToScreen,
        MenuManagerState.EnterScreenShown, MenuManagerState.Active, MenuManagerState.Inactive,
        MenuManagerState.ChangeLanguage, MenuManagerState.FadingIn, MenuManagerState.FadingOut,
        MenuManagerState.PopupFadingIn, MenuManagerState.PopupFadingOut, MenuManagerState.Idle,
        MenuManagerState.Quit, MenuManagerState.QuitToMainMenu, MenuManagerState.RestartLevel,
        MenuManagerState.StartGame, MenuManagerState.JoinGame, MenuManagerState.ActivatePopup,
        MenuManagerState.PopupGone, MenuManagerState.Disabled, MenuManagerState.Enabled
    ], LeavePopsStack: true, StackDepth: 64);

    /// <summary>
    /// Negative values and values past the end of the list decode as Disabled.
    /// </summary>
    public MenuManagerState StateOf(int value)
        => value >= 0 && value < Statuses.Count ? Statuses[value] : MenuManagerState.Disabled;

    /// <summary>
    /// A linear search returns the first index that holds the state, or -1 when this dialect has no
    /// encoding for it.
    /// </summary>
    public int ValueOf(MenuManagerState state)
    {
        for (var index = 0; index < Statuses.Count; index++)
        {
            if (Statuses[index] == state)
            {
                return index;
            }
        }

        return -1;
    }
}
