/*
 * Runs the main-menu side of the host each frame and draws its binocular optics and a cheats
 * panel. The menu backdrop update sequences showcase mission previews, the entry-camera
 * auto-start, the backdrop and graphics-preset cycling switches, and the swap of a collected
 * preview behind a held frame. The binocular members lazily load one optics HUD and feed it either
 * title-screen contacts projected to screen boxes or the in-game sight. The cheats overlay is
 * split into an update pass that hit-tests clicks and a draw pass. Both passes compute the same
 * layout from the window size, so any geometry change must be made in both.
 */
using System.Numerics;
using System.Text.Json;
using GarnoVik.Audio;
using GarnoVik.Audio.AL;
using GarnoVik.Audio.Mission;
using GarnoVik.Core.Artwork;
using GarnoVik.Core.Artwork.Embedded;
using GarnoVik.Core.Assets;
using GarnoVik.Core.Buffers;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Diagnostics.Quest;
using GarnoVik.Core.Diagnostics.Replay;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.IO;
using GarnoVik.Core.Lifecycle;
using GarnoVik.Core.Mathematics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Scheduling;
using GarnoVik.Formats.Mod;
using GarnoVik.Frontend;
using GarnoVik.Frontend.Runtime;
using GarnoVik.Frontend.Screens;
using GarnoVik.Frontend.Subsystem;
using GarnoVik.Game.Player;
using GarnoVik.Game.Simulation;
using GarnoVik.Game.Traffic;
using GarnoVik.Game.Traffic.Patrol;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.Weapons.Audio;
using GarnoVik.Game.Weapons.Fire;
using GarnoVik.Game.World;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.Diagnostics;
using GarnoVik.Host.Frontend;
using GarnoVik.Host.GameLayer;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Playback;
using GarnoVik.Host.Services;
using GarnoVik.Host.Shell;
using GarnoVik.Host.Update;
using GarnoVik.Input;
using GarnoVik.Input.Bindings;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Bridge;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Hud;
using GarnoVik.Presentation.Hud.Remastered;
using GarnoVik.Presentation.Mission;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Text;
using GarnoVik.Rendering;
using GarnoVik.Rendering.OpenGL;
using GarnoVik.Shaders;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Rhi;

