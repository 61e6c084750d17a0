/*
 * Connects the IGI 2 in-game menu script to the shared MenuNavigator. Register binds the script's
 * MenuManager_* natives and status constants to navigator calls. Load runs the script with
 * Task_New pointed at a container, then links each menu task found under it back to this object.
 * Run is called once per game tick: it advances the navigator and reacts to the step it reports,
 * activating screens and popups with InitData. Window scripts go through Collect so item, text and
 * colour natives reach the window being built, and results leave through the one-shot Request,
 * which TakeRequest clears.
 */
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>The prebuilt IGI 2 in-level menu flow running the retail menusystem/ingamemenu.qvm.</summary>
public sealed class Igi2InGameMenu
{
    public const string Script = "LOCAL:menusystem/ingamemenu.qvm";
    public const int FailedOpenTicks = 150;
    public const int FadeSteps = 16;
    public const int StackDepth = 64;

    /// <summary>
    /// The window set by Collect; it is null outside any Collect call, and the Add/Set methods act
    /// on it only when it has their matching type.
    /// </summary>
    private object? _active;
    /// <summary>
    /// Counts consecutive Run ticks spent Idle with the level failed and the player alive; it goes
    /// back to zero when the navigator leaves Idle or the menu opens from it.
    /// </summary>
    private int _failedTicks;

    /// <summary>Screen requests, the save stack and the status enum, shared with IGI 1.</summary>
    public MenuNavigator Navigator { get; } = new(MenuManagerDialect.Igi2);

    /// <summary>LevelFlow_LevelFailed's input; the game wires the flow's failure state.</summary>
    public Func<bool> LevelFailed { get; set; } = () => false;

    /// <summary>Death runs no failure menu; the game wires its player's death state.</summary>
    public Func<bool> PlayerDead { get; set; } = () => false;

    public Igi2InGameMenu()
    {
        // Starts with no screen (-1) and Idle so Open is accepted; Load resets the navigator again
        // once a manager task exists.
        Navigator.Reset(-1, MenuManagerState.Idle);
        // A window just leaving saves its own edits.
        Navigator.SaveRequested += (_, _) => ReadDataFromActiveWindow();
    }

    /// <summary>
    /// Set by Load; while it is null, Screen and Window return null, Open returns early and Sort
    /// ignores its call.
    /// </summary>
    public Igi2MenuManagerTask? Manager { get; private set; }

    /// <summary>MenuManager.__CurrentScreen: -1 until a screen GOes.</summary>
    public int CurrentScreenId => Navigator.CurrentScreen;

    public Igi2MenuScreenTask? CurrentScreen { get; private set; }

    /// <summary>MenuManager.__PopupScreen: -1 while no popup is open.</summary>
    public int PopupScreenId => Navigator.PopupActive ? Navigator.PopupScreen : -1;

    public MenuWindowTask? PopupScreen { get; private set; }

    /// <summary>MenuManager.__Status; the effective state the script reads.</summary>
    public Igi2MenuStatus Status => (Igi2MenuStatus)MenuManagerDialect.Igi2.ValueOf(Navigator.State);

    /// <summary>MenuManager.__NextStatus; the return state being faded out.</summary>
    public Igi2MenuStatus NextStatus => (Igi2MenuStatus)MenuManagerDialect.Igi2.ValueOf(Navigator.ReturnState);

    /// <summary>MenuManager.__Stack, earliest first.</summary>
    public IReadOnlyCollection<int> Stack => [..
        Enumerable.Reverse(Navigator.SavedScreens)];

    /// <summary>MenuManager.__Language.</summary>
    public int Language { get; private set; }

    /// <summary>
    /// Of the five statuses, open means Active, Disabled or Inactive.
    /// </summary>
    public bool IsOpen => Status is not (Igi2MenuStatus.Idle or Igi2MenuStatus.Enabled);

    /// <summary>One-shot event for the level run to consume after a tick.</summary>
    public Igi2MenuRequest Request { get; private set; }

    /// <summary>Called with the pause state as a screen opens or closes; the game wires its player control.</summary>
    public Action<bool>? SetPaused { get; set; }

    /// <summary>The window whose script is collecting its items; GUI calls need one.</summary>
    public object? Active => _active;

