namespace FentaTec.Game.Menus;

/// <summary>
/// The menu-manager control block – current screen, state machine, fade levels and the
/// back-stack. Ordinals per <see cref="MenuManagerState"/>.
/// </summary>
public sealed class MenuNavigator
{
    /// <summary>Full screen fade level.</summary>
    public const int FullAlpha = 16;

    /// <summary>The per-frame fade increment.</summary>
    public const int FadeStep = 2;

    private readonly List<int> _stack = [];

    /// <summary>Initializes the navigator for a dialect.</summary>
    public MenuNavigator(MenuManagerDialect? dialect = null)
    {
        Dialect = dialect ?? MenuManagerDialect.Igi1;
    }

    /// <summary>
    /// The dialect this block runs (its stack depth and whether a leave pops the stack).
    /// </summary>
    public MenuManagerDialect Dialect { get; }

    /// <summary>Index of the active main screen.</summary>
    public int CurrentScreen { get; private set; }

    /// <summary>Current state-machine state.</summary>
    public MenuManagerState State { get; private set; }

    /// <summary>State to resume after a fade-out completes.</summary>
    public MenuManagerState ReturnState { get; private set; }

    /// <summary>Main-screen fade level (0..16).</summary>
    public int Alpha { get; private set; }

    /// <summary>Popup fade level (0..16).</summary>
    public int PopupAlpha { get; private set; }

    /// <summary>The fade level that applies while routing input.</summary>
    public int PopupShownAlpha => State is MenuManagerState.PopupFadingIn or MenuManagerState.PopupFadingOut
        ? PopupAlpha
        : Alpha;

    /// <summary>Back-stack depth.</summary>
    public int Depth => _stack.Count;

    /// <summary>The pushed screens, bottom first.</summary>
    public IReadOnlyList<int> SavedScreens => _stack;

    /// <summary>Whether a popup is active.</summary>
    public bool PopupActive { get; private set; }

    /// <summary>The leave state being carried out, for the script layer to act on.</summary>
    public MenuManagerState Left { get; private set; }

    /// <summary>Whether the machine is in one of its leave states.</summary>
    public bool IsLeaving => State is MenuManagerState.QuitToMainMenu or MenuManagerState.StartGame
        or MenuManagerState.RestartLevel or MenuManagerState.Quit or MenuManagerState.JoinGame;

    /// <summary>Raised for a save request.</summary>
    public event EventHandler? SaveRequested;

    /// <summary>
    /// The engine's <c>FU_MENUSCREEN_START</c>: set the screen and hard-reset into
    /// <see cref="MenuManagerState.Active"/> at full fade – no fade-in, so the screen simply
    /// appears.
    /// </summary>
    public void Start(int screen)
    {
        // Reset zeros both fades and must run first. The full-alpha writes below override it so
        // the screen shows at once.
        Reset(screen, MenuManagerState.Active);
        Alpha = FullAlpha;
        PopupAlpha = FullAlpha;
    }

    /// <summary>
    /// Forces a known state, clearing fades and the stack (the engine's
    /// <c>FU_MENUSCREEN_START</c> / restart paths).
    /// </summary>
    public void Reset(int screen, MenuManagerState state)
    {
        CurrentScreen = screen;
        // ReturnState is also set, so a fade-out that completes before any new FadeOutTo resumes
        // this state.
        State = ReturnState = state;
        Alpha = 0;
        PopupAlpha = 0;
        _stack.Clear();
        // Reset always drops any popup along with the stack.
        ClosePopup();
    }

    /// <summary>
    /// A plain screen change with no fade-out.
    /// </summary>
    public void Open(int screen)
    {
        CurrentScreen = screen;
        State = MenuManagerState.EnterScreen;
    }

