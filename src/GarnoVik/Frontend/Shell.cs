using System;
using System.Collections.Generic;
using System.IO;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Screens;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Content;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Titles;
using GarnoVik.Frontend.Saves;
using GarnoVik.Frontend.Screens;
using GarnoVik.Game.Config;
using GarnoVik.Game.Player;
using GarnoVik.Input;
using GarnoVik.Rendering;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend;

/// <summary>The services, configuration state and callbacks shared across every shell screen.</summary>
public sealed class ShellContext
{
    public ShellContext(UiTheme theme, IShellHost host, ScreenStack stack,
                        IReadOnlyList<GameProfile> games, string activeTitleId,
                        IReadOnlyList<MissionInfo> missions,
                        CVarRegistry cvars, GraphicsPresetRegistry presets, GameConfig config,
                        SaveSlotStore saves)
    {
        // Every dependency is required up front so screens can read any context member without
        // null checks; only Conditions and InGame start with defaults.
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(games);
        ArgumentNullException.ThrowIfNull(activeTitleId);
        ArgumentNullException.ThrowIfNull(missions);
        ArgumentNullException.ThrowIfNull(cvars);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(saves);

        Theme = theme;
        Host = host;
        Stack = stack;
        Games = games;
        ActiveTitleId = activeTitleId;
        Missions = missions;
        Cvars = cvars;
        Presets = presets;
        Config = config;
        Saves = saves;
    }

    /// <summary>The UI theme every screen builds its widgets from.</summary>
    public UiTheme Theme { get; }

    /// <summary>The title / mission host.</summary>
    public IShellHost Host { get; }

    /// <summary>The screen stack.</summary>
    public ScreenStack Stack { get; }

    /// <summary>Every installed game.</summary>
    public IReadOnlyList<GameProfile> Games { get; }

    /// <summary>The title the game was launched into.</summary>
    public string ActiveTitleId { get; }

    /// <summary>The catalogue behind the campaign screen.</summary>
    public IReadOnlyList<MissionInfo> Missions { get; set; }

    /// <summary>The live tunable registry.</summary>
    public CVarRegistry Cvars { get; }

    /// <summary>The graphics presets (drive the setup screen).</summary>
    public GraphicsPresetRegistry Presets { get; }

    /// <summary>The persisted settings, read and written by Settings / Profiles.</summary>
    public GameConfig Config { get; }

    /// <summary>Mission save slots.</summary>
    public SaveSlotStore Saves { get; }

    /// <summary>The conditions the next / running mission simulates.</summary>
    public MissionConditions Conditions { get; set; } = MissionConditions.Default;

    /// <summary>
    /// Whether a mission is running underneath the shell. The shell then renders over a live
    /// world rather than the main menu's static picture.
    /// </summary>
    public bool InGame { get; set; }
}

/// <summary>
/// Everything <see cref="ShellContext.Host"/> is allowed to do, stated as an interface so screens
/// build and test without booting the game host.
/// </summary>
public interface IShellHost
{
    /// <summary>Starts a mission.</summary>
    void StartMission(int missionId, int difficulty);

    /// <summary>Applies the selected mission's simulation conditions.</summary>
    void SetMissionConditions(MissionConditions conditions);

    /// <summary>Resumes a running mission from its pause menu (Esc).</summary>
    void ResumeMission();

    /// <summary>Restarts the running mission.</summary>
    void RestartMission();

    /// <summary>Abandons the running mission and leaves it for the shell.</summary>
    void AbandonMission();

    /// <summary>Quits the game.</summary>
    void Quit();

    /// <summary>Switches the frontend's title; returns false for an unknown id.</summary>
    bool SwitchTitle(string titleId);

    /// <summary>Loads a mission behind the shell so the menu has a world to draw over.</summary>
    /// <param name="missionId">The mission number, or <see langword="null"/> for the title screen.</param>
    void PreviewMission(int? missionId);

    /// <summary>Persists the settings.</summary>
    void SaveSettings();

    /// <summary>Persists the player profiles.</summary>
    void SaveProfiles();

    /// <summary>Reads back the last presented frame, if there is one.</summary>
    Bgra32[]? CaptureThumbnail(out int width, out int height);

    /// <summary>Opens the touch-control customization chrome (hitbox cues and drag/resize handles).</summary>
    void CustomizeTouchControls() { }

    /// <summary>Gets or sets the on-screen touch-control opacity (0.0 to 1.0).</summary>
    float TouchOpacity
    {
        // Default for hosts without touch controls: the setter discards writes, so reading back
        // after a set still returns 0.75.
        get => 0.75f;
        set { }
    }

    /// <summary>Gets or sets the joystick Y-axis sensitivity multiplier.</summary>
    float TouchSensitivity
    {
        // Default for hosts without touch input: writes are discarded and the multiplier always
        // reads 1.0.
        get => 1.0f;
        set { }
    }

