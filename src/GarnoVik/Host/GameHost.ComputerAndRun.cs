/*
 * Decides when a mission computer is offered, builds its presenters and renderers while a mission
 * loads, and drives it each frame. Each frame it opens the computer on the bound key, flies the
 * camera between the player's eye and the map, and passes input either to a tactical presenter or
 * to the hosted player's map computer. GatherComputerInput adds up pointer input on every frame,
 * TakeComputerInput hands it out one read at a time, and MissionComputerChanged resets that state
 * whenever the computer opens or closes. The same part of the host builds GameHost from a resolved
 * title binding and offers Run, or Start, Step and Stop, which pull frames from a lazily
 * enumerated loop until the platform closes or a stop is requested. Dispose releases the setting
 * handlers first, then every owned renderer and resource.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Geometry;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Physics;
using GarnoVik.Core.Threading;
using GarnoVik.Core.Titles;
using GarnoVik.Core.Variables;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Tracking;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Level.Binary;
using GarnoVik.Input;
using GarnoVik.Audio;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.DevTools;
using GarnoVik.Host.Diagnostics;
using GarnoVik.Host.Lighting;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Titles;
using GarnoVik.Shaders;
using GarnoVik.UI.Drawing;
using GarnoVik.Platform;
using GarnoVik.Game.Computer;
using GarnoVik.Game.Config;
using GarnoVik.Rendering;
using GarnoVik.Engine.Resources;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Audio;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Hud;
using GarnoVik.Presentation.Hud.Remastered;
using GarnoVik.Presentation.Lighting;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Rendering.Geometry;
using GarnoVik.Presentation.Resources;
using GarnoVik.Game.Enemies;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Game.World.Sky;
using GarnoVik.Host.Services;
using GarnoVik.Core.GameModel;
using GarnoVik.Presentation.Hud.Remastered.Touch;
using System.Diagnostics;
using GarnoVik.Host.Infrastructure;

namespace GarnoVik.Host;

/// <summary>
/// The orchestrator. Owns window, device, GPU resources, level state, and the per-frame main loop.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// A mission computer is offered only where the mission's own data put one.
    /// </summary>
    private bool MapComputerAvailable()
    {
        // With no level root loaded there is nothing to gate on, so the map is offered
        // unconditionally.
        LevelTask? level = _session.LevelRoot;
        if (level == null)
        {
            return true;
        }
        // The gate is cached and rebuilt only when the level root object changes, compared by
        // reference, so each new mission gets a fresh gate while frames on the same level reuse
        // it.
        if (_mapGate == null || !ReferenceEquals(_mapGate.LevelRoot, level))
        {
            _mapGate = new MapComputerGate(level, _loop.Variables);
        }
        return _mapGate.MapAvailable;
    }

    /// <summary>
    /// Builds the computer pieces as one loading stage. Any piece whose Load fails is disposed and
    /// left null, so later code reads a null field as that piece being absent, not as an error.
    /// </summary>
    private void MissionComputer(MissionBuild b)
    {
        LoadedMission loaded = b.Loaded;
        LevelTask? level = b.LevelRoot;
        MissionStringResolver strings = b.MissionText;
        // Highlights are built from the level root and the loop's variables, so they follow the
        // same mission data as the gate.
        _computerHighlights = _presentation.Presenters.Create<ComputerHighlightRequest, IComputerHighlightCatalogue>(
            new ComputerHighlightRequest(level, _loop.Variables));
        // The map computer presenter gets the hosted mission, while the tactical one below gets
        // null in its place; Create may return null, which the check below tolerates.
        _mapComputer = _presentation.Presenters.Create<MapComputerPresentationRequest, IMapComputerPresenter>(
            new MapComputerPresentationRequest(_device, _resources, _logger, strings.Get, _hosted));
        if (_mapComputer != null && !_mapComputer.Load(_fileSystem))
        {
            _mapComputer.Dispose();
            _mapComputer = null;
        }
        // The device renderer is always constructed, and is only dropped if it cannot load from
        // the loaded mission.
        _mapComputerDevice = new MapComputerDeviceRenderer(_device, _resources, _logger);
        if (!_mapComputerDevice.Load(loaded))
        {
            _mapComputerDevice.Dispose();
            _mapComputerDevice = null;
        }
        _tacticalComputer = _presentation.Presenters.Create<MapComputerPresentationRequest, ITacticalComputerPresenter>(
            new MapComputerPresentationRequest(_device, _resources, _logger, strings.Get, null));
        if (_tacticalComputer != null && !_tacticalComputer.Load())
        {
            _tacticalComputer.Dispose();
            _tacticalComputer = null;
        }
        // Any earlier status-message renderer is disposed before it is replaced, so reloading a
        // mission does not leave the previous one alive.
        _messages?.Dispose();
        _messages = new StatusMessageRenderer(_device, _logger);
        if (!_messages.Load())
        {
            _messages.Dispose();
            _messages = null;
        }
        EndStage("objectives, highlights and the map computer");
    }

    /// <summary>Whether the title's own player uses the tactical computer, with no hosted player in charge.</summary>
    private bool TitleUsesMissionComputer => HostedPlayer == null
        && TitlePlayer != null
        && TacticalComputer != null
        && ComputerObjectives != null;

    /// <summary>The live mission's objectives, else the ones the title player's computer carries.</summary>
    private IComputerObjectives? ComputerObjectives
        => _mission.Objectives ?? (TitlePlayer as ITitlePlayerComputer)?.ComputerObjectives;

    /// <summary>
    /// With no live objectives and a title player that carries its own computer, that player
    /// decides; in every other case the level-data gate decides.
    /// </summary>
    private bool ComputerMapOffered()
        => _mission.Objectives == null && TitlePlayer is ITitlePlayerComputer title
            ? title.ComputerMapAvailable
            : MapComputerAvailable();

    /// <summary>
    /// A hosted player always wins. The title player is used only when it drives the mission
    /// computer and player mode is on. Null means nobody can open the computer this frame.
    /// </summary>
    private ComputerSubjectView? ComputerSubject()
    {
        IHostedPlayer? hosted = HostedPlayer;
        if (hosted != null)
        {
            return new ComputerSubjectView(hosted.Body.Position, hosted.Camera);
        }
        return TitleUsesMissionComputer && _playerMode && TitlePlayer is { } title
            ? new ComputerSubjectView(title.Position, TitleCamera(title)) : null;
    }

    private Vector3d? ComputerBodyUnits => ComputerSubject()?.BodyUnits;

    /// <summary>
    /// For a hosted player the input profile is reassigned from the active configuration before
    /// every check, so a rebind takes effect on the next press. Otherwise the binding is looked up
    /// by its config name.
    /// </summary>
    private bool ComputerKeyPressed()
    {
        IHostedPlayer? hosted = HostedPlayer;
        if (hosted != null)
        {
            hosted.InputProfile = _configuration.Active;
            return hosted.WasActionPressed(_window.Input, PlayerAction.MapComputer);
        }
        return PlayerProfileInputBindings.WasPressed(_configuration.Active, _window.Input,
            PlayerInputBindings.ConfigName(PlayerAction.MapComputer));
    }

    private readonly List<EnemyOverlayBox> _binocularContacts = new();
    private readonly Dictionary<object, BinocularMarkerColor> _titleMarked = new();
    private readonly MapComputerCamera _computerFlight = new();
    /// <summary>The frame the computer opened on; a key press on that frame is not read as the map key.</summary>
    private long _computerOpenedFrame = -1;
    private readonly Dictionary<string, byte[]> _sessionArchives = new();
    private bool _overridesApplied = true;
    private LampManifest _lampManifest = LampManifest.Empty;
    private GlobalLightSettings _globalLight = GlobalLightSettings.None;
    private readonly MissionEntryCamera _entry = new();
    private MissionConditions _conditions = MissionConditions.Default;
    private readonly SunGizmo _sunGizmo = new();
    private readonly HashSet<int> _deferredCommandsFired = new();
    private MenuCameraLibrary _menuCameras = MenuCameraLibrary.Empty;
    private readonly CutsceneSkipHold _cutsceneSkip = new();
    private int _reportWatchAtFrame = -1;
    private string _watchSubject = string.Empty;
    private readonly BinocularOptics _binocularOptics = new();
    private Camera3D _inspectorEye = Camera3D.Default;
    private float _inspectorTangent = 1f;
    private float _inspectorAspect = 16f / 9f;
    /// <summary>
    /// Fixed capacity of 160 entries, allocated once with the host.
    /// </summary>
    private readonly DeferredLocalLight[] _localLightScratch = new DeferredLocalLight[160];
    private readonly StormLamp[] _stormLamps = new StormLamp[160];
    private readonly float[] _lampFieldVoxels = new float[4];
    private readonly float[] _lampFieldRanges = new float[4];
    private readonly List<ITaskPresenter> _taskPresenters = new();
    private readonly List<IHudOverlay> _hudOverlays = new();
    private List<(string, string)> _testOutroTickWrites = new();
    private MissionWarmUpGate _warmUp = new(0);
    private readonly MissionLoadSequence _loadSequence = new();
    private UiImage _loadingBgTexture = UiImage.None;
    private readonly List<(TitlePostPass, ShaderModuleId)> _modPasses = new();
    private readonly List<PostPassModule> _modPassesRunning = new();
    private readonly InputState _stillInput = new();
    private readonly InteractionPromptAnimation _interactionPrompt = new();
    private readonly List<StatusMessageDisplay> _guestMessages = new();
    private readonly List<(ICVar, EventHandler<CVarChangedEventArgs>)> _settingHandlers = new();
    private float _terrainHeightScale = 1f;
    private ShelterMapTransform _giRoofTransform = ShelterMapTransform.None;
    private readonly TitlePlayerPresentation _titlePresentation = new();
    private float _titlePresentationBlend = 1f;
    private readonly TouchControls _touchControls = new();
    private readonly HashSet<KeyCode> _touchKeys = new();
    private readonly HashSet<KeyCode> _touchKeysWanted = new();
    private readonly HashSet<MouseButton> _touchButtons = new();
    private readonly HashSet<MouseButton> _touchButtonsWanted = new();
    private ShelterHeightField _shelterField = ShelterHeightField.Empty;
    private TextureHandle _shelterMap = TextureHandle.None;

    /// <summary>
    /// The title is resolved before any field is set, so a build that cannot run startOn throws
    /// without partly constructing the host. Only titles and startOn are null-checked here.
    /// </summary>
    public GameHost(IPlatformHost platform, IGameWindow window, IGraphicsDevice device, IAudioDeviceFactory audioFactory,
        IWorkScheduler work, ILoadGate loadGate, ITitleCatalog titles, GameTitle startOn, VirtualFileSystem fileSystem,
        HostOptions options, string gamePath, IGarnoVikLogger logger)
    {
        ArgumentNullException.ThrowIfNull(titles);
        ArgumentNullException.ThrowIfNull(startOn);
        if (!titles.TryResolve(startOn, out TitleBinding binding))
        {
            throw new ArgumentException("This build cannot run '" + startOn.Id + "'.", nameof(startOn));
        }
        _platform = platform;
        _window = window;
        _device = device;
        _lampMaps = new LampShadowMaps(device);
        _flashlight = new PlayerFlashlight(device);
        _inspector = new WorldInspector(new InspectedWorld(this));
        _missionHost = new MissionHostServices(this);
        // _mission comes from the hosted mission, and later constructors read from it, so these
        // two lines must stay ahead of them.
        _hosted = titles.CreateHostedMission(_missionHost);
        _mission = _hosted.World;
        // The lambdas read _overrides and _resources when they are called, not now, so these
        // commands see whatever is loaded later. The third reports the result of
        // ApplyOverrideChange.
        _contentLayers = new ContentLayerCommands(
            () => _overrides,
            () => _resources,
            () =>
            {
                ApplyOverrideChange(out string report);
                return report;
            },
            logger);
        _audioFactory = audioFactory;
        _work = work;
        _loadGate = loadGate;
        _titles = titles;
        _titleRuntime = binding.Runtime;
        _presentation = binding.Presentation;
        _worldBuilder = binding.WorldBuilder;
        _gameplay = binding.Gameplay;
        _missionCatalogue = binding.Missions;
        _fileSystem = fileSystem;
        _options = options;
        _gamePath = gamePath;
        _logger = logger;
        _pacing = new PresentationPacingProbe(logger);
        _memory = new MemoryDiagnostics(device, logger);
        _menuBackdrop = new MenuBackdrop(device, logger);
        _menuFlow = new MenuFlow(device);
        _session = new MissionSession();
        _audioOut = new AudioOutput(audioFactory, fileSystem, logger, MenuSoundArchive);
        _cutsceneSounds = new CutsceneSounds(_audioOut);
        // Depends on _mission.SoundRandom, which is only available after the hosted mission is
        // created above.
        _effects = new WorldEffects(device, logger, _mission.SoundRandom, new WorldEffectsHost(this));
        _timeOfDay = new TimeOfDayLighting(device, options, new TimeOfDayHost(this));
        _lamps = new LevelLamps(device, new LevelLampsHost(this));
        _switch = new RendererSwitchService(device, logger);
        _debugOverlays = new DebugOverlays(device, window, options, logger, new DebugOverlaysHost(this));
        _outcome = new MissionOutcome(_session, logger, new MissionOutcomeHost(this));
    }

    /// <summary>
    /// Blocks until the loop ends, then drains and releases the enumerator through Stop before
    /// returning the exit code.
    /// </summary>
    public int Run()
    {
        Start();
        while (Step())
        {
        }
        Stop();
        return _exitCode;
    }

    /// <summary>
    /// A second Start throws. The first MoveNext already runs one frame, so the first frame happens
    /// inside Start.
    /// </summary>
    public void Start()
    {
        if (_frames != null)
        {
            throw new InvalidOperationException("The host has already been started.");
        }
        _frames = Frames().GetEnumerator();
        _stepping = _frames.MoveNext();
    }

    /// <summary>
    /// Returns false without doing any work before Start, after Stop, or once the loop has
    /// finished.
    /// </summary>
    public bool Step()
    {
        if (_frames == null || !_stepping)
        {
            return false;
        }
        _stepping = _frames.MoveNext();
        return _stepping;
    }

    /// <summary>
    /// Sets the flag that Frames checks before each frame, then pumps the enumerator to its end. It
    /// is disposed and nulled afterwards, so Start can be called again.
    /// </summary>
    public void Stop()
    {
        if (_frames == null)
        {
            return;
        }
        _stopRequested = true;
        while (_stepping)
        {
            _stepping = _frames.MoveNext();
        }
        _frames.Dispose();
        _frames = null;
    }

    /// <summary>
    /// Drives one computer frame: the key that opens and closes it, the camera flight between the player's eye
    /// and the map, and the presenter's update. Nothing runs while a menu or the console is open.
    /// </summary>
    private void UpdatePlayerDevices(FrameLoopState state)
    {
        // The flashlight switch is updated even when a menu or the console is open; it receives
        // those flags and decides for itself.
        UpdateFlashlightSwitch(_menuFlow.MenuMode, state.Console.IsOpen);
        if (_menuFlow.MenuMode || state.Console.IsOpen)
        {
            return;
        }
        // Since && binds tighter than ||, this returns when there is no subject, or when there is
        // neither a tactical computer nor a ready map computer.
        if (ComputerSubject() is not { } subject || TacticalComputer == null && _mapComputer is not { IsReady: true })
        {
            return;
        }
        // This is a one-shot scripted open. With ComputerCamFrame set to 300, it fires on the
        // first frame whose count is 300 or more, and _computerCamFired keeps it from firing
        // again. A value of 0 or less disables it.
        bool scripted = _options.ComputerCamFrame > 0
            && !_computerCamFired
            && _loop.Clock.FrameCount >= _options.ComputerCamFrame;
        if (scripted)
        {
            _computerCamFired = true;
        }
        bool key = ComputerKeyPressed() || scripted;
        // Escape can only close, and only the tactical computer.
        bool escape = _computerOpen && TacticalComputer != null
            && _window.Input.Keyboard.WasPressed(KeyCode.Escape);
        bool offered = ComputerMapOffered();
        ITacticalComputerPresenter? computer = TacticalComputer;
        if (computer != null)
        {
            int milliseconds = _loop.TimeSource.Milliseconds;
            // Seconds since the last computer frame, clamped between 0 and NearPlane. A 16 ms gap
            // gives 0.016, and a backwards clock gives 0.
            float computerDelta = Math.Clamp((milliseconds - state.LastComputerMilliseconds) / 1000f, 0f, NearPlane);
            state.LastComputerMilliseconds = milliseconds;
            CameraPose computerEye = CameraPose.FromCamera(subject.Camera);
            // The height is floored at 1 so a minimised window does not divide by zero when the
            // aspect ratio is computed.
            float computerEyeFov = VerticalFieldOfView((float)_window.Width / Math.Max(1, _window.Height), 1f);
            computer.MapAvailable = offered;
            // When the map is not offered, the map target equals the eye pose and field of view,
            // so the flight has nowhere to go.
            CameraPose computerMap = offered ? computer.Vantage() : computerEye;
            float computerMapFov = offered ? computer.FieldOfView : computerEyeFov;
            if (!_computerOpen && key)
            {
                _computerOpen = true;
                computer.Open(subject.BodyUnits);
                HostedPlayer?.SetMapComputerOpen(true);
                _window.CursorVisible = false;
                _window.CursorLocked = false;
                _computerFlight.BeginOpen(computerEye, computerEyeFov, computerMap, computerMapFov);
            }
            else if (_computerOpen && (key || escape) && _computerFlight.CanClose)
            {
                _computerFlight.BeginClose(computerMap, computerMapFov, computerEye, computerEyeFov);
            }
            if (_computerOpen)
            {
                // The flight rewrites both poses in place, and the presenter only gets input once
                // the flight reports the computer as interactive.
                _computerFlight.Update(computerDelta, ref computerEye, ref computerMap, computerMapFov);
                if (_computerFlight.IsInteractive)
                {
                    computer.Update(_window.Input, computerDelta, subject.BodyUnits, _window.Width, _window.Height);
                }
                // Open state is cleared only when the flight reaches Closed, not when the close
                // begins.
                if (_computerFlight.Phase == MapComputerPhase.Closed)
                {
                    _computerOpen = false;
                    _computerFlight.Reset();
                    HostedPlayer?.SetMapComputerOpen(false);
                }
                // While the computer is open, it owns the input.
                _window.Input.Captured = true;
                return;
            }
        }
        else if (_mapComputer is { IsReady: true } geometry && HostedPlayer != null)
        {
            geometry.MapAvailable = offered;
            GatherComputerInput();
            // A scripted press is held for several frames.
            if (scripted)
            {
                // PressComputerCamKey decrements first. Starting from 4, the key is down on three
                // calls (3, 2 and 1 remaining), up on the fourth (0), and the packet is released
                // on the next call.
                _computerCamKeyFrames = 4;
            }
            PressComputerCamKey();
            if (_computerOpen)
            {
                _window.Input.Captured = true;
            }
        }
    }

    /// <summary>
    /// Presses the map computer's bound key on a scripted input packet for as many frames as are left,
    /// and releases that packet once they run out.
    /// </summary>
    private void PressComputerCamKey()
    {
        // The shared scripted input is cleared only if it still points at this packet, so a packet
        // set by another source is left alone.
        if (_computerCamKeyFrames <= 0)
        {
            if (_computerCamInput != null && ReferenceEquals(ScriptedViewInput, _computerCamInput))
            {
                ScriptedViewInput = null;
            }
            _computerCamInput = null;
            return;
        }
        _computerCamKeyFrames--;
        // If the binding does not parse as a keyboard key, the frame is still used up but nothing
        // is pressed.
        if (!InputBindingKeyNames.TryParseKeyboardKey(
                PlayerProfileInputBindings.BoundKeyName(_configuration.Active, PlayerInputBindings.ConfigName(PlayerAction.MapComputer)),
                out KeyCode key))
        {
            return;
        }
        _computerCamInput ??= new InputState();
        // The frame begins before the key is set, so each call produces a fresh press or release
        // edge.
        _computerCamInput.Keyboard.BeginFrame();
        _computerCamInput.Keyboard.SetKey(key, down: _computerCamKeyFrames > 0);
        ScriptedViewInput = _computerCamInput;
    }

    /// <summary>Accumulates pointer deltas, buttons, wheel steps and the map key between device reads.</summary>
    private void GatherComputerInput()
    {
        // Mouse motion is summed across frames until the next read. Buttons are OR-ed as bit 1 for
        // left and bit 2 for right, counting both held and newly pressed.
        MouseState mouse = _window.Input.Mouse;
        _computerCountsX += mouse.DeltaX;
        _computerCountsY += mouse.DeltaY;
        if (mouse.IsDown(MouseButton.Left) || mouse.WasPressed(MouseButton.Left))
        {
            _computerButtons |= 1;
        }
        if (mouse.IsDown(MouseButton.Right) || mouse.WasPressed(MouseButton.Right))
        {
            _computerButtons |= 2;
        }
        // Only the sign of the wheel is kept, so a large delta counts as one step, the same as a
        // single notch.
        _computerWheel += Math.Sign(mouse.WheelDelta);
        // A press on the frame the computer opened is ignored, so the key that opened it is not
        // read again as the map key.
        _computerMapKey |= _computerOpen && _loop.Clock.FrameCount != _computerOpenedFrame && ComputerKeyPressed();
    }

    /// <summary>Takes one read's worth of pointer input and clears it; the wheel gives up one step per read.</summary>
    private ComputerPointerInput TakeComputerInput()
    {
        // One wheel step is used per read: positive sets 0x100 and negative sets 0x200. A count of
        // 3 therefore gives three reads carrying 0x100, leaving 2, 1 and then 0.
        int buttons = _computerButtons;
        if (_computerWheel > 0)
        {
            buttons |= 0x100;
            _computerWheel--;
        }
        else if (_computerWheel < 0)
        {
            buttons |= 0x200;
            _computerWheel++;
        }
        // Motion, buttons and the map key are cleared after every read, but leftover wheel steps
        // carry over to later reads.
        ComputerPointerInput input = new(_computerCountsX, _computerCountsY, buttons, _computerMapKey);
        _computerMapKey = false;
        _computerCountsX = 0;
        _computerCountsY = 0;
        _computerButtons = 0;
        return input;
    }

    /// <summary>
    /// Runs whenever the mission computer opens or closes. Pending map-key and wheel input is
    /// discarded both ways, and only an opening records the frame that GatherComputerInput checks.
    /// </summary>
    private void MissionComputerChanged(bool open)
    {
        _computerOpen = open;
        _computerMapKey = false;
        if (open)
        {
            _computerOpenedFrame = _loop.Clock.FrameCount;
        }
        _window.CursorVisible = false;
        _window.CursorLocked = false;
        _computerWheel = 0;
    }

    /// <summary>Whether the hosted player's map computer is in use, with no tactical computer present.</summary>
    private bool UsesMissionComputer => TacticalComputer == null && _mapComputer is { IsReady: true } && HostedPlayer != null;

    /// <summary>The window size in UI-scaled pixels.</summary>
    private (int Width, int Height) ComputerDisplaySize
    {
        get
        {
            // The scale is at least 1, so the division is safe. At 1920x1080 with scale 2 the
            // result is 960x540.
            int scale = Math.Max(1, UiScale.Resolve(_options.UiScale, _window.Width, _window.Height));
            return (_window.Width / scale, _window.Height / scale);
        }
    }

    /// <summary>
    /// Fall back to 320 by 240 when the window reports a size of zero or less.
    /// </summary>
    private int SafeWindowWidth => _window.Width > 0 ? _window.Width : 320;
    private int SafeWindowHeight => _window.Height > 0 ? _window.Height : 240;

    private IHostedPlayer? HostedPlayer => _hosted.Player;

    /// <summary>
    /// In a browser this uses HostUptime rather than reading the process start time.
    /// </summary>
    private static double SinceProcessStart()
    {
        if (!OperatingSystem.IsBrowser())
        {
            return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
        }
        return HostUptime.Elapsed.TotalMilliseconds;
    }

    private GarnoVik.Game.World.WorldWalls.Blocked ThirdPersonWalls()
        => _mission.Collision.Walls;

    /// <summary>
    /// Whether a full-screen user menu — the pause menu or the mission-failed menu — owns the pointer.
    /// </summary>
    internal static bool MenuOwnsPointer(bool pauseMenu, bool missionFailedMenu) => pauseMenu | missionFailedMenu;


    /// <summary>
    /// Runs the frame loop as an enumeration: each step runs one frame, until the platform closes,
    /// a stop is requested or a frame ends the run.
    /// </summary>
    private IEnumerable<bool> Frames()
    {
        // The stop flag and platform closure are checked before every frame. When StepFrame
        // returns true the enumeration ends without yielding, so that Step returns false.
        while (!_platform.Closed && !_stopRequested)
        {
            if (StepFrame())
            {
                yield break;
            }
            yield return true;
        }
    }

    /// <summary>Drains the queued key presses and, when asked, runs the console binds they name — only while neither the console nor a screen owns the keys.</summary>
    private void DrainPressQueue(FrameLoopState state, bool executeBinds)
    {
        // Presses are drained only while the console is closed, is not isolated from saved
        // settings, and input is not captured; otherwise they stay queued. With executeBinds
        // false, drained presses are simply dropped.
        if (!state.Console.IsOpen && !state.Console.IsolatedFromSavedSettings
            && !_window.Input.Captured)
        {
            while (_window.Input.Keyboard.TryDequeuePress(out KeyCode pressedKey))
            {
                if (executeBinds)
                {
                    state.Console.System.ExecuteBind(BindKeyNames.NameOf(pressedKey));
                }
            }
        }
    }

    /// <summary>
    /// Names what the saved settings ask for that the running backend does not implement,
    /// so a run on one that lacks them is not read as a defect in them.
    /// </summary>
    private void WarnAboutSettingsTheBackendIgnores()
    {
        // Nothing is logged when the backend implements every setting.
        IReadOnlyList<string> unimplemented = _device.Capabilities.UnimplementedSettings;
        if (unimplemented.Count == 0)
        {
            return;
        }
        foreach (string name in unimplemented)
        {
            // Warns only about settings that are registered and changed from their default;
            // unknown names and default values stay silent.
            if (CVarRegistry.Default.TryGet(name, out ICVar cvar) && !cvar.IsDefault)
            {
                _logger.Warning("Render", $"{name} is {cvar.ValueText}, but {_device.Capabilities.Renderer} does not implement it yet — " +
                    $"the value is kept and does nothing until that pass lands (default {cvar.DefaultText}).");
            }
        }
    }

    public void Dispose()
    {
        // CVar change handlers hold a static registry and a delegate that roots
        // this host; release them so repeated construction cannot leak through
        // the shared registry.
        ReleaseSettingHandlers();
        // Each optional resource is disposed only if it was created.
        _sky?.Dispose();
        _rain?.Dispose();
        _storm?.Dispose();
        _terrain?.Dispose();
        _forest?.Dispose();
        _forest = null;
        _water?.Dispose();
        _water = null;
        _retailWeather?.Dispose();
        _retailWeather = null;
        _world?.Dispose();
        _soldiers?.Dispose();
        _menuBackdrop.Dispose();
        _menuFlow.Dispose();
        _heldWeapon?.Dispose();
        _gunPickupRenderer?.Dispose();
        _hud?.Dispose();
        _remasteredHud?.Dispose();
        _debugOverlay?.Dispose();
        _mapComputer?.Dispose();
        _mapComputerDevice?.Dispose();
        _tacticalComputer?.Dispose();
        _messages?.Dispose();
        _marks?.Dispose();
        _tracers?.Dispose();
        _effects.Dispose();
        _cameraStatusLights?.Dispose();
        _grenadeRenderer?.Dispose();
        _missileRenderer?.Dispose();
        _retailMenus?.Dispose();
        _arms?.Dispose();
        _titleArms?.Dispose();
        _titleHud?.Dispose();
        _gi?.Dispose();
        _detailMaps?.Dispose();
        _rainAmbience?.Dispose();
        // Audio output is disposed last.
        _audioOut.Dispose();
    }

    /// <summary>
    /// Holding Escape or a touch while a cutscene plays breaks it, stops its sounds and clears its captions.
    /// Reads the device directly. Nothing happens once the objectives are complete.
    /// </summary>
    private void UpdateCutsceneSkip(FrameLoopState state)
    {
        if (_mission.Objectives?.IsComplete == true)
        {
            return;
        }
        // Keeps its own timestamp, separate from the computer's, with the same clamp between 0 and
        // NearPlane.
        int milliseconds = _loop.TimeSource.Milliseconds;
        float delta = Math.Clamp((milliseconds - _lastCutsceneSkipMilliseconds) / 1000f, 0f, NearPlane);
        _lastCutsceneSkipMilliseconds = milliseconds;
        bool menuFree = !_menuFlow.MenuMode && !state.Console.IsOpen;
        // A cutscene counts as playing if it reports playing or still has an active scene, and
        // never while a menu or the console is open.
        bool playing = menuFree && (_mission.Cutscenes?.IsPlaying == true || _mission.Cutscenes?.ActiveScene != null);
        bool titleScene = menuFree && TitlePlayer is { IsCutscenePlaying: true };
        bool pointer = _window.Input.Keyboard.IsDown(KeyCode.Escape) // Escape is the skip key
            || _window.Input.Touch.AnyDown;
        // Title-player scenes only build up the hold time; a break, the sound stop and the caption
        // clear happen only for mission cutscenes.
        if (_cutsceneSkip.Update(playing || titleScene, pointer, delta) && playing)
        {
            _mission.Cutscenes?.RequestBreak();
            _cutsceneSounds.StopAll();
            _mission.Objectives?.ClearCutsceneMessages();
        }
    }
}