    /// <summary>Registers the MenuManager_* natives the ingame menu script calls.</summary>
    public void Register(
        NativeRegistry natives,
        Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Local helper that binds a native name to a script function with its argument count
        // through Igi2ScriptCall.
        void Toward(string name, Igi2ScriptFunction function, int arguments) =>
            Igi2ScriptCall.Register(natives, functions, name, function, arguments);

        Toward("MenuManager_RequestScreen", c =>
        {
            // The second argument is a flag: any non-zero value counts as true.
            Run(() => Navigator.Request(c.GetInt32(0), c.GetInt32(1) != 0));
            return QvmValue.Zero;
        }, 2);
        Toward("MenuManager_LeaveMenus", c =>
        {
            // The script passes a status number, which the IGI 2 dialect turns into a navigator
            // state; the level's failure state is read at the moment of the call.
            Run(() => Navigator.Leave(
                c.GetInt32(0), MenuManagerDialect.Igi2.StateOf(c.GetInt32(1)), c.GetInt32(2) != 0, LevelFailed()));
            return QvmValue.Zero;
        }, 3);
        // The method group goes through Run, which supplies the Zero result the native must
        // return.
        Toward("MenuManager_ClearStack", _ => Run(Navigator.ClearStack), 1);
        Toward("MenuManager_SetLanguage", c =>
        {
            Run(() =>
            {
                // The language value is kept only on this object; the navigator call takes no
                // argument.
                Language = c.GetInt32(0);
                Navigator.SetLanguage();
            });
            return QvmValue.Zero;
        }, 1);
        Toward("MenuManager_PushScreen", c => { Run(() => Navigator.Push(c.GetInt32(0))); return QvmValue.Zero; }, 1);
        Toward("MenuManager_PopScreen", c => { Run(() => Navigator.Pop(c.GetInt32(0) != 0)); return QvmValue.Zero; }, 1);
        Toward("MenuManager_ForceUpdateWindow", c => { Run(() => ForceUpdateWindow(c.GetInt32(0))); return QvmValue.Zero; }, 1);
        Toward("MenuManager_ActivatePopupScreen", c => { Run(() => Navigator.ActivatePopup(c.GetInt32(0))); return QvmValue.Zero; }, 1);
        Toward("MenuManager_DeactivatePopuScreen", _ => Run(Navigator.DeactivatePopup), 0);

        // Each script-visible constant is the dialect's number for that navigator state, the same
        // mapping Status and NextStatus use.
        foreach ((string name, MenuManagerState state) in new (string, MenuManagerState)[]
        {
            ("MENUMANAGER_IDLE", MenuManagerState.Idle),
            ("MENUMANAGER_QUIT", MenuManagerState.Quit),
            ("MENUMANAGER_QUITTOMAINMENU", MenuManagerState.QuitToMainMenu),
            ("MENUMANAGER_RESTARTLEVEL", MenuManagerState.RestartLevel),
            ("MENUMANAGER_STARTGAME", MenuManagerState.StartGame),
            ("MENUMANAGER_JOINGAME", MenuManagerState.JoinGame),
        })
        {
            natives.RegisterConstant(name, MenuManagerDialect.Igi2.ValueOf(state));
        }

        Toward("LevelFlow_LevelFailed", _ => QvmValue.FromInt32(LevelFailed() ? 1 : 0), 0);
        Toward("ColumnView_Sort", Sort, 3);
        // The two conversions scale in opposite directions: offset 43 gives 43 × 0.0232558… ≈ 1.0,
        // and float 0.5 gives (int)(0.5 × 43 + 0.5) = (int)22.0 = 22, the + 0.5 rounding positive
        // values to the nearest offset.
        Toward("ControlsMenu_ConvertFloatFromOffset", c =>
            QvmValue.FromDouble(c.GetInt32(0) * 0.023255813866853714), 1);
        Toward("ControlsMenu_ConvertOffsetFromFloat", c =>
            QvmValue.FromInt32((int)(c.GetSingle(0) * 43d + 0.5)), 1);
    }

