using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Core.Titles;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Engine.Titles;
using FentaTec.Rendering;
using FentaTec.Game.Hosting;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Shaders;
using FentaTec.Game.Player;
using FentaTec.Host.DevTools;
using FentaTec.Host.Diagnostics;
using FentaTec.Host.Editor;
using FentaTec.Host.Infrastructure;
using FentaTec.Host.Lighting;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Host.Titles;
using FentaTec.Host.Menu;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using SysPath = System.IO.Path;
using FentaTec.UI.Focus;

namespace FentaTec.Host;

/// <summary>
/// The application host: owns every subsystem and wires them into the fixed-step frame loop.
///
/// This is the composition root the engine architecture calls for — it knows
/// about actors, maps and players (game concerns) and about the platform and graphics
/// abstractions; the rendering side sees none of it.
/// </summary>
public sealed partial class GameHost : IDisposable
{


    private readonly List<EnemyOverlayBox> _binocularContacts = [];

    /// <summary>Title-mission marks the player set, keyed by what each one points at: a
    /// vehicle for its own entry, or a point --- the stronghold or bomb it tracks.
    /// Replaced when the definition loads; never when it reloads (<see cref="HostUsagePhase.SessionBlock"/>).</summary>
    private readonly Dictionary<object, BinocularMarkerColor> _titleMarked = new();


    private readonly List<ChatHeard> _coopChat = [];
    private readonly Dictionary<int, FentaTec.Audio.AudioVoiceHandle> _bombWork = [];
    /// <summary>
    /// MaxValue here means no bomb tick or beep has happened yet.
    /// </summary>
    private long _bombLastTick = long.MaxValue;
    private long _bombLastBeep = long.MaxValue;
    private readonly List<string> _chatSent = [];
    /// <summary>
    /// -1 means no sent line is being recalled from the chat history.
    /// </summary>
    private int _chatRecall = -1;
    private readonly KeyRepeater _chatBackspace = new(0.4f, 0.035f);
    private readonly KeyRepeater _chatDelete = new(0.4f, 0.035f);
    private readonly KeyRepeater _chatLeft = new(0.4f, 0.035f);
    private readonly KeyRepeater _chatRight = new(0.4f, 0.035f);
    /// <summary>
    /// NaN means the chat keys have not been stamped with a time yet.
    /// </summary>
    private double _chatKeysAt = double.NaN;
    private readonly MapComputerCamera _computerFlight = new();

    /// <summary>The frame the computer last opened on; the fling waits one frame after so
    /// position and solve have already been made on the frame it took off.</summary>
    private long _computerOpenedFrame = -1;

    /// <summary>Each joined mission's shared fixed-point data, decoded once a session
    /// admits its full member count (OID 1.1.1.2). A session has at most 16 members and
    /// each keeps its own map, so the pool's worst case is sixteen; disposed with 16.</summary>
    private readonly Dictionary<(LoadedMission Shell, int Map), LoadedMission> _borrowed = [];

    /// <summary>Named marks a client sets in the world, shown to every session player.
    /// Purely a host-local annotation: the host keeps the points
    /// behind the names so a snapshot can carry them, but neither gameplay nor the
    /// scene graph ever sees a host-owned point.</summary>
    private readonly List<(string Name, Vector3d Point, int Time)> _coopMarks = [];

    /// <summary>Password for the dev RCON console: shared with remote tools,
    /// independent of the operator password. Empty disables RCON. Comes from the
    /// <c>rcon_password</c> setting or the <c>--rcon-password</c> flag.</summary>
    private string _rconPassword = string.Empty;

    /// <summary>Audio each decoded avatar demo still owes the ears. A tick stops
    /// contributing when its frame leaves playback, so a caught-up player falls silent
    /// rather than running a backlog of offline speech. Absent once the voice ends.</summary>
    private readonly Dictionary<int, HeardVoice> _heardVoices = [];

