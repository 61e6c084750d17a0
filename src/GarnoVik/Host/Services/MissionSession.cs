using GarnoVik.Engine.Tasks;
using GarnoVik.Game.World;

namespace GarnoVik.Host.Services;

/// <summary>
/// Holds the loaded mission's identity and outcome latches. Session-lifetime.
/// </summary>
internal sealed class MissionSession : IHostService
{
    /// <summary>
    /// How many consecutive failed frames must pass before the failed page opens, in
    /// 33.33 ms loop ticks — about five seconds.
    /// </summary>
    private const int FailureGraceTicks = 151;

    public string Name => "Mission session";

    /// <summary>The mission the session is running, or null between missions.</summary>
    public MissionDescriptor? Mission { get; set; }

    /// <summary>The mission's level root task — stopping it cancels the whole level.</summary>
    public LevelTask? LevelRoot { get; set; }

    /// <summary>Whether the mission's win/fail result has been applied; latched.</summary>
    public bool ResultHandled { get; set; }

    /// <summary>Ticks of sustained failure accumulated before the failed page opens.</summary>
    public int FailureTicks { get; private set; }

    /// <summary>Whether the failed page already opened and should not open again.</summary>
    public bool FailedMenu { get; set; }

    /// <summary>Records the loaded mission and its level root task, clearing the result latch.</summary>
    public void Begin(MissionDescriptor mission, LevelTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);
        LevelRoot = levelRoot;
        Mission = mission;
        // Begin clears only ResultHandled; the failure counter and FailedMenu stay until
        // ResetOutcome or ClearFailure.
        ResultHandled = false;
    }

    /// <summary>Clears both outcome latches, with the failure grace counter.</summary>
    public void ResetOutcome()
    {
        FailureTicks = 0;
        FailedMenu = false;
        ResultHandled = false;
    }

    /// <summary>Adds one grace tick while failed, reporting whether the failed page should now open.</summary>
    public bool CountFailure()
    {
        // Once the page has opened, counting stops and it will not open again until ResetOutcome.
        if (FailedMenu)
        {
            return false;
        }
        int ticks = FailureTicks + 1;
        FailureTicks = ticks;
        return ticks > FailureGraceTicks;
    }

    /// <summary>Clears the failure grace counter.</summary>
    public void ClearFailure() => FailureTicks = 0;

    public void Dispose() { }
}
