using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Game.Igi2.Scripting;
using GarnoVik.Game.Menus;
using GarnoVik.Scripting;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Menus;

/// <summary>
/// The in-mission shell, fetched by both executables as `LOCAL:menusystem/ingamemenu.qvm`. It builds
/// its screen tree, runs it, then services the requests the menus left behind.
/// </summary>
public sealed class Igi2InGameMenu
{
    /// <summary>The executable-agnostic script both binaries fetch.</summary>
    public const string Script = "LOCAL:menusystem/ingamemenu.qvm";

    /// <summary>How long the level must fail before the failure menu is raised, in ticks.</summary>
    public const int FailedOpenTicks = 150;

    /// <summary>The number of fade steps in a screen transition.</summary>
    public const int FadeSteps = 16;

    /// <summary>The largest number of screens kept on the navigation stack.</summary>
    public const int StackDepth = 64;

    /// <summary>The navigator both builds' menu managers run on.</summary>
    public MenuNavigator Navigator { get; } = new(MenuManagerDialect.Igi2);

    /// <summary>The menu manager loaded from <see cref="Script"/>, or null if it could not be.</summary>
    public Igi2MenuManagerTask? Manager { get; private set; }

    /// <summary>The current screen, or -1 while no menu is open.</summary>
    public int CurrentScreenId => Navigator.CurrentScreen;

    /// <summary>The task of the current screen.</summary>
    public Igi2MenuScreenTask? CurrentScreen { get; private set; }

    /// <summary>The popup window drawn over the current screen, or -1.</summary>
    public int PopupScreenId => Navigator.PopupActive ? Navigator.PopupScreen : -1;

    /// <summary>The task of the popup window, or null.</summary>
    public MenuWindowTask? PopupScreen { get; private set; }

    /// <summary>The state the current screen holds.</summary>
    public Igi2MenuStatus Status => (Igi2MenuStatus)MenuManagerDialect.Igi2.ValueOf(Navigator.State);

    /// <summary>The state the current screen goes back to.</summary>
    public Igi2MenuStatus NextStatus => (Igi2MenuStatus)MenuManagerDialect.Igi2.ValueOf(Navigator.ReturnState);

    /// <summary>The navigation stack, top first.</summary>
    public IReadOnlyCollection<int> Stack
    {
        get
        {
            var stack = new List<int>();
            // The reversed copy lets callers see the top first, and later navigation does not
            // change it.
            stack.AddRange(Navigator.SavedScreens.Reverse());
            return new System.Collections.ObjectModel.ReadOnlyCollection<int>(stack);
        }
    }

    /// <summary>The index of the language in effect.</summary>
    public int Language { get; private set; }

    /// <summary>Whether the menu has been opened and the mission not yet resumed.</summary>
    public bool IsOpen => Status is not Igi2MenuStatus.Idle and not Igi2MenuStatus.Enabled;

    /// <summary>The request made the last time the menu was shown, read by the session.</summary>
    public Igi2MenuRequest Request { get; private set; }

    /// <summary>The failure watch: a count of ticks the level has failed for.</summary>
    private int _failedTicks;

    /// <summary>Called to pause or resume the mission as the menu opens and closes.</summary>
    public Action<bool>? SetPaused { get; set; }

    /// <summary>Whether the level has failed.</summary>
    public Func<bool> LevelFailed { get; set; } = () => false;

    /// <summary>Whether the player has died.</summary>
    public Func<bool> PlayerDead { get; set; } = () => false;

    /// <summary>The active, or currently being filled, window task.</summary>
    public object? Active => _active;

    private object? _active;

    /// <summary>Constructs the in-game menu.</summary>
    public Igi2InGameMenu()
    {
        Navigator.Reset(-1, MenuManagerState.Idle);
        // A save request from the navigator writes the current screen back only after a tick has
        // supplied a level.
        Navigator.SaveRequested += (_, _) => ReadDataFromActiveWindow();
    }