    /// <summary>Captured speech not yet a whole codec frame. <see cref="IAudioCapture"/>
    /// returns whatever the device produced rather than exact frames; the residue carries
    /// to the next tick, the way decoding never pads the demo's spoken span.</summary>
    private readonly List<short> _micPending = [];

    /// <summary>Decode scratch: capture, codec frame and packet. All three are
    /// capacities, never logic edges, and all are reused each tick.</summary>
    private readonly short[] _micRead = new short[4800];
    /// <summary>
    /// 960 samples is one codec frame, and the 400-byte buffer is the most that one encoded packet
    /// may take.
    /// </summary>
    private readonly short[] _voicePcm = new short[960];
    private readonly byte[] _voicePacket = new byte[400];

    /// <summary>The last mission the client tried to enter, so the failure banner names
    /// what was being entered rather than inheriting the name of whatever was loaded
    /// before it.</summary>
    private int _listenedAt = int.MinValue;

    /// <summary>The session's own missions when the player is the ONLY one: the same
    /// in-memory pool the multi member downloads into, mirrored to one folder.</summary>
    private readonly Dictionary<string, byte[]> _sessionArchives = [];

    /// <summary>Whether the engine carries the retail mods (title config and resource
    /// overrides), captured once every source that may set it has been read.</summary>
    private bool _overridesApplied = true;

    /// <summary>Parsed lamp manifest for the staged retail archive; empty until a
    /// retail archive is staged.</summary>
    private LampManifest _lampManifest = LampManifest.Empty;

    /// <summary>World-time lighting for the current mission's sun:
    /// the visible fog and the per-light environment modulation. None keeps
    /// the constant fog of the staged default Environment; the host recomputes per
    /// second and applies to the draw device only.</summary>
    private GlobalLightSettings _globalLight = GlobalLightSettings.None;

    /// <summary>Mission entry camera: a timed spawn dip over the first
    /// seconds of a level, guarded against the solid world — the level can start
    /// beside scenery and nobody is through the gate yet, so the camera must not
    /// dive a metre into it.</summary>
    private readonly MissionEntryCamera _entry = new();

    /// <summary>The current mission's conditions: its scene sun, its fog and its
    /// declared lights. OID supplies one sun direction per level and a single global
    /// clear-day exponential fog (reverse engineering § Lighting and Weather); everything
    /// else moves only on scripted weather. Re-derived by the mission load from the
    /// mapdesc; the gizmo overrides the sun while lit.</summary>
    private MissionConditions _conditions = MissionConditions.Default;

    /// <summary>Host-local lighting tuning over a disc mission's declared conditions:
    /// the sun being aimed this session. An override, never the
    /// staged file — the player may aim it (override-settings-flag).</summary>
    private readonly SunGizmo _sunGizmo = new();

    private readonly HashSet<int> _deferredCommandsFired = [];

    /// <summary>Camera views the main menu's 3D backdrop flies through:
    /// authored AOT keyframes over the staged world's own geometry, one of which is
    /// solved per booted mission. Empty until a retail archive is staged.</summary>
    private MenuCameraLibrary _menuCameras = MenuCameraLibrary.Empty;

    private readonly CutsceneSkipHold _cutsceneSkip = new();

    /// <summary>What the demo camera follows during playback; null leaves the view free.</summary>
    private int? _demoFollow = 0;

    private readonly List<string[]> _editorPendingCommands = [];

    private readonly EditorPlacementMotion _editorMotion = new();

    private readonly EditorPlacementVisibility _editorVisibility = new();

    private int _reportWatchAtFrame = -1;

    private string _watchSubject = string.Empty;

    private string _fogTitle = "igi1";

    /// <summary>Binocular optics: marks a waiting overlay box and keeps each EnemyOverlayBox
    /// icon's slot across frames, which the physical eyepiece's parallax depends on.</summary>
    private readonly BinocularOptics _binocularOptics = new();

