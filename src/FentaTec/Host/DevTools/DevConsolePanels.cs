using FentaTec.Core.Configuration;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>The console's floating windows and their contents, and the shared model the prompt writes into. Built once by <see cref="DevConsoleHost"/>; the frame path works against what it holds.</summary>
internal sealed class DevConsolePanels
{
    /// <summary>Panel keys, the stable handle a layout file records. Renaming one breaks saved layouts, so they are the same on every screen.</summary>
    public const string ConsolePanel = "console";
    public const string CVarPanel = "cvars";
    public const string WatchPanel = "watch";
    public const string PalettePanel = "palette";
    /// <summary>
    /// The inspector is stored as "world", not "inspector". This string is what saved layouts
    /// contain.
    /// </summary>
    public const string InspectorPanel = "world";

    /// <summary>Every panel key the console knows.</summary>
    public static readonly string[] KnownPanels = [ConsolePanel, CVarPanel, WatchPanel, InspectorPanel, PalettePanel];

    /// <summary>
    /// The model and editor are shared with other parts of the console, not owned here. The pointer
    /// and the prompt act on the same instances.
    /// </summary>
    private readonly ConsoleModel _model;
    private readonly PromptEditor _editor;

    public DevConsolePanels(ConsoleModel model, PromptEditor editor, ConsoleWatchList watch)
    {
        _model = model;
        _editor = editor;
        WatchList = watch;
    }

    /// <summary>The console model shared by every window.</summary>
    public ConsoleModel Model => _model;

    /// <summary>Pinned names, reachable here so the panel commands and the watch body can reach the same list.</summary>
    public ConsoleWatchList WatchList { get; }