    public bool Load(GameTask container, ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Fails before anything runs if the script resource can't be loaded or Task_New isn't
        // registered.
        if (!resources.TryLoad(Script, out _) || !natives.TryResolve("Task_New", out QvmSymbol symbol))
        {
            return false;
        }

        // Task_New's context points at the container only while the script runs; finally restores
        // the earlier context even if the script throws.
        object? previous = symbol.Context;
        natives.SetSymbolContext("Task_New", container);
        try
        {
            Igi2SessionScript.Run(resources, natives, Script);
        }
        finally
        {
            natives.SetSymbolContext("Task_New", previous);
        }

        // The first manager task under the container becomes Manager; the loop then gives every
        // manager, list, scroll list, picture and input box task a reference back to this menu.
        Manager = container.Descendants().OfType<Igi2MenuManagerTask>().FirstOrDefault();
        foreach (GameTask task in container.Descendants())
        {
            switch (task)
            {
                case Igi2MenuManagerTask manager:
                    manager.Menu = this;
                    break;
                case Igi2ListBoxTask list:
                    list.Menu = this;
                    break;
                case Igi2ScrollListBoxTask scroll:
                    scroll.Menu = this;
                    break;
                case Igi2PictureBoxTask picture:
                    picture.Menu = this;
                    break;
                case Igi2InputBoxTask input:
                    input.Menu = this;
                    break;
            }
        }

        // The navigator starts from the manager's own current screen, or -1 without a manager, and
        // request and screen references from any earlier load are dropped. The result is false
        // when no manager task was found, even though the script has already run.
        Navigator.Reset(Manager?.CurrentScreen ?? -1, MenuManagerState.Idle);
        Request = Igi2MenuRequest.None;
        PopupScreen = CurrentScreen = null;
        return Manager is not null;
    }

    /// <summary>
    /// Searches every descendant of Manager for the first screen with this id; a negative id or a
    /// missing manager gives null without a search.
    /// </summary>
    public Igi2MenuScreenTask? Screen(int id)
        => Manager is { } manager && id >= 0
            ? manager.Descendants().OfType<Igi2MenuScreenTask>().FirstOrDefault(s => s.Id == id)
            : null;

    /// <summary>
    /// Same search as Screen but over MenuWindowTask; popups and ForceUpdateWindow resolve through
    /// it.
    /// </summary>
    public MenuWindowTask? Window(int id)
        => Manager is { } manager && id >= 0
            ? manager.Descendants().OfType<MenuWindowTask>().FirstOrDefault(w => w.Id == id)
            : null;

    /// <summary>MenuManager_Open: from outside, on the game's pause key.</summary>
    public void Open(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Ignored unless the status is Idle, so a pause press while a menu is up does nothing
        // here.
        if (Manager is null || Status is not Igi2MenuStatus.Idle)
        {
            return;
        }

        // CurrentScreen is set again only by Run, from the navigator's ActivateScreen or
        // ReturnToScreen step.
        CurrentScreen = null;
        Navigator.Open(Manager.DefaultScreen(level));
        SetPaused?.Invoke(true);
    }

    /// <summary>The pause key forwards to the screen with focus, which runs its own data's PressEscape.</summary>
    public void PressEscape(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Escape is forwarded only in the Disabled and Inactive states; an open popup that is a
        // screen task takes the key ahead of the current screen.
        if (Status is Igi2MenuStatus.Disabled or Igi2MenuStatus.Inactive &&
            (PopupScreen as Igi2MenuScreenTask ?? CurrentScreen) is { } screen)
        {
            screen.PressEscape(level);
        }
    }

    /// <summary>The game's one-shot event, consumed or discarded after a tick.</summary>
    public Igi2MenuRequest TakeRequest()
    {
        // Reading clears the request, so each one reaches only one caller.
        Igi2MenuRequest request = Request;
        Request = Igi2MenuRequest.None;
        return request;
    }

    /// <summary>Runs a window's script with the window active; its action natives target whatever it adds.</summary>
    public void Collect(object? window, Action script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Saving and restoring the previous window lets Collect calls nest; finally puts it back
        // even when the script throws.
        object? previous = _active;
        _active = window;
        try
        {
            script();
        }
        finally
        {
            _active = previous;
        }
    }

    /// <summary>
    /// The item is dropped when no window is active or the active one isn't an item list;
    /// SetInputText and SetPictureColour behave the same with their box types.
    /// </summary>
    public void AddItem(Igi2MenuItem item)
    {
        (_active as IIgi2MenuItemList)?.Add(item);
    }

