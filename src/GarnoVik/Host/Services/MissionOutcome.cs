using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Events;
using GarnoVik.Game.Config;
using GarnoVik.Game.Events;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Host.Services;

/// <summary>
/// The level's terminal results: failure waits out the session's grace and then opens the
/// failed page; completion unlocks and loads the next mission, or ends the campaign.
/// </summary>
internal sealed class MissionOutcome : IHostService
{
    /// <summary>
    /// Extra seconds an objective message is held while the tactical-message path owns the
    /// texts and no cutscene plays.
    /// </summary>
    private const float RemasteredMessageHoldSeconds = 3f;

    private readonly MissionSession session;
    private readonly IGarnoVikLogger logger;
    private readonly IMissionOutcomeHost host;

    /// <summary>Creates the service over the device's mission session and the level callbacks it needs.</summary>
    public MissionOutcome(
        MissionSession session,
        IGarnoVikLogger logger,
        IMissionOutcomeHost host)
    {
        this.session = session;
        this.logger = logger;
        this.host = host;
    }

    public string Name => "Mission outcome";

    /// <summary>Applies the frame's objective conditions and runs any resulting mission outcome (failure page or completion sequence).</summary>
    public void Settle(FrameLoopState state)
    {
        // Runs every frame, so the hold switches back to zero the moment a cutscene starts or the
        // tactical-message setting is turned off.
        MissionObjectiveRuntime? objectives = host.Objectives;
        if (objectives is not null)
        {
            objectives.ExtraMessageHoldSeconds = RemasteredHudPresentation.UsesTacticalMessages(
                HudCVars.RemasteredHud.Value,
                HudCVars.TacticalMessages.Value)
                && host.Cutscenes?.IsPlaying != true
                    ? RemasteredMessageHoldSeconds
                    : 0f;
        }
        // Failure and completion are read after this tick, so they reflect this frame's level
        // state.
        host.Objectives?.TickAfterLevelState();
        if (host.Objectives?.IsFailed == true || host.TitlePlayer?.Outcome == TitleMissionOutcome.Failed)
        {
            // CountFailure runs before the shell check, so the grace ticks still build up while no
            // shell exists, and the page opens on the first frame a shell is present.
            if (session.CountFailure() && state.Shell is not null)
            {
                session.FailedMenu = true;
                // MissionEnded for a failure is raised only when a mission is recorded; the page
                // opens either way.
                if (session.Mission is { } failedMission)
                {
                    MissionEnded failed = new(failedMission.Id, false);
                    host.Events?.Raise(ref failed);
                }
                logger.Information("Mission", "The level's LevelFlow has failed the mission; opening the failed page.");
                host.CloseComputer();
                host.Menu.MenuMode = true;
                host.Menu.PauseMenu = true;
                state.Shell.OpenMissionFailed();
                host.Window.CursorVisible = false;
                host.HoldPlayerStill();
                host.Window.CursorLocked = false;
            }
        }
        else
        {
            // Any frame that is not failed resets the grace, so the failure must last without a
            // break.
            session.ClearFailure();
        }
        // ResultHandled latches completion so the events, the unlock and the load run once per
        // mission, even though Settle is called every frame.
        if (session.ResultHandled
            || (host.Objectives?.IsComplete != true
                && host.TitlePlayer?.Outcome != TitleMissionOutcome.Completed)
            || session.Mission is not { } mission)
        {
            return;
        }
        session.ResultHandled = true;
        MissionEnded completed = new(mission.Id, true);
        host.Events?.Raise(ref completed);
        int next = mission.NextMissionId;
        // Minus one, or an id not in the catalog, is treated as the end of the campaign.
        if (next != -1 && host.Missions.TryGet(next, out MissionDescriptor _))
        {
            if (host.ActiveProfile is { } activeProfile)
            {
                // Completion unlocks the successor in the active profile and saves it.
                MissionProgression.UnlockNext(activeProfile, host.Missions, next);
                host.SaveConfiguration();
            }
            logger.Information("Mission", $"Completed mission {mission.Id}; loading {next}.");
            host.TitlePlayer?.MissionCompleted(next);
            // StartMission is called last, after the unlock is saved and the title player is
            // notified.
            host.StartMission(next);
        }
        else
        {
            logger.Information("Mission", $"Completed final mission {mission.Id}; campaign complete.");
            // The played mission is released even without a shell; the extras page opens only when
            // a shell exists.
            host.ReleasePlayedMission();
            if (state.Shell is not null)
            {
                state.Shell.OpenOn("extras");
                host.Menu.MenuMode = true;
                host.Menu.ShowcasePending = true;
            }
        }
    }

    public void Dispose() { }
}