    /// <summary>The hosted mission behind each running title, by the adapter record the
    /// host sees. One for a single-player game, one per occupied party slot for a
    /// co-operative server; only the focused one drives the world and the HUD.</summary>
    private readonly Dictionary<ITitleGameplay, IHostedMission> _titleMissions = new(ReferenceEqualityComparer.Instance);

    // Screen apertures the electronic sight is projected through: refreshed
    // each frame from the viewport and the eye velocity, read by the next frame's overlay.
    private Camera3D _inspectorEye = Camera3D.Default;
    /// <summary>
    /// These start as a unit tangent and a 16:9 aspect until the first frame measures the viewport.
    /// </summary>
    private float _inspectorTangent = 1f;
    private float _inspectorAspect = 16f / 9f;

    /// <summary>Local-light scratch the indoor lamps are distilled into each frame.</summary>
    private readonly DeferredLocalLight[] _localLightScratch = new DeferredLocalLight[160];

    /// <summary>The same per-frame distillation, plus what drawing each lamp's geometry
    /// needs: its size and its Light<c>n</c>. <see cref="DeferredLocalLight"/>
    /// carries neither.</summary>
    private readonly StormLamp[] _stormLamps = new StormLamp[160];

    /// <summary>The four light-field manifolds the world's point lamps occupy:
    /// the manifold's cell width, and each node's reach. A manifold of free space is 0 cells
    /// (<see cref="GiLightManifold"/>), which the view's gate admits unconditionally.</summary>
    private readonly float[] _lampFieldVoxels = new float[4];
    private readonly float[] _lampFieldRanges = new float[4];

    /// <summary>In-world widgets the mouse HUD asked this frame to draw over the 3D view;
    /// cleared at the top of each frame's HUD step.</summary>
    private readonly List<ITaskPresenter> _taskPresenters = [];
    private readonly List<IHudOverlay> _hudOverlays = [];

    /// <summary>Mission failure-screen writes that target the loaded archive.</summary>
    private List<(string Mission, string Data)> _testOutroTickWrites = [];

    /// <summary>The mission warm-up gate: fresh on every mission
    /// start, carrying the frame the world came up and the target it must sit
    /// stable for.</summary>
    private MissionWarmUpGate _warmUp = new(0);
    private readonly MissionLoadSequence _loadSequence = new();

    private readonly BombPickupWatch _bombPickup = new();

    /// <summary>Retail post-pass shaders the mod engine has added or retargeted, keyed by
    /// the target stage: name, target and source declared in the title config,
    /// opened through the same VFS as the staged retail shaders and cached against
    /// <see cref="_renderRetailModules"/>.</summary>
    private readonly List<(TitlePostPass Pass, ShaderModuleId Module)> _modPasses = [];

    /// <summary>What the renderer was last handed as the title's user passes, so the handoff
    /// only runs when the diff actually moved something.</summary>
    private readonly List<PostPassModule> _modPassesRunning = [];

    /// <summary>Sim frame the current mission's map page was shot on; reset by each load.</summary>
    private long _mapShotSceneFrame = -1;

    /// <summary>Every action the player took this session is stamped with the seconds it
    /// happened at, measured the way OID measures it: INTERVALRESOLUTION per beat (reverse
    /// engineering § Time Materialization, § Mission Initialization).</summary>
    private readonly Stopwatch _partyClock = Stopwatch.StartNew();

    /// <summary>Mission the completion reports were issued for, so the boundary reports
    /// exactly once per load rather than once per frame the player remains inside the
    /// mission; empty until a mission has completed.</summary>
    private string _partyReported = string.Empty;

    /// <summary>An empty input, reused for every simulation tick while the gate holds —
    /// the world does not read the player, and this spares a state object per hitch tick.</summary>
    private readonly InputState _stillInput = new();

    /// <summary>The player's two-phase <see langword="+use"/> prompt, owned here so a
    /// non-sim frame can show one closing against the column it last saw; see
    /// <see cref="InteractionPromptAnimation"/>.</summary>
    private readonly InteractionPromptAnimation _interactionPrompt = new();

