/*
 * Drives the host's audio and a few world effects. Opening the device also loads the rain loop,
 * starts the shell music and ties the volume CVars to category gains. Each frame, AdvanceAudio
 * places the listener, switches mission music around cutscenes, advances the output and feeds its
 * elapsed time to the rain ambience. Mission and title resets clear the hosted audio, the rain
 * loop and the output in a fixed order. Ballistic impacts become particle bursts, and the menu
 * backdrop profile follows whether a mission session exists. _audioOut, _rainAmbience and
 * _session.Mission are read across these methods, so the device must be opened before the
 * per-frame calls.
 */
using System;
using GarnoVik.Host.DevTools;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    private const string MenuSoundArchive = "LOCAL:menusystem/sound/sounds.res";

    // The lifetime-bound audio device and banks.
    private readonly GarnoVik.Host.Services.AudioOutput _audioOut;
    private readonly GarnoVik.Host.Services.CutsceneSounds _cutsceneSounds;
    /// <summary>
    /// Stays null when the output has no sound set or the rain loop fails to load;
    /// UpdateRainAmbience then does nothing.
    /// </summary>
    private GarnoVik.Host.Audio.RainAmbience? _rainAmbience;
    /// <summary>
    /// Stopwatch timestamp of the last rain debug line; zero means none has been written yet, so
    /// the first one is logged at once.
    /// </summary>
    private long _rainDebugTimestamp;
    private readonly GarnoVik.Host.Services.MenuBackdrop _menuBackdrop;
    private readonly GarnoVik.Host.Services.MenuFlow _menuFlow;
    private GarnoVik.Host.Services.BakedLighting _baked;
    private const float ContactBoxAspect = 0.45f;
    private GarnoVik.Presentation.Rendering.RemasteredBinoculars _binocularHud;
    private bool _binocularHudTried;
    private bool _cheatsModalOpen;
    private GarnoVik.Presentation.IMapComputerPresenter _mapComputer;
    private GarnoVik.Presentation.Rendering.MapComputerDeviceRenderer _mapComputerDevice;
    private GarnoVik.Presentation.ITacticalComputerPresenter _tacticalComputer;
    private GarnoVik.Presentation.IComputerHighlightCatalogue _computerHighlights;
    private bool _computerOpen;
    private bool _computerCamFired;
    private GarnoVik.Game.Player.MapComputerGate _mapGate;
    private int _computerCamKeyFrames;
    private GarnoVik.Input.InputState _computerCamInput;
    private float _computerCountsX;
    private float _computerCountsY;
    private int _computerButtons;
    private int _computerWheel;
    private bool _computerMapKey;
    private const float NearPlane = 0.1f;
    private const float FarPlane = 100000f;
    private const int LightingWaitMilliseconds = 30000;
    private const int EntryTimeSettleFrames = 60;
    private readonly GarnoVik.Platform.IPlatformHost _platform;
    private readonly GarnoVik.Core.Threading.IWorkScheduler _work;
    private readonly GarnoVik.Host.Infrastructure.ILoadGate _loadGate;
    private readonly GarnoVik.Platform.IGameWindow _window;
    private readonly GarnoVik.Audio.IAudioDeviceFactory _audioFactory;
    private readonly GarnoVik.Host.Titles.ITitleCatalog _titles;
    private GarnoVik.Engine.Titles.IGameTitleRuntime _titleRuntime;
    private GarnoVik.Presentation.ITitlePresentationProvider _presentation;
    private GarnoVik.Game.World.ITitleWorldBuilder _worldBuilder;
    private Func<GarnoVik.Core.Diagnostics.IGarnoVikLogger, GarnoVik.Engine.Titles.IMissionCatalogue<GarnoVik.Game.World.MissionDescriptor>> _missionCatalogue;
    private readonly GarnoVik.Rendering.IGraphicsDevice _device;
    private readonly GarnoVik.Engine.Vfs.VirtualFileSystem _fileSystem;
    private readonly GarnoVik.Host.Configuration.HostOptions _options;
    private string _gamePath;
    private readonly GarnoVik.Core.Diagnostics.IGarnoVikLogger _logger;
    private GarnoVik.Engine.Resources.ResourceRegistry _resources;
    private GarnoVik.Engine.Resources.ResourceOverrides _overrides;
    private GarnoVik.Engine.Resources.ResourceOverrides.ScanResult _overrideScan;
    private GarnoVik.Engine.Vfs.VirtualFileSystem _resourceFileSystem;
    private GarnoVik.Host.Menu.MissionPreviewContext _previewContext;
    private GarnoVik.Game.Config.GameConfig _configuration;
    private HostRenderScheduler _scheduler;
    private readonly GarnoVik.Host.Diagnostics.PresentationPacingProbe _pacing;
    private GarnoVik.Engine.Time.ITimeSource _timeSource;
    private GarnoVik.Engine.Flow.GameLoop _loop;
    private GarnoVik.Host.Lighting.DistanceFieldCache _sdfCache;
    private GarnoVik.Engine.Titles.IMissionCatalogue<GarnoVik.Game.World.MissionDescriptor> _missions;
    private GarnoVik.Engine.Titles.TitleSession _title;
    private GarnoVik.Rendering.MaterialLibrary _materials;
    private GarnoVik.Rendering.MaterialDetailPack _detailMaps;
    private System.Collections.Generic.IEnumerator<bool> _frames;
    private bool _stepping;
    private bool _stopRequested;
    private int _exitCode;
    private int _tracerSkipsLogged;
    private GarnoVik.Presentation.DeferredLighting? _deferredLighting;
    private readonly GameHost.MissionHostServices _missionHost;
    private readonly GarnoVik.Game.Hosting.IHostedMission _hosted;
    private readonly GarnoVik.Game.World.MissionState _mission;
    private readonly GarnoVik.Host.DevTools.ContentLayerCommands _contentLayers;
    private readonly GarnoVik.Host.DevTools.WorldInspector _inspector;
    private GarnoVik.Game.World.WorldScene _scene;
    private GarnoVik.Presentation.IWorldPresenter _world;
    private GarnoVik.Presentation.ITerrainPresenter _terrain;
    private GarnoVik.Presentation.IForestPresenter _forest;
    private GarnoVik.Presentation.IWaterPresenter _water;
    private GarnoVik.Presentation.ISkyPresenter _sky;
    private GarnoVik.Presentation.Rendering.ShadowCasterPass _shadowPass;
    private GarnoVik.Host.Menu.MissionArming _arming;
    private const int MaxTicksPerStep = 8;
    private readonly GarnoVik.Host.Services.TimeOfDayLighting _timeOfDay;
    private readonly GarnoVik.Host.Services.LevelLamps _lamps;
    private int _dayNightMilliseconds;
    private GarnoVik.Presentation.Cameras.FreeCamera _camera;
    private GarnoVik.Presentation.IHeldWeaponPresenter _heldWeapon;
    private GarnoVik.Presentation.IGunPickupPresenter _gunPickupRenderer;
    private GarnoVik.Presentation.Rendering.DebugOverlayRenderer _debugOverlay;
    private GarnoVik.Presentation.Rendering.StatusMessageRenderer _messages;
    private long _missionCycleLeg;
    private long _titleCycleLeg;
    private int _missionCycleMission;
    private GarnoVik.Presentation.IBulletMarkPresenter _marks;
    private GarnoVik.Presentation.Rendering.TracerTrailRenderer _tracers;
    private GarnoVik.Presentation.ICameraStatusLightPresenter _cameraStatusLights;
    private GarnoVik.Presentation.IGrenadePresenter _grenadeRenderer;
    private GarnoVik.Presentation.IMissilePresenter _missileRenderer;
    private GarnoVik.Presentation.Rendering.ModelLodPolicy _modelLod;
    private GarnoVik.Core.Graphics.Camera3D? _earCamera;
    private GarnoVik.Game.World.LoadedMission _loadedMissionForWeapon;
    private GarnoVik.Presentation.IViewModelPresenter _arms;
    private GarnoVik.Game.Ai.ISoldierBodies _soldiers;
    private GarnoVik.Host.Audio.VehicleSoundPlayer _vehicleSounds;
    private bool _playerMode;
    private GarnoVik.Presentation.RetailMenuDisplay _menuDisplay;
    private GarnoVik.Engine.Titles.IMissionCatalogue<GarnoVik.Game.World.MissionDescriptor> _menuMissions;
    private GarnoVik.Game.World.SideCampaignMissionCatalogue _sideCampaigns;
    private GarnoVik.Host.Menu.HostFlowHost _flowHost;
    private GarnoVik.Game.World.GameMissionState _missionState;
    private GarnoVik.Core.Titles.GameTitle _pendingTitle;
    private GarnoVik.Presentation.IRetailMenus _retailMenus;
    private GarnoVik.Presentation.Cameras.MenuShowcaseCamera _showcaseCamera;
    private const float ProbeFadeMilliseconds = 600f;
    private const int ShowcaseMissionId = 1;
    private const int PreviewSettleMs = 260;
    private int _lastCutsceneSkipMilliseconds;
    private readonly GarnoVik.Host.Services.DebugOverlays _debugOverlays;
    private GarnoVik.Formats.Animation.BoneAnimationSet _playerBodyAnimations;
    private GarnoVik.Formats.Animation.BoneAnimationSet _viewRigAnimations;
    private bool _sharedAnimationsRead;
    private System.Threading.Tasks.Task<(GarnoVik.Formats.Animation.BoneAnimationSet, GarnoVik.Formats.Animation.BoneAnimationSet)> _sharedAnimationsTask;
    private double _worstPassMilliseconds;
    private bool _watchingFramePasses;
    private const double HitchMilliseconds = 40d;
    private const double IdleArmingBudgetMilliseconds = 2d;
    private long _stageStartedAt;
    private const float LetterboxFraction = 0.11f;
    private GarnoVik.UI.Text.UiFont _shellBodyFont;
    private GarnoVik.UI.Kit.IgiTypography _shellType;
    private GarnoVik.Presentation.SceneAtmosphere? _atmosphere;
    private const float GiExposureWarmupRate = 0.35f;
    private const float ExposureSteadyRate = 0.04f;
    private int _lastBinocularMilliseconds;
    private int _lastMotionBlurMilliseconds;
    private GarnoVik.Host.Services.GlobalIllumination _gi;
    private GarnoVik.Engine.Resources.ResourceRegistry _textResources;
    private bool _languageChanged;
    private GarnoVik.Rendering.SceneLighting _dumpLighting;
    private GarnoVik.Core.Numerics.Vector3f _dumpWorldSun;
    private int _stormLampCount;
    private readonly GarnoVik.Host.Lighting.LampShadowMaps _lampMaps;
    private readonly GarnoVik.Host.Lighting.PlayerFlashlight _flashlight;
    private Func<GarnoVik.Game.World.WorldWalls.Blocked> _flashlightWalls;
    public const string MemoryLogCategory = "Memory";
    private readonly GarnoVik.Host.Services.MemoryDiagnostics _memory;
    private readonly GarnoVik.Host.Services.MissionSession _session;
    private readonly GarnoVik.Host.Services.MissionOutcome _outcome;
    private GarnoVik.Game.World.MenuStringTable _menuStrings;
    private System.Collections.Generic.IReadOnlyList<GarnoVik.Frontend.MissionInfo> _shellMissions;
    private GarnoVik.Rendering.SpriteBatch _batch;
    private Action _pendingLoad;
    private int _pendingLoadMission;
    private int? _backdropAwaitingFiles;
    private int? _startAwaitingFiles;
    private string _loadGateWaitingFor;
    private GarnoVik.Game.World.MissionDescriptor _loadingMission;
    private GarnoVik.Frontend.MissionInfo _loadingInfo;
    private bool _loadingBgAttempted;
    private int _loadStageIndex;
    private int _lastWarmUpMilliseconds;
    private int _lastLoadingPresentMilliseconds;
    private int _warmUpFramesDrawn;
    private const int LoadStageCount = 14;
    private const int LoadingPresentIntervalMilliseconds = 40;
    private GarnoVik.Rendering.ReconstructionKind _reconstructionActive;
    private long _benchmarkAllocStart;
    private (int, int, int) _benchmarkGcStart;
    private bool _resumePlaced;
    private readonly GarnoVik.Host.Services.RendererSwitchService _switch;
    private GarnoVik.Presentation.IMissionFirstPersonView _firstPerson;
    private GarnoVik.Presentation.IMissionWorldView _worldView;
    private GarnoVik.Presentation.IMissionViewpoint _viewpoint;
    private GarnoVik.Presentation.IHudPresenter _hud;
    private GarnoVik.Presentation.IRemasteredHudPresenter _remasteredHud;
    private GarnoVik.Presentation.IMissionHudOverlay _hudOverlay;
    private int _lastInteractionPromptMilliseconds;
    private const double TerrainRasterMargin = 32d;
    private System.Threading.Tasks.Task<GarnoVik.Game.World.ShelterHeightField> _terrainRasterTask;
    private System.Threading.CancellationTokenSource _terrainRasterCancel;
    private long _terrainRasterStarted;
    private GarnoVik.Game.World.ShelterHeightField _terrainRaster;
    private GarnoVik.Rendering.TextureHandle _terrainHeights;
    private GarnoVik.Presentation.Lighting.SurfaceCacheLighting _terrainHeightsGivenTo;
    private const string TitleLogCategory = "Title";
    /// <summary>
    /// Title positions are divided by this to get metres; an eye at 8192 title units along an axis
    /// sits 2 m along it.
    /// </summary>
    private const double TitleUnitsPerMetre = 4096d;
    private GarnoVik.Game.Player.ITitleGameplay _gameplay;
    private GarnoVik.Game.Player.ITitleGameplay _standingGameplay;
    private GarnoVik.Game.Player.TitlePlayerFeatures _titleFeatures;
    private GarnoVik.Presentation.ITitleViewModelPresenter _titleArms;
    private GarnoVik.Presentation.ITitleHudPresenter _titleHud;
    private float _titleMouseX;
    private float _titleMouseY;
    private GarnoVik.Game.Player.PlayerAction _titlePressed;
    private ulong _titleExtraPressed;
    private float _titleWheel;
    private GarnoVik.Game.Player.TitleRawKeys _titleScriptRaw;
    private GarnoVik.Game.Player.PlayerAction _titleScriptHeld;
    private double _titleTickMilliseconds;
    private double _titleTickMaximumMilliseconds;
    private int _titleMeasuredTicks;
    private bool _titleLastLiveLook;
    private bool _titleLastCameraMatches;
    private (bool, bool, bool, bool) _touchStickHeld;
    public const float WheelTimeScale = 0.2f;
    public const float WheelAudioPitch = 0.6f;
    private float _wheelTimeCarry;
    private bool _wheelSteered;
    private GarnoVik.Game.Player.ShotTally _heardTally;
    private int _heardHits;
    private int _heardKills;
    private GarnoVik.Presentation.Rendering.RainRenderer _rain;
    private GarnoVik.Presentation.Rendering.StormRenderer _storm;
    private const float RainVeilDisplay = 5f;
    private GarnoVik.Presentation.Rendering.SnowRenderer _snow;
    private GarnoVik.Presentation.IWeatherPresenter _retailWeather;
    private GarnoVik.Core.Numerics.Vector3d _stormEyeMetres;
    private readonly GarnoVik.Host.Services.WorldEffects _effects;

    /// <summary>
    /// Open runs first because LoadRainAmbience checks _audioOut.Sounds, which the rain loop needs.
    /// The hosted audio is told about the device only after the rain loop has been tried.
    /// </summary>
    private void OpenAudioDevice()
    {
        _audioOut.Open();
        LoadRainAmbience();
        _hosted.Audio.OnDeviceOpened();
        // The shell's music starts with the device unless a mission was asked for at launch.
        if (_options.StartMission <= 0)
        {
            _audioOut.Music?.Play("menu_music");
        }

        // Each of the five volume CVars has ApplyCategoryGains registered through WhenChanged, so
        // a volume change reaches the category gains.
        foreach (var cvar in new GarnoVik.Core.Configuration.ICVar[]
        {
            GarnoVik.Audio.AudioCVars.MasterVolume, GarnoVik.Audio.AudioCVars.EffectsVolume,
            GarnoVik.Audio.AudioCVars.MusicVolume, GarnoVik.Audio.AudioCVars.SpeechVolume,
            GarnoVik.Audio.AudioCVars.AmbienceVolume,
        })
        {
            WhenChanged(cvar, _audioOut.ApplyCategoryGains);
        }
    }

    /// <summary>
    /// Runs once per frame. The listener is moved before Advance so this frame's mixing uses the
    /// current ears, and Advance's returned delta is what drives the rain ambience.
    /// </summary>
    private void AdvanceAudio()
    {
        // Positional effects place on the player's ears: the title's player when there is one,
        // else the hosted player's.
        UpdateListener();
        // Either a mission cutscene or a title-player cutscene counts; the null checks treat a
        // missing source as not playing.
        if (_mission.Cutscenes?.IsPlaying == true || TitlePlayer?.IsCutscenePlaying == true)
        {
            // A cutscene silences the mission music.
            if (_audioOut.Music?.IsPlaying == true &&
                string.Equals(_audioOut.Music.CurrentTrack, "game_music", StringComparison.OrdinalIgnoreCase))
            {
                _audioOut.Music.Stop();
            }
        }
        else if (_session.Mission != null && _audioOut.Music is { Enabled: true, IsPlaying: false })
        {
            _audioOut.Music.Play("game_music");
        }

        float delta = _audioOut.Advance();
        UpdateRainAmbience(delta);
    }

    /// <summary>
    /// The title player wins over the hosted player. When neither exists, the listener keeps its
    /// last state.
    /// </summary>
    private void UpdateListener()
    {
        if (TitlePlayer is { } title)
        {
            // Title eye positions are in title units, so they are scaled to metres. An eye at
            // (40960, 8192, 0) becomes (10, 2, 0).
            _audioOut.Device.Listener = GarnoVik.Audio.AudioListenerState.FromViewRotation(
                title.EyePosition / TitleUnitsPerMetre,
                title.ViewOrientation);
        }
        else if (HostedPlayer is { } player)
        {
            // A set ear camera overrides the player's own eyes.
            if (_earCamera is { } camera)
            {
                _audioOut.Device.Listener = GarnoVik.Audio.AudioListenerState.FromViewRotation(camera.Position, camera.Orientation);
            }
            else
            {
                // With smooth presentation on, the eye and look are interpolated by the clock's
                // fraction between ticks at this frame's instant. With it off, the fraction is 1,
                // which uses the latest tick's state.
                float fraction = ((GarnoVik.Core.Configuration.CVar<bool>)GarnoVik.Rendering.FrameCVars.SmoothPresentation).Value
                    ? _loop.Clock.TickFraction(_loop.Clock.FrameInstantMilliseconds)
                    : 1f;
                _audioOut.Device.Listener = GarnoVik.Audio.AudioListenerState.FromViewRotation(
                    player.SmoothedEyeMetres(fraction), player.SmoothedLookRotation(fraction));
            }
        }
    }

    /// <summary>
    /// Order is hosted audio, then the rain loop, then the output device. The rain stop is skipped
    /// when no rain loop was loaded.
    /// </summary>
    private void ResetSoundsForMission()
    {
        _hosted.Audio.ResetForMission();
        _rainAmbience?.Stop();
        _audioOut.ResetForMission();
    }

    private void MountMissionSounds(GarnoVik.Game.World.LoadedMission loaded)
    {
        // Without a bank, the method returns before touching the aliases, so the MISSION: alias is
        // left pointing wherever it pointed before.
        if (_audioOut.Bank == null)
        {
            return;
        }

        // Both file systems get the alias when they are different objects. When they are the same
        // object, it is set only once.
        _fileSystem.SetAlias("MISSION:", loaded.Descriptor.MissionAliasTarget);
        if (!ReferenceEquals(_resourceFileSystem, _fileSystem))
        {
            _resourceFileSystem.SetAlias("MISSION:", loaded.Descriptor.MissionAliasTarget);
        }

        // The aliases are set before this call, so anything it resolves through MISSION: sees this
        // mission's target.
        _audioOut.MountMission(_resources, _loop.Natives);
    }

    // The rain loop ships beside the program; without it the rain stays silent.
    private void LoadRainAmbience()
    {
        // Any previous loop is disposed and cleared first, so a failed reload leaves the field
        // null rather than holding a stale loop.
        _rainAmbience?.Dispose();
        _rainAmbience = null;
        if (_audioOut.Sounds == null)
        {
            return;
        }

        var ambience = new GarnoVik.Host.Audio.RainAmbience(_audioOut.Sounds, _logger);
        // Loaded from the Assets/sounds folder under the program's base directory; only a
        // successful TryLoad is kept.
        if (ambience.TryLoad(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "sounds", "rain-loop.wav")))
        {
            _rainAmbience = ambience;
        }
    }

    /// <summary>
    /// The update runs every frame even when rain is not wanted; in that case the intensity passed
    /// is 0.
    /// </summary>
    private void UpdateRainAmbience(float delta)
    {
        var rain = _rainAmbience;
        if (rain == null)
        {
            return;
        }

        // Rain needs all three: the Rain CVar, a hosted player and rain weather enabled on the
        // renderer. A title player alone does not count.
        bool wanted = ((GarnoVik.Core.Configuration.CVar<bool>)GarnoVik.Audio.AudioCVars.Rain).Value
                      && HostedPlayer != null
                      && _rain?.IsWeatherEnabled == true;
        // When rain is wanted and the storm renderer is enabled, StormIntensity is passed, for
        // example 0.7. Wanted rain without a storm passes 1, and unwanted rain passes 0.
        float storm = wanted
            ? (_storm is { Enabled: true } ? ((GarnoVik.Core.Configuration.CVar<float>)GarnoVik.Rendering.WeatherCVars.StormIntensity).Value : 1f)
            : 0f;
        // The listener position set earlier by UpdateListener is the point tested against the
        // shelter field and the hosted player's grenade walls.
        rain.Update(
            _audioOut.Device.Listener.Position,
            _shelterField,
            HostedPlayer?.GrenadeWalls,
            TitleUnitsPerMetre,
            storm,
            ((GarnoVik.Core.Configuration.CVar<float>)GarnoVik.Audio.AudioCVars.RainVolume).Value,
            delta);
        // Debug text is written only while RainDebug is on and the loop is actually sounding.
        if (!((GarnoVik.Core.Configuration.CVar<bool>)GarnoVik.Audio.AudioCVars.RainDebug).Value || !rain.IsSounding)
        {
            return;
        }
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Throttles the log to at most one line per second.
        if (_rainDebugTimestamp != 0 &&
            System.Diagnostics.Stopwatch.GetElapsedTime(_rainDebugTimestamp, now).TotalSeconds < 1)
        {
            return;
        }

        _rainDebugTimestamp = now;
        _logger.Information("Audio", $"Rain: {rain.Describe()}");
    }

    // One particle burst per ballistic impact: flesh for a struck human, the wall's material
    // kind for a struck wall.
    private void SpawnBallisticImpactParticles()
    {
        // Nothing is spawned without a particle system or a hosted player, since the impacts come
        // from the hosted player's ballistics.
        if (_effects.Particles == null || HostedPlayer == null)
        {
            return;
        }

        // The burst scales with the CVar's factor.
        float volume = ((GarnoVik.Core.Configuration.CVar<float>)GarnoVik.Rendering.CombatEffectCVars.ImpactParticles).Value;
        // The negated comparison also rejects NaN, not just zero and negative factors.
        if (!(volume > 0f))
        {
            return;
        }

        // An impact on a human takes the flesh burst even if it also hit a wall. Impacts that
        // struck neither spawn nothing.
        foreach (var impact in HostedPlayer.Ballistics.Impacts)
        {
            if (impact.StruckHuman)
            {
                // Flesh bursts get a default normal; only wall bursts carry the surface normal.
                _effects.Particles.SpawnBurst(
                    impact.Position, default, GarnoVik.Presentation.Rendering.ImpactSurfaceKind.Flesh, volume);
            }
            else if (impact.StruckWall)
            {
                // The material's name picks the burst's kind.
                string materialKind = _mission.Materials is { } materials
                                      && materials.TryGet(impact.Wall.Material, out var material)
                    ? material.Name
                    : string.Empty;
                _effects.Particles.SpawnBurst(
                    impact.Wall.Position, impact.Wall.Normal, GarnoVik.Presentation.Rendering.ImpactParticleRenderer.KindOf(materialKind), volume);
            }
        }
    }

    /// <summary>
    /// Does a full mission reset first, then drops the sound definitions and restarts the menu
    /// track.
    /// </summary>
    private void ResetSoundsForTitle()
    {
        ResetSoundsForMission();
        _audioOut.ForgetDefinitions();
        _audioOut.Music?.Play("menu_music");
    }

    /// <summary>
    /// Whether the menu backdrop runs lite depends only on whether a mission session is active.
    /// </summary>
    private bool BackdropLite => _menuBackdrop.IsLite(_session.Mission != null);

    /// <summary>
    /// Passes the same mission-active flag that BackdropLite uses, so the profile and the lite
    /// check agree.
    /// </summary>
    private void UpdateBackdropProfile()
    {
        _menuBackdrop.UpdateProfile(_session.Mission != null);
    }
}
