using System;
using System.IO;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.Presentation.Text;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>
/// Surface: the RHI-backed, reflow-only developer console. Owns the glyph font, console, CVar, palette, and
/// optional world windows; gathers input and renders one analytical UI frame. Every extent is a fraction
/// of the live viewport, scaled through the derived size hierarchy.
/// The console engine sits beneath in <see cref="ConsoleModel"/>.
/// </summary>
public sealed class DeveloperConsole : IDisposable
{
    /// <summary>
    /// Ready state is keyed on _panels.Theme rather than a flag, so Load, Draw and IsReady all
    /// agree on one test.
    /// </summary>
    private readonly IGraphicsDevice _device;
    private readonly ConsoleModel _model;
    private readonly IFentaTecLogger _logger;
    private readonly DevConsolePanels _panels;
    private readonly ContextMenu _menu = new();
    private readonly PromptEditor _editor = new();
    private readonly DevConsolePointer _pointer;
    private readonly Action _closePalette;
    private readonly Action _runPaletteSelection;
    private readonly Action _closeCVars;
    private readonly Action _closeInspector;
    private UiSurfaces? _surfaces;
    private SizedFontSet? _fonts;
    private bool _disposed;
    private int _viewportWidth = 1;
    private int _viewportHeight = 1;

    /// <summary>Creates an unloaded console over a device and its log.</summary>
    public DeveloperConsole(IGraphicsDevice device, ConsoleModel model, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(model);
        _device = device;
        _model = model;
        // A missing logger is replaced by the null logger, so the load failure path can always log
        // without a null check.
        _logger = logger ?? NullLogger.Instance;
        Watch = new ConsoleWatchList();
        _panels = new DevConsolePanels(model, _editor, Watch);
        _pointer = new DevConsolePointer(_panels, _editor, _menu);
        // The close and run delegates are cached once here, so per-frame key handling passes the
        // same instances instead of allocating new ones.
        _closePalette = _panels.ClosePalette;
        _runPaletteSelection = _panels.RunPaletteSelection;
        _closeCVars = () => _panels.CloseToConsole(_panels.CVarWindow);
        _closeInspector = () => _panels.CloseToConsole(_panels.InspectorWindow);
    }

    /// <summary>The console-owned pinned variable list. Session state (watch arranges live variables).</summary>
    public ConsoleWatchList Watch { get; }

    /// <summary>Attaches a world to the entity inspector; a headless host simply leaves it unattached.</summary>
    public void AttachWorld(IWorldInspector world)
    {
        _panels.World = world;
        // The world is stored on the panels before the inspector exists. The null-conditional call
        // only reaches an inspector that is already built, and otherwise the stored world is used
        // when the panels are built.
        _panels.Inspector?.Attach(world);
    }

    /// <summary>True once <see cref="Load"/> has built the scalable resource-backed surface tree.</summary>
    public bool IsReady => _panels.Theme is not null;

    /// <summary>Optional host clipboard access for editable panels. Absent access deliberately returns empty text.</summary>
    public Func<string>? ReadClipboard
    {
        get => _editor.ReadClipboard;
        set => _editor.ReadClipboard = value;
    }

    /// <summary>Optional host clipboard write access for editable panels.</summary>
    public Action<string>? WriteClipboard
    {
        get => _editor.WriteClipboard;
        set => _editor.WriteClipboard = value;
    }

    /// <summary>True while the console is open: gameplay input gates while the console occludes it.</summary>
    public bool WantsPointer => _model.IsOpen;

    /// <summary>True when the watch list owns bottom-left space even while the console panel is closed.</summary>
    public static bool HasVisibleOverlays => DevConsoleCVars.WatchVisible.Value;

    /// <summary>The entity the inspector has selected for the world marker, when one is open.</summary>
    public int? SelectedEntityId => _panels.InspectorWindow is { IsOpen: true }
        && _panels.Inspector?.Selected is { } entity
        ? entity.Id
        : null;

    /// <summary>The whole-row capacity the log currently fits, for scroll paging.</summary>
    public int VisibleLines => _panels.VisibleLines;