    /// <summary>Messages chat relayed from other joined players: shown for the guest's own
    /// participant and the other seats. The host's in-game chat goes into the main queue
    /// instead, ending up on the host's own participant. Not persisted across unload.</summary>
    private readonly List<StatusMessageDisplay> _guestMessages = [];

    /// <summary>GameHost subscriptions to apply m_* tuning + spawn hooks.</summary>
    private readonly List<(ICVar v, EventHandler<CVarChangedEventArgs> h)> _settingHandlers = [];
    private float _terrainHeightScale = 1f;
    private ShelterMapTransform _giRoofTransform = ShelterMapTransform.None;

    /// <summary>The mission's title-sequence camera and the eased blend of its part of the
    /// staked view. Both retail missions run this camera; the menu's timed loop
    /// is the short window around kick-in before the controller takes the staked position.
    /// The presentation is the NO-INTERACTION camera of
    /// <c>ControlPresentation.cs:257-298</c>, which is only half the answer: how much of it
    /// governs (<see cref="TitlePlayerPresentation"/>) is re-derived from every sim tick's
    /// keys — OID tests them from the dispatch it never runs — and is <b>0</b> before the
    /// player's first key, which is why the player opens from the staked view and only eases
    /// onto their own. Both campaigns hand the player a weapon, so both bead the same view.</summary>
    private readonly TitlePlayerPresentation _titlePresentation = new();

    /// <summary>The share of the title view actually shown: 1 for the whole title view while
    /// no key is down, eased out to the player's own view once one has been. A
    /// held key keeps it at 1 - the retail camera stays fastened - so the air held is flown
    /// from the staked position; the next sim tick hands the position over.</summary>
    private float _titlePresentationBlend = 1f;

    /// <summary>The on-screen buttons that stand for the keyboard keys the game asks for,
    /// for a screen with no keyboard. Drawn over the view by
    /// <see cref="DrawTitleHud()"/>; hidden the moment a real mouse moves, since the
    /// machine may then be played by either.</summary>
    private readonly TouchControls _touchControls = new();

    /// <summary>The keys the buttons have made down this frame, kept so a frame that draws no
    /// HUD - the firing range has none - releases them instead of leaving them half-down.</summary>
    private readonly HashSet<KeyCode> _touchKeys = [];

    /// <summary>What the buttons asked for this frame, rebuilt from zero every frame and
    /// reconciled into <see cref="_window"/>'s input - what the pause-menu and console paths
    /// still do directly into the keyboard. The swap is what keeps a KEPT key down: pushing
    /// presses only, a finger resting on a button then dropped its every repeat.</summary>
    private readonly HashSet<KeyCode> _touchKeysWanted = [];
    private readonly HashSet<MouseButton> _touchButtons = [];
    private readonly HashSet<MouseButton> _touchButtonsWanted = [];
    private readonly HashSet<int> _touchWheels = [];
    private readonly HashSet<int> _touchWheelsWanted = [];

    /// <summary>The editor at the title screen's own mouse.</summary>
    private readonly TouchLayoutEditor _touchEditor = new();

    /// <summary>Where the player's edits to the on-screen mouse are kept: the live layout
    /// above, the file it lives in, and the Quit/Reset a row gets - in this, the back button's
    /// meaning, which is ESC is.</summary>
    private readonly HudLayoutOverrides _touchHudLayout = new(new TouchLayout());

    /// <summary>A canned mouse for a process told to demonstrate it: presses
    /// scheduled for given frames, since exercising a screen held to probe for one steals those
    /// frames back. From <c>--touch-demo</c>.</summary>
    private readonly Queue<(string Button, float X, float Y, int Frame)> _touchScript = [];

    /// <summary>The release path's occlusion field stood up once per mission:
    /// 16×16 m columns behind the engine's 17.4 m test margin. Empty until the mission builds.</summary>
    private ShelterHeightField _shelterField = ShelterHeightField.Empty;