    /// <summary>
    /// Registers the menu's script functions and the constants the menu manager reads.
    /// </summary>
    /// <param name="natives">The native registry to register into.</param>
    /// <param name="functions">The script function table.</param>
    public void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // The kind parameter is accepted but not passed on to the registration.
        void Register(string name, Igi2ScriptFunction function, int arguments,
            QvmValueKind kind = QvmValueKind.Undefined)
        {
            Igi2ScriptCall.Register(natives, functions, name, function, arguments);
        }

        Register("MenuManager_RequestScreen", c => Run(() => Navigator.Request(c.GetInt32(0), c.GetInt32(1) != 0)), 2);
        // Reads LevelFailed at the moment the script leaves, not when the failure watch last ran.
        Register("MenuManager_LeaveMenus", c => Run(() => Navigator.Leave(
            c.GetInt32(0), MenuManagerDialect.Igi2.StateOf(c.GetInt32(1)), c.GetInt32(2) != 0, LevelFailed())), 3);
        Register("MenuManager_ClearStack", _ => Run(Navigator.ClearStack), 1);
        Register("MenuManager_SetLanguage", c => Run(() => { Language = c.GetInt32(0); Navigator.SetLanguage(); }), 1);
        Register("MenuManager_PushScreen", c => Run(() => Navigator.Push(c.GetInt32(0))), 1);
        Register("MenuManager_PopScreen", c => Run(() => Navigator.Pop(c.GetInt32(0) != 0)), 1);
        Register("MenuManager_ForceUpdateWindow", c => Run(() => ForceUpdateWindow(c.GetInt32(0))), 1);
        Register("MenuManager_ActivatePopupScreen", c => Run(() => Navigator.ActivatePopup(c.GetInt32(0))), 1);
        // This name is registered exactly as the script calls it, so it must not be respelled.
        Register("MenuManager_DeactivatePopuScreen", _ => Run(Navigator.DeactivatePopup), 0);

        // The script compares against these numbers, so they come from the same dialect mapping
        // that Status decodes with.
        natives.RegisterConstant("MENUMANAGER_IDLE", MenuManagerDialect.Igi2.ValueOf(MenuManagerState.Idle));
        natives.RegisterConstant("MENUMANAGER_QUIT", MenuManagerDialect.Igi2.ValueOf(MenuManagerState.Quit));
        natives.RegisterConstant("MENUMANAGER_QUITTOMAINMENU",
            MenuManagerDialect.Igi2.ValueOf(MenuManagerState.QuitToMainMenu));
        natives.RegisterConstant("MENUMANAGER_RESTARTLEVEL",
            MenuManagerDialect.Igi2.ValueOf(MenuManagerState.RestartLevel));
        natives.RegisterConstant("MENUMANAGER_STARTGAME",
            MenuManagerDialect.Igi2.ValueOf(MenuManagerState.StartGame));
        natives.RegisterConstant("MENUMANAGER_JOINGAME",
            MenuManagerDialect.Igi2.ValueOf(MenuManagerState.JoinGame));

        Register("LevelFlow_LevelFailed", _ => QvmValue.FromInt32(LevelFailed() ? 1 : 0), 0);

        Register("ColumnView_Sort", Sort, 3);

