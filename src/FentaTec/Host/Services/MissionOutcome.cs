using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Events;
using FentaTec.Frontend;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using GameMissionEnded = FentaTec.Game.Events.MissionEnded;

namespace FentaTec.Host.Services;

/// <summary>
/// Turns the level's objective story into a mission's end: success unlocks and
/// advances, failure opens the failed page, and an arena level simply
/// drives itself. The host declares the seam it needs; the detection itself
/// stays here.
/// </summary>
internal sealed class MissionOutcome : IHostService
{
    private const float RemasteredMessageHoldSeconds = 3f;
    private readonly MissionSession _session;
    private readonly IFentaTecLogger _logger;
    private readonly IMissionOutcomeHost _host;

    public MissionOutcome(MissionSession session, IFentaTecLogger logger, IMissionOutcomeHost host)
    {
        _session = session;
        _logger = logger;
        _host = host;
    }

    /// <inheritdoc />
    public string Name => "Mission outcome";

    /// <summary>
    /// Detects mission success and fail states and routes them: a failure opens the
    /// failed page over the mission once its grace has run out, and a completion
    /// unlocks and advances to the next mission in the data. Idempotent per mission.
    /// </summary>
    /// <remarks>
    /// The fail grace is counted in frames: a failed state has to hold for the
    /// session's whole grace before the failed page opens, and any frame that no
    /// longer reads as failed starts the count afresh.
    /// </remarks>
    public void Settle(FrameLoopState state)
    {
        FentaTec.Game.Hosting.IMissionProgress? objectives = _host.Objectives;
        if (objectives is not null)
        {
            // The extra hold is given only when the tactical messages are in use and no cutscene
            // is playing; otherwise it is zero.
            objectives.ExtraMessageHoldSeconds = RemasteredHudPresentation.UsesTacticalMessages(HudCVars.RemasteredHud.Value, HudCVars.TacticalMessages.Value) && !_host.CutscenePlaying
                ? RemasteredMessageHoldSeconds
                : 0f;
        }

        // Detect terminal state only after this frame's level behavior has run.
        objectives?.TickAfterLevelState();

        // Arena levels return before any fail or success check, so they never open the failed page
        // and never advance the campaign.
        if (_host.PlaysArena)
        {
            // The arena plays no objectives: silence the readout and count no failure.
            if (objectives is not null)
            {
                objectives.Silenced = true;
            }

            // Clearing every frame keeps the fail grace at zero while the arena plays.
            _session.ClearFailure();
            return;
        }

        bool failedNow = objectives is not null && objectives.IsFailed;
        // CountFailure advances the grace on every failed frame; the page opens only once it
        // returns true and a shell exists.
        if ((failedNow || _host.TitlePlayer?.Outcome == TitleMissionOutcome.Failed) && _session.CountFailure() && state.Shell is not null)
        {
            // Count first, then act (only after the grace).
            _session.FailedMenu = true;
            MissionDescriptor? missionFailed = _session.Mission;
            if (missionFailed is not null)
            {
                _host.Events?.Raise(new GameMissionEnded(missionFailed.Id, false));
            }

            _logger.Information("Mission", "The level's LevelFlow has failed the mission; opening the failed page.");
            // FailedMenu was set above, so CountFailure returns false from now on and the page
            // opens only once.
            _host.OpenOverMission(state.Shell!, static shell => shell.OpenMissionFailed());
        }
        else if (!failedNow && _host.TitlePlayer?.Outcome != TitleMissionOutcome.Failed)
        {
            // Any frame that is not failed restarts the grace from zero.
            _session.ClearFailure();
        }

        // ResultHandled is set before anything else, so success is raised and acted on once per
        // mission.
        if (!_session.ResultHandled &&
            (objectives?.IsComplete == true || _host.TitlePlayer?.Outcome == TitleMissionOutcome.Completed) &&
            _session.Mission is MissionDescriptor succeeded)
        {
            _session.ResultHandled = true;
            _host.Events?.Raise(new GameMissionEnded(succeeded.Id, true));
            int nextId = succeeded.NextMissionId;
            PlayerProfile? profile;
            // A next id of -1, or one missing from the mission data, counts as the campaign's end.
            if (nextId != -1 && _host.Missions.TryGet(nextId, out _))
            {
                profile = _host.ActiveProfile;
                if (profile is not null)
                {
                    MissionProgression.UnlockNext(profile, _host.Missions, nextId);
                    // Saved only when a profile was unlocked; with no active profile nothing is
                    // written.
                    _host.SaveConfiguration();
                }

                _host.TitlePlayer?.MissionCompleted(nextId);
                if (_host.FollowsSession)
                {
                    // The session's host carries the campaign on; nothing starts
                    // the next mission here.
                    _logger.Information("Mission", $"Completed mission {succeeded.Id}; following the room's host to {nextId}.");
                }
                else
                {
                    _logger.Information("Mission", $"Completed mission {succeeded.Id}; loading {nextId}.");
                    _host.StartMission(nextId);
                }
            }
            else
            {
                _logger.Information("Mission", $"Completed final mission {succeeded.Id}; campaign complete.");

                // Leave the completed level before the menu opens on the extras page.
                _host.ReleasePlayedMission();
                if (state.Shell is not null)
                {
                    state.Shell.OpenOn("extras");
                    _host.Menu.MenuMode = true;
                    _host.Menu.ShowcasePending = true;
                }
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