    /// <summary>The full mission page 18x18, which must have been filed by every host:
    /// a side that never shot it saves zeros over the real Sarge this one filed.</summary>
    private TextureHandle _shelterMap = TextureHandle.None;

    public GameHost(
        IPlatformHost platform,
        IGameWindow window,
        IGraphicsDevice device,
        IAudioDeviceFactory audioFactory,
        IWorkScheduler work,
        ILoadGate loadGate,
        ITitleCatalog titles,
        GameTitle startOn,
        VirtualFileSystem fileSystem,
        HostOptions options,
        string gamePath,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(titles);
        ArgumentNullException.ThrowIfNull(startOn);
        // An unknown title fails here, before any device or subsystem is created, so a failed
        // constructor leaves nothing to dispose.
        if (!titles.TryResolve(startOn, out TitleBinding binding))
            throw new ArgumentException($"This build cannot run '{startOn.Id}'.", nameof(startOn));

        _platform = platform;
        _window = window;
        _device = device;
        _lampMaps = new LampShadowMaps(device);
        _flashlight = new PlayerFlashlight(device);
        _inspector = new WorldInspector(new InspectedWorld(this));
        _missionHost = new MissionHostServices(this);
        // BindMission runs before the layer commands and before the binding's fields are assigned.
        // Those commands read overrides and resources later, through lambdas, so nothing is read
        // during construction.
        BindMission(titles, binding);
        _contentLayers = new ContentLayerCommands(
            () => _overrides,
            () => _resources,
            () =>
            {
                ApplyOverrideChange(out string report);
                return report;
            },
            logger);
        _work = work;
        _loadGate = loadGate;
        _titles = titles;
        _titleRuntime = binding.Runtime;
        _presentation = binding.Presentation;
        _worldBuilder = binding.WorldBuilder;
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
        // The sound source is captured as a lambda, so the effects always see the random stream of
        // the current mission, not the one loaded at construction.
        _effects = new WorldEffects(device, logger, () => _mission.SoundRandom, new WorldEffectsHost(this), _work);
        _timeOfDay = new TimeOfDayLighting(device, options, new TimeOfDayHost(this));
        _lamps = new LevelLamps(device, new LevelLampsHost(this));
        _switch = new RendererSwitchService(device, logger);
        _debugOverlays = new DebugOverlays(device, window, options, logger, new DebugOverlaysHost(this));
        _outcome = new MissionOutcome(_session, logger, new MissionOutcomeHost(this));
    }

    /// <summary>Runs the frame loop to completion and returns the process exit code.</summary>
    public int Run()
    {
        Start();
        // The body is empty on purpose, because Step does all the work. The loop ends when the
        // frame sequence finishes, and Stop then finds nothing left to drain.
        while (Step())
        {
        }
        Stop();
        return _exitCode;
    }

    public void Start()
    {
        // Start may run only once per run of the loop. A second call while a frame sequence is
        // live would orphan the first enumerator without disposing it.
        if (_frames != null)
            throw new InvalidOperationException("The host has already been started.");
        _frames = Frames().GetEnumerator();
        // The first MoveNext runs the sequence up to its first yield, so setup happens here rather
        // than on the first Step. If the sequence ends right away, Step returns false from the
        // start.
        _stepping = _frames.MoveNext();
    }

    public bool Step()
    {
        if (_frames == null || !_stepping)
            return false;
        // Each call advances the frame enumerator by exactly one frame; once it reports false,
        // every later call returns false without touching the enumerator again.
        _stepping = _frames.MoveNext();
        return _stepping;
    }

    public void Stop()
    {
        if (_frames == null)
            return;
        // The flag is raised before draining so the frame sequence can see that a stop was asked
        // for and wind down. The loop then runs the remaining frames to the end, so the cleanup
        // inside the iterator runs before the enumerator is disposed.
        _stopRequested = true;
        while (_stepping)
            _stepping = _frames.MoveNext();
        // Disposing only after the enumerator has run out means the iterator never gets cut off
        // partway through a frame.
        _frames.Dispose();
        // Clearing the enumerator makes a second Stop a no-op, and lets Start run again without
        // throwing.
        _frames = null;
    }

