using FentaTec.Game.Player;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Shown when the mission has failed. The host can retry from a checkpoint when one is
/// available, otherwise restart, load the last save or abandon the mission. A guest whose
/// host is running the mission waits for the host and can only leave the room.
/// </summary>
public sealed class MissionFailedScreen : ShellScreen
{
    public MissionFailedScreen(ShellContext context) : base(context)
    {
    }

    protected override ShellTab Tab => ShellTab.Home;

    /// <summary>
    /// A guest in a co-op room whose host is playing the mission.
    /// </summary>
    private bool FollowsHost =>
        Context.Host.Coop?.Status is { Phase: CoopPhase.Playing, Hosting: false };

    /// <summary>Only what answers this screen's own buttons — no stale back hint.</summary>
    protected override IReadOnlyList<KeyHint> Hints => FollowsHost
        ? new[] { new KeyHint("Esc", "Leave room") }
        : new[] { new KeyHint("Enter", "Restart"), new KeyHint("Esc", "Abandon") };

    protected override UiElement BuildContent(LayoutContext context)
    {
        if (!FollowsHost)
        {
            var coop = Context.Host.Coop;
            // Without a co-op session, or when no checkpoint can be taken, the host gets restart,
            // an optional load and abandon instead of a checkpoint retry.
            if (coop is null || !coop.CanRetryFromCheckpoint)
            {
                return MissionActions.Build(Context.Theme, "Operation", "Mission failed", Context.Theme.Danger,
                    ("Restart", () => Context.Host.RestartMission()),
                    [.. LoadActions(), ("ABANDON MISSION", ButtonAccent.Danger, () => Context.Host.AbandonMission())]);
            }

            return MissionActions.Build(Context.Theme, "The whole squad is down", "Mission failed", Context.Theme.Danger,
                ("Retry from checkpoint", () =>
                {
                    // The checkpoint is applied before the mission resumes, so play continues from
                    // the retried state.
                    coop.RetryFromCheckpoint();
                    Context.Host.ResumeMission();
                }),
                ("RESTART MISSION", ButtonAccent.Secondary, () => Context.Host.RestartMission()),
                ("ABANDON MISSION", ButtonAccent.Danger, () => Context.Host.AbandonMission()));
        }

        // Any guest whose host is playing ends up here and can only leave the room.
        return MissionActions.Build(Context.Theme, "Waiting for the host to restart", "Mission failed", Context.Theme.Danger,
            ("Leave room", () => Context.Host.AbandonMission()));
    }

    /// <summary>Offers loading the last save when the mission has any used save slot.</summary>
    private IEnumerable<(string, ButtonAccent, Action)> LoadActions()
    {
        var saves = Context.Host.MissionSaves;
        if (saves is null || !saves.Slots.Any(slot => slot.IsUsed))
        {
            yield break;
        }

        // A load that restarts the mission starts it itself; otherwise the mission resumes.
        yield return ("LOAD LAST SAVE", ButtonAccent.Secondary,
            () => { if (saves.QuickLoad() && !saves.LoadRestartsMission) Context.Host.ResumeMission(); });
    }

    /// <summary>
    /// Input is never reported as handled here, so the caller keeps processing it.
    /// </summary>
    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        // Backing out abandons the mission.
        if (base.HandleInput(nav, input))
        {
            // Abandoning runs only when the base handler took the input as a back action.
            Context.Host.AbandonMission();
        }

        return false;
    }
}
