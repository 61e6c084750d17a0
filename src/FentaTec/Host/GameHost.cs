/*
 * Drives the host's game audio: it opens the output device, advances it once per frame, resets it
 * between missions and titles, and mounts each mission's sound archive. OpenAudioDevice is called
 * with _hosted already set. It loads the optional rain loop, starts menu music when no start
 * mission is given, and ties category gains to the volume cvars. AdvanceAudio runs each frame in a
 * fixed order: decide silencing, place the listener, advance the output, then feed the returned
 * delta to the rain ambience. MountMissionSounds needs _resources and _loop, and the reset methods
 * share _audioOut, _hosted and _rainAmbience with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FentaTec.Audio;
using FentaTec.Core.Graphics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Core.Threading;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Time;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;
using FentaTec.Frontend;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.Audio;
using FentaTec.Host.DevTools;
using FentaTec.Host.Diagnostics;
using FentaTec.Host.Editor;
using FentaTec.Host.Infrastructure;
using FentaTec.Host.Lighting;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Host.Titles;
using FentaTec.Input;
using FentaTec.Net.Rooms;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.UI.Kit;
using Concentus;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private const string MenuSoundArchive = "LOCAL:menusystem/sound/sounds.res";
    private readonly FentaTec.Host.Services.AudioOutput _audioOut;
    private readonly FentaTec.Host.Services.CutsceneSounds _cutsceneSounds;

    /// <summary>
    /// Null until LoadRainAmbience loads the loop file; while null, UpdateRainAmbience returns at
    /// once and no rain is heard.
    /// </summary>
    private RainAmbience? _rainAmbience;
    /// <summary>
    /// Stopwatch timestamp of the last rain debug log line. Zero means nothing has been logged yet,
    /// so the first line is written at once.
    /// </summary>
    private long _rainDebugTimestamp;
    private readonly MenuBackdrop _menuBackdrop;
    private readonly MenuFlow _menuFlow;
    private readonly ContentLayerCommands _contentLayers;
    private readonly WorldInspector _inspector;
    private GameMissionState _missionState;
    private MissionState? _mission;
    private GameTitle _pendingTitle;
    private BakedLighting? _baked;
    private WorldScene? _scene;
    private IWorldPresenter? _world;
    private IRetailMenus? _retailMenus;
    private FreeCamera? _camera;
    private MenuShowcaseCamera? _showcaseCamera;
    private ITerrainPresenter? _terrain;
    private IForestPresenter? _forest;
    private IWaterPresenter? _water;
    private ISkyPresenter? _sky;
    private ShadowCasterPass? _shadowPass;
    private MaterialLibrary? _materials;
    private MaterialDetailPack? _detailMaps;
    private MissionArming? _arming;
    private const float ContactBoxAspect = 0.45f;
    private FentaTec.Presentation.Rendering.RemasteredBinoculars? _binocularHud;
    private bool _binocularHudTried;
    private const int MaxTicksPerStep = 8;
    private const int TimeAwayMilliseconds = 1000;
    private readonly FentaTec.Host.Services.TimeOfDayLighting _timeOfDay;
    private readonly FentaTec.Host.Services.LevelLamps _lamps;
    private int _dayNightMilliseconds;
    private double? _bombBlowsAt;
    private Vector3d? _bombLastAt;
    private const double BombWarnSeconds = 10.0;
    private const double BombHurrySeconds = 5.0;
    private IHeldWeaponPresenter? _heldWeapon;
    private DebugOverlayRenderer? _debugOverlay;
    private StatusMessageRenderer? _messages;
    private long _missionCycleLeg;
    private long _titleCycleLeg;
    private int _missionCycleMission;
    private bool _buyMenuUp;
    private bool _buyKeyWasDown;
    private (string Status, long Leg)? _buyAsked;
    private const long BuyAnswerMilliseconds = 2_000;
    private const string BuySound = "weaponpickup_1";
    private int? _buysHeard;
    private const int ChatHistoryLines = 64;
    private const int ChatRecallLines = 20;
    private const int ChatIdleLines = 7;
    private const int CaretBlinkMilliseconds = 530;
    private int _chatCaret;
    private bool _chatTeam;
    private int _chatScroll;
    private int _chatTypedAt;
    private string? _chatSeed;
    private bool _touchChatHeld;
    private ModelGlowRenderer? _modelGlows;
    private ModelLodPolicy? _modelLod;
    /// <summary>
    /// When set, this camera replaces the player's eye as the audio listener in UpdateListener.
    /// </summary>
    private Camera3D? _earCamera;
    private const double ControlsHintBrightSeconds = 15.0;
    private bool _controlsUp;
    private double? _controlsHintSince;
    private IMapComputerPresenter _mapComputer;
    private MapComputerDeviceRenderer? _mapComputerDevice;
    private ITacticalComputerPresenter _tacticalComputer;
    private IComputerHighlightCatalogue _computerHighlights;
    private bool _computerOpen;
    private bool _computerCamFired;
    private MapComputerGate _mapGate;
    private int _computerCamKeyFrames;
    private InputState _computerCamInput;
    private float _computerCountsX;
    private float _computerCountsY;
    private int _computerButtons;
    private int _computerWheel;
    private bool _computerMapKey;
    private HostComputerSaves? _computerSaves;
    private bool _computerQuit;
    private IMissionViewpoint? _viewpoint;
    private float _paintedLayers;
    private bool _scoreboardUp;
    private bool _scoreboardPointer;
    private int? _confirmingRemoval;
    private CoopRooms? _coop;
    private int? _followInto;
    private bool _roomClosedShown;
    private const double PreviewDistance = 3.4;
    private const double PreviewAside = 0.0;
    private const double PreviewMiddle = 0.9;
    private WeaponType _previewGun;
    private bool _previewGunRead;
    /// <summary>
    /// One preview tick of 1/30 s is about 33.3 ms.
    /// </summary>
    private const float PreviewTickSeconds = 1f / 30f;
    private string _previewLook;
    private ISoldierBodies? _previewBodies;
    private MissionPreview? _previewFor;
    private float _previewElapsed;
    private float _previewTurn;
    private int _previewClock;
    private FentaTec.UI.Kit.IgiTypography? _shellType;
    private const int ChatLineMilliseconds = 10_000;
    private const int MarkMilliseconds = 8_000;
    private const double MarkReachMetres = 300.0;
    private const double MarkOpenMetres = 100.0;
    private string? _chatEntry;
    private bool _chatJustOpened;
    /// <summary>
    /// With VoiceFrame below, one frame of 960 samples at 48 000 Hz spans 20 ms.
    /// </summary>
    private const int VoiceRate = 48_000;
    private const int VoiceFrame = 960;
    private const float OpenMicLevel = 0.02f;
    private const float VoiceNearMetres = 3f;
    private const float VoiceFarMetres = 45f;
    private const int TalkingMilliseconds = 300;
    private const int MicrophoneTailMilliseconds = 1_500;
    private const int VoicePriority = 250;
    private const float VoiceWallCutoffHz = 700f;
    private const float VoiceWallGain = 0.4f;
    private const double VoiceMouthMetres = 1.6;
    private const double VoiceSideMetres = 0.9;
    private IMicrophone? _microphone;
    private IOpusEncoder? _encoder;
    private int? _ownTalkingAt;
    /// <summary>
    /// Near and far planes give a far-to-near ratio of 1 000 000, from 0.1 to 100 000.
    /// </summary>
    private const float NearPlane = 0.1f;
    private const float FarPlane = 100_000f;
    private const int EntryTimeSettleFrames = 60;
    private readonly IPlatformHost _platform;
    private readonly IWorkScheduler _work;
    private readonly ILoadGate _loadGate;
    private readonly IGameWindow _window;
    private readonly ITitleCatalog _titles;
    private IGameTitleRuntime? _titleRuntime;
    private ITitlePresentationProvider? _presentation;
    private ITitleWorldBuilder? _worldBuilder;
    private System.Func<IFentaTecLogger, IMissionCatalogue<MissionDescriptor>>? _missionCatalogue;
    private readonly IGraphicsDevice _device;
    private readonly VirtualFileSystem _fileSystem;
    private readonly HostOptions _options;
    private string _gamePath;
    private readonly IFentaTecLogger _logger;
    private ResourceRegistry? _resources;
    private ResourceOverrides? _overrides;
    private ResourceOverrides.ScanResult _overrideScan;
    private VirtualFileSystem? _resourceFileSystem;
    private MissionPreviewContext? _previewContext;
    private GameConfig? _configuration;
    private HostRenderScheduler? _scheduler;
    private readonly PresentationPacingProbe _pacing;
    private long _benchmarkAllocStart;
    private (int Gen0, int Gen1, int Gen2) _benchmarkGcStart;
    private ITimeSource? _timeSource;
    private GameLoop? _loop;
    private FentaTec.Host.Lighting.DistanceFieldCache? _sdfCache;
    private IMissionCatalogue<MissionDescriptor>? _missions;
    private TitleSession? _title;
    private bool _resumePlaced;
    private ITitleGameplay? _standingGameplay;
    private IEnumerator<bool>? _frames;
    private bool _stepping;
    private bool _stopRequested;
    private int _exitCode;
    private DeferredLighting? _deferredLighting;
    private readonly MissionHostServices _missionHost;
    private readonly MissionSession _session;
    private readonly MissionOutcome _outcome;
    private IHostedMission? _hosted;
    private Action? _restartMission;
    private Action? _resumeMission;
    private MenuStringTable? _menuStrings;
    private IReadOnlyList<MissionInfo>? _shellMissions;
    private IMissionFirstPersonView? _firstPerson;
    private IMissionWorldView? _worldView;
    private NextMapFlow? _nextMap;
    private HostedSession? _nextMapFor;
    private ReconstructionKind _reconstructionActive;
    private const string PartyCategory = "Party";
    private Party? _party;
    private string? _partyFailure;
    private readonly FentaTec.Host.Services.DebugOverlays _debugOverlays;
    private int? _missionAsked;
    private int? _voteMission;
    private int? _moneySeen;
    private int _moneyChange;
    private int _moneyChangedAt;
    private const int MoneyChangeMilliseconds = 3_000;
    private string? _demoFollowFrom;
    private SpectateTarget? _demoWatched;
    /// <summary>
    /// A non-null editor session silences game audio unless _playerMode is set; see AdvanceAudio.
    /// </summary>
    private IEditorSession? _editor;
    private bool _editorOpenWanted;
    private bool _editorCloseWanted;
    private int? _editorMissionWanted;
    private bool _editorMissionCloseWanted;
    private GraphicsPresetSnapshot? _editorPresetBefore;
    private string? _editorTitleWanted;
    private List<string[]>? _editorAfterSwitch;
    private bool _editorPlayWanted;
    private int _editorLastMilliseconds;
    private EditorView? _editorView;
    private int _editorSpawned;
    private double _worstPassMilliseconds;
    private bool _watchingFramePasses;
    private IHudPresenter? _hud;
    private IRemasteredHudPresenter? _remasteredHud;
    private IMissionHudOverlay? _hudOverlay;
    private int _lastInteractionPromptMilliseconds;
    private FentaTec.Game.Multiplayer.SessionFileSync? _sessionFiles;
    private FentaTec.Presentation.RetailMenuDisplay? _menuDisplay;
    private bool _languageChanged;
    private IMissionCatalogue<MissionDescriptor>? _menuMissions;
    private SideCampaignMissionCatalogue? _sideCampaigns;
    private HostFlowHost? _flowHost;
    private int _lastCutsceneSkipMilliseconds;
    private bool _followedScene;
    private const int MeshGroundFirst = 0, MeshGroundAdded = 1, MeshSolid = 2, MeshCutOut = 3, MeshStride = 7;
    private const double TerrainRasterMargin = 32.0;
    private const int MapShotMaxPixels = 2048;
    private const double MapShotFinestMetres = 0.5;
    private const double MapShotMarginMetres = 120.0;
    private string? _mapShotPending;
    private Task<ShelterHeightField>? _terrainRasterTask;
    private CancellationTokenSource? _terrainRasterCancel;
    private long _terrainRasterStarted;
    private ShelterHeightField? _terrainRaster;
    private FentaTec.Rendering.TextureHandle _terrainHeights;
    private SurfaceCacheLighting? _terrainHeightsGivenTo;
    private LoadedMission? _loadedMissionForWeapon;
    private IViewModelPresenter? _arms;
    private ISoldierBodies? _soldiers;
    private VehicleSoundPlayer? _vehicleSounds;
    private const string TitleLogCategory = "Title";
    /// <summary>
    /// Title positions are divided by this to get metres, so an eye height of 8192 units is 2 m.
    /// The rain ambience gets the same factor.
    /// </summary>
    private const double TitleUnitsPerMetre = 4096.0;
    private bool _playerMode;
    private const float LetterboxFraction = 0.11f;
    private const float ProbeFadeMilliseconds = 600f;
    private FentaTec.Presentation.SceneAtmosphere? _atmosphere;
    private MissionLook _missionLook;
    /// <summary>
    /// UpdateRainAmbience treats a null rain renderer as dry weather, and an enabled storm renderer
    /// switches rain loudness to the storm intensity cvar.
    /// </summary>
    private FentaTec.Presentation.Rendering.RainRenderer? _rain;
    private FentaTec.Presentation.Rendering.StormRenderer? _storm;
    private const float RainVeilDisplay = 5f;
    private FentaTec.Presentation.Rendering.SnowRenderer? _snow;
    private FentaTec.Presentation.IWeatherPresenter? _retailWeather;
    private Vector3d _stormEyeMetres;
    private readonly FentaTec.Host.Services.WorldEffects _effects;
    private IHostTickObserver? _tickObserver;

    private ShakeSample _blastShake;
    private float _blastBlend;
    private float _blastStun;

    private int _lastBinocularMilliseconds;
    private int _lastMotionBlurMilliseconds;
    private FentaTec.Host.Services.GlobalIllumination _gi;
    private const float GiExposureWarmupRate = 0.35f;
    private const float ExposureSteadyRate = 0.04f;
    private IHostedMission? _catalogMission;
    private ConsoleSystem _missionConsole;
    private ResourceRegistry? _textResources;
    private SceneLighting? _dumpLighting;
    private Vector3f _dumpWorldSun;
    private VolumetricFogSettings _dumpFog;
    private int _stormLampCount;
    private readonly LampShadowMaps _lampMaps;
    private readonly PlayerFlashlight _flashlight;
    private Func<WorldWalls.Blocked>? _flashlightWalls;
    private bool _mapVoteUp;
    public const string MemoryLogCategory = "Memory";
    private readonly FentaTec.Host.Services.MemoryDiagnostics _memory;

    private const double HitchMilliseconds = 40.0;
    private const double IdleArmingBudgetMilliseconds = 2.0;
    private long _stageStartedAt;
    private string? _loadGateWaitingFor;
    private MissionDescriptor? _loadingMission;
    private MissionInfo? _loadingInfo;
    private int _loadStageIndex;
    private const int LoadStageCount = 14;
    private const int LoadingPresentIntervalMilliseconds = 40;
    private int _lastWarmUpMilliseconds;
    private int _lastLoadingPresentMilliseconds;
    private int _warmUpFramesDrawn;
    private SpriteBatch? _batch;
    private Action? _pendingLoad;
    private int _pendingLoadMission;
    private MissionPictures? _missionPictures;
    private int? _backdropAwaitingFiles;
    private int? _startAwaitingFiles;

    private const int ShowcaseMissionId = 1;
    private const int PreviewSettleMs = 260;
    private ModePointRenderer _modePoints;
    private BombRenderer? _bombs;
    private FixedFunctionSun? _bombSun;

    private readonly FentaTec.Host.Services.RendererSwitchService _switch;
    /// <summary>
    /// The two flags take the two highest bits of the 64-bit extra-pressed mask.
    /// </summary>
    private const ulong QuickSaveBit = 1UL << 62;
    private const ulong QuickLoadBit = 1UL << 63;
    private int _spectatePick;
    private bool _teamMenuUp;
    private bool _teamKeyWasDown;
    private (object, string) _teamMenuShownFor;
    private TitlePlayerFeatures _titleFeatures;
    private ITitleViewModelPresenter? _titleArms;
    private ITitleHudPresenter? _titleHud;
    private float _titleMouseX;
    private float _titleMouseY;
    private PlayerAction _titlePressed;
    private ulong _titleExtraPressed;
    private float _titleWheel;
    private TitleRawKeys _titleScriptRaw;
    private PlayerAction _titleScriptHeld;
    private double _titleTickMilliseconds;
    private double _titleTickMaximumMilliseconds;
    private int _titleMeasuredTicks;
    private bool _titleLastLiveLook;
    private bool _titleLastCameraMatches;
    private (bool Up, bool Down, bool Left, bool Right) _touchStickHeld;
    private TouchIconAtlas? _touchIcons;
    private bool _touchSaveHeld;
    private bool _touchLoadHeld;
    private (int Slot, string Text)? _touchLayoutRead;
    private bool _touchEmulatedDown;
    private const int EmulatedFinger = 1 << 20;
    public const float WheelTimeScale = 0.2f;
    public const float WheelAudioPitch = 0.6f;
    private float _wheelTimeCarry;
    private bool _wheelSteered;
    private ShotTally _heardTally;
    private int _heardHits;
    private int _heardKills;

    /// <summary>
    /// Requires _hosted to be non-null, since OnDeviceOpened is called through the null-forgiving
    /// operator. The rain ambience is rebuilt after Open, because LoadRainAmbience reads
    /// _audioOut.Sounds and returns early when it is null.
    /// </summary>
    private void OpenAudioDevice()
    {
        _audioOut.Open();
        LoadRainAmbience();
        _hosted!.Audio.OnDeviceOpened();
        // Menu music starts only when the options name no positive start mission, such as 0 or a
        // negative value. A run that goes straight into a mission skips it.
        if (_options.StartMission <= 0)
            _audioOut.Music?.Play("menu_music");
        // Each of the five volume cvars gets the same ApplyCategoryGains callback, so a change to
        // any one reapplies all category gains. Rain volume is not registered here;
        // UpdateRainAmbience reads it every frame instead.
        foreach (ICVar cvar in new ICVar[]
                 {
                     AudioCVars.MasterVolume, AudioCVars.EffectsVolume, AudioCVars.MusicVolume,
                     AudioCVars.SpeechVolume, AudioCVars.AmbienceVolume,
                 })
            WhenChanged(cvar, _audioOut.ApplyCategoryGains);
    }

    /// <summary>
    /// Runs once per frame. The listener is placed before Advance so the mix uses this frame's ear
    /// position, and the delta Advance returns is what the rain ambience advances by.
    /// </summary>
    private void AdvanceAudio()
    {
        // Game sounds are silenced while an editor session exists and _playerMode is false; with
        // no editor they are never silenced here.
        _audioOut.GameSilenced = _editor is not null && !_playerMode;
        UpdateListener();
        float delta = _audioOut.Advance();
        UpdateRainAmbience(delta);
    }

    /// <summary>
    /// With no title player the listener keeps its previous state. Otherwise the ear camera wins
    /// when present, and its position is used without scaling. The player's eye is divided by
    /// TitleUnitsPerMetre, so an eye at 4096 units on an axis becomes 1 m.
    /// </summary>
    private void UpdateListener()
    {
        var player = TitlePlayer;
        if (player is null)
            return;
        var device = _audioOut.Device;
        device.Listener = _earCamera is { } ear
            ? AudioListenerState.FromViewRotation(ear.Position, ear.Orientation)
            : AudioListenerState.FromViewRotation(player.EyePosition / TitleUnitsPerMetre, player.ViewOrientation);
    }

    /// <summary>
    /// Resets hosted mission audio first, then stops the rain loop and resets the output. Stop
    /// keeps the loaded rain ambience for reuse, unlike LoadRainAmbience, which disposes it.
    /// </summary>
    private void ResetSoundsForMission()
    {
        _hosted!.Audio.ResetForMission();
        _rainAmbience?.Stop();
        _audioOut.ResetForMission();
    }

    /// <summary>
    /// Does nothing when no sound bank is loaded, and in that case the MISSION: alias is not
    /// updated either.
    /// </summary>
    private void MountMissionSounds(LoadedMission loaded)
    {
        if (_audioOut.Bank is null)
            return;
        _fileSystem.SetAlias("MISSION:", loaded.Descriptor.MissionAliasTarget);
        // The resource file system may be the same instance as _fileSystem. The alias is set on it
        // separately only when it is a different object, so one instance is never aliased twice.
        // _resourceFileSystem must be non-null when it differs.
        if (!ReferenceEquals(_resourceFileSystem, _fileSystem))
            _resourceFileSystem!.SetAlias("MISSION:", loaded.Descriptor.MissionAliasTarget);
        // Needs _resources and _loop to be set before a mission's sounds are mounted.
        _audioOut.MountMission(_resources!, _loop!.Natives);
    }

    /// <summary>
    /// Any previous ambience is disposed and the field cleared before loading. A failed TryLoad
    /// therefore leaves it null and rain silent rather than keeping a stale loop.
    /// </summary>
    private void LoadRainAmbience()
    {
        _rainAmbience?.Dispose();
        _rainAmbience = null;
        if (_audioOut.Sounds is null)
            return;
        var ambience = new RainAmbience(_audioOut.Sounds, _logger);
        // The loop is read from the Assets/sounds folder under the application base directory, not
        // through the virtual file system.
        if (ambience.TryLoad(Path.Combine(AppContext.BaseDirectory, "Assets", "sounds", "rain-loop.wav")))
            _rainAmbience = ambience;
    }

    /// <summary>
    /// It is called every frame with the delta from the audio output. When conditions are dry it
    /// still calls Update, passing an intensity of 0, instead of returning early.
    /// </summary>
    private void UpdateRainAmbience(float delta)
    {
        var ambience = _rainAmbience;
        if (ambience is null)
            return;
        // Rain is heard only when the rain cvar is on, PlayerStands is true and a rain renderer
        // exists with weather enabled. If any one fails, intensity is 0.
        bool raining = AudioCVars.Rain.Value && PlayerStands && (_rain?.IsWeatherEnabled ?? false);
        float intensity = !raining
            ? 0f
            : _storm is { Enabled: true } ? WeatherCVars.StormIntensity.Value : 1f;
        // Requires _mission to be non-null. With no trace, the ambience gets a null ray cast;
        // otherwise rays hit terrain, static objects and dynamic objects.
        var trace = _mission!.Trace;
        ambience.Update(
            _audioOut.Device.Listener.Position,
            _shelterField,
            trace is not null
                ? WorldTrace.AsRayCast(trace, WorldTraceMask.Terrain | WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects, false)
                : null,
            TitleUnitsPerMetre,
            intensity,
            AudioCVars.RainVolume.Value,
            delta);
        // Debug output needs the RainDebug cvar and an ambience that is currently sounding.
        if (!AudioCVars.RainDebug.Value || !ambience.IsSounding)
            return;
        long now = Stopwatch.GetTimestamp();
        // Throttles logging to at most one line per second. Suppose a line is logged at t = 0. A
        // frame at 0.4 s is skipped, and a frame at 1.0 s logs again, because only elapsed times
        // under 1.0 s return.
        if (_rainDebugTimestamp != 0 && Stopwatch.GetElapsedTime(_rainDebugTimestamp, now).TotalSeconds < 1.0)
            return;
        _rainDebugTimestamp = now;
        _logger.Information("Audio", $"Rain: {ambience.Describe()}");
    }

    /// <summary>
    /// Does everything a mission reset does, then drops the loaded sound definitions and restarts
    /// menu music. Unlike OpenAudioDevice, it starts the music without checking the start-mission
    /// option.
    /// </summary>
    private void ResetSoundsForTitle()
    {
        ResetSoundsForMission();
        _audioOut.ForgetDefinitions();
        _audioOut.Music?.Play("menu_music");
    }

    /// <summary>
    /// The backdrop decides its lite profile from whether the session currently holds a mission;
    /// UpdateBackdropProfile passes the same flag.
    /// </summary>
    private bool BackdropLite => _menuBackdrop.IsLite(_session.Mission is not null);

    private void UpdateBackdropProfile() => _menuBackdrop.UpdateProfile(_session.Mission is not null);
}