    private void DrainPressQueue(FrameLoopState state, bool executeBinds)
    {
        // Queued presses are left alone while the console is open, while it is isolated from the
        // saved settings, or while input is captured, so those keys are not lost or bound twice.
        if (state.Console.IsOpen || state.Console.IsolatedFromSavedSettings || _window.Input.Captured)
            return;

        KeyCode key = default;
        // With executeBinds false, the queue is still drained and the presses are discarded, so
        // stale presses do not fire on a later frame.
        while (_window.Input.Keyboard.TryDequeuePress(out key))
        {
            if (executeBinds)
                state.Console.System.ExecuteBind(BindKeyNames.NameOf(key));
        }
    }

    private void WarnAboutSettingsTheBackendIgnores()
    {
        IReadOnlyList<string> unimplemented = _device.Capabilities.UnimplementedSettings;
        if (unimplemented.Count == 0)
            return;

        foreach (string name in unimplemented)
        {
            // Only settings that exist and differ from their default are reported, so a backend
            // gap that the player never touched stays quiet.
            if (!CVarRegistry.Default.TryGet(name, out var setting) || setting.IsDefault)
                continue;
            _logger.Warning("Render",
                $"{name} is {setting.ValueText}, but {_device.Capabilities.Renderer} does not implement it yet — the value is kept and does nothing until that pass lands (default {setting.DefaultText}).");
        }
    }

    private WorldWalls.Blocked ThirdPersonWalls() => _mission.Collision.Walls;

    /// <summary>
    /// Any single menu that is open claims the pointer; the world gets it only when all three are
    /// closed.
    /// </summary>
    internal static bool MenuOwnsPointer(bool pauseMenu, bool missionFailedMenu, bool frontEnd)
        => pauseMenu || missionFailedMenu || frontEnd;

    public void Dispose()
    {
        // Setting handlers and the party are released first, so no callback or network event
        // reaches a subsystem while it is being disposed.
        ReleaseSettingHandlers();
        ReleaseSessionCheatLock();
        LeaveParty();
        // A quit leaves the room and stops a dedicated server started here; a renderer switch
        // carries the session on to the next host.
        if (RendererSwitchRequest is null)
            _coop?.Dispose();
        ((IDisposable?)_sky)?.Dispose();
        _rain?.Dispose();
        _storm?.Dispose();
        ((IDisposable?)_terrain)?.Dispose();
        ((IDisposable?)_forest)?.Dispose();
        _forest = null;
        ((IDisposable?)_water)?.Dispose();
        _water = null;
        ((IDisposable?)_retailWeather)?.Dispose();
        _retailWeather = null;
        ((IDisposable?)_world)?.Dispose();
        ((IDisposable?)_soldiers)?.Dispose();
        DisposeModePoints();
        _menuBackdrop.Dispose();
        _menuFlow.Dispose();
        ((IDisposable?)_heldWeapon)?.Dispose();
        ((IDisposable?)_hud)?.Dispose();
        ((IDisposable?)_remasteredHud)?.Dispose();
        _touchIcons?.Dispose();
        _missionPictures?.Dispose();
        _debugOverlay?.Dispose();
        ((IDisposable?)_mapComputer)?.Dispose();
        _mapComputerDevice?.Dispose();
        ((IDisposable?)_tacticalComputer)?.Dispose();
        _messages?.Dispose();
        ((object?)_worldView as IDisposable)?.Dispose();
        _effects.Dispose();
        _modelGlows?.Dispose();
        ((IDisposable?)_retailMenus)?.Dispose();
        ((IDisposable?)_arms)?.Dispose();
        ((IDisposable?)_titleArms)?.Dispose();
        ((IDisposable?)_titleHud)?.Dispose();
        _gi?.Dispose();
        _detailMaps?.Dispose();
        _rainAmbience?.Dispose();
        // The audio output is disposed last, because the effects and ambience disposed above it
        // may still hold voices on it.
        _audioOut.Dispose();
    }