namespace GarnoVik.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// Called once per frame while the menu is up. The early steps queue backdrop requests. The
    /// tail, reached only over the showcase with a held frame ready and no mission entering,
    /// commits at most one visual swap per frame.
    /// </summary>
    private void UpdateMenuBackdrop(FrameLoopState state)
    {
        // The first showcase preview is held back until frame 2. A missing or zero -entrycam
        // mission falls back to mission 1.
        if (_menuFlow.OverShowcase && _menuFlow.ShowcasePending && _loop.Clock.FrameCount >= 2L)
        {
            _menuFlow.ShowcasePending = false;
            int id = (_options.EntryCamMission > 0) ? _options.EntryCamMission : 1;
            _menuFlow.CurrentShowcaseMissionId = id;
            RequestBackdrop(state.PreviewLoader, id);
        }
        if (_menuFlow.OverShowcase && _arming != null && !_arming.IsArmed)
        {
            // Arming advances by a fixed 2.0 per frame. Load leftovers are released once, on the
            // frame it first reports armed.
            _arming.Step(2.0);
            if (_arming.IsArmed)
            {
                _memory.ReleaseLoadLeftovers(_world, _detailMaps);
            }
        }
        // Presses Play only once the showcased preview is the -entrycam mission and arming has
        // finished.
        if (state.EntryCamPending && _menuFlow.OverShowcase && _menuBackdrop.Preview is MissionPreview entryCamPreview && entryCamPreview.MissionId == _options.EntryCamMission && _arming is { IsArmed: not false })
        {
            // A non-default entry time is applied once, and its frame is stamped so the start
            // below waits for the new conditions. The copy of _conditions is changed and the
            // stored field is not.
            if (_options.EntryTime != MissionTimeOfDay.Default && state.EntryTimeChosenAt < 0L)
            {
                state.EntryTimeChosenAt = _loop.Clock.FrameCount;
                ShellHost? entryShellHost = state.ShellHostForEntryCam;
                if (entryShellHost != null)
                {
                    MissionConditions conditions = _conditions;
                    conditions.TimeOfDay = _options.EntryTime;
                    entryShellHost.SetMissionConditions(conditions);
                }
            }
            // With the default time this fires at once. Otherwise it waits 60 frames; for example,
            // a time chosen at frame 100 starts the mission at frame 160.
            if (state.EntryTimeChosenAt < 0 || _loop.Clock.FrameCount - state.EntryTimeChosenAt >= 60)
            {
                state.EntryCamPending = false;
                _logger.Information("Menu", $"-entrycam is pressing Play on mission {entryCamPreview.MissionId}.");
                state.ShellHostForEntryCam?.StartMission(entryCamPreview.MissionId, _configuration.Active?.Difficulty ?? 1);
            }
        }
        // Cycling uses the frame count divided by the period as a slot. For example, with 300
        // frames per cycle, frame 900 is slot 3, and with 5 missions it picks ids[3]. A request
        // goes out only when the slot changes and the mission differs from the one showing.
        if (_options.BackdropCycleFrames > 0 && _menuFlow.OverShowcase && state.PreviewLoader != null)
        {
            long slot = _loop.Clock.FrameCount / _options.BackdropCycleFrames;
            if (slot != _menuFlow.BackdropCycleRow)
            {
                _menuFlow.BackdropCycleRow = slot;
                int[] ids = _missions.InCampaignOrder().Select((MissionDescriptor m) => m.Id).ToArray();
                if (ids.Length != 0)
                {
                    int choice = ids[slot % ids.Length];
                    if (choice != _menuFlow.CurrentShowcaseMissionId)
                    {
                        _logger.Information("Menu", $"-backdropcycle: selecting mission {choice}.");
                        // Clears any pending user redirect so a cycled choice is not overridden by
                        // an older selection.
                        _menuFlow.PendingPreviewMissionId = null;
                        _menuFlow.CurrentShowcaseMissionId = choice;
                        RequestBackdrop(state.PreviewLoader, choice);
                    }
                }
            }
        }
        if (_options.PresetCycleFrames > 0)
        {
            // Same slot scheme over four presets. For example, step 5 gives order[5 % 4], which is
            // Minimum. A preset the registry disallows is skipped until the next step.
            long presetStep = _loop.Clock.FrameCount / _options.PresetCycleFrames;
            if (presetStep != _menuFlow.PresetCycleStep)
            {
                _menuFlow.PresetCycleStep = presetStep;
                GraphicsPreset[] order = new GraphicsPreset[4]
                {
                    GraphicsPreset.Baseline,
                    GraphicsPreset.Minimum,
                    GraphicsPreset.DistantView,
                    GraphicsPreset.Custom
                };
                GraphicsPreset step = order[presetStep % order.Length];
                if (GraphicsPresetRegistry.Default.IsAllowed(step))
                {
                    _logger.Information("Menu", $"-presetcycle: applying {step}.");
                    GraphicsPresetRegistry.Default.Apply(step);
                }
            }
        }
        // A menu selection is only turned into a backdrop request after it has stayed pending for
        // longer than PreviewSettleMs, so quick scrolling does not load every mission passed over.
        if (_menuFlow.MenuMode && !_menuFlow.PauseMenu && !EnteringMission && _menuFlow.PendingPreviewMissionId is int redirect && (double)(_loop.TimeSource.Milliseconds - _menuFlow.PreviewRequestedAtMs) > PreviewSettleMs)
        {
            _menuFlow.PendingPreviewMissionId = null;
            RequestBackdrop(state.PreviewLoader, redirect);
        }
        // While a backdrop is waiting on files, it is re-requested every frame until that state
        // clears.
        if (_menuFlow.OverShowcase && _backdropAwaitingFiles is int pending)
        {
            RequestBackdrop(state.PreviewLoader, pending);
        }
        // The swap below needs a held frame to hide it. Without one, nothing is committed this
        // frame.
        if (!_menuFlow.OverShowcase || !_menuFlow.HeldFrameReady || EnteringMission)
        {
            return;
        }
        bool swapped = false;
        // Priority order: a freshly collected preview, then a due showcase camera cut, then a
        // baked distance field. Only the first available one is used.
        if (state.PreviewLoader != null && state.PreviewLoader.TryCollect(out MissionPreview preview) && preview != null)
        {
            _menuFlow.CurrentShowcaseMissionId = preview.MissionId;
            AdoptPreview(preview);
            swapped = true;
            _memory.TrimAfterLoad();
            // Only while cycling, a memory report is logged on every tenth swap.
            if (_options.BackdropCycleFrames > 0)
            {
                _menuFlow.BackdropSwaps++;
                if (_menuFlow.BackdropSwaps % 10 == 0)
                {
                    _memory.Report($"After {_menuFlow.BackdropSwaps} backdrop swap(s)");
                }
            }
            // The first collected preview starts warming every mission in campaign order, once per
            // menu flow.
            if (!_menuFlow.MissionsSwept)
            {
                _menuFlow.MissionsSwept = true;
                state.MissionWarmer?.WarmAll(_missions.InCampaignOrder().Select((MissionDescriptor mission) => mission.Id));
            }
        }
        else if (_showcaseCamera != null && _showcaseCamera.IsCutDue)
        {
            _showcaseCamera.CommitCut();
            swapped = true;
        }
        else if (_menuFlow.BakedFieldForBackdrop is DistanceFieldBake.Result baked)
        {
            _menuFlow.BakedFieldForBackdrop = null;
            // The baked field is taken exactly once; clearing the slot first keeps it from being
            // adopted again.
            _gi.AdoptDistanceField(baked.Scene, baked.Atlas, retire: false);
            swapped = true;
        }
        // The held frame is consumed whether or not anything swapped.
        _menuFlow.HeldFrameReady = false;
        if (swapped)
        {
            // After a swap the dissolve jumps straight to full when the held frame is a picture,
            // and a reveal is then queued. Otherwise it sits at zero.
            _menuFlow.Dissolve.SnapTo(_menuFlow.HeldFrameIsPicture ? 1f : 0f);
            _menuFlow.DissolveRevealPending = _menuFlow.HeldFrameIsPicture;
        }
    }

    /// <summary>The title player as its optics contract, when it is one that has any.</summary>
    private ITitlePlayerOptics? TitleOptics => TitlePlayer as ITitlePlayerOptics;

    /// <summary>Whether the title-screen first person model's binocular channel is raised.</summary>
    private bool TitleBinocularsOpen
    {
        get
        {
            // The title player's optics only count in player mode. A title player without the
            // optics contract reads as closed.
            if (_playerMode)
            {
                return TitleOptics?.IsBinocularsOpen ?? false;
            }
            return false;
        }
    }

    /// <summary>
    /// Open when either the in-game viewpoint or the title-screen player has binoculars raised.
    /// </summary>
    private bool BinocularsOpen => (Viewpoint?.IsBinocularsOpen ?? false) || TitleBinocularsOpen;

    private RemasteredBinoculars? BinocularHud
    {
        get
        {
            // Loading is tried only once. A failed load is cached as null and is never retried, so
            // later callers see no HUD.
            if (!_binocularHudTried)
            {
                _binocularHudTried = true;
                RemasteredBinoculars hud = new RemasteredBinoculars(_device, _logger);
                _binocularHud = (hud.Load() ? hud : null);
            }
            return _binocularHud;
        }
    }

    private bool RemasteredOpticsUp()
    {
        // Outside title binoculars, the decision depends on whether the tactical computer and the
        // optics HUD are ready.
        if (!TitleBinocularsOpen)
        {
            return RemasteredHudPresentation.UsesRemasteredOptics(TacticalComputer != null, BinocularHud?.IsReady == true);
        }
        // On the title screen the remastered optics need both the title switch and a ready HUD.
        if (!RemasteredHudPresentation.UsesRemasteredTitleOptics)
        {
            return false;
        }
        return BinocularHud?.IsReady == true;
    }

    /// <summary>The hand painting of the restored binocular marks over the title montage.</summary>
    private void DrawTitleBinocularMarks(in Camera3D eye)
    {
        // Runs only when every title piece is present. The map is rebuilt each call, and a later
        // contact with the same body overwrites the earlier marker.
        if (TitleBinocularsOpen && TitleOptics is { } optics && _titleFeatures?.WorldModels is { } models && TitleWorldModelPresenter is { } presenter)
        {
            _titleMarked.Clear();
            foreach (TitleBinocularContact contact in optics.BinocularContacts)
            {
                _titleMarked[contact.Body] = contact.Marker;
            }
            if (_titleMarked.Count > 0)
            {
                // 8f is passed to the outline drawer with the current title blend.
                presenter.DrawWorldOutlines(models.OutlineModels, _titleMarked, eye, 8f, _titlePresentationBlend);
            }
        }
    }

    private void DrawRemasteredBinoculars(FrameLoopState state, in FrameView view, float? rangeMetres)
    {
        // Skipped while the computer is open or a cutscene plays. In game it also needs the
        // first-person HUD, which the title binoculars do not.
        if (!view.RemasteredOptics || !BinocularsOpen || BinocularHud is not { } hud || _computerOpen || _mission.Cutscenes?.IsPlaying == true || (!TitleBinocularsOpen && !view.ShowFirstPersonHud))
        {
            return;
        }
        // Contacts from the view are copied first. The title path then appends its projected boxes
        // to the same list.
        _binocularContacts.Clear();
        _binocularContacts.AddRange(view.BinocularTargets);
        RemasteredBinocularView style;
        if (TitleBinocularsOpen && TitlePlayer is ITitlePlayer player && TitleOptics is ITitlePlayerOptics optics)
        {
            AddTitleContacts(player, optics);
            style = new RemasteredBinocularView(optics.BinocularHeadingRadians, optics.BinocularMagnification, _binocularContacts, _binocularOptics.Seconds, optics.BinocularRangeMetres);
        }
        else
        {
            // Magnification is the reciprocal of the sight's horizontal tangent. For example, tanX
            // 0.25 gives 4x. Near-zero tangents fall back to 1x instead of dividing.
            float tanX = view.Sight.TanX;
            style = new RemasteredBinocularView(HostedPlayer?.Body.Yaw ?? 0f, (tanX > 0.0001f) ? (1f / tanX) : 1f, _binocularContacts, _binocularOptics.Seconds, rangeMetres);
        }
        ((IDraw2DDevice)_device).Set2DProjection(_window.Width, _window.Height);
        state.Batch.Begin();
        hud.Draw(state.Batch, in style, _window.Width, _window.Height);
        state.Batch.End();
    }

    /// <summary>
    /// Each contact becomes a screen box. The top and bottom of its vertical extent, centre Z plus
    /// and minus the half height, are projected, and the box width follows from that height.
    /// </summary>
    private void AddTitleContacts(ITitlePlayer player, ITitlePlayerOptics optics)
    {
        Matrix3f rotation = player.ViewOrientation;
        HudProjector projector = new HudProjector(player.EyePosition, rotation.Row1, rotation.Row2, rotation.Row3, player.FieldOfViewScale, _window.Width, _window.Height);
        foreach (TitleBinocularContact contact in optics.BinocularContacts)
        {
            UiVec2 top;
            UiVec2 bottom;
            // If either end fails to project, the contact gets no box.
            if (!projector.TryProject(new Vector3d(contact.Centre.X, contact.Centre.Y, contact.Centre.Z + contact.HalfHeight), out top) || !projector.TryProject(new Vector3d(contact.Centre.X, contact.Centre.Y, contact.Centre.Z - contact.HalfHeight), out bottom))
            {
                continue;
            }
            // For example, a contact 100 px tall gets a half width of 50 times ContactBoxAspect,
            // centred on the projected top's X.
            float halfWidth = MathF.Abs(bottom.Y - top.Y) * ContactBoxAspect * 0.5f;
            Vector3d eye = player.EyePosition;
            double centreX = contact.Centre.X - eye.X;
            double centreY = contact.Centre.Y - eye.Y;
            double centreZ = contact.Centre.Z - eye.Z;
            // Range is the straight-line eye-to-centre distance in title units, divided by
            // TitleUnitsPerMetre.
            float range = (float)(Math.Sqrt(centreX * centreX + centreY * centreY + centreZ * centreZ) / (double)TitleUnitsPerMetre);
            // Min and Max order the Y edges whichever way the projection flips them.
            _binocularContacts.Add(new EnemyOverlayBox(contact.Id, top.X - halfWidth, MathF.Min(top.Y, bottom.Y), top.X + halfWidth, MathF.Max(top.Y, bottom.Y), range, contact.Alpha, 0f, contact.PulseScale, contact.Marker));
        }
    }

    /// <summary>Registers "campos", the runtime's own camera report in the switches' spelling.</summary>
    private void RegisterCameraCommands(ConsoleSystem console)
    {
        // Reads the inspector eye's forward row. Pitch is asin of its Z, clamped so rounding
        // cannot leave asin's domain. Heading is atan2(X, Y), so forward (0,1,0) gives 0 and
        // (1,0,0) gives about 1.5708.
        console.Commands.Add("campos", "Prints where the camera is, spelled as the -campos, -yaw and -pitch a capture takes.", delegate(ConsoleCommandContext context)
        {
            Camera3D eye = _inspectorEye;
            Vector3f forward = eye.Orientation.Row3;
            float pitch = MathF.Asin(Math.Clamp(forward.Z, -1f, 1f));
            float heading = MathF.Atan2(forward.X, forward.Y);
            // Uses invariant formatting so the printed numbers can be pasted back as switches
            // under any locale.
            string report = FormattableString.Invariant($"-campos {eye.Position.X:0.##},{eye.Position.Y:0.##},{eye.Position.Z:0.##} -yaw {heading:0.####} -pitch {pitch:0.####}");
            context.Print(report);
            GarnoVikLoggerExtensions.Information(_logger, "Camera", report);
        });
    }

    /// <summary>
    /// The input half of the cheats overlay. It only acts on the main menu with no mission and no
    /// pause menu, and leaving that screen closes the modal.
    /// </summary>
    private void UpdateCheatsOverlay(FrameLoopState state)
    {
        bool isMainMenu = _session.Mission == null && !_menuFlow.PauseMenu && state.Shell?.Stack.Top is MainMenuScreen;
        if (!isMainMenu)
        {
            _cheatsModalOpen = false;
            return;
        }

        float w = SafeWindowWidth;
        float h = SafeWindowHeight;
        // Layout scales with window height against 480, clamped to 1–3. For example, h=960 gives 2
        // and h=300 gives 1.
        float scale = System.Math.Clamp(h / 480f, 1f, 3f);

        // Rail button in the corner.
        const float railMargin = 12f;
        const float railPad = 20f;
        float railW = railPad * scale;
        float railH = railPad * scale;
        // For example, at 1280x960 with scale 2, the rail box is 40 px square at x 1216, y 24.
        float railX = w - railW - railMargin * scale;
        float railY = railMargin * scale;

        var input = _window.Input;
        bool clickTriggered = false;
        float clickX = 0;
        float clickY = 0;

        // A touch that began this frame wins over the mouse. Only the first such touch point is
        // used.
        if (input.Touch.InUse)
        {
            foreach (var p in input.Touch.Points)
            {
                if (p.Began)
                {
                    clickTriggered = true;
                    clickX = p.X;
                    clickY = p.Y;
                    break;
                }
            }
        }
        if (!clickTriggered && input.Mouse.WasPressed(MouseButton.Left))
        {
            clickTriggered = true;
            clickX = input.Mouse.X;
            clickY = input.Mouse.Y;
        }

        if (!_cheatsModalOpen)
        {
            // A click inside the rail opens the modal. The left button is then cleared so the same
            // press does not also reach the menu underneath.
            if (clickTriggered && clickX >= railX && clickX <= railX + railW && clickY >= railY && clickY <= railY + railH)
            {
                _cheatsModalOpen = true;
                input.Mouse.SetButton(MouseButton.Left, false);
            }
            return;
        }

        // Modal open
        input.Mouse.SetButton(MouseButton.Left, false);
        // While open, the left button is cleared every frame so the menu beneath never sees it.
        // Without a click there is nothing to test.
        if (!clickTriggered) return;

        // The modal is capped at 700x340 scaled and kept a 16-scaled margin inside the window. At
        // 1280x960 that gives 1216x680 at (32, 140).
        float modalW = System.Math.Min(700f * scale, w - 32f * scale);
        float modalH = System.Math.Min(340f * scale, h - 32f * scale);
        float modalX = (w - modalW) * 0.5f;
        float modalY = (h - modalH) * 0.5f;

        // A click outside the modal closes it.
        if (clickX < modalX || clickX > modalX + modalW || clickY < modalY || clickY > modalY + modalH)
        {
            _cheatsModalOpen = false;
            return;
        }

        // Mirrors the draw pass: 58 is the 46 header plus a 12 gap, and (62-40)/2 = 11 centres the
        // 40-high button in its 62-high row.
        float contentY = modalY + 58f * scale + (62f - 40f) * 0.5f * scale;
        float rowH = 62f * scale;
        float btnW = 110f * scale;
        float btnH = 40f * scale;
        float btnX = modalX + modalW - btnW - 20f * scale;

        // Row 1: God mode
        if (clickX >= btnX && clickX <= btnX + btnW && clickY >= contentY && clickY <= contentY + btnH)
        {
            // Each toggle flips its cvar and then saves both console settings and host
            // configuration, so the choice persists immediately.
            PlayerCheatCVars.InfiniteHealth.Value = !PlayerCheatCVars.InfiniteHealth.Value;
            state.Console.SaveSettings();
            HostConfiguration.Save(_configuration, _logger);
            return;
        }
        contentY += rowH;
        // Row 2: Infinite Ammo
        if (clickX >= btnX && clickX <= btnX + btnW && clickY >= contentY && clickY <= contentY + btnH)
        {
            PlayerCheatCVars.InfiniteAmmo.Value = !PlayerCheatCVars.InfiniteAmmo.Value;
            state.Console.SaveSettings();
            HostConfiguration.Save(_configuration, _logger);
            return;
        }
        contentY += rowH;
        // Row 3: All Weapons
        if (clickX >= btnX && clickX <= btnX + btnW && clickY >= contentY && clickY <= contentY + btnH)
        {
            PlayerCheatCVars.AllWeapons.Value = !PlayerCheatCVars.AllWeapons.Value;
            state.Console.SaveSettings();
            HostConfiguration.Save(_configuration, _logger);
            return;
        }

        // Close button
        float closeW = 220f * scale;
        float closeH = 42f * scale;
        float closeX = modalX + (modalW - closeW) * 0.5f;
        // The close button sits centred, 14 scaled units above the modal's bottom edge. Clicks in
        // the modal that hit no button do nothing.
        float closeY = modalY + modalH - closeH - 14f * scale;
        if (clickX >= closeX && clickX <= closeX + closeW && clickY >= closeY && clickY <= closeY + closeH)
        {
            _cheatsModalOpen = false;
        }
    }

    /// <summary>
    /// The draw half. It repeats the same main-menu check and layout as the update pass, so the hit
    /// boxes line up with what is drawn.
    /// </summary>
    private void DrawCheatsOverlay(FrameLoopState state)
    {
        bool isMainMenu = _session.Mission == null && !_menuFlow.PauseMenu && state.Shell?.Stack.Top is MainMenuScreen;
        if (!isMainMenu) return;

        // Typography is loaded lazily on first draw. If it stays null, shapes are still drawn but
        // all text is skipped.
        if (_shellType == null)
        {
            _shellType = UiFontLibrary.Typography(_device);
        }

        float w = SafeWindowWidth;
        float h = SafeWindowHeight;
        float scale = System.Math.Clamp(h / 480f, 1f, 3f);

        // Rail button in the corner.
        const float railMargin = 12f;
        const float railPad = 20f;
        float railW = railPad * scale;
        float railH = railPad * scale;
        float railX = w - railW - railMargin * scale;
        float railY = railMargin * scale;

        ((IGpuTimingDevice)_device).BeginStageTiming(RenderStage.CoreHud);
        ((IDraw2DDevice)_device).Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        // All overlay drawing goes into one batch inside the core HUD timing stage, and the stage
        // is closed after End.
        state.Batch.Begin();
        var painter = state.Batch.Create(new LayoutContext(SafeWindowWidth, SafeWindowHeight), null);

        Bgra32 gold = Bgra32.FromRgb(57, 227, 101);
        Bgra32 panelFill = Bgra32.FromRgba(10, 24, (byte)LoadStageCount, 235);

        // Rail Box
        painter.FillRect(new UiRect(railX, railY, railW, railH), panelFill);
        painter.StrokeRect(new UiRect(railX, railY, railW, railH), 1.5f * scale, gold);

        // Rail emblem
        float crossX = railX + railW * 0.5f;
        // The emblem is built from filled rectangles around the rail's centre: four ticks, four
        // diagonal dots at 0.707 of the tick length, and a filled square with a panel-coloured
        // inset.
        float crossY = railY + railH * 0.5f;
        float tickLen = 4f * scale;
        float tickThick = 2f * scale;
        float tickMargin = 2.5f * scale;

        // North
        painter.FillRect(new UiRect(crossX - tickThick * 0.5f, crossY - tickLen - tickMargin, tickThick, tickMargin), gold);
        // South
        painter.FillRect(new UiRect(crossX - tickThick * 0.5f, crossY + tickLen, tickThick, tickMargin), gold);
        // West
        painter.FillRect(new UiRect(crossX - tickLen - tickMargin, crossY - tickThick * 0.5f, tickMargin, tickThick), gold);
        // East
        painter.FillRect(new UiRect(crossX + tickLen, crossY - tickThick * 0.5f, tickMargin, tickThick), gold);

        // Diagonal endpoints
        float diagOffset = tickLen * 0.707f;
        painter.FillRect(new UiRect(crossX + diagOffset - tickThick*0.5f, crossY - diagOffset - tickThick*0.5f, tickThick, tickThick), gold);
        painter.FillRect(new UiRect(crossX - diagOffset - tickThick*0.5f, crossY - diagOffset - tickThick*0.5f, tickThick, tickThick), gold);
        painter.FillRect(new UiRect(crossX + diagOffset - tickThick*0.5f, crossY + diagOffset - tickThick*0.5f, tickThick, tickThick), gold);
        painter.FillRect(new UiRect(crossX - diagOffset - tickThick*0.5f, crossY + diagOffset - tickThick*0.5f, tickThick, tickThick), gold);

        // Inner Diamond
        painter.FillRect(new UiRect(crossX - tickLen, crossY - tickLen, tickLen * 2f, tickLen * 2f), gold);
        painter.FillRect(new UiRect(crossX - tickLen * 0.4f, crossY - tickLen * 0.4f, tickLen * 0.8f, tickLen * 0.8f), panelFill);

        // Modal
        if (_cheatsModalOpen)
        {
            // Overlay backdrop
            painter.FillRect(new UiRect(0, 0, w, h), Bgra32.FromRgba(0, 0, 0, 215));

            float modalW = System.Math.Min(700f * scale, w - 32f * scale);
            float modalH = System.Math.Min(340f * scale, h - 32f * scale);
            float modalX = (w - modalW) * 0.5f;
            float modalY = (h - modalH) * 0.5f;

            // Panel
            painter.FillRect(new UiRect(modalX, modalY, modalW, modalH), Bgra32.FromRgba(8, 18, 11, 252));
            painter.StrokeRect(new UiRect(modalX, modalY, modalW, modalH), 2f * scale, gold);

            // Header
            float headerH = 46f * scale;
            painter.FillRect(new UiRect(modalX, modalY, modalW, headerH), Bgra32.FromRgba(16, 44, 22, 240));
            painter.FillRect(new UiRect(modalX, modalY + headerH, modalW, 1.5f * scale), gold);

            if (_shellType != null)
            {
                string title = "TACTICAL OPERATIONS - CHEATS";
                painter.DrawText(_shellType.Heading, title.AsSpan(), new UiVec2(modalX + 20f * scale, modalY + 13f * scale), 17f * scale, gold);
            }

            // Rows
            float contentY = modalY + headerH + 12f * scale;
            float rowH = 62f * scale;
            float btnW = 110f * scale;
            float btnH = 40f * scale;
            float btnX = modalX + modalW - btnW - 20f * scale;

            // Rows must be drawn in this order. DrawRow advances the shared contentY by one row
            // height each call, and the update pass assumes the same order.
            DrawRow(0, "INFINITE HEALTH", "Zero damage from bullets, explosions, falls and electric fences", PlayerCheatCVars.InfiniteHealth.Value);
            DrawRow(1, "INFINITE AMMUNITION", "Magazines stay filled, reserves never deplete while firing", PlayerCheatCVars.InfiniteAmmo.Value);
            DrawRow(2, "ALL WEAPONS", "Adds all weapons into inventory for the mission", PlayerCheatCVars.AllWeapons.Value);

            // Bottom close button
            float closeW = 220f * scale;
            float closeH = 42f * scale;
            float closeX = modalX + (modalW - closeW) * 0.5f;
            float closeY = modalY + modalH - closeH - 14f * scale;
            var closeRect = new UiRect(closeX, closeY, closeW, closeH);
            painter.FillRect(closeRect, Bgra32.FromRgba(18, 38, 22, 230));
            painter.StrokeRect(closeRect, 1.5f * scale, gold);
            if (_shellType != null)
            {
                string closeLabel = "[ CLOSE ]";
                // The close label uses a fixed 68-scaled inset instead of a measured width.
                painter.DrawText(_shellType.Heading, closeLabel.AsSpan(), new UiVec2(closeX + 68f * scale, closeY + 11f * scale), 15f * scale, gold);
            }

            // A local function that captures the painter and the row geometry. It draws the
            // background and divider, the label and description clipped left of the button, and a
            // centred ON/OFF tag.
            void DrawRow(int index, string label, string desc, bool isOn, string onText = "ON", string offText = "OFF")
            {
                // Row background
                painter.FillRect(new UiRect(modalX, contentY, modalW, rowH - 1f), Bgra32.FromRgba(12, 30, 18, 190));
                painter.FillRect(new UiRect(modalX, contentY + rowH - 1f, modalW, 1f), Bgra32.FromRgba(22, 57, 32, 220));

                // Label
                if (_shellType != null)
                {
                    painter.DrawText(_shellType.Body, label.AsSpan(), new UiVec2(modalX + 16f * scale, contentY + 9f * scale), 13f * scale, Bgra32.FromRgb(231, 246, 233), width: btnX - modalX - 32f * scale);
                    painter.DrawText(_shellType.Body, desc.AsSpan(), new UiVec2(modalX + 16f * scale, contentY + 31f * scale), 10.5f * scale, Bgra32.FromRgb(160, 210, 169), width: btnX - modalX - 32f * scale);
                }

                // Toggle Button
                var btnRect = new UiRect(btnX, contentY + (rowH - btnH) * 0.5f, btnW, btnH);
                painter.FillRect(btnRect, Bgra32.FromRgba(18, 38, 22, 230));
                painter.StrokeRect(btnRect, 1.5f * scale, gold);
                if (_shellType != null)
                {
                    string stateTag = isOn ? onText : offText;
                    // The tag is centred by measuring its text and splitting the leftover button
                    // width.
                    float tagW = _shellType.Body.MeasureUiText(stateTag.AsSpan());
                    painter.DrawText(_shellType.Body, stateTag.AsSpan(), new UiVec2(btnX + (btnW - tagW) * 0.5f, btnRect.Y + 12f * scale), 11f * scale, gold);
                }

                contentY += rowH;
            }
        }

        state.Batch.End();
        ((IGpuTimingDevice)_device).EndStageTiming();
    }

    /// <summary>
    /// Returns null when the tactical computer switch is off or the presenter is missing or not
    /// ready. Callers treat null as no computer.
    /// </summary>
    private ITacticalComputerPresenter? TacticalComputer
    {
        get
        {
            if (!HudCVars.TacticalComputer.Value)
            {
                return null;
            }
            if (_tacticalComputer is not { IsReady: not false })
            {
                return null;
            }
            return _tacticalComputer;
        }
    }
}