    /// <summary>Gets or sets the current render scaling mode.</summary>
    int RenderScaleMode
    {
        // Default for hosts without render scaling: writes are discarded and the mode always reads
        // 0.
        get => 0;
        set { }
    }

    /// <summary>A human-readable label for the current binding of an <i>action</i>.</summary>
    string InputBindingLabel(string action) => action;

    /// <summary>Restores every default binding.</summary>
    void ResetInputBindings(PlayerProfile profile) => profile.ResetBindingsToDefaults();

    /// <summary>The active title's mission-save presentation, if any.</summary>
    ITitleSaveGames? MissionSaves => null;

    /// <summary>Mods that have been played before.</summary>
    IReadOnlyList<ModReference> PlayedMods => Array.Empty<ModReference>();

    /// <summary>
    /// The frontend's human-readable reason for setting <paramref name="variable"/>
    /// being unavailable.
    /// </summary>
    string SettingUnavailable(string variable) => string.Empty;

    /// <summary>
    /// The supported non-default window resolutions.
    /// </summary>
    IReadOnlyList<(int Width, int Height)> DisplayResolutions() => Array.Empty<(int, int)>();
}

/// <summary>One mission's catalogue entry: the figures its briefing renders.</summary>
/// <param name="Id">The 1-based mission number the game enters it under.</param>
/// <param name="Number">The number printed on the menu.</param>
/// <param name="Name">The campaign name.</param>
/// <param name="Description">The one-line objective summary.</param>
/// <param name="BriefingSprite">The sprite id the briefing thumbnail uses.</param>
public sealed record MissionInfo(int Id, int Number, string Name, string Description, string BriefingSprite,
                                 string? Campaign = null);

/// <summary>
/// The frontend shell's outer state machine: a <see cref="ScreenStack"/> whose bottom screen is
/// the main menu, kept behind a blurred live backdrop.
/// </summary>
/// <remarks>
/// The blur is a <i>spring chasing a target the top screen declares</i>
/// (<see cref="ShellScreen.BackdropBlur"/>), so it eases rather than snapping.
/// </remarks>
public sealed class Shell
{
    private readonly ShellContext _context;
    /// <summary>
    /// The spring starts unblurred at 0; 0.18 is its easing parameter, so the first frames ease in
    /// from a sharp backdrop.
    /// </summary>
    private readonly Spring _blur = new(0f, 0.18f);
    private float _scale = 1f;

    /// <summary>
    /// Stays UiImage.None when no candidate loads, which DrawBackdrop treats as "fall back to the
    /// blurred vignette".
    /// </summary>
    UiImage _mainMenuBackdrop = UiImage.None;
    bool _backdropAttempted;

