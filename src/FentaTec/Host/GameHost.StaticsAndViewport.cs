namespace FentaTec.Host;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Config;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Host.Multiplayer;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

/// <summary>The game, and everything the game makes of the player's input.</summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>The keys a purchase menu is chosen with: 1 to 9.</summary>
    private static readonly KeyCode[] BuyNumberKeys =
    [
        KeyCode.D1, KeyCode.D2, KeyCode.D3, KeyCode.D4, KeyCode.D5,
        KeyCode.D6, KeyCode.D7, KeyCode.D8, KeyCode.D9,
    ];

    /// <summary>
    /// The host's clock for the host's own two-dimensional art, which animates on the wall clock rather
    /// than on the game's clock.
    /// </summary>
    private static readonly Stopwatch HostUptime = Stopwatch.StartNew();

#pragma warning disable IDE0270 // The colour the non-empty checkbox draws in, and why.
    /// <summary>The chosen mark: near-white.</summary>
    private static readonly Bgra32 SkipInk = Bgra32.FromRgb(236, 235, 230);

    /// <summary>The mark's shadow: translucent black.</summary>
    private static readonly Bgra32 SkipShadow = Bgra32.FromRgba(0, 0, 0, 160);

    /// <summary>The track behind the mark: the same white, less of it.</summary>
    private static readonly Bgra32 SkipTrack = Bgra32.FromRgba(236, 235, 230, 70);
#pragma warning restore IDE0270

    /// <summary>
    /// Whether each phase of the handover is logged with how long it took. Toggled by setting
    /// FENTATEC_STAGE_TIMES to 1 in the environment.
    /// </summary>
    private static readonly bool LogStageTimes =
        string.Equals(Environment.GetEnvironmentVariable("FENTATEC_STAGE_TIMES"), "1", StringComparison.Ordinal);

    /// <summary>The keys an in-mission vote is cast with: the ordinals of the on-screen choices.</summary>
    private static readonly KeyCode[] VoteNumberKeys =
    [
        KeyCode.D1, KeyCode.D2, KeyCode.D3, KeyCode.D4,
    ];

    /// <summary>The card, as the menus draw their rules: the kit's text tone, and its teal.</summary>
    private static readonly Bgra32 CardWhite = FentaTec.UI.Widgets.UiPalette.Text;

#pragma warning disable IDE0270 // The kit draws the card's rules and its place in the teal the menus draw theirs in.
    private static readonly Bgra32 CardAccent = FentaTec.UI.Widgets.UiPalette.Accent;
