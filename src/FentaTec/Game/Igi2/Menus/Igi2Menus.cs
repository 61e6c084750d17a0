namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// Retail in-game menu flow IDs from IGI 2's menusystem/ingamemenu.qsc.
/// </summary>
public enum Igi2MenuStatus
{
    /// <summary>
    /// The order gives the numeric values, so keep it in step with the script.
    /// </summary>
    Idle,
    Active,
    Enabled,
    Disabled,
    Inactive,
}

public enum Igi2MenuRequest
{
    /// <summary>
    /// None means no pending request; TakeRequest clears back to it.
    /// </summary>
    None,
    Quit,
    QuitToMainMenu,
    RestartLevel,
    StartGame,
    JoinGame,
}
