using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Player;
using FentaTec.Input;
using FentaTec.Rendering;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The assembled developer shell: the <see cref="ConsoleSystem"/>, the
/// presentation <see cref="DeveloperConsole"/>, and a log of every line
/// the engine wrote.
/// </summary>
public sealed class HostConsole : IDisposable
{
    private const string LogCategory = "Console";

    private readonly IFentaTecLogger _logger;
    private readonly FentaTec.Core.Diagnostics.ConsoleLineSink _logLines;
    private readonly Action<ConsoleLine> _writeLine;
    private readonly string _settingsPath;
    private FentaTec.Core.Diagnostics.LogRouter? _router;
    private readonly DeveloperConsole _view;
    private bool _disposed;

    /// <param name="logger">
    /// Null means no logging.
    /// </param>
    public HostConsole(IGraphicsDevice device, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _logger = logger ?? NullLogger.Instance;
        _logLines = new FentaTec.Core.Diagnostics.ConsoleLineSink(LogLevel.Information);
        _settingsPath = SettingsPaths.GetSettingsPath();

        System = new ConsoleSystem();
        Model = new ConsoleModel(System);
        // Kept as a field so DrainLog reuses the same delegate every frame.
        _writeLine = System.Write;
        _view = new DeveloperConsole(device, Model, _logger);

        // Stamp console lines with elapsed time before Write runs.
        System.Clock = static () => FentaTec.Core.Diagnostics.ConsoleLineSink.Elapsed;

        // If the settings path has no directory part, writable files fall back to the portable
        // directory.
        var writableDirectory = Path.GetDirectoryName(_settingsPath) ?? SettingsPaths.PortableDirectory;
        BuiltInConsoleCommands.Register(System, new DirectoryConsoleFileSystem(writableDirectory));
        GraphicsPresetCommands.Register(System);

        // Keep the console's cheat flag in step with the cheats variable.
        PlayerCheatCVars.CheatsEnabled.Changed += OnCheatsEnabledChanged;

        // Initial sync. The Changed handler runs only when the value changes later.
        System.CheatsEnabled = PlayerCheatCVars.CheatsEnabled.Value;
        // This is read on every check rather than copied, so the lock is seen as soon as co-op
        // takes or releases it.
        System.CheatsLocked = static () => PlayerCheatLock.IsHeld;

        RegisterShellCommands();

        _view.RegisterCommands(System);
    }

    /// <summary>Raised when the developer chooses "Quit game" from the pause menu.</summary>
    public event EventHandler? QuitRequested;

    /// <summary>The console's command registry and variable store.</summary>
    public ConsoleSystem System { get; }

    /// <summary>The console's state; tests drive the console through this without a window.</summary>
    public ConsoleModel Model { get; }

    /// <summary>The console's presentation.</summary>
    public DeveloperConsole View => _view;

    /// <summary>Whether the console currently owns the keyboard.</summary>
    public bool IsOpen => Model.IsOpen;

    /// <summary>Where its settings are read from and written to.</summary>
    public string SettingsPath => _settingsPath;

    /// <summary>
    /// Registers variables, applies saved settings and startup commands,
    /// and wires change logging.
    /// </summary>
    /// <param name="firstRunPreset">
    /// The preset applied when no saved settings file exists yet — a true
    /// first run. Distinct from <paramref name="lockedPreset"/>: this one
    /// may be changed afterwards, the locked one may not.
    /// </param>
    /// <param name="lockedPreset">
    /// When set, the build locks this preset outright: any saved preset is
    /// ignored and startup commands cannot change it.
    /// See <see cref="GraphicsPresetRegistry.Lock"/>.
    /// </param>
    public void Start(
        VirtualFileSystem fileSystem,
        IReadOnlyList<string>? startupCommands = null,
        bool useSavedSettings = true,
        GraphicsPreset firstRunPreset = GraphicsPreset.High,
        GraphicsPreset? lockedPreset = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);

        // Set first, because WantsDraw and SaveSettings read it and it must already hold before
        // any setting is loaded or written.
        IsolatedFromSavedSettings = !useSavedSettings;

        // The variables are registered before the lock, the settings file and the startup
        // commands, so that each of those can find the names it sets.
        FentaTec.Rendering.Generated.CVarRegistrations.RegisterAll();
        FentaTec.Game.Generated.CVarRegistrations.RegisterAll();
        FentaTec.Host.Generated.CVarRegistrations.RegisterAll();

        // Locked before anything else can move the preset, so a build that
        // forces one never has a window in which a saved preset or a startup
        // command could get in first.
        if (lockedPreset is { } locked)
        {
            _logger.Information(LogCategory, $"This build is locked to the {locked} graphics preset.");
            GraphicsPresetRegistry.Default.Lock(locked);
        }

