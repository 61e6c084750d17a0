/*
 * Drives the menus on every update. The navigator's Tick result decides whether to enter a screen,
 * re-enter one without reloading its data, re-prepare after a language change, open a popup or
 * leave the menus. After that, pointer, key and typed input go to the current screen or popup.
 * Initialize must run first; until it binds the system and host, updates only reach the base class
 * and script evaluation does nothing. Scripts share one evaluator, whose context Self is set for
 * each call and cleared afterwards. Native calls the scripts cannot resolve try the configuration
 * first, then ExternalNatives, and otherwise give zero.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// The menu manager: screen transitions, the head of the subtree the engine
/// renders, and the object scripts read their state from.
/// </summary>
public partial class MenuManagerTask : MenuWindowTask, IMenuManager
{
    private readonly MenuPointer _pointer = new();
    /// <summary>
    /// Records native names that have already been warned about, so each missing name is logged
    /// only once.
    /// </summary>
    private readonly HashSet<string> _unknownNatives = new(StringComparer.Ordinal);
    private IMenuHost? _host;
    private MenuSystem? _system;
    private ScriptExpressionEvaluator? _evaluator;
    private MenuScreenTask? _current;
    private DialogWindowTask? _popup;
    private IMenuConfiguration? _configuration;
    private IFentaTecLogger _logger = NullLogger.Instance;
    public const string MoveSoundName = "menu_high";
    public const string ChooseSoundName = "menu_sel";

    [ScriptParam(ScriptParamType.EnumInt32, "Current menuscreen")]
    public int CurrentMenuScreen { get; set; }

    public MenuNavigator Navigator { get; } = new();

    public MenuScriptContext? ScriptContext { get; private set; }

    public MenuSelection Selection { get; } = new();

    public MenuPointer Pointer => _pointer;

    public BackgroundFxTask BackgroundFx { get; } = new();

    public MenuScreenTask? CurrentScreen => _current;

    public DialogWindowTask? CurrentPopup => _popup;

    internal IMenuHost? Host => _host;

    /// <summary>
    /// Reads both host drain sequences to the end and throws every item away. Does nothing before
    /// Initialize.
    /// </summary>
    internal void FlushInput()
    {
        if (_host is null)
        {
            return;
        }

        foreach (var _ in _host.DrainEvents())
        {
        }

        foreach (var _ in _host.DrainTypedText())
        {
        }
    }
    [ScriptParam(ScriptParamType.VarString, "Resource path")]
    public string ResourcePath { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "isOwnDisplay")]
    public bool IsOwnDisplay { get; set; }

    /// <summary>
    /// An open popup takes precedence over the screen for hit testing and for forwarding updates.
    /// </summary>
    private MenuWindowTask? Shown => _popup ?? (MenuWindowTask?)_current;

    /// <summary>
    /// Binds the system, the host, and the navigator before the first step.
    /// </summary>
    public void Initialize(MenuSystem system, IMenuHost host, IFentaTecLogger? logger = null,
        ScriptVarRegistry? variables = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(host);
        _system = system;
        _host = host;
        _logger = logger ?? NullLogger.Instance;
        // Fallback is set here only when a configuration was assigned before Initialize; after
        // that, the Configuration setter keeps it up to date.
        ScriptContext = new MenuScriptContext(Navigator, _logger)
        {
            Variables = variables ?? system.Variables,
            Fallback = _configuration is null ? null : Invoke,
            UpdateWindow = ForceUpdateWindow
        };
        _evaluator = new(ScriptContext);
        // Every selection move plays the move sound through the host.
        Selection.Moved += (_, _) => _host?.PlaySound(MoveSoundName);
        Navigator.SaveRequested += (_, _) => _current?.SaveData();
        // The navigator starts at CurrentMenuScreen, and that screen is entered with its data
        // loaded. An id with no matching screen leaves _current null, so Step returns early until
        // a later transition enters a screen.
        Navigator.Start(CurrentMenuScreen);
        EnterScreen(system.FindScreen(CurrentMenuScreen));
    }

    /// <inheritdoc/>
    protected override void OnUpdate()
    {
        BackgroundFx.Receive(TaskMessage.Update);
        if (_host is null || _system is null)
        {
            base.OnUpdate();
            return;
        }

        // State is read before Step runs. The shown window is sent an update only if the manager
        // was Active or Inactive at the start of this update. Shown itself is read after Step, so
        // it reflects any popup Step opened or closed.
        var wasActive = Navigator.State is MenuManagerState.Active
            or MenuManagerState.Inactive;
        Step();
        if (wasActive && Shown is { } shown)
        {
            Tree!.Send(shown, TaskMessage.Update);
        }
    }

    private void Step()
    {
        if (_host is null || _system is null)
        {
            return;
        }

        // Tick is called once per update, and the step it returns chooses at most one transition.
        switch (Navigator.Tick())
        {
            case var step when step == MenuStep.ActivateScreen:
                EnterScreen(_system.FindScreen(Navigator.CurrentScreen));
                break;
            case var step when step == MenuStep.ReturnToScreen:
                // Re-entering a screen skips OnInitData and LoadData, so the screen keeps the data
                // it already holds.
                EnterScreen(_system.FindScreen(Navigator.CurrentScreen), takeData: false);
                break;
            // After a language change the layout is prepared and arranged again, but the selection
            // is not rebuilt.
            case var step when step == MenuStep.ChangeLanguage:
                if (_current is not null)
                {
                    _current.PrepareSubtree();
                    _host.PrepareWindow(_current);
                    _current.Arrange();
                }

                break;
            case var step when step == MenuStep.ActivatePopup:
                // The popup loads its data before its subtree is prepared and arranged. The
                // selection is then rebuilt over the popup's items. If no popup matches the id,
                // nothing changes.
                var popup = _system.FindPopup(Navigator.PopupScreen);
                if (popup is not null)
                {
                    _popup = popup;
                    popup.LoadData();
                    popup.PrepareSubtree();
                    _host.PrepareWindow(popup);
                    popup.Arrange();
                    Selection.Rebuild(popup);
                    popup.HitTestSubtree(_pointer, opening: true);
                }

                break;
            case var step when step == MenuStep.Leave:
                // Left is read before CompleteLeave runs. The method returns at once, so no input
                // is handled after control passes to the host.
                var left = Navigator.Left;
                Navigator.CompleteLeave();
                _host.LeaveMenus(left);
                return;
        }

        // Once the navigator reports the popup as inactive, the popup is dropped and the screen is
        // prepared and arranged again with its selection rebuilt, because the popup had taken over
        // the selection.
        if (_popup is not null && !Navigator.PopupActive)
        {
            _popup = null;
            if (_current is not null)
            {
                _current.PrepareSubtree();
                _host.PrepareWindow(_current);
                _current.Arrange();
                Selection.Rebuild(_current);
            }
        }

        if (_current is null)
        {
            return;
        }

        UpdatePointer();
        // The pointer is tracked even while inactive or fading. Keys, typing and hover selection
        // are handled only while the manager is Active and the script context is enabled.
        if (Navigator.State != MenuManagerState.Active || ScriptContext?.IsEnabled != true)
        {
            return;
        }

        HandleKeys();
        HandleTyping();
        MoveSelectionToHover();
    }

    /// <inheritdoc/>
    protected override void OnRender()
    {
        // Drawing order is screen, then popup at the navigator's alpha, then the pointer (only
        // while Active), so each layer draws over the one before it.
        base.OnRender();
        if (_current is not null)
        {
            _host?.DrawScreen(_current);
        }

        if (_popup is not null)
        {
            _host?.DrawPopup(_popup, Navigator.PopupShownAlpha);
        }

        if (Navigator.State == MenuManagerState.Active)
        {
            _host?.DrawPointer(_pointer.X, _pointer.Y);
        }
    }

    /// <inheritdoc/>
    public void RunAction(string source, GameTask? self = null)
    {
        // A blank source, or a call made before Initialize, does nothing. The configuration's
        // Target becomes self when self is a window and null otherwise. Self is cleared in finally
        // even if parsing or evaluation throws. An evaluator error is logged as a warning together
        // with the source, not thrown.
        if (_evaluator is null || ScriptContext is null || ScriptExpressionParser.IsBlank(source))
        {
            return;
        }

        ScriptContext.Self = self;
        if (_configuration is not null)
        {
            _configuration.Target = self as MenuWindowTask;
        }

        try
        {
            _ = _evaluator.Evaluate(ScriptExpressionParser.Parse(source, ResolveConstant));
        }
        finally
        {
            ScriptContext.Self = null;
        }

        if (_evaluator.HasError)
        {
            _logger.Warning("Menu", $"{source}: {_evaluator.ErrorMessage}");
        }
    }

    public IMenuConfiguration? Configuration
    {
        get => _configuration;
        set
        {
            _configuration = value;
            if (ScriptContext is not null)
            {
                // Keeps the context's Fallback in step when the configuration is replaced after
                // Initialize; setting null leaves scripts with no fallback.
                ScriptContext.Fallback = value is null ? null : Invoke;
            }
        }
    }
    public Func<string, ScriptArguments, QvmValue?>? ExternalNatives { get; set; }

    /// <summary>
    /// Resolution order is configuration, then ExternalNatives, then zero with a one-time warning
    /// for each name. A null from ExternalNatives counts as not handled.
    /// </summary>
    private QvmValue Invoke(string name, ScriptArguments arguments)
    {
        if (_configuration is not null && _configuration.TryInvoke(name, arguments, out var result))
        {
            return result;
        }

        if (ExternalNatives?.Invoke(name, arguments) is { } external)
        {
            return external;
        }

        if (_unknownNatives.Add(name))
        {
            _logger.Warning("Menu", $"No native named '{name}'; it evaluates to zero.");
        }

        return QvmValue.Zero;
    }

    public void PlaySound(string name) => _host?.PlaySound(name);

    public double EvaluateReal(string source, GameTask? self = null)
    {
        // Works like RunAction but returns a number: 0 for a blank source or a call before
        // Initialize. When the evaluator reports an error, the value is still returned after the
        // warning is logged.
        if (_evaluator is null || ScriptContext is null || ScriptExpressionParser.IsBlank(source))
        {
            return 0;
        }

        ScriptContext.Self = self;
        if (_configuration is not null)
        {
            _configuration.Target = self as MenuWindowTask;
        }

        double value;
        try
        {
            value = _evaluator.EvaluateReal(ScriptExpressionParser.Parse(source, ResolveConstant));
        }
        finally
        {
            ScriptContext.Self = null;
        }

        if (_evaluator.HasError)
        {
            _logger.Warning("Menu", $"{source}: {_evaluator.ErrorMessage}");
        }

        return value;
    }

    /// <summary>
    /// Named constants the scripts refer to, resolved while parsing.
    /// </summary>
    public static int? ResolveConstant(string name)
    {
        // Text colour names are checked before the fixed names below, so a text colour with one of
        // those names would win. The MENUMANAGER numbers below are fixed and do not come from a
        // dialect.
        foreach (var (constant, tag) in MenuTaskTypes.TextColours)
        {
            if (string.Equals(constant, name, StringComparison.Ordinal))
            {
                return tag;
            }
        }

        return name switch
        {
            "TRUE" => 1,
            "FALSE" => 0,
            "MENUMANAGER_IDLE" => 9,
            "MENUMANAGER_QUIT" => 10,
            "MENUMANAGER_QUITTOMAINMENU" => 11,
            "MENUMANAGER_RESTARTLEVEL" => 12,
            "MENUMANAGER_STARTGAME" => 13,
            _ => null
        };
    }

    private void EnterScreen(MenuScreenTask? screen, bool takeData = true)
    {
        // A null screen leaves the current screen in place. After layout, the selection is rebuilt
        // and the pointer is hit-tested with opening set. Only when takeData is true does
        // OnInitData run, followed by LoadData.
        if (screen is null)
        {
            return;
        }

        _current = screen;
        screen.PrepareSubtree();
        _host?.PrepareWindow(screen);
        screen.Arrange();
        Selection.Rebuild(screen);
        screen.HitTestSubtree(_pointer, opening: true);
        if (!takeData)
        {
            return;
        }

        RunAction(screen.OnInitData!, screen);
        screen.LoadData();
    }

    private void ForceUpdateWindow(int id)
    {
        // Scripts reach this through the context's UpdateWindow with a window id, and ids that do
        // not belong to a menu window are ignored. A screen runs its OnInitData again before
        // reloading; any other window only reloads.
        if (Tree!.FromId(id) is not MenuWindowTask window)
        {
            return;
        }

        if (window is MenuScreenTask screen)
        {
            RunAction(screen.OnInitData!, screen);
        }

        window.LoadData();
    }

    private void HandleKeys()
    {
        // While an input box is editing, every queued event goes to the box, so navigation keys do
        // not move the selection.
        if (Selection.Selected is InputBoxTask editing && editing.IsEditing)
        {
            foreach (var value in _host!.DrainEvents())
            {
                editing.Edit(value);
            }
        }
        else
        {
            foreach (var raw in _host!.DrainEvents())
            {
                // Inside a popup flagged SwapKeys, each raw event is translated by
                // MenuSelection.SwapKeys before it is dispatched.
                var value = Navigator.PopupActive && SwapKeysWanted() ? MenuSelection.SwapKeys(raw) : raw;
                switch (value)
                {
                    case MenuInputEvent.Escape:
                        // Escape runs the screen's OnPressEscape script only when no popup is
                        // open.
                        if (_popup is null)
                        {
                            RunAction(_current!.OnPressEscape!, _current);
                        }

                        break;
                    case MenuInputEvent.Enter:
                        // Enter, Left and Right are not acted on here. Post stores them on the
                        // selected item as a pending command and drops them when nothing is
                        // selected.
                        Post(MenuWindowCommand.Choose);
                        break;
                    case MenuInputEvent.Left:
                        Post(MenuWindowCommand.Left);
                        break;
                    case MenuInputEvent.Right:
                        Post(MenuWindowCommand.Right);
                        break;
                    default:
                        Selection.Handle(value);
                        break;
                }
            }
        }
    }

    private void HandleTyping()
    {
        if (Selection.Selected is not InputBoxTask editing || !editing.IsEditing)
        {
            return;
        }

        foreach (var character in _host!.DrainTypedText())
        {
            editing.TypeCharacter(character);
        }
    }

    private void UpdatePointer()
    {
        // When the host reports no pointer, the previous pointer state stays as it was.
        if (!_host!.TryGetPointer(out var x, out var y, out var pressed))
        {
            return;
        }

        _pointer.Set(x, y, pressed);
        // While Inactive, the position still updates but the buttons are cleared, so hit tests see
        // no presses.
        if (Navigator.State == MenuManagerState.Inactive)
        {
            _pointer.ClearButtons();
        }

        Shown!.HitTestSubtree(_pointer);
    }

    private void MoveSelectionToHover()
    {
        // The first item, in selection order, whose HasEntered is set becomes selected; items
        // after it are not checked.
        foreach (var item in Selection.Items)
        {
            if (item.HasEntered)
            {
                Selection.SelectItem(item);
                return;
            }
        }
    }

    private void Post(MenuWindowCommand command)
    {
        if (Selection.Selected is { } selected)
        {
            selected.PendingCommand = command;
        }
    }

    /// <summary>
    /// Looks up the popup by the navigator's id for each event and gives false when no popup is
    /// found.
    /// </summary>
    private bool SwapKeysWanted() => _system?.FindPopup(Navigator.PopupScreen) is { SwapKeys: true };
}
