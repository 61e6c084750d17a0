using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// Embodies the mission's soldiers. An arena first takes the level's own
    /// soldiers out and settles its layout. A promoted presence adopts the
    /// menu backdrop's soldiers. Otherwise a fresh set is created and loaded
    /// onto the mission's ground.
    /// </summary>
    private void MissionSoldiers(MissionBuild b)
    {
        var loaded = b.Loaded;
        var levelTask = b.LevelRoot;
        var promoted = b.Promoted;
        var solids = b.Solids;

        var arenaMode = TakeArenaSoldiers(TickObserver, _fileSystem, _titleRuntime.Title.Id, loaded, levelTask, _logger);

        // The menu's soldiers are adopted only for a promoted presence, and
        // never in an arena.
        if (!arenaMode && promoted
            && _menuBackdrop.TakeSoldiers() is { } taken)
        {
            // The adopted bodies are already loaded, so they are handed over
            // rather than loaded again.
            _soldiers?.Dispose();
            _soldiers = taken;
            _mission.AdoptSoldiers(taken);
        }
        else
        {
            // The previous set is disposed before a fresh one is created.
            _soldiers?.Dispose();
            var request = new SoldierPresentationRequest(
                _device,
                _resources,
                _logger,
                _mission.MagicObjects,
                _detailMaps,
                () => _world?.Shading.Sun,
                () => ActiveModelLod());
            _soldiers = _presentation.Presenters.Create<SoldierPresentationRequest, FentaTec.Game.Ai.ISoldierBodies>(ref request);
            _mission.AdoptSoldiers(_soldiers);

            _soldiers?.Load(
                loaded,
                levelTask,
                _mission.Ground ?? _mission.Terrain,
                solids.Caster());
        }

        // Each build stage ends with EndStage, whichever path placed the soldiers.
        EndStage("the soldiers' meshes and textures");
    }

    /// <summary>
    /// An arena's soldiers taken out, and its layout settled, for a session whose mode is versus
    /// (the dedicated server does it too); whether the level is an arena.
    /// </summary>
    internal static bool TakeArenaSoldiers(IHostTickObserver? observer, FentaTec.Engine.Vfs.VirtualFileSystem files, string titleId,
        LoadedMission loaded, Engine.Tasks.LevelTask levelTask, IFentaTecLogger logger)
    {
        // Only a session mode whose mode is versus turns the level into an arena.
        if (observer is not Host.Multiplayer.ISessionMode mode || !Game.Multiplayer.Modes.ArenaLevel.IsVersus(mode.Mode))
            return false;

        // The removed soldiers' posts are remembered so a layout can be
        // generated from them.
        var posts = new List<Game.Multiplayer.Modes.ArenaLevel.Post>();
        // RemoveSoldiers fills posts while it takes the soldiers out.
        var removed = Game.Multiplayer.Modes.ArenaLevel.RemoveSoldiers(levelTask, posts);
        logger.Information("Session", $"An arena: {removed} of the level's soldiers and their generators taken out.");

        var missionId = loaded.Descriptor.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The authored layout beats the generated one; the posts
        // still drive the generation where nothing was authored.
        mode.Layout = ArenaLayout(files, titleId, missionId, logger)
                      ?? Game.Multiplayer.Modes.ArenaLevel.Generated(titleId, missionId, posts);
        return true;
    }

    /// <summary>
    /// Hands the mission's placements and their variants to the world view,
    /// which reads them from there.
    /// </summary>
    private void MissionInteractionsView(MissionBuild b)
    {
        var world = b.World;
        world.Objects = _mission.Placements;
        world.Variants = _mission.PlacementVariants;
        EndStage("the doors, elevators and world interactions");
    }

    /// <summary>
    /// Loads the mission's lamps into the world view when there is one, and
    /// hands the placements to the world.
    /// </summary>
    private void MissionCamerasView(MissionBuild b)
    {
        var shot = b.World;

        // Lamps load only when the mission is loaded and a world view exists. The placements are
        // handed over either way.
        if (b.Loaded is { } lit && WorldView is { } lamps)
        {
            var works = WorldObjects(lit);
            lamps.LoadLamps(ref works, _fileSystem);
            lamps.LoadMarks(ref works);
            // The guns lying in the level (and the thrown rounds' models), before the level's sun lights them.
            lamps.LoadLooseObjects(ref works, _mission.LyingGuns ?? []);
        }

        shot.Objects = _mission.Placements;
    }

    // Only a level with soldiers has guards to alert, so the placements go
    // to the world there and nowhere else.
    private void MissionAlarmsView(MissionBuild b)
    {
        if (_hosted.Setup.HasSoldiers)
        {
            b.World.Objects = _mission.Placements;
        }
    }

    // True while _pendingLoad is waiting for its files or the entry is running.
    private bool EnteringMission => _pendingLoad != null || _entry.IsRunning;

    // A level is held while its warm-up gate is holding it.
    private bool IsWarmingUp => _warmUp.IsHolding;

    private bool PresentationHoldsLevel
    {
        get
        {
            // The load phase is checked only when neither the warm-up nor a co-op hold is already
            // holding the level. An active entry camera always holds it.
            var held = IsWarmingUp || CoopHoldsLevel;
            if (!held)
            {
                var phase = _loadSequence.Phase;
                held = phase is Menu.MissionLoadPhase.Hold or Menu.MissionLoadPhase.Reveal;
            }
            return held || _entry.IsCameraActive;
        }
    }

    private bool CoopHoldsLevel =>
        TickObserver is Host.Multiplayer.ISessionHold { HoldsLevel: true };

    // No loading panel for a screenshot, a benchmark or a flight.
    private bool ShowsLoadingPanel =>
        _options.ScreenshotPath == null && !_options.IsBenchmark && !_options.HasFlight;

    // Whether the next load may take over the screen as a level sequence
    // rather than the plain curtain. A lockstep run is not a presentation,
    // and without a batch there is nothing to draw one with.
    private bool CinematicLoadAvailable =>
        ShowsLoadingPanel && !_options.Lockstep && _batch != null;

    // The work itself is held in `load`; it runs once the loading sequence
    // asks for it and the mission's files are ready.
    private void BeginCinematicLoad(int missionId, Action load)
    {
        ArgumentNullException.ThrowIfNull(load);
        _pendingLoad = load;
        _pendingLoadMission = missionId;
        // Clearing the last reason means the first wait of this load is always logged.
        _loadGateWaitingFor = null;
        _loadSequence.Begin(capturePicture: true);
    }

    // Holds a window-sized frame for the loading sequence when it asks for
    // one.
    private void CaptureLoadPictureIfWanted()
    {
        if (_loadSequence.WantsCapture)
        {
            _menuFlow.HoldFrame(_window.Width, _window.Height);
            _loadSequence.NotifyCaptured();
        }
        else if (_loadSequence.WantsLivePicture)
        {
            // Hold the live scene, taken after the frame has been drawn.
            _menuFlow.HoldFrame(_window.Width, _window.Height);
        }
    }

    // Whether the mission's own files are ready. A mission that is not in the
    // list has nothing to wait for.
    private bool MissionFilesReady(int missionId, out string? waitingFor)
    {
        waitingFor = null;
        // A mission missing from the list gives a null descriptor, which counts as ready.
        var descriptor = _missions.Missions.FirstOrDefault(m => m.Id == missionId);
        return descriptor is null || _loadGate.IsReady(descriptor, out waitingFor);
    }

    // The backdrop behind the front end's mission screen. It is held back
    // until the mission's own files are ready.
    private void RequestBackdrop(Menu.MissionPreviewLoader loader, int missionId)
    {
        if (loader is null)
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
            _backdropAwaitingFiles = missionId;
            return;
        }
        _backdropAwaitingFiles = null;
        loader.Request(missionId);
    }

    // A command-line mission whose files are not ready yet is started later,
    // once they are.
    private void StartMissionWhenReadable(int missionId)
    {
        if (MissionFilesReady(missionId, out string? waitingFor))
        {
            StartMission(missionId);
            return;
        }
        _startAwaitingFiles = missionId;
        _logger.Information("Mission", $"Mission {missionId} waits for {waitingFor ?? "its files"}.");
    }

    // Starts the waiting command-line mission once its files are ready.
    private void RunCommandLineMissionIfDue()
    {
        if (_startAwaitingFiles is not { } missionId
            || !MissionFilesReady(missionId, out _))
        {
            return;
        }
        _startAwaitingFiles = null;
        StartMission(missionId);
    }

    // The loading sequence's work: runs the pending load once the sequence
    // wants it and the mission's files are ready.
    private void RunPendingLoadIfDue()
    {
        if (!_loadSequence.WantsLoad)
        {
            return;
        }
        var load = _pendingLoad;
        if (load is null)
        {
            return;
        }
        if (!MissionFilesReady(_pendingLoadMission, out var waitingFor))
        {
            // The wait is logged only when its reason changes, not on every tick that the files
            // are still missing.
            if (!string.Equals(waitingFor, _loadGateWaitingFor, StringComparison.Ordinal))
            {
                _loadGateWaitingFor = waitingFor;
                _logger.Information("Mission", $"Mission {_pendingLoadMission} waits for {waitingFor ?? "its files"}.");
            }
            return;
        }
        // The pending load is cleared before it runs, so a later tick cannot run the same work a
        // second time.
        _pendingLoad = null;
        load();
        // Loaded is set only through NotifyMissionBuilt. If the load returns without building, the
        // sequence is cancelled instead of waiting forever to reveal.
        if (!_loadSequence.Loaded)
        {
            // The request was turned away, so there is no mission to settle
            // and no frame to reveal.
            _loadSequence.Cancel();
        }
    }

    // Starts holding the level until its lighting is built and settled.
    private void BeginMissionWarmUp(MissionDescriptor mission)
    {
        _loadingMission = mission;
        // Shell info may be missing. The card then falls back to the plain kicker and the
        // descriptor's name.
        _loadingInfo = _shellMissions?.FirstOrDefault(m => m.Id == mission.Id);
        _loadStageIndex = 0;
        _warmUpFramesDrawn = 0;
        _lastWarmUpMilliseconds = _loop.TimeSource.Milliseconds;
        // Each mission gets a fresh gate, built before the simulation early return. IsWarmingUp
        // therefore reads this mission's gate even when Begin is never called.
        _warmUp = new Lighting.MissionWarmUpGate(FentaTec.Rendering.FrameCVars.MissionWarmUp.Value);

        // A simulation run boots through here and must never touch the
        // painter.
        if (_options.SimulationOnly)
        {
            return;
        }

        _warmUp.Begin();

        // A non-forward sequence starts only if none is running and no entry is in progress, so a
        // cinematic load already underway keeps its own sequence.
        if (!_loadSequence.IsActive && !_entry.IsRunning && ShowsLoadingPanel)
        {
            _loadSequence.Begin(capturePicture: false);
        }

        _logger.Information(
            "Mission",
            $"Holding the level until its lighting is built and settled " +
            $"({FentaTec.Rendering.FrameCVars.MissionWarmUp.Value} " +
            "frame(s) once it is), so what appears is what it will look like.");
    }

    // The world is decoded now; the loading sequence is told so.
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

    // Advances the load meter by one stage and presents a loading frame.
    private void ReportLoadStage()
    {
        if (!_warmUp.IsActive)
        {
            return;
        }
        _loadStageIndex++;
        // The meter assumes fourteen stages. The seventh report gives 7 / 14 = 0.5. The index
        // starts again at zero in BeginMissionWarmUp.
        _warmUp.ReportLoad(_loadStageIndex / 14f);
        PresentLoadingFrame();
    }

    private bool DrawMissionWarmUp(FentaTec.Rendering.SpriteBatch batch)
    {
        // elapsed since the last warm-up frame, clamped so a stall reads as
        // progress rather than one huge jump
        var now = _loop.TimeSource.Milliseconds;
        // Elapsed time is clamped to a fixed range. A clock that reads earlier than the last frame
        // counts as zero, and a long stall counts as one capped step. PresentLoadingFrame moves
        // the same timestamp forward, so time is never counted twice between the two.
        var elapsed = Math.Clamp((now - _lastWarmUpMilliseconds) / 1000f, 0f, NearPlane);
        _lastWarmUpMilliseconds = now;

        if (_warmUp.IsActive)
        {
            _warmUpFramesDrawn++;
            var baking = _gi.FieldBake is not null;
            var idle = !_gi.Pending;
            _warmUp.Update(idle, baking, _gi.ConvergeProgress, elapsed);
            if (!_warmUp.IsActive)
            {
                // Load leftovers are released once, on the frame the gate stops holding.
                _memory.ReleaseLoadLeftovers(_world, _detailMaps);

                if (_warmUp.GaveUp)
                {
                    _logger.Warning(
                        "Mission",
                        $"Showing the level after {30f:0} s without its lighting " +
                        "finished; it will cross over when it lands.");
                }
                else
                {
                    _logger.Information("Mission", $"Revealed the level after {_warmUpFramesDrawn} withheld frame(s).");
                }
            }
        }

        // The level is live once it is loaded, its warm-up is over and no
        // co-op session holds it.
        var live = _loadSequence.Loaded
                   && !_warmUp.IsActive
                   && !CoopHoldsLevel;
        _loadSequence.Update(elapsed, live);

        // The switch hold advances on every warm-up frame, whether or not anything is painted.
        _switch.AdvanceHold(live, _loadSequence.IsActive);

        // The return value is true only when the loading screen was painted this frame.
        if (!_loadSequence.IsActive || !ShowsLoadingPanel)
        {
            return false;
        }

        PaintLoadingScreen(batch);
        return true;
    }

    // A long load draws no frames, so without this the screen settles on
    // whatever the menu last left on it.
    private void PresentLoadingFrame()
    {
        if (_batch is not { } batch || !ShowsLoadingPanel || !_loadSequence.IsActive)
        {
            return;
        }
        var now = _loop.TimeSource.Milliseconds;
        // Presents are throttled. Stages reported within the interval advance the meter without
        // drawing.
        if (now - _lastLoadingPresentMilliseconds < LoadingPresentIntervalMilliseconds)
        {
            return;
        }

        var elapsed = Math.Clamp((now - _lastWarmUpMilliseconds) / 1000f, 0f, NearPlane);
        _lastWarmUpMilliseconds = now;
        _lastLoadingPresentMilliseconds = now;

        _loadSequence.Update(elapsed, ready: false);
        // The screen is cleared first so that no stale menu frame shows where the backdrop does
        // not cover it.
        _device.Clear(FentaTec.Core.Graphics.Bgra32.FromRgb(8, 10, 13));
        PaintLoadingScreen(batch);
        // Flushing here puts the frame on screen while the load blocks the normal loop.
        _scheduler.Flush();
    }

    // Paints the loading backdrop and, while it is showing, the card on top.
    // A held resume frame takes the place of both.
    private void PaintLoadingScreen(FentaTec.Rendering.SpriteBatch batch)
    {
        // A held resume frame returns before stage timing begins, so Begin and End timing stay
        // paired.
        if (_switch.PaintResumeFrame(_window.Width, _window.Height))
        {
            return;
        }
        var width = (float)_window.Width;
        var height = (float)_window.Height;
        var seconds = _loop.TimeSource.Milliseconds / 1000f;

        var settings = new FentaTec.Rendering.LoadingBackdropSettings(
            TimeSeconds: seconds,
            Blur: _loadSequence.Blur,
            Desaturation: _loadSequence.Desaturation,
            Vignette: _loadSequence.Vignette,
            Zoom: _loadSequence.Zoom,
            Grain: 35f / 1000f,
            Scanlines: 50f / 1000f,
            Opacity: _loadSequence.Opacity,
            Letterbox: NearPlane * _loadSequence.Letterbox,
            HasPicture: _loadSequence.HasPicture && _menuFlow.HeldFrame.IsValid,
            AspectRatio: height > 0f ? width / height : 1.777f,
            Sweep: _loadSequence.Sweep);

        _device.BeginStageTiming(FentaTec.Rendering.RenderStage.UserInterface);
        _device.DrawLoadingBackdrop(_menuFlow.HeldFrame, ref settings);

        var card = _loadSequence.Card;
        // A card that is practically invisible skips the whole 2D pass.
        if (card > 0.002f)
        {
            _device.Set2DProjection(_window.Width, _window.Height);
            batch.Begin();
            var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, new FentaTec.UI.Layout.LayoutContext(
                _window.Width, _window.Height), null);
            // The card fades with both values. A card of 0.5 under an opacity of 0.8 draws at 0.4.
            painter.PushOpacity(card * _loadSequence.Opacity);
            PaintLoadingCard(painter, width, height, seconds);
            painter.PopOpacity();
            batch.End();
        }
        _device.EndStageTiming();
    }

    // The card on the loading screen: the kicker and title with the
    // description, then a rotating caption and the progress meter.
    private void PaintLoadingCard(FentaTec.UI.UiPainter painter, float width, float height, float seconds)
    {
        var typography = _shellType;
        if (typography is null)
        {
            return;
        }
        var readout = typography.Body;

        var scale = FentaTec.Core.Graphics.UiScale.Resolve(_options.UiScale, _window.Width, _window.Height);
        var slide = _loadSequence.CardSlide * scale;
        var inset = width * 0.085f;
        var titleHeight = 112f * scale;
        var kickPixels = 13f * scale;
        var bodyPixels = 20f * scale;
        var titleCenter = height * WheelAudioPitch + slide;
        var titleTop = titleCenter - titleHeight * 0.85f;

        if (!_loadSequence.LiveScene)
        {
            var kicker = _loadingInfo is { } info
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"MISSION {info.Number:00}")
                : "MISSION";
            var kickerY = titleTop - 28f * scale - typography.Mono.LineHeight(kickPixels);
            var beforeMark = painter.DrawLabel(typography.Mono, kicker.AsSpan(), new UiVec2(inset, kickerY), kickPixels, CardAccent, 0.28f);

            // A short mark after the kicker, then the word DEPLOYING.
            var markSide = MathF.Max(1f, scale);
            var markX = beforeMark.X + 16f * scale;
            painter.FillRect(
                new UiRect(markX, kickerY + typography.Mono.LineHeight(kickPixels) * 0.5f, 48f * scale, markSide),
                UiPalette.AccentAt(WheelAudioPitch));
            painter.DrawLabel(
                typography.Mono,
                "DEPLOYING".AsSpan(),
                new UiVec2(markX + 64f * scale, kickerY),
                kickPixels,
                CardMuted,
                0.28f);
        }

        if (!_loadSequence.LiveScene)
        {
            // The title is the mission's own name, shrunk to fit the width.
            var title = (_loadingInfo?.Name
                         ?? (_loadingMission is { } loading
                             ? _menuStrings?.Get(loading.Name) ?? loading.Name
                             : string.Empty)).ToUpperInvariant();
            var maxTitle = width - inset * 2f;
            // The measured width is floored at one so that an empty title cannot divide by zero.
            // If there is 1000 px of room and the title measures 1250 px, shrink is 0.8, and a 112
            // px title draws at 89.6 px. A title that fits is never enlarged.
            var shrink = MathF.Min(1f, maxTitle / MathF.Max(1f,
                FentaTec.UI.UiPainter.MeasureLabel(typography.Display, title.AsSpan(), titleHeight, 0.01f)));
            var titlePixels = titleHeight * shrink;

            var titleBlock = new UiRect(inset, titleTop, width, titleHeight * 0.85f);
            painter.DrawLabel(
                typography.Display,
                title.AsSpan(),
                new UiVec2(inset, UiRowStyle.CapsCenterY(typography.Display, titlePixels, titleBlock)),
                titlePixels,
                CardWhite,
                0.01f);

            // An accent dash under the title that grows with the card.
            var dashWidth = MathF.Min(width * 0.18f, 300f * scale) * _loadSequence.Card;
            var markY = titleCenter + 18f * scale;
            painter.FillRect(new UiRect(inset, markY, dashWidth, 2f * scale), CardAccent);

            if (_loadingInfo is { Description: { Length: > 0 } description })
            {
                var lines = WrapLines(readout, description, bodyPixels, width * 0.36f, 3);
                var lineStep = readout.LineHeight(bodyPixels) * 1.15f;
                var top = markY + 24f * scale;
                foreach (var line in lines)
                {
                    painter.DrawText(readout, line.AsSpan(), new UiVec2(inset, top), bodyPixels, UiPalette.TextBody);
                    top += lineStep;
                }
            }
        }

        // A rotating caption in the lower left, against the progress meter
        // on the right.
        var captionTop = height - height * NearPlane - 52f * scale;
        // The caption changes every 0.4 s and cycles through four entries every 1.6 s.
        // LoadingCaptions needs at least four.
        var phase = (int)(seconds * 2.5f) % 4;
        var captionPixels = 12f * scale;
        painter.FillDiamond(
            new UiVec2(inset + 3f * scale, captionTop + typography.Mono.LineHeight(captionPixels) * 0.5f),
            6f * scale,
            CardAccent);
        painter.DrawLabel(typography.Mono, LoadingCaptions[phase].AsSpan(),
            new UiVec2(inset + 16f * scale, captionTop), captionPixels, CardMuted, 0.28f);

        var barWidth = MathF.Min(width * 0.26f, 460f * scale);
        var barRight = width - inset;
        var barLeft = barRight - barWidth;
        var barHeight = 4f * scale;
        var barTop = captionTop + 14f * scale;
        // Progress is clamped so the fill never runs past the track or backwards.
        var fraction = Math.Clamp(_warmUp.Progress, 0f, 1f);
        var stage = _warmUp.IsActive
            ? _warmUp.Stage
            : CoopHoldsLevel
                ? TickObserver is Host.Multiplayer.ISessionFollower ? "Joining the host" : "Waiting for the others"
                : "Preparing";
        var stageMark = 11f * scale;
        painter.DrawLabel(typography.Mono, stage.ToUpperInvariant().AsSpan(),
            new UiVec2(barLeft, captionTop - 8f * scale), stageMark, CardDim, 0.22f);
        // The percentage is truncated, not rounded, so 0.999 shows 99% and 100% appears only at
        // full progress.
        var percentage = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)(fraction * 100f)}%");
        var percentageMark = 14f * scale;
        var percentageWidth = typography.Mono.MeasureWidth(percentage.AsSpan(), percentageMark);
        painter.DrawText(typography.Mono, percentage.AsSpan(),
            new UiVec2(barRight - percentageWidth, captionTop - 10f * scale), percentageMark, CardWhite);

        // Faint track, then the fill as a solid accent block.
        painter.FillRect(new UiRect(barLeft, barTop, barWidth, barHeight), UiPalette.White(NearPlane));
        painter.FillRect(new UiRect(barLeft, barTop, barWidth * fraction, barHeight), CardAccent);

        // One highlight seam swept along the bar, so a stall still moves.
        var sweep = (seconds * ContactBoxAspect) % 1.35f;
        var seam = barWidth * 0.14f;
        var seamLeft = barLeft + barWidth * (sweep - 0.14f);
        var seamRight = MathF.Min(seamLeft + seam, barRight);
        seamLeft = MathF.Max(seamLeft, barLeft);
        // A seam lying wholly outside the bar draws nothing.
        if (seamRight > seamLeft)
        {
            painter.FillGradient(
                new UiRect(seamLeft, barTop, seamRight - seamLeft, barHeight),
                [
                    new FentaTec.UI.Drawing.UiGradientStop(0.0f, UiPalette.White(0.00f)),
                    new FentaTec.UI.Drawing.UiGradientStop(0.5f, UiPalette.White(0.55f)),
                    new FentaTec.UI.Drawing.UiGradientStop(1.0f, UiPalette.White(0.00f)),
                ]);
        }
    }

    // Breaks text into at most `maxLines` lines no wider than `maxWidth`,
    // at spaces only; empty tokens from double spaces are dropped. The last
    // line takes the rest of the text and is cut with an ellipsis when it
    // does not fit.
    private static List<string> WrapLines(FentaTec.UI.Text.UiFont font, string text, float size, float maxWidth, int maxLines)
    {
        // Empty or all-space text gives an empty list, so the card draws no description lines.
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word always goes onto an empty line, even when it is wider than maxWidth on its
            // own. Once maxLines - 1 lines are done, every remaining word joins the last line.
            // With maxLines 3, everything after the second break lands on line three.
            var candidate = current.Length != 0 ? current.ToString() + " " + word : word;
            if (font.MeasureWidth(candidate.AsSpan(), size) <= maxWidth
                || current.Length == 0
                || lines.Count >= maxLines - 1)
            {
                current.Clear().Append(candidate);
            }
            else
            {
                lines.Add(current.ToString());
                current.Clear().Append(word);
            }
        }
        if (current.Length > 0 && lines.Count < maxLines)
        {
            var last = current.ToString();
            // Only the final allowed line gets an ellipsis, and only when it overflows. Text that
            // runs out earlier is never cut.
            if (lines.Count == maxLines - 1 && font.MeasureWidth((last + "…").AsSpan(), size) > maxWidth)
            {
                // Characters are removed one at a time, but at least one is always kept. A single
                // glyph wider than maxWidth therefore still shows as that glyph plus the ellipsis.
                while (last.Length > 1 && font.MeasureWidth((last + "…").AsSpan(), size) > maxWidth)
                {
                    last = last.Substring(0, last.Length - 1);
                }
                last = last.TrimEnd() + "…";
            }
            lines.Add(last);
        }
        return lines;
    }

    private void UpdateBombPickup()
    {
        if (_bombPickup.Saw(CurrentMatchHud()))
        {
            _mission.Progress?.ShowTransientMessage("Picked up the C4", 2f);
        }
    }
}