    public void SetInputText(string text)
    {
        if (_active is Igi2InputBoxTask box)
        {
            box.Data = text;
        }
    }

    public void SetPictureColour((float R, float G, float B, float A) colour)
    {
        if (_active is Igi2PictureBoxTask picture)
        {
            picture.Colour = colour;
        }
    }

    /// <summary>Runs the script's MenuManager_Run tick and applies its result.</summary>
    public void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Stored for ReadDataFromActiveWindow and ForceUpdateWindow, which events and natives call
        // without a level.
        Level = level;

        // The failure count runs only while Idle. With the level failed and the player alive, the
        // 151st such tick (count above 150) opens the menu and skips this tick's navigator step.
        // Idle ticks where the level isn't failed or the player is dead leave the count as it is.
        if (Navigator.State != MenuManagerState.Idle)
        {
            _failedTicks = 0;
        }
        else if (LevelFailed() && !PlayerDead())
        {
            if (++_failedTicks > FailedOpenTicks)
            {
                _failedTicks = 0;
                Open(level);
                return;
            }
        }

        MenuStep step = Navigator.Tick();
        switch (step)
        {
            // Both steps resolve CurrentScreen from the navigator's id, but only a fresh
            // activation calls InitData, so returning to a screen keeps its data.
            case MenuStep.ActivateScreen:
            case MenuStep.ReturnToScreen:
                CurrentScreen = Screen(Navigator.CurrentScreen);
                if (step == MenuStep.ActivateScreen)
                {
                    CurrentScreen?.InitData(level);
                }
                break;

            case MenuStep.ActivatePopup:
                // Popups are looked up as windows; InitData runs only when the window carries menu
                // data.
                PopupScreen = Window(Navigator.PopupScreen);
                (PopupScreen as IIgi2MenuData)?.InitData(level);
                break;

            // Each fade-out closes any popup; only a fade back to Idle also forgets the screen and
            // unpauses, pairing with SetPaused(true) in Open.
            case MenuStep.FadedOut:
                PopupScreen = null;
                if (Navigator.State == MenuManagerState.Idle)
                {
                    CurrentScreen = null;
                    SetPaused?.Invoke(false);
                }
                break;

            case MenuStep.Leave:
                // Maps the state the navigator left with to the game's request; any state without
                // its own arm becomes JoinGame.
                Request = Navigator.Left switch
                {
                    MenuManagerState.Quit => Igi2MenuRequest.Quit,
                    MenuManagerState.QuitToMainMenu => Igi2MenuRequest.QuitToMainMenu,
                    MenuManagerState.RestartLevel => Igi2MenuRequest.RestartLevel,
                    MenuManagerState.StartGame => Igi2MenuRequest.StartGame,
                    _ => Igi2MenuRequest.JoinGame,
                };
                break;
        }
    }

    private Igi2LevelRun? Level { get; set; }

    /// <summary>
    /// Handler for Navigator.SaveRequested. It does nothing before the first Run stores a level,
    /// and only the current screen, not a popup, gets ChangeData.
    /// </summary>
    private void ReadDataFromActiveWindow()
    {
        if (Level is { } level)
        {
            CurrentScreen?.ChangeData(level);
        }
    }

    private void ForceUpdateWindow(int id)
    {
        // Re-runs InitData on the window with that id; nothing happens before a level is stored,
        // for an unknown id, or for a window without menu data.
        if (Manager is not null && Level is { } level && Window(id) is IIgi2MenuData data)
        {
            data.InitData(level);
        }
    }

    private QvmValue Sort(Igi2ScriptCall call)
    {
        // Arguments are the view id, the column, then a non-zero flag. A call with another
        // argument count, or with an id that matches no column view, is ignored, and Zero is
        // returned either way.
        if (call.Count == 3 &&
            Manager?.Descendants().OfType<Igi2ColumnViewTask>().FirstOrDefault(v => v.Id == call.GetInt32(0)) is { } view)
        {
            view.Sort(call.GetInt32(1), call.GetInt32(2) != 0);
        }

        return QvmValue.Zero;
    }

    /// <summary>
    /// Lets void navigator calls serve as natives: it runs the action and always returns Zero.
    /// </summary>
    internal static QvmValue Run(Action action)
    {
        action();
        return QvmValue.Zero;
    }
}