    /// <summary>Loads the resource font and surface and builds the layout tree. True on success.</summary>
    public bool Load(ConsoleSystem console)
    {
        ArgumentNullException.ThrowIfNull(console);
        // A second Load is a no-op that reports success, so resources are never created twice.
        if (_panels.Theme is not null)
            return true;
        try
        {
            _fonts = new SizedFontSet(_device, UiFontLibrary.Mono);
            _surfaces = RhiSurfaceExtensions.Create(_device);
            var theme = new DevConsoleTheme(_fonts, DevConsoleCVars.Palette.Value);
            var layer = new WindowLayer { SnapDistance = DevConsoleCVars.Snap.Value };
            _panels.Build(console, theme, _surfaces, layer);
            // Watch expressions are saved as one space-separated CVar, so a single expression
            // cannot contain a space. Empty pieces from repeated spaces are dropped.
            foreach (var expression in DevConsoleCVars.Watch.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Watch.Add(expression);
            // Windows asked to open before the tree existed are opened now. The queue is then
            // cleared, so each request applies only once.
            foreach (var key in _panels.PendingOpen)
                if (_panels.Windows.TryGetValue(key, out var window))
                    window.IsOpen = true;
            _panels.PendingOpen.Clear();
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            _logger.Warning("Console",
                $"The developer console could not load its font: {exception.Message}");
            return false;
        }
    }

    /// <summary>Advances and consumes one frame of pointer, keyboard, caret, and animated UI state.</summary>
    public bool Update(InputState input, float elapsedSeconds)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The caret blink and window animations advance even while the console is closed, so the
        // watch overlay keeps animating.
        _editor.AdvanceCaret(elapsedSeconds);
        _panels.Layer?.Update(elapsedSeconds);
        // Pointer and keyboard input are consumed only while the console is open. The return value
        // tells the host whether input was taken.
        if (!_model.IsOpen)
            return false;
        _pointer.Update(input, new UiVec2(_viewportWidth, _viewportHeight));
        HandleKeys(input.Keyboard, elapsedSeconds);
        return true;
    }

    /// <summary>Builds the analytical layout from the live viewport and draws it.</summary>
    public void Draw(SpriteBatch batch, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (_panels.Theme is not { } theme || _panels.Layer is not { } layer)
            return;
        var context = BuildContext(screenWidth, screenHeight);
        // The theme is resized before chrome, layout restore and Measure, so every window sees
        // this frame's metrics.
        theme.Resize(context.Px(DevConsoleCVars.FontSize.Value), context.Scale);
        ApplyChrome();
        // The saved layout is restored after chrome and before SyncViewport. Frames are placed
        // against the current viewport first, and only then is the recorded viewport updated.
        RestoreLayoutOnce(context);
        SyncViewport(context);
        SyncPanels();
        var painter = batch.Create(context, backdrop: null);
        painter.PushOpacity(DevConsoleCVars.Opacity.Value);
        // Measure must run before Arrange, and both run before Draw. The selection marker, menu
        // and pointer are drawn afterwards so they sit above every window.
        layer.Measure(context, context.Viewport);
        layer.Arrange(new UiRect(0f, 0f, context.Viewport.X, context.Viewport.Y));
        layer.Draw(painter);
        SelectionMarkerRenderer.DrawSelectionMarker(painter, context.Viewport, _panels.Theme, _panels.Inspector, _panels.InspectorWindow);
        _menu.Draw(painter, theme, context.Viewport);
        SelectionMarkerRenderer.DrawPointer(painter, _panels.Theme, _pointer.Position);
    }

    /// <summary>Serializes the panel arrangement and watch expressions back to the live CVars.</summary>
    public void SaveLayout()
    {
        // With no windows built, the saved layout CVar is left untouched. This stops an unloaded
        // console from erasing a stored arrangement.
        if (_panels.Windows.Count > 0)
            DevConsoleCVars.Layout.Value = DevConsoleLayout.Render(_panels.Windows);
        DevConsoleCVars.Watch.Value = Watch.Render();
    }

