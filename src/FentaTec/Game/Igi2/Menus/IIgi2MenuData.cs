using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>The data one frontend procedure has pushed to the widgets it stages.</summary>
public interface IIgi2MenuData
{
    /// <summary>Pushes the level's values into the widgets it staged.</summary>
    void InitData(Igi2LevelRun level);

    /// <summary>Changes the staged widgets' data without showing it.</summary>
    void ChangeData(Igi2LevelRun level);
}

/// <summary>A menu page's widget tree.</summary>
public interface IIgi2MenuItemList
{
    /// <summary>The page's widgets in z order.</summary>
    IReadOnlyList<Igi2MenuItem> Items { get; }

    /// <summary>Adds a widget to the page, for a dialog's text widgets.</summary>
    void Add(Igi2MenuItem item);
}

/// <summary>The requests a menu can make of the frontend.</summary>
public enum Igi2MenuRequest
{
    /// <summary>
    /// These requests match Igi2MenuStatus Quit to JoinGame, but the numbers differ: Quit is 1 here
    /// and 11 there, always 10 less.
    /// </summary>
    None = 0,
    Quit = 1,
    QuitToMainMenu = 2,
    RestartLevel = 3,
    StartGame = 4,
    JoinGame = 5,
}

/// <summary>What a widget reported back to the frontend loop after a frame.</summary>
public enum Igi2MenuStatus
{
    /// <summary>
    /// The values are implicit from Activate at 0, giving Quit 11 through JoinGame 15. Any
    /// conversion by offset from Igi2MenuRequest depends on both orders staying in step.
    /// </summary>
    Activate = 0,
    ActivateNoData,
    ActivateShown,
    Running,
    Released,
    ChangeLanguage,
    FadeIn,
    FadeOut,
    PopupFadeIn,
    PopupFadeOut,
    Idle,
    Quit,
    QuitToMainMenu,
    RestartLevel,
    StartGame,
    JoinGame,
    ActivatePopup,
    PopupGone,
    Disabled,
    Enabled,
}