    /// <summary>Pushes the current screen onto the back-stack and moves on.</summary>
    /// <remarks>
    /// <para>
    /// The push is dropped once the stack is as deep as the dialect allows; the screen still
    /// changes. The old screen fades out first and only then is the new one entered.
    /// </para>
    /// </remarks>
    public void Push(int screen)
    {
        // At the dialect's depth limit the current screen is not saved, so a later Pop returns
        // past it.
        if (_stack.Count < Dialect.StackDepth)
        {
            _stack.Add(CurrentScreen);
        }

        CurrentScreen = screen;
        FadeOutTo(MenuManagerState.EnterScreen);
    }

    /// <summary>Returns to the most recently pushed screen. False when the stack is empty.</summary>
    public bool Pop(bool save)
    {
        // The save event fires even when the stack is empty and the pop fails.
        if (save)
        {
            SaveRequested?.Invoke(this, EventArgs.Empty);
        }

        if (_stack.Count == 0)
        {
            return false;
        }

        // The top of the stack is the last element, because Push appends.
        CurrentScreen = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        FadeOutTo(MenuManagerState.ReturnToScreen);
        return true;
    }

    /// <summary>
    /// Jumps to an absolute screen index without pushing the current one.
    /// </summary>
    public void Request(int screen, bool save)
    {
        if (save)
        {
            SaveRequested?.Invoke(this, EventArgs.Empty);
        }

        CurrentScreen = screen;
        FadeOutTo(MenuManagerState.EnterScreen);
    }

    /// <summary>Clears the back-stack without changing the current screen.</summary>
    public void ClearStack()
    {
        _stack.Clear();
    }

    /// <summary>Starts bringing up a popup screen.</summary>
    public void ActivatePopup(int screen)
    {
        PopupScreen = screen;
        PopupActive = true;
        State = MenuManagerState.ActivatePopup;
    }

    /// <summary>Starts dismissing the popup.</summary>
    public void DeactivatePopup()
    {
        // Only PopupAlpha counts down here. The main screen's Alpha is left alone, and PopupGone
        // restores both.
        State = MenuManagerState.PopupFadingOut;
        ReturnState = MenuManagerState.PopupGone;
    }

    /// <summary>Turns the manager's own update off (game manager not running).</summary>
    public void Deactivate()
    {
        State = MenuManagerState.Inactive;
    }

    /// <summary>Turns the manager's own update back on.</summary>
    public void Activate()
    {
        State = MenuManagerState.Active;
    }

    /// <summary>
    /// Fades the screen out first, letting the deferred language switch run on fade-out
    /// complete, so the captions are not repainted mid-screen.
    /// </summary>
    public void SetLanguage()
    {
        FadeOutTo(MenuManagerState.ChangeLanguage);
    }

    /// <summary>
    /// Begins leaving the menus.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Under a dialect whose leave pops the stack, a non-empty stack returns to the previous
    /// screen rather than leaving.
    /// </para>
    /// <para>
    /// A failed level leaving for <see cref="MenuManagerState.Idle"/> aborts before any fade.
    /// </para>
    /// </remarks>
    public void Leave(int screen, MenuManagerState next, bool save = false, bool levelFailed = false)
    {
        // The save event fires before the dialect check, so it is raised even when the leave
        // becomes a pop.
        if (save)
        {
            SaveRequested?.Invoke(this, EventArgs.Empty);
        }

        if (Dialect.LeavePopsStack && _stack.Count > 0)
        {
            CurrentScreen = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            FadeOutTo(MenuManagerState.ReturnToScreen);
            return;
        }

        // Returns without touching the screen or state, so the machine keeps running where it was.
        if (levelFailed && next == MenuManagerState.Idle)
        {
            return;
        }

        CurrentScreen = screen;
        FadeOutTo(next);
    }

    /// <summary>
    /// Completes a leave and disables the manager. <see cref="IsLeaving"/> gates this so a late
    /// script callback cannot shut down a game that has already moved on.
    /// </summary>
    public void CompleteLeave()
    {
        // Only a leave state moves to Disabled. In any other state the call does nothing.
        if (IsLeaving)
        {
            State = MenuManagerState.Disabled;
        }
    }

