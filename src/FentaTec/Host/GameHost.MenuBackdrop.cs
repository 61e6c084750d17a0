/*
 * Runs once per frame pass from StepFrame and drives the menu's showcase backdrop. The first part
 * issues requests: the first showcase mission, arming steps, the entry-shot Play, timed backdrop
 * and preset cycling, and settled or awaiting-files preview requests. It then asks for a held
 * frame when a change is ready. Only on a later pass, once that held frame is ready, it applies
 * one change (a loaded preview, a camera cut or a baked distance field) and sets the dissolve that
 * reveals it.
 */
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;
using FentaTec.Host.Menu;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private void UpdateMenuBackdrop(FrameLoopState state)
    {
        // Fires once per pending flag and not before the loop's second frame. It uses the
        // entry-shot mission when one is given, otherwise mission 1.
        if (_menuFlow.OverShowcase && _menuFlow.ShowcasePending && _loop.Clock.FrameCount >= 2L)
        {
            _menuFlow.ShowcasePending = false;
            int id = (_options.EntryCamMission > 0) ? _options.EntryCamMission : 1;
            _menuFlow.CurrentShowcaseMissionId = id;
            RequestBackdrop(state.PreviewLoader, id);
        }
        if (_menuFlow.OverShowcase && _arming != null && !_arming.IsArmed)
        {
            // Arming advances by a step of 2.0 each pass. On the pass it first reports armed, the
            // load leftovers are released.
            _arming.Step(2.0);
            if (_arming.IsArmed)
            {
                _memory.ReleaseLoadLeftovers(_world, _detailMaps!);
            }
        }
        // Play is pressed only when the preview on screen is the entry-shot mission and arming has
        // finished.
        if (state.EntryCamPending && _menuFlow.OverShowcase && _menuBackdrop.Preview is MissionPreview entryCamPreview && entryCamPreview.MissionId == _options.EntryCamMission && _arming is { IsArmed: not false })
        {
            // A non-default entry time is applied once and its frame is recorded. Play then waits
            // 60 frames: chosen at frame 100, Play happens at frame 160.
            if (_options.EntryTime != MissionTimeOfDay.Default && state.EntryTimeChosenAt < 0L)
            {
                state.EntryTimeChosenAt = _loop.Clock.FrameCount;
                ShellHost? entryShellHost = state.ShellHostForEntryCam;
                if (entryShellHost != null)
                {
                    entryShellHost.SetMissionConditions(_conditions with { TimeOfDay = _options.EntryTime });
                }
            }
            if (state.EntryTimeChosenAt < 0 || _loop.Clock.FrameCount - state.EntryTimeChosenAt >= 60)
            {
                state.EntryCamPending = false;
                _logger.Information("Menu", $"-entrycam is pressing Play on mission {entryCamPreview.MissionId}.");
                // Falls back to difficulty 1 without an active profile.
                state.ShellHostForEntryCam?.StartMission(entryCamPreview.MissionId, _configuration?.Active?.Difficulty ?? 1);
            }
        }
        if (_options.BackdropCycleFrames > 0 && _menuFlow.OverShowcase && state.PreviewLoader != null)
        {
            // With 300 frames per cycle, frame 900 gives slot 3; with 5 missions in campaign
            // order, that selects ids[3]. A slot is acted on only once.
            long slot = _loop.Clock.FrameCount / _options.BackdropCycleFrames;
            if (slot != _menuFlow.BackdropCycleRow)
            {
                _menuFlow.BackdropCycleRow = slot;
                int[] ids = _missions!.InCampaignOrder().Select((MissionDescriptor m) => m.Id).ToArray();
                if (ids.Length != 0)
                {
                    int choice = ids[slot % ids.Length];
                    if (choice != _menuFlow.CurrentShowcaseMissionId)
                    {
                        _logger.Information("Menu", $"-backdropcycle: selecting mission {choice}.");
                        // Clears any settled-preview redirect so that it cannot override the
                        // cycled choice.
                        _menuFlow.PendingPreviewMissionId = null;
                        _menuFlow.CurrentShowcaseMissionId = choice;
                        RequestBackdrop(state.PreviewLoader, choice);
                    }
                }
            }
        }
        if (_options.PresetCycleFrames > 0)
        {
            // Presets cycle the same way as backdrops. Step 5 wraps to order[1], which is Enhanced.
            long presetStep = _loop.Clock.FrameCount / _options.PresetCycleFrames;
            if (presetStep != _menuFlow.PresetCycleStep)
            {
                _menuFlow.PresetCycleStep = presetStep;
                GraphicsPreset[] order = new GraphicsPreset[4]
                {
                    GraphicsPreset.Vanilla,
                    GraphicsPreset.Enhanced,
                    GraphicsPreset.High,
                    GraphicsPreset.Custom
                };
                GraphicsPreset step = order[presetStep % order.Length];
                // A preset that is not allowed is skipped for this step and is not retried until
                // the step changes.
                if (GraphicsPresetRegistry.Default.IsAllowed(step))
                {
                    _logger.Information("Menu", $"-presetcycle: applying {step}.");
                    GraphicsPresetRegistry.Default.Apply(step);
                }
            }
        }
        // A redirect is sent once PreviewSettleMs has passed since it was asked for, and only in
        // the main menu outside a mission entry.
        if (_menuFlow.MenuMode && !_menuFlow.PauseMenu && !EnteringMission && _menuFlow.PendingPreviewMissionId is int redirect && (double)(_loop.TimeSource.Milliseconds - _menuFlow.PreviewRequestedAtMs) > PreviewSettleMs)
        {
            _menuFlow.PendingPreviewMissionId = null;
            RequestBackdrop(state.PreviewLoader, redirect);
        }
        if (_menuFlow.OverShowcase && _backdropAwaitingFiles is int pending)
        {
            // This is asked again on every pass while files are still awaited.
            RequestBackdrop(state.PreviewLoader, pending);
        }
        // A change that is ready asks the next drawn menu frame to be held, to cover it.
        if (_menuFlow.OverShowcase && !_menuFlow.HeldFrameReady && (state.PreviewLoader?.HasResult == true || _showcaseCamera?.IsCutDue == true || _menuFlow.BakedFieldForBackdrop is not null))
            _menuFlow.HoldFrameWanted = true;
        if (!_menuFlow.OverShowcase || !_menuFlow.HeldFrameReady || EnteringMission)
        {
            return;
        }
        bool swapped = false;
        // Only one change is applied per held frame, in this priority: a collected preview, then a
        // due camera cut, then a baked field.
        if (state.PreviewLoader != null && state.PreviewLoader.TryCollect(out MissionPreview? preview) && preview != null)
        {
            _menuFlow.CurrentShowcaseMissionId = preview.MissionId;
            AdoptPreview(preview);
            swapped = true;
            _memory.TrimAfterLoad();
            // While cycling, memory is reported every tenth swap.
            if (_options.BackdropCycleFrames > 0)
            {
                _menuFlow.BackdropSwaps++;
                if (_menuFlow.BackdropSwaps % 10 == 0)
                {
                    _memory.Report($"After {_menuFlow.BackdropSwaps} backdrop swap(s)");
                }
            }
            // The first swapped preview starts warming every campaign mission, once.
            if (!_menuFlow.MissionsSwept)
            {
                _menuFlow.MissionsSwept = true;
                state.MissionWarmer?.WarmAll(_missions!.InCampaignOrder().Select((MissionDescriptor mission) => mission.Id));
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
            _gi.AdoptDistanceField(baked.Scene, baked.Atlas, false);
            swapped = true;
        }
        // Cleared even when nothing swapped, so the next change needs a newly held frame.
        _menuFlow.HeldFrameReady = false;
        if (swapped)
        {
            // Over a held picture, the dissolve starts at 1 and UpdateShell retargets it to 0 on
            // its next step; otherwise it starts at 0.
            _menuFlow.Dissolve.SnapTo(_menuFlow.HeldFrameIsPicture ? 1f : 0f);
            _menuFlow.DissolveRevealPending = _menuFlow.HeldFrameIsPicture;
        }
    }
}