        // Offline capture starts from defaults and MUST NOT read settings.cfg:
        // saved shell state (a debug or wireframe draw mode, the player's own
        // resolution and overlay choices) would otherwise survive.
        var loadedSettings = false;
        if (IsolatedFromSavedSettings)
        {
            _logger.Information(LogCategory, "Capture mode: starting from defaults; settings.cfg is neither read nor written.");
        }
        else if (SettingsFile.Load(System, _settingsPath))
        {
            loadedSettings = true;
            _logger.Information(LogCategory, $"Loaded settings from {_settingsPath}.");
        }

        // The first-run preset applies only on a true first run: no locked preset, not in capture
        // mode, and no settings file loaded. Capture mode keeps the registered defaults and gets
        // no preset at all.
        if (lockedPreset is null && !IsolatedFromSavedSettings && !loadedSettings)
        {
            _logger.Information(LogCategory, $"No saved settings found; using the {firstRunPreset} graphics preset.");
            GraphicsPresetRegistry.Default.Apply(firstRunPreset);
        }

        // Before every startup command: from here on a CVar that still
        // matches a preset reads as that preset, and one that has been
        // changed by hand reads as Custom.
        GraphicsPresetRegistry.Default.Detect();

        // These run after the lock, so they cannot move a locked preset. A null list means no
        // commands. They stay out of the history, so Up in the console recalls only what was
        // typed.
        foreach (var command in startupCommands ?? [])
        {
            System.Execute(command);
        }

        _logger.Information(
            LogCategory,
            $"Effective settings: r_smooth={FrameCVars.SmoothPresentation.Value}, " +
            $"r_hdr={FrameCVars.OffscreenScene.Value}, " +
            $"r_deferred={LightingCVars.Deferred.Value}, " +
            $"r_taa={ReconstructionCVars.TemporalFeedback.Value:0.###}, " +
            $"r_scale={ReconstructionCVars.RenderScale.Value:0.###}, " +
            $"r_motion_blur={PostCVars.MotionBlur.Value:0.###}.");

        // Wired after loading so a startup script or the saved settings do
        // not flood the log with one line per variable they set.
        System.Variables.AnyChanged += OnVariableChanged;
        GraphicsPresetRegistry.Default.PresetChanged += OnPresetChanged;

        // Start still succeeds without a font, and commands keep working.
        if (!_view.Load(System))
        {
            _logger.Warning(LogCategory, "The console has no font; it will accept commands but draw nothing.");
        }