    UiImage GetMainMenuBackdrop()
    {
        // Attempt to load the asset once; cache the result (including UiImage.None on failure)
        // so subsequent frames don't repeat the expensive file I/O.
        if (_backdropAttempted)
            return _mainMenuBackdrop;
        // Set before probing so that a throw anywhere below still leaves the attempt marked and
        // the probe never repeats.
        _backdropAttempted = true;

        // Probe every likely working directory: the application folder, its parent,
        // and the same locations under the user directory. Guard each probe — file probes can
        // throw under unusual permissions and sandbox environments, and a throw here crashes
        // the menu for good.
        var appDir = AppContext.BaseDirectory;
        var userDir = SettingsPaths.GetUserDirectory();
        string[] paths =
        {
            Path.Combine(appDir, "Assets", "menu_images", "mainmenu.png"),
            Path.Combine(appDir, "..", "Assets", "menu_images", "mainmenu.png"),
            Path.Combine(appDir, "menu_images", "mainmenu.png"),
            Path.Combine(userDir, "Assets", "menu_images", "mainmenu.png"),
            Path.Combine(userDir, "menu_images", "mainmenu.png"),
            "Assets/menu_images/mainmenu.png",
            "menu_images/mainmenu.png",
            // Browser (WASM): the asset is preloaded as a virtual file.
            "/menu_images/mainmenu.png",
            "/game/menu_images/mainmenu.png",
            "GarnoVik/menu_images/mainmenu.png",
            "/Assets/menu_images/mainmenu.png",
            // The web project's static files, relative to the repository root.
            "apps/GarnoVik.Web/wwwroot/menu_images/mainmenu.png",
            // Fallback boot background.
            Path.Combine(appDir, "Assets", "boot-bg.png"),
            Path.Combine(appDir, "..", "Assets", "boot-bg.png"),
            "Assets/boot-bg.png",
            "boot-bg.png",
        };

        // Order matters: the first readable candidate wins, so menu_images paths take precedence
        // over the boot-bg fallbacks.
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    var (pixels, width, height) = PngReader.Read(path);
                    // Without an image factory a decoded file is discarded and probing continues,
                    // so the result ends as UiImage.None when no factory is set.
                    if (_context.Theme.ImageFactory is { } factory)
                    {
                        _mainMenuBackdrop = factory.CreateImage(width, height, pixels);
                        break; // Successfully loaded — stop probing.
                    }
                }
            }
            catch
            {
                // An unreadable candidate (permission, malformed image, missing renderer support)
                // must not abort startup — fall through and paint the vignette backdrop instead.
            }
        }
        return _mainMenuBackdrop;
    }

    /// <summary>Constructs the shell with the main menu on its stack.</summary>
    public Shell(ShellContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        Stack = context.Stack;
        // The main menu becomes the sole bottom screen, so a fresh shell always opens there
        // regardless of what the shared stack held.
        Stack.Reset(new MainMenuScreen(context));
    }

    /// <summary>Gets the screen stack the menu pushes onto.</summary>
    public ScreenStack Stack { get; }

    /// <summary>Gets the shell context.</summary>
    public ShellContext Context => _context;

    /// <summary>
    /// Enters a shell tab directly.
    /// </summary>
    /// <param name="tab">"campaign" | "settings" | "profile" | "extras".</param>
    /// <returns>Whether the tab name was recognised.</returns>
    public bool OpenOn(string? tab)
    {
        // Matching is case-insensitive and null maps to no screen; "profiles" is accepted as an
        // alias of "profile".
        ShellScreen? screen = tab?.ToLowerInvariant() switch
        {
            "campaign" => new CampaignScreen(_context),
            "settings" => new SettingsScreen(_context),
            "profile" or "profiles" => new ProfilesScreen(_context),
            "extras" => new ExtrasScreen(_context),
            _ => null,
        };
        if (screen is null)
        {
            return false;
        }
        // Reset replaces the whole stack, so the chosen tab has no main menu beneath it to pop
        // back to.
        Stack.Reset(screen);
        return true;
    }

    /// <summary>
    /// Raises the pause menu over a running mission (Esc).
    /// </summary>
    public void OpenPauseMenu()
    {
        // Set before building the screen so the pause menu draws over the live world instead of
        // the static main-menu picture.
        _context.InGame = true;
        Stack.Reset(new PauseScreen(_context), transitionIn: true);
    }

    /// <summary>
    /// Like the pause menu, this flags the shell as in-game and replaces the stack, so nothing
    /// beneath it remains to return to.
    /// </summary>
    public void OpenMissionFailed()
    {
        _context.InGame = true;
        Stack.Reset(new MissionFailedScreen(_context), transitionIn: true);
    }

    /// <summary>Marks the shell as no longer running over a mission.</summary>
    public void ClosePauseMenu()
    {
        // Only the flag changes; the stack is left as is, so the next backdrop draw switches back
        // to the static picture if one loaded.
        _context.InGame = false;
    }

    /// <summary>Advances the stack and eases the backdrop toward what the top screen declares.</summary>
    public void Update(LayoutContext context, InputState input, float elapsedSeconds)
    {
        // The stack updates first so a screen pushed or popped this frame already sets the blur
        // target read below.
        Stack.Update(context, input, elapsedSeconds);

        if (Stack.Top is ShellScreen screen)
        {
            _blur.Target = screen.BackdropBlur;
            _scale = screen.BackdropScale;
        }
        else
        {
            // With no shell screen on top the backdrop falls back to the full blur of 6, which
            // maps to a full veil in DrawBackdrop.
            _blur.Target = 6f;
            _scale = 1f;
        }
        // The spring advances after retargeting, so a new target takes effect in the same frame.
        _blur.Update(elapsedSeconds);
    }

    /// <summary>Draws the blurred live backdrop behind the stack.</summary>
    public void DrawBackdrop(UiPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var viewport = new UiRect(0f, 0f, painter.Context.Viewport.X, painter.Context.Viewport.Y);

        if (!_context.InGame)
        {
            // Outside a mission the main menu's static picture fills the screen.
            var mainBackdrop = GetMainMenuBackdrop();
            // When no picture loaded, fall through to the blurred, vignetted path even outside a
            // mission.
            if (mainBackdrop.IsValid)
            {
                painter.DrawSprite(mainBackdrop, viewport, UiRect.Unit, Bgra32.White);
                return;
            }
        }

        var blur = _blur.Value;
        // Below 0.05 the spring is treated as settled at zero, so neither the veil nor the
        // vignette darkening is applied.
        if (blur > 0.05f)
        {
            // Veil the live frame under the menus — enough that the shell reads as a layer over
            // the world rather than the world itself.
            var veil = Math.Clamp(blur / 6f, 0f, 1f);
            painter.DrawBackdrop(viewport, painter.Context.Px(blur), UiPalette.InkAt(0.38f * veil), _scale);
        }

        // Frame the result with a vignette.
        KitDraw.Vignette(painter, viewport, VignetteStyle.Camera, darken: blur > 0.05f);
    }

    /// <summary>Draws the screen stack.</summary>
    public void Draw(UiPainter painter)
    {
        Stack.Draw(painter);
    }
}