        // The two converters are inverses on a 43-unit scale: an offset of 43 gives 1.0, and 0.5
        // gives (int)(21.5 + 0.5) = 22, rounding to nearest for non-negative input.
        Register("ControlsMenu_ConvertFloatFromOffset",
            call => QvmValue.FromDouble(call.GetInt32(0) * (double)(1f / 43f)), 1, QvmValueKind.Float);
        // Adding 0.5 before the cast rounds halves up only for non-negative values; the cast
        // truncates toward zero.
        Register("ControlsMenu_ConvertOffsetFromFloat",
            call => QvmValue.FromInt32((int)(call.GetSingle(0) * 43d + 0.5d)), 1);
    }

    /// <summary>
    /// Loads and runs the menu script: the menu manager and every screen it builds.
    /// </summary>
    /// <param name="container">The container the menu tree is built into.</param>
    /// <param name="resources">The resources to fetch the script from.</param>
    /// <param name="natives">The native registry to run the script against.</param>
    /// <returns>True if the menu manager could be built.</returns>
    public bool Load(GameTask container, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        if (!resources.TryLoad(Script, out _) || !natives.TryResolve("Task_New", out var create))
            return false;
        // The script's Task_New calls must build into the given container, so its context is
        // swapped for the run and always restored, even if the script throws.
        var old = create.Context;
        natives.SetSymbolContext("Task_New", container);
        try { Igi2SessionScript.Run(resources, natives, Script); }
        finally { natives.SetSymbolContext("Task_New", old); }

        // The references are handed out only after the script ran, since the tasks exist only once
        // it has built the tree.
        Manager = container.Descendants().OfType<Igi2MenuManagerTask>().FirstOrDefault();
        foreach (var task in container.Descendants())
        {
            switch (task)
            {
                case Igi2MenuManagerTask m: m.Menu = this; break;
                case Igi2ListBoxTask l: l.Menu = this; break;
                case Igi2ScrollListBoxTask s: s.Menu = this; break;
                case Igi2PictureBoxTask p: p.Menu = this; break;
                case Igi2InputBoxTask i: i.Menu = this; break;
            }
        }
        // Starting from the manager's own screen, or -1 without one, and clearing the cached
        // screens and request keeps a reload from reusing tasks of the previous tree.
        Navigator.Reset(Manager?.CurrentScreen ?? -1, MenuManagerState.Idle);
        Request = Igi2MenuRequest.None;
        PopupScreen = null;
        CurrentScreen = null;
        return Manager is not null;
    }

    /// <summary>The screen with the given id, or null.</summary>
    /// <param name="id">The id, or -1.</param>
    public Igi2MenuScreenTask? Screen(int id)
        => Manager is not null && id >= 0
            ? Manager.Descendants().OfType<Igi2MenuScreenTask>().FirstOrDefault(s => s.Id == id)
            : null;

    /// <summary>The popup window with the given id, or null.</summary>
    /// <param name="id">The id, or -1.</param>
    public MenuWindowTask? Window(int id)
        => Manager is not null && id >= 0
            ? Manager.Descendants().OfType<MenuWindowTask>().FirstOrDefault(w => w.Id == id)
            : null;

    /// <summary>Opens the menu tree on its default screen.</summary>
    /// <param name="level">The level, read by the screens the first time they show.</param>
    public void Open(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Opening is ignored unless the menu is fully idle, so a second request while a menu is
        // open or closing does nothing.
        if (Manager is null || Status != Igi2MenuStatus.Idle)
            return;
        CurrentScreen = null;
        Navigator.Open(Manager.DefaultScreen(level));
        // Pausing is requested as soon as the open starts; resuming happens only when the popup
        // closes back to idle.
        SetPaused?.Invoke(true);
    }

    /// <summary>Closes the current or popup screen, as the back key does.</summary>
    /// <param name="level">The level, for the back transition to read.</param>
    public void PressEscape(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Status is Igi2MenuStatus.Opening or Igi2MenuStatus.Active)
            (PopupScreen as Igi2MenuScreenTask ?? CurrentScreen)?.PressEscape(level);
    }

    /// <summary>Takes and clears the pending request.</summary>
    public Igi2MenuRequest TakeRequest()
    {
        // Reading clears the request, so each one is handed out once.
        var request = Request;
        Request = Igi2MenuRequest.None;
        return request;
    }

    /// <summary>
    /// Runs a window script against <paramref name="window"/> so its item lists collect into it.
    /// </summary>
    /// <param name="window">The window the script fills.</param>
    /// <param name="script">The script to run, as a main symbol path.</param>
    public void Collect(object window, Action script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // The previous target is restored afterwards so nested Collect calls fill their own window
        // and unwind in order.
        var old = _active;
        _active = window;
        try { script(); }
        finally { _active = old; }
    }

    /// <summary>Adds an item to the window currently being filled.</summary>
    /// <param name="item">The item.</param>
    public void AddItem(Igi2MenuItem item)
        => (_active as IIgi2MenuItemList)?.Add(item);

    /// <summary>Sets the text of the input box being filled.</summary>
    /// <param name="text">The text.</param>
    public void SetInputText(string text)
    {
        if (_active is Igi2InputBoxTask box)
            box.Data = text;
    }

    /// <summary>Sets the colour of the picture box being filled.</summary>
    /// <param name="colour">The RGBA colour.</param>
    public void SetPictureColour((float R, float G, float B, float A) colour)
    {
        if (_active is Igi2PictureBoxTask picture)
            picture.Colour = colour;
    }

    /// <summary>
    /// Runs the window transitions and raises the failure menu from within a mission tick.
    /// </summary>
    /// <param name="level">The level, read by the screens.</param>
    public void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Kept so later script callbacks and save requests, which carry no level, can reach the
        // level of the most recent tick.
        this.Level = level;
        if (Navigator.State != MenuManagerState.Idle)
            _failedTicks = 0;
        else if (LevelFailed() && !PlayerDead() && ++_failedTicks > FailedOpenTicks)
        {
            _failedTicks = 0;
            Open(level);
            // Returning here skips this tick's navigator step, so the screen opened above is first
            // shown on the next call.
            return;
        }

        // The navigator advances once per call, and each step below is handled at most once.
        var step = Navigator.Tick();
        switch (step)
        {
            case MenuStep.Shown:
            case MenuStep.ReturnedToScreen:
                CurrentScreen = Screen(Navigator.CurrentScreen);
                // Data is initialised only on first show; returning to a screen keeps what it
                // already holds.
                if (step == MenuStep.Shown)
                    CurrentScreen?.InitData(level);
                break;
            case MenuStep.PopupShown:
                PopupScreen = Window(Navigator.PopupScreen);
                (PopupScreen as IIgi2MenuData)?.InitData(level);
                break;
            case MenuStep.PopupClosed:
                PopupScreen = null;
                // The pause is lifted only when a popup closes with the navigator back at idle.
                if (Navigator.State == MenuManagerState.Idle)
                {
                    CurrentScreen = null;
                    SetPaused?.Invoke(false);
                }
                break;
            case MenuStep.Closed:
                // Leaving to idle resumes the mission with no request; any other leave state not
                // matched above is reported as a join request.
                Request = Navigator.Left switch
                {
                    MenuManagerState.Idle => Igi2MenuRequest.None,
                    MenuManagerState.Quit => Igi2MenuRequest.Quit,
                    MenuManagerState.QuitToMainMenu => Igi2MenuRequest.QuitToMainMenu,
                    MenuManagerState.RestartLevel => Igi2MenuRequest.RestartLevel,
                    MenuManagerState.StartGame => Igi2MenuRequest.StartGame,
                    _ => Igi2MenuRequest.JoinGame,
                };
                break;
        }
    }

    /// <summary>The level the current screen work runs against.</summary>
    private Igi2LevelRun? Level { get; set; }

    /// <summary>Reads the active window back into the engine state, on a save request.</summary>
    private void ReadDataFromActiveWindow()
    {
        // Before the first Run there is no level, so save requests are ignored.
        if (Level is { } level)
            CurrentScreen?.ChangeData(level);
    }

    /// <summary>Re-runs a window's data pass after the language changed.</summary>
    /// <param name="id">The window id.</param>
    private void ForceUpdateWindow(int id)
    {
        // Does nothing before the first Run, since no level is known yet.
        if (Manager is not null && Level is { } level)
            (Window(id) as IIgi2MenuData)?.InitData(level);
    }

    /// <summary>Runs an action, returning zero.</summary>
    /// <param name="action">The action.</param>
    private static QvmValue Run(Action action)
    {
        action();
        return QvmValue.Zero;
    }

    /// <summary>Sorts a primary column view by id.</summary>
    /// <param name="call">The call, carrying the view id, column and direction.</param>
    private QvmValue Sort(Igi2ScriptCall call)
    {
        // A call with another argument count, or no loaded manager, is ignored and still returns
        // zero.
        if (call.Count == 3 && Manager is not null)
            Manager.Descendants().OfType<Igi2ColumnViewTask>()
                .FirstOrDefault(v => v.Id == call.GetInt32(0))?.Sort(call.GetInt32(1), call.GetInt32(2) != 0);
        return QvmValue.Zero;
    }
}