        // The counts include everything registered above and by the view in the constructor.
        System.Write(
            $"FentaTec console. {System.Variables.Count} variable(s), {System.Commands.All.Count} command(s).");
        System.Write("Type 'help' for commands, 'cvarlist' for settings, or press Tab to complete.");
    }

    /// <summary>
    /// Starts streaming the engine's log into the console's scrollback,
    /// where <c>log_level</c> adjusts it at run time.
    /// </summary>
    public void AttachLog(FentaTec.Core.Diagnostics.LogRouter router)
    {
        ArgumentNullException.ThrowIfNull(router);
        // A second attach is ignored, and the first router stays the one that log_level acts on.
        if (_router is not null)
        {
            return;
        }

        _router = router;
        router.AddSink(_logLines);
        // This delivers at once any lines the sink already holds, instead of waiting for the next
        // Update.
        DrainLog();
    }

    /// <summary>
    /// Consumes the backtick, feeds keyboard and gamepad to the console,
    /// and reports whether a setting may have changed.
    /// </summary>
    /// <remarks>
    /// The backtick toggles unconditionally — including while focus is in
    /// the text box — so Quake's open/close binding always works. Toggling
    /// out swallows the paired Char event, which would otherwise type `` ` ``.
    /// </remarks>
    public bool Update(InputState input, float elapsedSeconds)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Drained every frame, open or not, so lines that arrived while the console was closed are
        // waiting when it opens.
        DrainLog();

        // Captured before the toggle. The rest of this frame acts on whether the console was open
        // when the frame began.
        var wasOpen = Model.IsOpen;
        // A toggle frame returns early. Neither the gamepad nor the view sees input that frame,
        // and the caller is told a setting may have changed, whether the console opened or closed.
        if (input.Keyboard.WasPressed(ToggleKey))
        {
            Model.IsOpen = !wasOpen;
            DrainCharacters(input.Keyboard);
            input.Captured = true;
            return true;
        }

        // The gamepad is read only if the console was open at the start of the frame. B or Back
        // closes it here, but the view still updates and input stays captured for the rest of this
        // frame.
        if (wasOpen)
        {
            HandleGamepad(input);
        }

        // The view sees the raw input; gameplay sees a captured one, so
        // typing into the console cannot also drive the game: the presses it
        // took are dropped, not kept for the binds or the editor once it closes.
        var settingsChanged = _view.Update(input, elapsedSeconds);
        if (wasOpen)
        {
            while (input.Keyboard.TryDequeuePress(out _)) { }
            input.Captured = true;
        }

        // While open, the result is always true, whatever the view reports.
        return settingsChanged || wasOpen;
    }

    /// <summary>
    /// Draws the console's view.
    /// </summary>
    public void Draw(SpriteBatch batch, int screenWidth, int screenHeight, float scale = 1f)
    {
        _view.Draw(batch, screenWidth, screenHeight);
    }

    /// <summary>Whether drawing would do anything at all.</summary>
    public bool WantsDraw => Model.IsOpen ||
        (!IsolatedFromSavedSettings && DeveloperConsole.HasVisibleOverlays);

    /// <summary>
    /// The entity the entity inspector currently selects, or
    /// <see langword="null"/>.
    /// </summary>
    public int? SelectedEntityId => _view.SelectedEntityId;

    /// <summary>Whether the mouse is over the console.</summary>
    public bool WantsPointer => _view.WantsPointer;

    /// <summary>The key that opens and closes the console.</summary>
    public static KeyCode ToggleKey => KeyCode.Grave;

    /// <summary>
    /// Empties the text queue without treating any of it as input; the
    /// residue of the key that opened the console must not type itself.
    /// </summary>
    private static void DrainCharacters(KeyboardState keyboard)
    {
        while (keyboard.TryDequeueCharacter(out _))
        {
        }
    }

    private void HandleGamepad(InputState input)
    {
        var gamepad = input.Gamepad;
        // One page is the visible lines less two, so a little context stays on screen, and never
        // less than one. With 20 visible lines it is 18. With 2 or fewer it is 1.
        var pageLines = Math.Max(1, _view.VisibleLines - 2);

        if (gamepad.WasPressed(GamepadButton.DpadDown))
        {
            Model.Scroll(1, _view.VisibleLines);
        }

        if (gamepad.WasPressed(GamepadButton.DpadUp))
        {
            Model.Scroll(-1, _view.VisibleLines);
        }

        if (gamepad.WasPressed(GamepadButton.DpadRight))
        {
            Model.Scroll(pageLines, _view.VisibleLines);
        }

        if (gamepad.WasPressed(GamepadButton.DpadLeft))
        {
            Model.Scroll(-pageLines, _view.VisibleLines);
        }

        if (gamepad.WasPressed(GamepadButton.LeftShoulder))
        {
            Model.HistoryPrevious();
        }

        if (gamepad.WasPressed(GamepadButton.RightShoulder))
        {
            Model.HistoryNext();
        }

        if (gamepad.WasPressed(GamepadButton.West))
        {
            Model.Complete();
        }

        // Pressing A or Start together with B or Back in one frame submits first and then closes.
        if (gamepad.WasPressed(GamepadButton.South) || gamepad.WasPressed(GamepadButton.Start))
        {
            Model.Submit();
        }

        if (gamepad.WasPressed(GamepadButton.East) || gamepad.WasPressed(GamepadButton.Back))
        {
            Model.IsOpen = false;
        }
    }

    /// <summary>
    /// True while <see cref="Start"/> was given <c>useSavedSettings: false</c>
    /// (offline capture): <c>settings.cfg</c> is neither read now nor
    /// written by <see cref="SaveSettings"/>.
    /// </summary>
    public bool IsolatedFromSavedSettings { get; private set; }

    /// <summary>
    /// Writes the current settings, and reports failure instead of throwing
    /// — a read-only directory must not turn quit into a crash.
    /// </summary>
    public bool SaveSettings()
    {
        // Capture mode never writes, and it reports false, so writeconfig prints its failure
        // message.
        if (IsolatedFromSavedSettings)
        {
            return false;
        }

        // The layout is saved first, even if writing the settings file then fails.
        _view.SaveLayout();

        if (!SettingsFile.Save(System, _settingsPath, GraphicsPresetRegistry.Default))
        {
            _logger.Warning(LogCategory, $"Could not write {_settingsPath}; settings were not saved.");
            return false;
        }

        return true;
    }

    /// <summary>Detaches event handlers and releases the log sink and the view.</summary>
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // The sink is taken off the router before it is disposed, so the router cannot write to a
        // disposed sink.
        _router?.RemoveSink(_logLines);
        _logLines.Dispose();
        // Every handler added in the constructor or in Start is removed here. CheatsEnabled and
        // the preset registry are shared and would otherwise keep this instance alive and calling
        // into it.
        System.Variables.AnyChanged -= OnVariableChanged;
        GraphicsPresetRegistry.Default.PresetChanged -= OnPresetChanged;
        PlayerCheatCVars.CheatsEnabled.Changed -= OnCheatsEnabledChanged;

        _view.Dispose();
    }

    private void OnVariableChanged(object? sender, CVarChangedEventArgs e)
    {
        // Only render-affecting settings are of interest; gameplay CVars
        // (g_eye_height, cheats) would make the log too chatty to be useful.
        if (e.Variable.Name.StartsWith("r_", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Information(LogCategory, $"CVar changed: {e.Variable.Name} {e.PreviousText} -> {e.CurrentText}.");
        }
    }

    private void OnPresetChanged(object? sender, GraphicsPreset preset)
    {
        _logger.Information(LogCategory, $"Graphics preset changed: {preset}.");
    }

    private void RegisterShellCommands()
    {
        // The handlers are the caller's. With none attached, quit does nothing.
        System.Commands.Add(
            "quit",
            "Closes the game.",
            _ => QuitRequested?.Invoke(this, EventArgs.Empty));
        System.Commands.Add(
            "clear",
            "Empties the console's scrollback.",
            _ => Model.ClearScrollback());
        System.Commands.Add(
            "toggleconsole",
            "Shows or hides the console.",
            _ => Model.IsOpen = !Model.IsOpen);
        System.Commands.Add(
            "writeconfig",
            "Writes settings.cfg now instead of waiting for shutdown.",
            context => context.Print(SaveSettings()
                ? $"Wrote {_settingsPath}."
                : "Could not write the settings file."));
        System.Commands.Add(
            "cheats",
            "Reports or sets whether cheat commands and variables may be used.",
            context =>
            {
                if (context.Count > 0)
                {
                    // Only these four words mean on. Anything else, including "0" and unrecognised
                    // text, turns cheats off.
                    var requested = context[0] is "1" or "on" or "true" or "yes";
                    // The co-op lock refuses only turning cheats on. Turning them off always goes
                    // through.
                    if (requested && PlayerCheatLock.IsHeld)
                    {
                        context.Error("Cheats are off in co-op, for every player.");
                        return;
                    }

                    // The console flag is set before the variable. OnCheatsEnabledChanged then
                    // sees the same value and writes it back unchanged.
                    System.CheatsEnabled = requested;
                    PlayerCheatCVars.CheatsEnabled.Value = requested;
                }

                context.Print("cheats " + (System.CheatsEnabled ? "enabled" : "disabled"));
            },
            "[0 | 1]");
        System.Commands.Add(
            "log_level",
            "Reports the log levels, or sets the default (log_level debug) or one " +
            "category's (log_level AI.Gunner trace; 'default' clears it).",
            RunLogLevel,
            "[level] | [category level|default]");
    }

    private void RunLogLevel(ConsoleCommandContext context)
    {
        // _router is null until AttachLog, so log_level fails rather than acting on a policy it
        // does not have.
        if (_router is not { } router)
        {
            context.Error("The log is not attached to this console.");
            return;
        }

        var policy = router.Policy;
        switch (context.Count)
        {
            case 0:
                context.Print($"default: {policy.Default}");
                // Sorted without regard to case so the listing comes out in the same order every
                // time.
                foreach (var (category, level) in policy.Overrides.OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase))
                {
                    context.Print($"  {category}: {level}");
                }

                break;

            // A single argument that is not a level falls through to the error in the default
            // branch.
            case 1 when LogLevelPolicy.TryParseLevel(context[0], out var level):
                policy.Default = level;
                context.Print($"default: {level}");
                break;

            // "default" is tested before parsing, so it always clears the category's override
            // rather than being read as a level.
            case 2 when context[1].Equals("default", StringComparison.OrdinalIgnoreCase):
                policy.SetOverride(context[0], null);
                // After the override is cleared this prints the level the category now inherits.
                context.Print($"{context[0]}: {policy.LevelFor(context[0])} (default)");
                break;

            case 2 when LogLevelPolicy.TryParseLevel(context[1], out var categoryLevel):
                policy.SetOverride(context[0], categoryLevel);
                context.Print($"{context[0]}: {categoryLevel}");
                break;

            default:
                context.Error("Expected a level: trace, debug, info, warning, error, fatal or off.");
                break;
        }
    }

    private void DrainLog()
    {
        _logLines.Drain(_writeLine);
    }

    /// <summary>
    /// Keeps the console's cheat flag in step with the cheats variable,
    /// turning the variable back off while the co-op lock is held.
    /// </summary>
    private void OnCheatsEnabledChanged(object? sender, CVarChangedEventArgs e)
    {
        // If the variable is turned on while the lock is held, it is forced back off. The early
        // return keeps System.CheatsEnabled from ever turning on during co-op.
        if (PlayerCheatCVars.CheatsEnabled.Value && PlayerCheatLock.IsHeld)
        {
            PlayerCheatCVars.CheatsEnabled.Value = false;
            return;
        }

        System.CheatsEnabled = PlayerCheatCVars.CheatsEnabled.Value;
    }
}