    private void UpdateCutsceneSkip(FrameLoopState state)
    {
        int now = _loop.TimeSource.Milliseconds;
        // The delta is clamped into 0..NearPlane seconds, so a long stall or a clock that steps
        // backwards can neither finish the hold in one frame nor wind it back. For example, a 3000
        // ms gap becomes NearPlane rather than 3.
        float elapsed = Math.Clamp((now - _lastCutsceneSkipMilliseconds) / 1000f, 0f, NearPlane);
        _lastCutsceneSkipMilliseconds = now;

        bool inWorld = !_menuFlow.MenuMode && !state.Console.IsOpen;
        // Only a playing scene counts here. It must allow breaking, or a break must already be in
        // progress. A followed session never lets the local player skip, because the remote side
        // drives its scenes.
        bool skippable = inWorld
            && _mission.Scenes is { IsPlaying: true } scenes
            && (scenes.CanBreak || _cutsceneSkip.Breaking)
            && TickObserver is not ISessionFollower;
        // A title-player cutscene still drives the prompt's fill, but it takes the early return
        // below, so no break is requested on the mission's scenes.
        bool titleScene = inWorld && TitlePlayer is { IsCutscenePlaying: true };
        bool held = _window.Input.Keyboard.IsDown(KeyCode.Escape) || _window.Input.Touch.AnyDown;
        bool followedScene = TickObserver is ISessionFollower && (_mission.Scenes?.IsPlaying ?? false);

        // When a followed cutscene ends, its leftover sounds and subtitle messages are cleared.
        // Nothing local would skip it, so nothing else would clear them.
        if (_followedScene && !followedScene)
        {
            _cutsceneSounds.StopAll();
            _mission.Progress?.ClearCutsceneMessages();
        }
        _followedScene = followedScene;

        // The hold is updated even when nothing can be skipped, so the prompt can fade out and the
        // hold can reset once skipping stops being possible.
        bool skipped = _cutsceneSkip.Update(skippable || titleScene, held, elapsed);
        if (!skippable)
            return;

        // The break is asked for on every frame that Breaking holds, not only on the frame the
        // hold completes.
        if (_cutsceneSkip.Breaking)
            _mission.Scenes.RequestBreak();
        // Sounds and messages are cleared only on the frame the skip fires, so the skipped scene
        // leaves nothing audible or on screen.
        if (skipped)
        {
            _cutsceneSounds.StopAll();
            _mission.Progress?.ClearCutsceneMessages();
        }
    }

