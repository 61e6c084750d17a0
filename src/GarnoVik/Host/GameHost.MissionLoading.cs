/*
 * Hands the systems of a freshly built mission to the world presenter and runs the loading screen
 * that hides the level until it is ready. The Mission*View and MissionSoldiers steps each take the
 * same MissionBuild, replace any device-backed presenters left from a previous mission, and attach
 * the host's mission systems to the presenter. A shell load is stored by BeginCinematicLoad and
 * run by RunPendingLoadIfDue only once the load sequence asks for it and the mission's BIG files
 * are mounted. BeginMissionWarmUp then holds the level while ReportLoadStage and DrawMissionWarmUp
 * advance _warmUp and _loadSequence and paint the progress bar. _pendingLoad, _loadSequence,
 * _warmUp and _lastWarmUpMilliseconds are shared by these paths.
 */
using System;
using System.IO;
using System.Linq;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.Host.Lighting;
using GarnoVik.Host.Menu;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Attaches this mission's destructibles and cutscenes to the presenter, then rebuilds the
    /// weather renderers from the level's parameters.
    /// </summary>
    private void MissionSceneView(MissionBuild build)
    {
        LoadedMission mission = build.Loaded;
        LevelTask levelRoot = build.LevelRoot;
        // Both the scene and the presenter are required; if either build slot is null, a
        // MissingSystem exception aborts the step.
        WorldScene scene = build.Scene ?? throw MissingSystem("Scene");
        IWorldPresenter world = build.World ?? throw MissingSystem("Scene");
        world.Destructibles = _mission.Destructibles;
        world.Cutscenes = _mission.Cutscenes;
        // Each weather renderer is disposed before it is replaced, so a second mission load does
        // not keep the previous renderer's device resources.
        _rain?.Dispose(); _rain = new RainRenderer(_device, _logger, 1200);
        _rain.ReadParams(levelRoot);
        _snow?.Dispose(); _snow = new SnowRenderer(_device, _logger, 900);
        _snow.ReadParams(levelRoot);
        _storm?.Dispose(); _storm = new StormRenderer(_device, _logger);
        // The shelter field is built before the storm renderer receives it, so SetShelter gets
        // this mission's field and not the previous one.
        BuildShelterField(scene, mission);
        StartTerrainRaster();
        _storm.SetShelter(_shelterField);
        ApplyWeatherSettings();
    }

    /// <summary>
    /// Fills _soldiers with soldier bodies: it reuses the bodies held by the menu backdrop when the
    /// build is promoted and the backdrop has some, and otherwise creates and loads a new set.
    /// </summary>
    private void MissionSoldiers(MissionBuild build)
    {
        LoadedMission mission = build.Loaded;
        LevelTask levelRoot = build.LevelRoot;
        bool promoted = build.Promoted;
        ObjectCollisionIndex solids = build.Solids;
        if (promoted)
        {
            // TakeSoldiers hands the backdrop's bodies over to the host, which now disposes them;
            // they are adopted as they are, with no Load call.
            ISoldierBodies? transferred = _menuBackdrop.TakeSoldiers();
            if (transferred != null)
            {
                _soldiers?.Dispose();
                _soldiers = transferred;
                _mission.AdoptSoldiers(transferred);
            }
            else
            {
                _soldiers?.Dispose();
                // The sun lambda reads _world when it is called, not now, so it follows later
                // world changes. The LOD lambda gives _modelLod only while the current graphics
                // preset equals the default value and null otherwise.
                SoldierPresentationRequest request = new SoldierPresentationRequest(_device, _resources!, _logger, _mission.MagicObjects, _detailMaps,
                    () => _world?.Shading.Sun,
                    () => GraphicsPresetRegistry.Default.Current == default ? _modelLod : null);
                _soldiers = _presentation.Presenters.Create<SoldierPresentationRequest, ISoldierBodies>(ref request);
                _mission.AdoptSoldiers(_soldiers);
                // The soldiers are placed on _mission.Ground when it exists and fall back to
                // _mission.Terrain.
                _soldiers?.Load(mission, levelRoot, _mission.Ground ?? _mission.Terrain, solids.Caster());
            }
        }
        else
        {
            _soldiers?.Dispose();
            SoldierPresentationRequest request = new SoldierPresentationRequest(_device, _resources!, _logger, _mission.MagicObjects, _detailMaps,
                () => _world?.Shading.Sun,
                () => GraphicsPresetRegistry.Default.Current == default ? _modelLod : null);
            _soldiers = _presentation.Presenters.Create<SoldierPresentationRequest, ISoldierBodies>(ref request);
            _mission.AdoptSoldiers(_soldiers);
            _soldiers?.Load(mission, levelRoot, _mission.Ground ?? _mission.Terrain, solids.Caster());
        }

        // Marks the end of this load stage, on both the reuse path and the create path.
        EndStage("the soldiers' meshes and textures");
    }

    /// <summary>
    /// Hands the pickups, interactions, doors and elevators to the presenter.
    /// </summary>
    private void MissionInteractionsView(MissionBuild build)
    {
        IWorldPresenter world = build.World;
        world.GenericPickups = _mission.GenericPickups;
        world.Interactions = _mission.Interactions;
        // The same interactions object is also used as the placement variants, so it must
        // implement IPlacementVariant; if it does not, the cast throws InvalidCastException.
        world.Variants = (IPlacementVariant)_mission.Interactions;
        world.Doors = _mission.Doors;
        world.Elevators = _mission.Elevators;
        EndStage("the doors, elevators and world interactions");
    }

    /// <summary>
    /// Attaches the security cameras and rotating objects, and recreates the camera status light
    /// presenter.
    /// </summary>
    private void MissionCamerasView(MissionBuild build)
    {
        IWorldPresenter world = build.World;
        world.SecurityCameras = _mission.SecurityCameras;
        _cameraStatusLights?.Dispose();
        EffectsPresentationRequest request = EffectsRequest();
        _cameraStatusLights = _presentation.Presenters.Create<EffectsPresentationRequest, ICameraStatusLightPresenter>(ref request);
        // If the presenter cannot load its files, it is disposed and the field is set to null, so
        // later code sees no status lights instead of a half-loaded presenter.
        if (_cameraStatusLights != null && !_cameraStatusLights.Load(_fileSystem))
        {
            _cameraStatusLights.Dispose();
            _cameraStatusLights = null;
        }

        world.RotatingObjects = _mission.RotatingObjects;
    }

    private void MissionAlarmsView(MissionBuild build)
    {
        // Alarm speakers are only attached when the hosted setup has soldiers.
        if (_hosted.Setup.HasSoldiers)
        {
            build.World.AlarmSpeakers = _mission.AlarmSpeakers;
        }
    }

    /// <summary>
    /// True while a mission load is pending or the entry camera is still running.
    /// </summary>
    private bool EnteringMission
    {
        get { return _pendingLoad != null || _entry.IsRunning; }
    }

    /// <summary>
    /// The loading splash image, looked up once in the user, install and asset folders; invalid
    /// when none of the candidates can be read.
    /// </summary>
    private UiImage GetLoadingTexture()
    {
        // The lookup runs only once. After the first attempt, even one that found nothing, the
        // cached value is returned, and it stays invalid when no candidate could be read.
        if (_loadingBgAttempted)
        {
            return _loadingBgTexture!;
        }

        _loadingBgAttempted = true;
        string exeDir = AppContext.BaseDirectory;
        // When the variable is unset, envUserDir and parentDir are empty. Path.Combine then yields
        // relative paths such as "loading.png", which resolve against the current directory.
        string envUserDir = Environment.GetEnvironmentVariable("GarnoVik_USER_DIR") ?? string.Empty;
        string parentDir = string.IsNullOrEmpty(envUserDir) ? string.Empty : Path.GetDirectoryName(envUserDir) ?? envUserDir;
        // Candidates are tried in order, loading.png before boot-bg.png. Relative names come
        // first, then fixed absolute paths, then paths above and below the executable folder.
        string[] candidates = new[]
        {
            Path.Combine(envUserDir, "loading.png"),
            Path.Combine(parentDir, "loading.png"),
            Path.Combine(exeDir, "loading.png"),
            Path.Combine(envUserDir, "Assets", "loading.png"),
            Path.Combine(parentDir, "Assets", "loading.png"),
            Path.Combine(exeDir, "Assets", "loading.png"),
            "/data/user/0/com.garnovik.app/files/loading.png",
            "/data/user/0/com.garnovik.app/files/GarnoVik/loading.png",
            "/data/user/0/com.garnovik.app/files/Assets/loading.png",
            "/data/user/0/com.garnovik.app/files/managed/loading.png",
            "/data/user/0/com.garnovik.app/files/managed/Assets/loading.png",
            Path.Combine(envUserDir, "boot-bg.png"),
            Path.Combine(parentDir, "boot-bg.png"),
            Path.Combine(exeDir, "boot-bg.png"),
            "/data/user/0/com.garnovik.app/files/boot-bg.png",
            "/data/user/0/com.garnovik.app/files/GarnoVik/boot-bg.png",
            "/data/user/0/com.garnovik.app/files/Assets/boot-bg.png",
            "/data/user/0/com.garnovik.app/files/managed/boot-bg.png",
            Path.Combine(exeDir, "..", "loading.png"),
            Path.Combine(exeDir, "..", "Assets", "loading.png"),
            Path.Combine(exeDir, "Assets", "loading_images", "loading.png"),
            // Generic fallbacks for tools that launch the binary from its own directory.
            "loading.png",
            "boot-bg.png"
        };
        // The first file that exists and decodes wins, and the loop stops there. A file that
        // exists but fails to decode is logged, and the next candidate is tried.
        foreach (string candidate in candidates)
        {
            try
            {
                if (File.Exists(candidate))
                {
                    (Bgra32[] pixels, int width, int height) = PngReader.Read(candidate);
                    TextureDescription description = new TextureDescription(width, height);
                    // The decoded pixels become a device texture, and its id is what the UI image
                    // refers to.
                    TextureHandle handle = _device.CreateTexture(ref description, pixels);
                    _loadingBgTexture = new UiImage(handle.Id);
                    _logger.Information("Mission", $"Loaded mission load splash texture from: {candidate} ({width}x{height})");
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Mission", $"Failed to decode loading texture from {candidate}: {ex.Message}");
            }
        }

        return _loadingBgTexture!;
    }

    private bool IsWarmingUp
    {
        get { return _warmUp.IsHolding; }
    }

    /// <summary>
    /// True while the warm-up holds, while the load sequence is idle at boot or loading, or while
    /// the entry camera is active.
    /// </summary>
    private bool PresentationHoldsLevel
    {
        // Unlike EnteringMission, this checks the load sequence phase and the warm-up gate rather
        // than _pendingLoad.
        get
        {
            bool loadingShown = IsWarmingUp
                || _loadSequence.Phase is MissionLoadPhase.BootIdle or MissionLoadPhase.Loading;
            return loadingShown || _entry.IsCameraActive;
        }
    }

    /// <summary>Whether the loading panel and its progress bar are shown; screenshot, benchmark and flight runs suppress it.</summary>
    private bool ShowsLoadingPanel =>
        _options.ScreenshotPath == null
        && !_options.IsBenchmark
        && !_options.HasFlight;

    /// <summary>
    /// Whether the Loading splash, the warm-up hold and the reveal apply to a mission load.
    /// Window captures, benchmarks, lockstep, flight runs and runs without a sprite batch build inline.
    /// </summary>
    private bool CinematicLoadAvailable =>
        ShowsLoadingPanel
        && !_options.Lockstep
        && _batch != null;

    /// <summary>Begin a shell-originated mission load through the Loading splash, warm-up and reveal.</summary>
    private void BeginCinematicLoad(int missionId, Action load)
    {
        // The pending load is stored, not run. RunPendingLoadIfDue runs it when the sequence asks
        // for it.
        ArgumentNullException.ThrowIfNull(load);
        _pendingLoad = load;
        _pendingLoadMission = missionId;
        // Clearing the last waited-for name makes the first "waits for" message of this load
        // always log.
        _loadGateWaitingFor = null;
        // A shell load can be cancelled, unlike the sequence that BeginMissionWarmUp starts
        // itself.
        _loadSequence.Begin(cancellable: true);
    }

    /// <summary>
    /// When the sequence wants a capture, the frame is held once and the sequence is told the
    /// picture is taken. A live picture is held on every call and the sequence is never notified.
    /// </summary>
    private void CaptureLoadPictureIfWanted()
    {
        if (_loadSequence.WantsCapture)
        {
            _menuFlow.HoldFrame(_window.Width, _window.Height);
            _loadSequence.NotifyCaptured();
        }
        else if (_loadSequence.WantsLivePicture)
        {
            _menuFlow.HoldFrame(_window.Width, _window.Height);
        }
    }

    // ------------------------------------------------------------------
    // Waiting for the files before building
    //
    // The catalogue knows which .BIG a mission's geometry lives in; the
    // mount list does not yet. These ask the question and, while it is
    // answered 'no', keep the build or backdrop request waiting.
    // ------------------------------------------------------------------

    /// <summary>
    /// True when every BIG the mission's files live in is mounted. An id the catalogue does not
    /// know is not for this to hold the caller back over — the build that follows reports the
    /// miss properly — so it answers true and lets that path produce the real message.
    /// </summary>
    private bool MissionFilesReady(int missionId, out string? waitingFor)
    {
        // An unknown id returns true with waitingFor null. A known one defers to the load gate,
        // which names what is still missing.
        waitingFor = null;
        MissionDescriptor? mission = _missions.Missions.FirstOrDefault(m => m.Id == missionId);
        return mission == null || _loadGate.IsReady(mission, out waitingFor);
    }

    /// <summary>
    /// Ask for a mission's backdrop, or keep the request for when its files are in place.
    /// </summary>
    private void RequestBackdrop(MissionPreviewLoader? loader, int missionId)
    {
        // With no loader there is nothing to ask, and any earlier deferred backdrop is left as it
        // was.
        if (loader == null)
        {
            return;
        }
        if (!_missions.TryGet(missionId, out _))
        {
            _logger.Warning("Mission", $"Asked for a backdrop of mission {missionId}, which is not offered.");
            return;
        }
        if (!MissionFilesReady(missionId, out _))
        {
            // Only the latest deferred backdrop is kept; a newer request replaces an older one.
            _backdropAwaitingFiles = missionId;
            return;
        }
        _backdropAwaitingFiles = null;
        loader.Request(missionId);
    }

    /// <summary>
    /// Start a mission, holding it instead when its files are not mounted yet.
    /// </summary>
    private void StartMissionWhenReadable(int missionId)
    {
        // A ready mission starts at once. Otherwise it is parked in _startAwaitingFiles for
        // RunCommandLineMissionIfDue to retry.
        if (MissionFilesReady(missionId, out string? waitingFor))
        {
            StartMission(missionId);
            return;
        }
        _startAwaitingFiles = missionId;
        _logger.Information("Mission", $"Mission {missionId} waits for {waitingFor ?? "its files"}.");
    }

    /// <summary>Run a held mission start once its files are readable.</summary>
    private void RunCommandLineMissionIfDue()
    {
        // Returns unless a start is parked and its files have become ready; the parked id is
        // cleared before starting it.
        if (_startAwaitingFiles is not { } missionId || !MissionFilesReady(missionId, out _))
        {
            return;
        }
        _startAwaitingFiles = null;
        StartMission(missionId);
    }

    /// <summary>
    /// Bring in a mission the player has committed to, once its files are mounted.
    /// </summary>
    private void RunPendingLoadIfDue()
    {
        // Polled repeatedly. It does nothing until the sequence asks for the load and a load is
        // stored.
        if (!_loadSequence.WantsLoad)
        {
            return;
        }
        Action? load = _pendingLoad;
        if (load == null)
        {
            return;
        }
        if (!MissionFilesReady(_pendingLoadMission, out string? waitingFor))
        {
            // The wait is logged only when the missing BIG changes, so polling does not repeat the
            // same line. For example, two polls waiting for the same file log once.
            if (!string.Equals(waitingFor, _loadGateWaitingFor, StringComparison.Ordinal))
            {
                _loadGateWaitingFor = waitingFor;
                _logger.Information("Mission", $"Mission {_pendingLoadMission} waits for {waitingFor ?? "its files"}.");
            }
            return;
        }

        // The stored load is cleared before it runs, so a later poll cannot run it a second time,
        // even if it throws.
        _pendingLoad = null;
        load();
        // If the load finished without the sequence being marked loaded, which happens through
        // NotifyMissionBuilt, the loading sequence is cancelled rather than left waiting.
        if (!_loadSequence.Loaded)
        {
            _loadSequence.Cancel();
        }
    }

    /// <summary>
    /// A mission has been built but its lighting may not have settled yet; hold it behind the
    /// loading screen until it has.
    /// </summary>
    private void BeginMissionWarmUp(MissionDescriptor mission)
    {
        // Resets the stage counter, the frame count and the clock so progress and elapsed time
        // start fresh for this mission.
        _loadingMission = mission;
        _loadingInfo = _shellMissions?.FirstOrDefault(m => m.Id == mission.Id);
        _loadStageIndex = 0;
        _warmUpFramesDrawn = 0;
        _lastWarmUpMilliseconds = _loop!.TimeSource.Milliseconds;
        // A new gate is made for each mission from the MissionWarmUp console variable, so a change
        // to that value takes effect on the next load.
        _warmUp = new MissionWarmUpGate(FrameCVars.MissionWarmUp.Value);
        _warmUp.Begin();
        // Loads that did not come through BeginCinematicLoad, such as a command-line start, still
        // get a loading sequence. It is not cancellable, and it is only started when nothing is
        // running and the panel is shown.
        if (!_loadSequence.IsActive && !_entry.IsRunning && ShowsLoadingPanel)
        {
            _loadSequence.Begin(cancellable: false);
        }

        _logger.Information("Mission", $"Holding the level until its lighting is built and settled ({FrameCVars.MissionWarmUp.Value} " +
                                       $"frame(s) once it is), so what appears is what it will look like.");
    }

    private void NotifyMissionBuilt()
    {
        _loadSequence.NotifyLoaded();
    }

    private void CancelMissionWarmUp()
    {
        _warmUp.Cancel();
        _loadSequence.Cancel();
        _pendingLoad = null;
    }

    /// <summary>
    /// Each milestone adds one fourteenth of load progress. The seventh stage, for example, reports
    /// 7 / 14 = 0.5; past fourteen stages the value goes above 1, and the painter clamps it.
    /// </summary>
    private void ReportLoadStage()
    {
        if (!_warmUp.IsActive)
        {
            return;
        }

        _loadStageIndex++;
        _warmUp.ReportLoad(_loadStageIndex / 14f);
        // Paint after every milestone.
        PresentLoadingFrame();
    }

    /// <summary>
    /// Runs once per frame. It advances the warm-up gate and the load sequence, and returns true
    /// only when it painted the loading screen in place of the level.
    /// </summary>
    private bool DrawMissionWarmUp(SpriteBatch batch)
    {
        int milliseconds = _loop!.TimeSource.Milliseconds;
        // Elapsed time is clamped to 0 through 0.1 s, so a long stall does not jump the animation.
        // A 250 ms gap counts as 0.1 s, and a clock step backwards counts as 0.
        float elapsedSeconds = MathF.Min(0.1f, Math.Max(0f, (milliseconds - _lastWarmUpMilliseconds) / 1000f));
        _lastWarmUpMilliseconds = milliseconds;

        if (_warmUp.IsActive)
        {
            _warmUpFramesDrawn++;
            // The gate gets three inputs: whether a lighting field has been baked, whether any
            // raster jobs are still pending, and the convergence progress.
            bool solvedThisLevel = _gi.FieldBake != null;
            bool allRasterJobsConverged = !_gi.Pending;
            _warmUp.Update(allRasterJobsConverged, solvedThisLevel, _gi.ConvergeProgress, elapsedSeconds);
            if (!_warmUp.IsActive)
            {
                // Runs once, on the frame when the gate stops holding, and releases the memory
                // kept for loading.
                _memory.ReleaseLoadLeftovers(_world, _detailMaps);
                if (_warmUp.GaveUp)
                {
                    _logger.Warning("Mission", "Showing the level after " + "30 s without its lighting " +
                                               "finished; it will cross over when it lands.");
                }
                else
                {
                    _logger.Information("Mission", $"Revealed the level after {_warmUpFramesDrawn} withheld frame(s).");
                }
            }
        }

        // The sequence may only finish once the mission is built and the warm-up gate has let go.
        _loadSequence.Update(elapsedSeconds, _loadSequence.Loaded && !_warmUp.IsActive);
        _switch.AdvanceHold(_loadSequence.Loaded && !_warmUp.IsActive, _loadSequence.IsActive);

        if (!_loadSequence.IsActive || !ShowsLoadingPanel)
        {
            return false;
        }

        PaintLoadingScreen(batch);
        return true;
    }

    /// <summary>
    /// Paints the loading screen from inside the load stages, between frames. It is throttled to
    /// one paint per LoadingPresentIntervalMilliseconds.
    /// </summary>
    private void PresentLoadingFrame()
    {
        SpriteBatch? batch = _batch;
        if (batch == null || !ShowsLoadingPanel || !_loadSequence.IsActive)
        {
            return;
        }

        int milliseconds = _loop!.TimeSource.Milliseconds;
        if (milliseconds - _lastLoadingPresentMilliseconds < LoadingPresentIntervalMilliseconds)
        {
            return;
        }

        // This shares _lastWarmUpMilliseconds with DrawMissionWarmUp, so time spent in load stages
        // is counted once in the sequence's animation.
        float elapsedSeconds = MathF.Min(0.1f, Math.Max(0f, (milliseconds - _lastWarmUpMilliseconds) / 1000f));
        _lastWarmUpMilliseconds = milliseconds;
        _lastLoadingPresentMilliseconds = milliseconds;

        // Passes false because the sequence must never finish from inside a load stage.
        _loadSequence.Update(elapsedSeconds, false);

        _device.Clear(Bgra32.FromRgb(0x08, 0x0A, 0x0D));
        PaintLoadingScreen(batch);
        // The scheduler is flushed after painting, and the host does this here itself.
        _scheduler!.Flush();
    }

    private void PaintLoadingScreen(SpriteBatch batch)
    {
        // While the switch has a resume frame to show, that frame replaces the whole loading
        // screen.
        if (_switch.PaintResumeFrame(_window.Width, _window.Height))
        {
            return;
        }

        float width = _window.Width;
        float height = _window.Height;
        // Animated realtime for the marker slide and the stage ticker dots; clock-derived.
        float phase = _loop!.TimeSource.Milliseconds / 1000f;
        // The UI scale sets every bar and text size below, so a scale of 2 doubles the margins,
        // the bar height and the text size.
        float scale = UiScale.Resolve(_options.UiScale, _window.Width, _window.Height);

        _device.BeginStageTiming(RenderStage.HostUi);
        _device.Set2DProjection(_window.Width, _window.Height);
        batch.Begin();

        UiPainter painter = batch.Create(new LayoutContext(_window.Width, _window.Height));

        // Background is solid black to remove any terrain glimpses behind the boot image.
        painter.FillRect(new UiRect(0, 0, width, height), Bgra32.FromRgb(0x0A, 0x0C, 0x08));

        UiImage bg = GetLoadingTexture();
        if (bg.IsValid)
        {
            // Stretch the splash over the whole window.
            UiRect target = new UiRect(0, 0, width, height);
            painter.DrawSprite(bg, target, UiRect.Unit, Bgra32.White, UiBlend.Opaque);
        }

        Bgra32 barColor = Bgra32.FromRgb(0x39, 0xE3, 0x65);

        float barMargin = 32f * scale;
        float barWidth = width - barMargin * 2f;
        float barHeight = 8f * scale;
        float barY = height - (20f * scale) - barHeight;
        // The fill is clamped to 5 through 100 percent, so the bar is visible even at zero
        // progress.
        float fillFraction = MathF.Max(0.05f, Math.Min(1f, _warmUp.Progress));

        // Track & green fill bar
        painter.FillRect(new UiRect(barMargin, barY, barWidth, barHeight), Bgra32.FromRgb(0x0F, 0x23, 0x0C));
        painter.FillRect(new UiRect(barMargin - 1f, barY - 1f, barWidth + 2f, 1f), new Bgra32(0x78, 0xFF, 0x4E, 100));
        painter.FillRect(new UiRect(barMargin - 1f, barY + barHeight, barWidth + 2f, 1f), new Bgra32(0x78, 0xFF, 0x4E, 100));
        painter.FillRect(new UiRect(barMargin, barY, barWidth * fillFraction, barHeight), barColor);

        // Bright sweep marker.
        float marqueeCycle = phase * 0.75f % 1.5f;
        float sweepWidth = barWidth * 0.16f;
        float trailingX = barMargin + barWidth * (marqueeCycle - 0.16f);
        float leadingX = MathF.Min(trailingX + sweepWidth, barMargin + barWidth * fillFraction);
        trailingX = MathF.Max(trailingX, barMargin);
        if (leadingX > trailingX)
        {
            painter.FillRect(new UiRect(trailingX, barY, leadingX - trailingX, barHeight), Bgra32.White);
        }

        // Typography stage ticker above the bar.
        IgiTypography? type = _shellType;
        if (type != null)
        {
            // The ticker sits 17 scaled units above the bar.
            float tickerY = barY - 17f * scale;
            float tickerSize = 13f * scale;
            string stage = _warmUp.IsActive && !string.IsNullOrEmpty(_warmUp.Stage)
                ? _warmUp.Stage
                : "LOADING";
            // The dot count cycles 0, 1, 2, 3, one step every third of a second.
            int dotCount = ((int)(phase * 3f)) % 4;
            string dots = new string('.', dotCount);
            painter.DrawLabel(type.Mono, ("◆ " + stage.ToUpperInvariant() + dots).AsSpan(), new UiVec2(barMargin, tickerY), tickerSize, Bgra32.FromRgb(0x65, 0xAB, 0x55), 0.18f);
            // The percentage is truncated from the clamped fill, so it never shows below 5
            // percent; a fill of 0.057 shows 5%.
            string pct = FormattableString.Invariant($"{(int)(fillFraction * 100)}%");
            // The measured width right-aligns the percentage to the bar's right end.
            float pctWidth = type.Mono.MeasureWidth(pct.AsSpan(), tickerSize);
            painter.DrawText(type.Mono, pct.AsSpan(), new UiVec2(barMargin + barWidth - pctWidth, tickerY), tickerSize, Bgra32.FromRgb(0xB8, 0xD4, 0x8A));
        }

        batch.End();
        _device.EndStageTiming();
    }
}