    /// <summary>Every window by panel key, the handle the layout file records against: renaming one breaks saved layouts, so the keys are the same on every screen.</summary>
    public Dictionary<string, UiWindow> Windows { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Panels to show once the windows exist, by key.</summary>
    public HashSet<string> PendingOpen { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The watch panel grows with what it holds until someone drags it.</summary>
    public bool WatchAutoHeight { get; set; } = true;

    /// <summary>Entity to select once the inspector exists: world_select can run before or after the console is opened - a bind may pick an entity at startup - so this survives until Build hands it over.</summary>
    public int? PendingSelection { get; set; }

    /// <summary>The game's inspector, once one is attached. Host builds the console before the game has loaded, so this is reachable rather than passed in.</summary>
    public IWorldInspector? World { get; set; }

    /// <summary>The theme the console is being drawn with: everything it needs at build and frame time.</summary>
    public DevConsoleTheme? Theme { get; private set; }

    /// <summary>The window layer, once built.</summary>
    public WindowLayer? Layer { get; private set; }

    /// <summary>Whether a saved layout has been applied.</summary>
    public bool LayoutRestored { get; set; }

    /// <summary>Whether the console's find field has the keyboard.</summary>
    public bool FindFocused { get; set; }

    /// <summary>Console panel: the REPL and one line of context.</summary>
    public UiWindow? ConsoleWindow { get; private set; }

    /// <summary>CVar browser panel.</summary>
    public UiWindow? CVarWindow { get; private set; }

    /// <summary>Watch panel: pinned variables with live values.</summary>
    public UiWindow? WatchWindow { get; private set; }

    /// <summary>Command palette: every command and variable, fuzzy-filtered.</summary>
    public UiWindow? PaletteWindow { get; private set; }

    /// <summary>World inspector panel.</summary>
    public UiWindow? InspectorWindow { get; private set; }

    public ConsoleBody? Body { get; private set; }
    public CVarBrowserBody? CVars { get; private set; }
    public WatchBody? Watch { get; private set; }
    public CommandPaletteBody? Palette { get; private set; }
    public InspectorBody? Inspector { get; private set; }

    /// <summary>The window the pointer last engaged, taken from the layer rather than owned here: the layer already knows, and a second copy of the same answer is one that drifts.</summary>
    public UiWindow? Focused => Layer?.Focused;

    /// <summary>How many log lines fit in the console panel, or 20 before the body exists.</summary>
    public int VisibleLines => Body?.VisibleLines ?? 20;

    /// <summary>Is this one of the console's own windows?</summary>
    public static bool IsPanelName(string name)
        => Array.Exists(KnownPanels, panel => panel.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Builds the console's panels once the surfaces and theme exist, each registered under its key so a layout can be applied by name.</summary>
    public void Build(ConsoleSystem console, DevConsoleTheme theme, UiSurfaces surfaces, WindowLayer layer)
    {
        Theme = theme;
        Layer = layer;

        Body = new ConsoleBody(_model, theme) { Surfaces = surfaces };
        // Every panel is built through Panel, which needs Theme and Layer already assigned, so
        // those two must be set first. The frame given here is only the default until a saved
        // layout is applied.
        ConsoleWindow = Panel(ConsolePanel, "Console", new UiRect(40f, 40f, 1180f, 600f), Body, new UiVec2(420f, 200f), surfaces);

        CVars = new CVarBrowserBody(console.Variables, theme) { Surfaces = surfaces, Console = console };
        CVarWindow = Panel(CVarPanel, "Variables", new UiRect(1240f, 40f, 620f, 720f), CVars, new UiVec2(460f, 240f), surfaces);
        // Only the console panel starts open. Every other panel starts closed, and a saved layout
        // or a pinned CVar opens it later.
        CVarWindow.IsOpen = false;

        Watch = new WatchBody(WatchList, console.Variables, theme);
        WatchWindow = Panel(WatchPanel, "Watch", new UiRect(40f, 660f, 420f, 150f), Watch, new UiVec2(240f, 90f), surfaces);
        WatchWindow.IsOpen = false;

        Inspector = new InspectorBody(theme) { Surfaces = surfaces };
        InspectorWindow = Panel(InspectorPanel, "World", new UiRect(1040f, 660f, 640f, 340f), Inspector, new UiVec2(380f, 180f), surfaces);
        InspectorWindow.IsOpen = false;
        // World may still be null at this point. The inspector is attached to whatever is present
        // when Build runs.
        Inspector.Attach(World);
        if (PendingSelection is int pending)
        {
            // The pending value is cleared before it is handed over, so a selection is delivered
            // once only.
            PendingSelection = null;
            Inspector.SelectWhenListed(pending);
        }

        Palette = new CommandPaletteBody(console, theme) { Surfaces = surfaces };
        PaletteWindow = Panel(PalettePanel, "Command palette", new UiRect(520f, 180f, 900f, 460f), Palette, new UiVec2(420f, 200f), surfaces);
        PaletteWindow.IsOpen = false;
        // Searching is not sizing: a long command is the case the field exists for, and a window a single row tall loses the keyboard's selection off the bottom of it.
        PaletteWindow.IsResizable = false;
    }

    /// <summary>Opens a panel, both ways at once: shows the window and records the preference.</summary>
    public void ShowPinned(string key, BoolCVar pinned)
    {
        if (Windows.TryGetValue(key, out var window))
        {
            window.IsOpen = true;
            // The CVar is only set when the key names a built window. Before Build runs, or for an
            // unknown key, neither the window nor the preference changes.
            pinned.Value = true;
        }
    }

    /// <summary>Opens the command palette with an empty filter.</summary>
    public void OpenPalette()
    {
        // Before Build runs there is no palette, and the call does nothing.
        if (PaletteWindow is null || Palette is null)
        {
            return;
        }

        // The palette lives inside the console, so opening it also opens the console.
        _model.IsOpen = true;
        Palette.Reset();
        PaletteWindow.IsOpen = true;
        Layer?.Raise(PaletteWindow);
        _editor.ResetBlink();
    }

    /// <summary>Closes the palette and returns focus to the console panel.</summary>
    public void ClosePalette()
    {
        if (PaletteWindow is not null)
        {
            PaletteWindow.IsOpen = false;
        }

        if (ConsoleWindow is not null)
        {
            Layer?.Raise(ConsoleWindow);
        }
    }

    /// <summary>The escape convention: a panel that is not the console shuts into it rather than closing the lot. The prompt lives there, so this also puts the next keystrokes where they belong.</summary>
    public void CloseToConsole(UiWindow window)
    {
        window.IsOpen = false;
        if (ConsoleWindow is not null)
        {
            Layer?.Raise(ConsoleWindow);
        }
    }

    /// <summary>Runs the palette's keyboard-selected entry: a command submits (and closes), a variable closes into its runner.</summary>
    public void RunPaletteSelection()
    {
        if (Palette?.Selected is not { } suggestion)
        {
            return;
        }

        // The palette is closed before the model changes, so Submit runs with the console panel
        // raised.
        ClosePalette();

        if (suggestion.Kind is ConsoleSuggestionKind.Variable)
        {
            // A trailing space moves the prompt straight to the arguments.
            _model.SetInput(suggestion.Text + " ");
        }
        else
        {
            _model.SetInput(suggestion.Text);
            _model.Submit();
        }

        _editor.ResetBlink();
    }

    private UiWindow Panel(string key, string title, UiRect frame, UiElement content, UiVec2 minSize, UiSurfaces surfaces)
    {
        var window = new UiWindow(Theme!.Ui, title) { Frame = frame, MinSize = minSize, Surfaces = surfaces, Content = content };
        // The key is captured rather than the window, so closing a panel goes through the same
        // key-based path the commands use.
        window.CloseRequested += (_, _) => ClosePanel(key);
        Layer!.Add(window);
        // Building a second time with the same key replaces the dictionary entry. The earlier
        // window stays in the layer.
        Windows[key] = window;
        return window;
    }

    private void ClosePanel(string key)
    {
        if (key.Equals(ConsolePanel, StringComparison.OrdinalIgnoreCase))
        {
            // Closing the console panel closes the whole console and leaves the window's own open
            // flag as it was, so the panel returns where it was on the next open.
            _model.IsOpen = false;
            return;
        }

        if (Windows.TryGetValue(key, out var window))
        {
            window.IsOpen = false;
        }

        // The watch panel's close button is the documented way out of it, and con_watch_visible is the CVar that says it is showing: were these two things to drift, a console reopened after the panel was closed would bring it back.
        if (key.Equals(WatchPanel, StringComparison.OrdinalIgnoreCase))
        {
            DevConsoleCVars.WatchVisible.Value = false;
        }
    }
}