    private void DrawCutsceneSkip(FrameLoopState state)
    {
        // Nothing is drawn while the prompt is fully faded, or before the shell typography has
        // loaded.
        if (_cutsceneSkip.Opacity <= 0f || _shellType is not { } typography)
            return;

        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();

        // Touch input doubles the layout scale, so the ring and label stay large enough to reach
        // with a finger.
        float scale = _window.Input.Touch.InUse ? 2f : 1f;
        var layout = new LayoutContext(_window.Width, _window.Height, null, default(Thickness), 1f, scale);
        UiPainter painter = state.Batch.Create(layout, (RhiBackdrop?)null);
        painter.PushOpacity(_cutsceneSkip.Opacity);

        float radius = layout.Px(17f);
        float ring = layout.Px(3f);
        // The ring's centre sits 40 px in from the bottom-right corner of the safe area, plus one
        // radius, so the whole ring stays inside the safe rect.
        var centre = new UiVec2(
            layout.SafeRect.Right - layout.Px(40f) - radius,
            layout.SafeRect.Bottom - layout.Px(40f) - radius);

        // The ring is drawn in three layers: a solid shadow disc, the empty track, and then the
        // fill arc, which sweeps Tau times Progress. For example, at a progress of 0.5 it covers
        // half the circle.
        painter.FillArc(centre, 0f, radius + ring, 0f, MathF.Tau, SkipShadow, UiBlend.Alpha);
        painter.FillArc(centre, radius - ring, radius, 0f, MathF.Tau, SkipTrack, UiBlend.Alpha);
        if (_cutsceneSkip.Progress > 0f)
            painter.FillArc(centre, radius - ring, radius, 0f, MathF.Tau * _cutsceneSkip.Progress, SkipInk, UiBlend.Alpha);

        // The ESC keycap only makes sense with a keyboard, so it is left out when touch is in use.
        if (!_window.Input.Touch.InUse)
        {
            float keySize = layout.Px(10f);
            UiVec2 keyExtent = typography.Mono.Measure("ESC", keySize);
            painter.DrawText(typography.Mono, "ESC",
                new UiVec2(centre.X - keyExtent.X * 0.5f, centre.Y - keyExtent.Y * 0.5f),
                keySize, SkipInk, UiBlend.Alpha);
        }

        float labelSize = layout.Px(15f);
        UiVec2 labelExtent = typography.Heading.Measure("HOLD TO SKIP", labelSize);
        painter.DrawTextShadowed(typography.Heading, "HOLD TO SKIP",
            new UiVec2(centre.X - radius - layout.Px(12f) - labelExtent.X, centre.Y - labelExtent.Y * 0.5f),
            labelSize, SkipInk, SkipShadow, new UiVec2(0f, layout.Px(1f)));

        painter.PopOpacity();
        state.Batch.End();
    }

    public bool GoToMission(int id)
    {
        // An unknown id, or no mission list yet, is refused straight away. The switch itself is
        // deferred to the frame loop and never happens inside the caller.
        if (_missions == null || !_missions.TryGet(id, out MissionDescriptor _))
            return false;
        _missionAsked = id;
        return true;
    }

    private void ApplyMissionAsked(FrameLoopState state)
    {
        // Each request is cleared before it runs, so a switch that fails or throws cannot repeat
        // on every frame. An explicit request runs before a voted one.
        if (_missionAsked is int asked)
        {
            _missionAsked = null;
            StartMission(asked);
        }
        if (_voteMission is int voted)
        {
            _voteMission = null;
            GoIntoMission(state, voted);
        }
    }

    private void FollowInDemo()
    {
        // The demo view is followed only while a session client is playing back a demo and a
        // target is set. The recorded player from the demo header stands in when no source seat
        // was chosen.
        if (TickObserver is SessionClient client
            && client.Playback is { } playback
            && _demoFollow is int follow
            && client.Follow(follow, _demoFollowFrom ?? playback.Header.Player) is { } view)
        {
            Viewpoint?.FollowPlayerView(view.Item3, view.Item4, view.Item5);
            _demoWatched = new SpectateTarget(view.Item1, view.Item2, view.Item3, false, 0f);
            return;
        }

        // Once following stops, the viewpoint is released only if it had been attached, so a free
        // camera is not reset every frame.
        if (_demoWatched.HasValue)
        {
            Viewpoint?.StopFollowingPlayer();
            _demoWatched = null;
        }
    }

    private static string DemoPath(string name)
    {
        // A blank name falls back to a local timestamp that sorts by time. Otherwise, characters
        // that are invalid in file names are removed rather than replaced. For example, "a/b"
        // becomes "ab" on platforms where '/' is invalid.
        string file = string.IsNullOrWhiteSpace(name)
            ? DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)
            : string.Concat(name.Trim().Split(SysPath.GetInvalidFileNameChars()));
        // The extension check ignores case, so "run.OIDEMO" is kept as it is and not turned into
        // "run.OIDEMO.oidemo".
        if (!file.EndsWith(".oidemo", StringComparison.OrdinalIgnoreCase))
            file += ".oidemo";
        return SysPath.Combine(SettingsPaths.GetUserDirectory(), "demos", file);
    }
}