    /// <summary>Advances the machine one <see cref="FadeStep"/> per frame.</summary>
    /// <remarks>
    /// One pass of the state machine and one fade step per call.
    /// </remarks>
    public MenuStep Tick()
    {
        switch (State)
        {
            case MenuManagerState.EnterScreen or MenuManagerState.ReturnToScreen:
                // Both entry states restart the fade from 0. Only the reported step tells the two
                // apart.
                MenuStep step = State == MenuManagerState.EnterScreen ? MenuStep.ActivateScreen : MenuStep.ReturnToScreen;
                Alpha = 0;
                State = MenuManagerState.FadingIn;
                return step;

            // Jumps straight to full alpha, so the following FadingIn pass reaches Active on its
            // first tick.
            case MenuManagerState.EnterScreenShown:
                Alpha = FullAlpha;
                State = MenuManagerState.FadingIn;
                return MenuStep.ActivateScreen;

            case MenuManagerState.ChangeLanguage:
                Alpha = 0;
                State = MenuManagerState.FadingIn;
                return MenuStep.ChangeLanguage;

            case MenuManagerState.FadingIn:
                // Clamped, so a step that overshoots still lands exactly on 16. From 0, eight
                // ticks of 2 reach full.
                Alpha = Math.Min(FullAlpha, Alpha + FadeStep);
                if (Alpha == FullAlpha)
                {
                    State = MenuManagerState.Active;
                }
                return MenuStep.None;

            case MenuManagerState.PopupFadingIn:
                PopupAlpha = Math.Min(FullAlpha, PopupAlpha + FadeStep);
                if (PopupAlpha == FullAlpha)
                {
                    State = MenuManagerState.Active;
                }
                return MenuStep.None;

            case MenuManagerState.FadingOut:
                Alpha = Math.Max(0, Alpha - FadeStep);
                // FadedOut runs on the tick the level reaches 0. It switches to ReturnState and
                // closes any popup.
                return Alpha == 0 ? FadedOut() : MenuStep.None;

            case MenuManagerState.PopupFadingOut:
                PopupAlpha = Math.Max(0, PopupAlpha - FadeStep);
                return PopupAlpha == 0 ? FadedOut() : MenuStep.None;

            case MenuManagerState.ActivatePopup:
                PopupAlpha = 0;
                State = MenuManagerState.PopupFadingIn;
                return MenuStep.ActivatePopup;

            case MenuManagerState.PopupGone:
                // The main fade is also forced to full after a popup, so the screen behind it
                // shows at once.
                Alpha = PopupAlpha = FullAlpha;
                State = MenuManagerState.Active;
                return MenuStep.None;

            case MenuManagerState.Enabled:
                State = MenuManagerState.Idle;
                return MenuStep.None;

            // The state is left unchanged, so Leave is reported on every tick until CompleteLeave
            // disables the manager.
            case MenuManagerState.Quit or MenuManagerState.StartGame or MenuManagerState.JoinGame:
                Left = State;
                return MenuStep.Leave;

            case MenuManagerState.QuitToMainMenu or MenuManagerState.RestartLevel:
                MenuManagerState leave = State;
                Left = leave;
                // These two report Leave once and then park in Idle. After that IsLeaving is
                // false, so CompleteLeave does nothing.
                State = MenuManagerState.Idle;
                return MenuStep.Leave;

            default:
                return MenuStep.None;
        }
    }

    private MenuStep FadedOut()
    {
        State = ReturnState;
        ClosePopup();
        return MenuStep.FadedOut;
    }

    private void FadeOutTo(MenuManagerState next)
    {
        State = MenuManagerState.FadingOut;
        ReturnState = next;
    }

    private void ClosePopup()
    {
        PopupActive = false;
        // -1 marks no popup, the same value the property starts with.
        PopupScreen = -1;
    }

    /// <summary>Index of the active popup screen.</summary>
    public int PopupScreen { get; private set; } = -1;
}
