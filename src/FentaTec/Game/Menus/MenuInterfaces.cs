/*
 * Declares the menu system's contracts for script calls, input bindings and the manager, plus the
 * numbered input events, manager states, steps and window commands.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Config;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

public interface IMenuConfiguration
{
    MenuWindowTask Target { get; set; }

    /// <summary>
    /// result is an out value that the implementation must set on every path, whatever bool it
    /// returns.
    /// </summary>
    bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result);
}

public interface IMenuInputBindings
{
    /// <summary>
    /// Both lookups may return null, as their InputBinding? type allows.
    /// </summary>
    InputBinding? Find(string action);

    InputBinding? DefaultOf(string action);

    void Bind(InputBinding binding);
}

public interface IMenuManager
{
    MenuPointer Pointer { get; }

    /// <summary>
    /// self defaults to null and may be left out; EvaluateReal takes the same default.
    /// </summary>
    void RunAction(string source, GameTask? self = null);

    double EvaluateReal(string source, GameTask? self = null);

    void PlaySound(string name);
}

/// <summary>
/// Every member except None is negative, from -1 to -10. MenuWindowCommand reuses -1, -2 and -7 for
/// Left, Right and Choose, matching Left, Right and Enter here.
/// </summary>
public enum MenuInputEvent
{
    None = 0,
    Left = -1,
    Right = -2,
    Previous = -3,
    Next = -4,
    Backspace = -5,
    Delete = -6,
    Enter = -7,
    Escape = -8,
    Home = -9,
    End = -10
}

public enum MenuManagerState
{
    EnterScreen = 0,
    ReturnToScreen = 1,
    Active = 2,
    Inactive = 3,
    ChangeLanguage = 4,
    FadingIn = 5,
    FadingOut = 6,
    PopupFadingIn = 7,
    PopupFadingOut = 8,
    Idle = 9,
    Quit = 10,
    QuitToMainMenu = 11,
    RestartLevel = 12,
    StartGame = 13,
    ActivatePopup = 14,
    PopupGone = 15,
    Disabled = 16,
    Enabled = 17,
    EnterScreenShown = 18,
    JoinGame = 19
}

public enum MenuStep
{
    None = 0,
    ActivateScreen = 1,
    ReturnToScreen = 2,
    ChangeLanguage = 3,
    ActivatePopup = 4,
    FadedOut = 5,
    Leave = 6
}

public enum MenuWindowCommand
{
    None = 0,
    Left = -1,
    Right = -2,
    Choose = -7
}