    /// <summary>Releases the family's per-size GPU faces and surfaces.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before releasing, so a repeat Dispose never disposes the surfaces or
        // fonts twice.
        _disposed = true;
        _surfaces?.Dispose();
        _fonts?.Dispose();
    }

    /// <summary>Registers the console-owned tools as console commands.</summary>
    public void RegisterCommands(ConsoleSystem console)
    {
        ArgumentNullException.ThrowIfNull(console);
        new DevConsoleCommands(_panels, _editor).Register(console);
    }

    private static LayoutContext BuildContext(int width, int height)
    {
        // Both sides are floored at 1 so a minimized zero-size window never produces a zero
        // viewport or zero scale.
        var logicalWidth = MathF.Max(1f, width);
        var logicalHeight = MathF.Max(1f, height);
        // The auto scale multiplies the user CVar. A 2160-high screen gives an auto scale of 2,
        // and with a CVar of 1.25 the final scale is 2.5.
        var scale = AutoScale(logicalHeight) * DevConsoleCVars.Scale.Value;
        return new LayoutContext(logicalWidth, logicalHeight, new UiVec2(logicalWidth, logicalHeight), userScale: scale);
    }

    /// <summary>Auto display scale: the height over 1080, clamped between one and three.</summary>
    private static float AutoScale(float height)
    {
        // The scale is never below 1, so screens shorter than 1080 are not shrunk. A 720-high
        // window stays at 1.
        return Math.Clamp(height / 1080f, 1f, 3f);
    }

    /// <summary>Places the comfortable default arrangement once, after windows exist and before first Measure.</summary>
    private void RestoreLayoutOnce(LayoutContext context)
    {
        // Restoring is skipped until windows exist, so an early Draw does not consume the one-time
        // restore.
        if (_panels.LayoutRestored || _panels.Windows.Count == 0)
            return;
        _panels.LayoutRestored = true;
        var saved = DevConsoleLayout.Parse(DevConsoleCVars.Layout.Value);
        foreach (var (key, window) in _panels.Windows)
            if (saved.TryGetValue(key, out var placement))
                DevConsoleLayout.Apply(window, in placement, context.Viewport);
            else
                DefaultPlacement(key, window, context.Viewport);
    }

    /// <summary>The viewport-relative default frame per window: first run and the layout reset agree.</summary>
    private static void DefaultPlacement(string key, UiWindow window, UiVec2 viewport)
    {
        var width = viewport.X;
        var height = viewport.Y;
        // This is a fixed 24px inset, not the theme gutter, so the default frames do not change
        // with scale.
        var gutter = 24f;
        window.Frame = key switch
        {
            "console" => new UiRect(gutter, gutter, width * 0.72f - gutter, height * 0.58f - gutter),
            "cvars" => new UiRect(width * 0.73f, gutter, width * 0.27f - gutter, height * 0.72f),
            "watch" => new UiRect(gutter, height * 0.62f, width * 0.28f, height * 0.12f),
            "world" => new UiRect(width * 0.32f, height * 0.62f, width * 0.40f, height * 0.34f),
            "palette" => new UiRect(width * 0.22f, height * 0.16f, width * 0.56f, height * 0.5f),
            _ => window.Frame
        };
        // The window is clamped after placement, so a tiny viewport cannot leave a default frame
        // off-screen.
        window.ClampIntoView(viewport);
    }

    /// <summary>Re-clamps every saved frame after a viewport resize, and keeps pointer clamping live.</summary>
    private void SyncViewport(LayoutContext context)
    {
        // Sizes are compared as whole pixels, so sub-pixel jitter does not re-clamp every window
        // each frame.
        if ((int)context.Viewport.X == _viewportWidth && (int)context.Viewport.Y == _viewportHeight)
            return;
        _viewportWidth = (int)context.Viewport.X;
        _viewportHeight = (int)context.Viewport.Y;
        _panels.Layer?.ClampAll(context.Viewport);
    }

    /// <summary>Mirrors the simulation's open state onto the panel windows and pushes the caret blink.</summary>
    private void SyncPanels()
    {
        var open = _model.IsOpen;
        if (_panels.ConsoleWindow is { } console) console.IsOpen = open;
        // Closing the console closes every tool window. The watch window alone follows its
        // visibility CVar, so it can stay as an overlay.
        if (!open)
        {
            if (_panels.CVarWindow is { } cvars) cvars.IsOpen = false;
            if (_panels.PaletteWindow is { } palette) palette.IsOpen = false;
            if (_panels.InspectorWindow is { } inspector) inspector.IsOpen = false;
            if (_panels.WatchWindow is { } watch) watch.IsOpen = DevConsoleCVars.WatchVisible.Value;
        }
        if (_panels.WatchAutoHeight && _panels.Watch is { } watchPanel
            && _panels.WatchWindow is { IsOpen: true } watchWindow)
        {
            var wanted = MathF.Round(watchWindow.TitleHeight + watchPanel.PreferredHeight);
            // The 0.5 tolerance stops the frame from being rewritten every frame due to rounding.
            // The height never drops below the window's minimum.
            if (MathF.Abs(watchWindow.Frame.Height - wanted) > 0.5f)
                watchWindow.Frame = new UiRect(watchWindow.Frame.X, watchWindow.Frame.Y, watchWindow.Frame.Width,
                    MathF.Max(watchWindow.MinSize.Y, wanted));
        }
        var caret = _editor.CaretVisible;
        // The log caret blinks only when the console window has focus. The CVar and palette carets
        // follow the blink regardless of focus.
        if (_panels.Body is not null) _panels.Body.CaretVisible = caret && _panels.Focused == _panels.ConsoleWindow;
        if (_panels.CVars is not null) _panels.CVars.CaretVisible = caret;
        if (_panels.Palette is not null) _panels.Palette.CaretVisible = caret;
    }

    /// <summary>Rebinds every window's chrome measures to the live metric-derived theme.</summary>
    private void ApplyChrome()
    {
        if (_panels.Theme is not { } theme)
            return;
        foreach (var window in _panels.Windows.Values)
        {
            window.TitleFont = theme.TitleFont;
            window.TitleTextSize = theme.TitleSize;
            window.TitleHeight = theme.TitleBarHeight;
            window.Gutter = theme.Gutter;
            window.CornerRadius = DevConsoleTheme.CornerRadius;
            window.GripSize = MathF.Max(5f, theme.Unit * 1.5f);
        }
    }

    // ----- input -----

    private void HandleKeys(KeyboardState keyboard, float elapsed)
    {
        var control = keyboard.IsDown(KeyCode.LeftControl) || keyboard.IsDown(KeyCode.RightControl);
        var shift = keyboard.IsDown(KeyCode.LeftShift) || keyboard.IsDown(KeyCode.RightShift);
        // Escape closes an open context menu first and goes no further, so it does not also close
        // the console.
        if (_menu.IsOpen && keyboard.WasPressed(KeyCode.Escape))
        {
            _menu.Close();
            return;
        }
        if (control && keyboard.WasPressed(KeyCode.P))
        {
            _panels.OpenPalette();
            return;
        }
        // An open palette takes all keys whether or not it has focus. The CVar and inspector
        // windows take keys only when focused.
        if (_panels.PaletteWindow is { IsOpen: true })
        {
            _panels.Palette!.HandleKeys(keyboard, elapsed, control, _editor, _closePalette, _runPaletteSelection);
            return;
        }
        if (_panels.CVarWindow is { IsOpen: true } && _panels.Focused == _panels.CVarWindow)
        {
            _panels.CVars!.HandleKeys(keyboard, elapsed, control, shift, _editor, _closeCVars);
            return;
        }
        if (_panels.InspectorWindow is { IsOpen: true } && _panels.Focused == _panels.InspectorWindow)
        {
            _panels.Inspector!.HandleKeys(keyboard, elapsed, control, shift, _editor, _closeInspector);
            return;
        }
        HandleConsoleKeys(keyboard, elapsed, control, shift);
    }

    private void HandleConsoleKeys(KeyboardState keyboard, float elapsed, bool control, bool shift)
    {
        if (keyboard.WasPressed(KeyCode.Escape))
        {
            _model.IsOpen = false;
            return;
        }
        // Clipboard shortcuts are tried before any other handling, so Ctrl+C and Ctrl+V never
        // reach the prompt editor as text.
        if (control && _editor.HandleClipboardKeys(_model, _panels.Body, keyboard))
        {
            _editor.ResetBlink();
            return;
        }
        // While the find field is focused it takes every key. Enter only leaves the field, and
        // each edit refilters the log at once.
        if (_panels.FindFocused && _panels.Body is { } body)
        {
            if (keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.KeypadEnter))
            {
                _panels.FindFocused = false;
                return;
            }
            if (_editor.EditText(body.FindEdit, keyboard, elapsed, control, shift))
                _model.Filter.Search = body.FindEdit.Text;
            return;
        }
        if (keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.KeypadEnter))
        {
            // Enter accepts the highlighted suggestion when one is selected. Otherwise it submits
            // the prompt.
            if (_model.SuggestionIndex >= 0)
                _model.AcceptSuggestion();
            else
                _model.Submit();
            _editor.ResetBlink();
            return;
        }
        if (keyboard.WasPressed(KeyCode.Tab))
        {
            _model.Complete();
            _editor.ResetBlink();
            return;
        }
        if (_editor.Up.Poll(keyboard, KeyCode.Up, elapsed))
        {
            // Up enters the suggestion list whenever suggestions exist, even with none selected.
            // Down moves through them only once one is selected, and otherwise steps history.
            if (_model.RichSuggestions.Count > 0) _model.MoveSuggestion(-1); else _model.HistoryPrevious();
            _editor.ResetBlink();
        }
        if (_editor.Down.Poll(keyboard, KeyCode.Down, elapsed))
        {
            if (_model.SuggestionIndex >= 0) _model.MoveSuggestion(1); else _model.HistoryNext();
            _editor.ResetBlink();
        }
        // A page scrolls two lines fewer than the visible rows, keeping context across pages, and
        // is never less than one. With 20 visible lines, a page is 18.
        var page = Math.Max(1, VisibleLines - 2);
        if (_editor.PageUp.Poll(keyboard, KeyCode.PageUp, elapsed)) _model.Scroll(page, VisibleLines);
        if (_editor.PageDown.Poll(keyboard, KeyCode.PageDown, elapsed)) _model.Scroll(-page, VisibleLines);
        if (_editor.EditPrompt(_model, keyboard, elapsed, control, shift))
            _editor.ResetBlink();
    }
}