#pragma warning restore IDE0270

    /// <summary>The foot: the secondary text tone.</summary>
    private static readonly Bgra32 CardMuted = FentaTec.UI.Widgets.UiPalette.TextSecondary;

    /// <summary>The line under the buttons: the muted tone, for the control that says less.</summary>
    private static readonly Bgra32 CardDim = FentaTec.UI.Widgets.UiPalette.TextMuted;

    /// <summary>The word drawn while loading, with its dots cycling from none to three.</summary>
    private static readonly string[] LoadingCaptions = ["LOADING", "LOADING.", "LOADING..", "LOADING..."];

    /// <summary>The quick-save and quick-load bindings: F5 and F9.</summary>
    private static readonly TitleInputBinding[] SaveBindings =
    [
        new(1ul << 62,
            new InputBinding("QuickSave", "INPUTPORT_DEVICE_KEYBOARD",
                InputBindingKeyNames.ToRetailKeyboardKey(KeyCode.F5)),
            "Quick save", default),
        new(1ul << 63,
            new InputBinding("QuickLoad", "INPUTPORT_DEVICE_KEYBOARD",
                InputBindingKeyNames.ToRetailKeyboardKey(KeyCode.F9)),
            "Quick load", default),
    ];

    /// <summary>The keys a team is chosen with.</summary>
    private static readonly KeyCode[] TeamNumberKeys =
        [KeyCode.D1, KeyCode.D2, KeyCode.D3];

    /// <summary>
    /// The observer of the host's ticks while a session runs. Attaching the first one locks cheats,
    /// saves and the free camera for the session; detaching the last one releases them.
    /// </summary>
    public IHostTickObserver? TickObserver
    {
        get => _tickObserver;
        set
        {
            // Captured before the field is overwritten, so the lock is taken only on a
            // null-to-observer change and released only on an observer-to-null change; swapping
            // one observer for another leaves the locks as they are.
            bool hadObserver = _tickObserver is not null;
            _tickObserver = value;
            // Runs on every assignment, including null, so the session files follow whichever
            // observer is current, even when the locks do not change.
            AttachSessionFiles(value);
            // Holding only on the first attach keeps Hold and Release paired one to one; holding
            // again on a swap would leave a hold that detaching never releases.
            if (value is not null && !hadObserver)
            {
                PlayerCheatLock.Hold();
                SaveGameLock.Hold();
                // The cheat switch is turned off but never turned back on when the session ends,
                // so cheats stay off after leaving until something sets them again.
                PlayerCheatCVars.CheatsEnabled.Value = false;
                HudCVars.InSession = true;
                _logger.Information("Coop", "Cheats and the free camera are off for the session.");
                return;
            }

            // Assigning null when there was no observer does nothing here, so releasing twice is
            // harmless.
            if (value is null && hadObserver)
            {
                PlayerCheatLock.Release();
                SaveGameLock.Release();
                HudCVars.InSession = false;
            }
        }
    }

    /// <summary>
    /// Applies the colour lookup of the mission in play, or else of the menu backdrop's mission, or else
    /// of the start mission.
    /// </summary>
    private void ApplyColourLookup()
    {
        MissionDescriptor? mission = _session.Mission;
        // With no mission in play, the backdrop's mission is used when it has one, and the start
        // mission otherwise.
        int id = mission is null ? _menuBackdrop.MissionId ?? _options.StartMission : mission.Id;
        this.ApplyColourLookup(id);
    }

    /// <summary>Pushes the weather cvars into the rain, the snow and the storm over it.</summary>
    private void ApplyWeatherSettings()
    {
        WeatherKind kind = _conditions.WeatherStyle(WeatherCVars.WeatherStyle.Value);
        // Weather is forced when the cvar asks for it or when the campaign conditions require it.
        bool forced = WeatherCVars.WeatherForce.Value || _conditions.ForcesWeather;
        _rain?.ApplySettings(WeatherCVars.WeatherEnabled.Value, kind, WeatherCVars.WeatherSpeed.Value, forced);
        _snow?.ApplySettings(WeatherCVars.WeatherEnabled.Value, kind, WeatherCVars.WeatherSpeed.Value, forced);
        StormRenderer? storm = _storm;
        if (storm is not null)
        {
            // The storm follows the rain alone: with no rain renderer, or rain switched off, there
            // is no storm whatever r_storm says.
            bool inForce = _rain?.IsWeatherEnabled ?? false;
            storm.Enabled = inForce && WeatherCVars.Storm.Value;
            // Only intensity and fall speed are replaced; every other storm setting keeps its
            // current value.
            storm.Configure(storm.Settings with
            {
                Intensity = WeatherCVars.StormIntensity.Value,
                FallSpeedScale = WeatherCVars.WeatherSpeed.Value,
            });
            _logger.Information("Storm", string.Create(CultureInfo.InvariantCulture,
                $"enabled={storm.Enabled} active={storm.IsActive} rains={inForce} r_storm={WeatherCVars.Storm.Value} r_weather_enabled={WeatherCVars.WeatherEnabled.Value} kind={kind} force={forced} campaign={_conditions.Weather}/{_conditions.TimeOfDay} intensity={WeatherCVars.StormIntensity.Value}"));
        }
    }

    /// <summary>Whether the viewer stands under something solid: a man in a shelter, a camera in a building.</summary>
    private bool IsCameraInsideBuilding(Vector3d position) =>
        _shelterField.IsUnderCover(position);

    /// <summary>
    /// Builds the shelter field from the scene's placements and hands it to the renderer as the shelter
    /// map. A level that places nothing solid gets no map.
    /// </summary>
    private void BuildShelterField(WorldScene scene, LoadedMission loaded)
    {
        // Releasing first drops the previous level's texture and terrain raster, so a rebuild
        // never leaves an old map bound or leaks its texture.
        ReleaseShelterField();
        long started = _loop!.TimeSource.Milliseconds;

        // Built at half a metre per cell; a model the mission cannot resolve comes back as null
        // rather than failing the build.
        _shelterField = ShelterHeightField.Build(scene.Placements, 0.5, _titleRuntime!.Formats.Collision,
            name => loaded.TryGetModel(name, out MefModel model) ? model : null);
        // An empty field leaves the renderer with no shelter map, as ReleaseShelterField set it,
        // so nothing reads as sheltered.
        if (_shelterField.IsEmpty)
        {
            _logger.Information("Shelter", "the level places nothing solid; nothing is sheltered");
            return;
        }

        // The encoded pixels carry heights relative to lowestWorldZ, which the transform needs to
        // turn them back into world heights.
        Bgra32[] pixels = _shelterField.Encode(out float lowestWorldZ);
        _shelterMap = this._device.CreateTexture(new TextureDescription(
            _shelterField.Width, _shelterField.Depth, 1, TextureFilter.Linear, TextureAddressMode.Clamp)
        { HoldsData = true }, pixels);
        _giRoofTransform = new ShelterMapTransform(
            (float)_shelterField.OriginX, (float)_shelterField.OriginY, (float)_shelterField.CellMetres,
            _shelterField.Width, _shelterField.Depth, _shelterField.LowestZ, lowestWorldZ,
            0.75f, 100f);
        // Cleared because the shelter map was just replaced, so the terrain heights must be handed
        // over again.
        _terrainHeightsGivenTo = null;
        _device.SetShelterMap(_shelterMap, _giRoofTransform);
        _logger.Information("Shelter", string.Create(CultureInfo.InvariantCulture,
            $"{_shelterField.Width}x{_shelterField.Depth} at {_shelterField.CellMetres:0.00} m, " +
            $"z {_shelterField.LowestZ:0.0}..{_shelterField.HighestZ:0.0}, built in {_loop.TimeSource.Milliseconds - started} ms"));
    }

    /// <summary>Drops the ground's shelter field and releases what it names.</summary>
    private void ReleaseShelterField()
    {
        _giRoofTransform = ShelterMapTransform.None;
        ReleaseTerrainRaster();
        _shelterField = ShelterHeightField.Empty;
        // Unbinds the map before destroying its texture, so the renderer never holds a destroyed
        // handle.
        _device.SetShelterMap(TextureHandle.None, ShelterMapTransform.None);
        // A level that built no map has no texture, so there is nothing to destroy.
        if (_shelterMap.IsValid)
        {
            _device.DestroyTexture(_shelterMap);
            _shelterMap = TextureHandle.None;
        }
    }

    private void ReleaseSessionCheatLock()
    {
        // Goes through the property so the cheat lock, save lock and session flag are released the
        // same way as any other detach.
        TickObserver = null;
    }

    /// <summary>Plays a sound definition through the host's audio output, when it has one.</summary>
    private void PlaySoundDefinition(string name)
    {
        // Does nothing when the audio output has no sounds.
        this._audioOut.Sounds?.PlayDefinition(name, null, 1f, 180, 1f, null);
    }

    /// <summary>Adds a controls line for an action, when the action has a key.</summary>
    internal static void AddControl(List<ControlsLine> lines, string? key, string action)
    {
        if (key is not null)
        {
            lines.Add(new ControlsLine([key], action));
        }
    }

    /// <summary>How opaque a line still is: fully until its last second and a half, then fading out.</summary>
    internal static float FadeAlpha(int age, int life) =>
        Math.Clamp((life - age) / 1500f, 0f, 1f);

    /// <summary>Keeps the viewport and two-dimensional projection valid for the current client area.</summary>
    private void ResizeViewport(object? _, WindowResizedEventArgs e) =>
        this.ResizeViewport(e.Width, e.Height);

    /// <inheritdoc cref="ResizeViewport(object, WindowResizedEventArgs)"/>
    private void ResizeViewport(int width, int height)
    {
        _logger.Information("Desktop", $"Framebuffer resize event: {width}x{height}.");
        // A minimised window reports a zero size; a zero-sized mode or projection would be
        // invalid, so the last one is kept.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        DisplayMode mode = this._device.CurrentMode;
        // The mode is changed only when the size differs, so a repeated resize event does not
        // reset the display.
        if (mode.Width != width || mode.Height != height)
        {
            DisplayMode replacement = mode;
            replacement = replacement with { Width = width };
            replacement = replacement with { Height = height };
            this._device.SetMode(in replacement);
        }

        // The viewport and projection are set on every valid event, even when the mode already
        // matched.
        Viewport viewport = new(0, 0, width, height);
        this._device.SetViewport(in viewport);
        this._device.Set2DProjection(width, height);
    }

    /// <summary>The graphics adapter's name, as the renderer reports it.</summary>
    private string GetRendererName() =>
        this._device.Capabilities.Renderer;

    /// <summary>The platform's display modes, narrowed to their width and height.</summary>
    private IEnumerable<(int Width, int Height)> GetDisplayModes() =>
        this._window.GetDisplayModes().Select(mode => (mode.width, mode.height));

    /// <summary>
    /// Resizes the window to the chosen resolution. A borderless fullscreen window is sized to the
    /// desktop, so there the choice is only logged.
    /// </summary>
    private void ApplyResolution(int width, int height)
    {
        // Resizing a borderless fullscreen window would be undone by the desktop's size, so it is
        // not attempted.
        if (this._window.Mode == WindowMode.BorderlessFullscreen)
        {
            _logger.Information("Config", "Resolution " + $"{width}x{height} was chosen but the window is borderless fullscreen, whose size " +
                       "is the desktop's. Run with -window or -fullscreen for it to take effect.");
            return;
        }

        this._window.Resize(width, height);
        _logger.Information("Config", $"Resolution set to {width}x{height}.");
    }

    /// <summary>The recording the session client is playing back, if any; null otherwise.</summary>
    private DemoPlayback? ObservedPlayback() => this.TickObserver is SessionClient client ? client.Playback : null;

    /// <summary>Turns the day and night clock along one of its axes.</summary>
    private void RotatePlayerAxis(int axis, float delta) =>
        this._timeOfDay.DayNight.RotateAxis(axis, delta);

    /// <summary>The sun the presented world is shaded with, while there is a world.</summary>
    private FixedFunctionSun? CurrentSun() => this._world?.Shading.Sun;

    /// <summary>The level-of-detail policy models are drawn with now.</summary>
    private ModelLodPolicy CurrentModelLod() => ActiveModelLod();

    /// <summary>Plays the shell's menu cues through the host's audio output.</summary>
    private sealed class ShellSounds : FentaTec.UI.IUiSoundSink
    {
        private GameHost host = null!;

        /// <summary>Creates the sink on the host.</summary>
        public ShellSounds(GameHost host)
        {
            this.host = host;
        }

        /// <inheritdoc />
        public void Play(string name)
        {
            // With no sound output the cue is skipped instead of failing.
            if (this.host._audioOut.Sounds is { } sounds)
            {
                sounds.Play(name, VoiceParameters.Default with { Category = SoundCategory.Interface, Priority = 100 });
            }
        }
    }

    /// <summary>A chat line as it was heard: who said it, what, to whom, and when.</summary>
    private readonly record struct ChatHeard(string Name, string Text, ChatKind Kind, int Team, bool Dead, int At);

    /// <summary>A computer's subject: its body position and the camera that views it.</summary>
    private readonly partial record struct ComputerSubjectView(Vector3d BodyUnits, Camera3D Camera);
}
