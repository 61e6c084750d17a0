using FentaTec.Engine.Tasks;
using FentaTec.Game.Hosting;
using FentaTec.Game.World;

namespace FentaTec.Host.Services;

/// <summary>
/// The live mission's identity and the fail grace over it: which level is running,
/// whether its result was handled, and how long a failure has held.
/// </summary>
internal sealed class MissionSession : IHostService
{
    /// <summary>
    /// The failed state must hold for 152 consecutive counts before the failed page opens, since
    /// the check is strictly greater than 151.
    /// </summary>
    private const int FailureGraceTicks = 151;

    /// <inheritdoc />
    public string Name => "Mission session";

    /// <summary>The playing mission, or none.</summary>
    public MissionDescriptor? Mission { get; set; }

    /// <summary>
    /// The level's root task, set when the mission begins.
    /// </summary>
    public LevelTask? LevelRoot { get; set; }

    /// <summary>The mission's success or failure has been raised and delivered.</summary>
    public bool ResultHandled { get; set; }

    /// <summary>The failure grace's clock, in level ticks (0 outside the count).</summary>
    public int FailureTicks { get; private set; }

    /// <summary>
    /// The failed menu is presented; no further failure is counted.
    /// </summary>
    public bool FailedMenu { get; set; }

    /// <summary>
    /// Commits the live mission's identity: which level is running and which level
    /// task roots it.
    /// </summary>
    public void Begin(MissionDescriptor mission, LevelTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);

        LevelRoot = levelRoot;
        Mission = mission;
        // Only the result flag is reset here; the fail grace is zeroed separately by ResetOutcome.
        ResultHandled = false;
    }

    /// <summary>Zeroes the fail grace; each mission start counts afresh.</summary>
    public void ResetOutcome()
    {
        FailureTicks = 0;
        FailedMenu = false;
        ResultHandled = false;
    }

    /// <summary>
    /// Counts one frame toward the fail grace. True once the grace has run out —
    /// the counting gate that precedes the host's failed-page reaction.
    /// </summary>
    public bool CountFailure()
    {
        // Once the failed menu is up, counting stops and the failure never fires again until
        // ResetOutcome.
        if (FailedMenu)
        {
            return false;
        }

        // Pre-increment: the first call sets the clock to 1, and the call that brings it to 152 is
        // the first to return true.
        return ++FailureTicks > FailureGraceTicks;
    }

    /// <summary>
    /// Stops counting, once the state no longer reads as failed.
    /// </summary>
    public void ClearFailure() => FailureTicks = 0;

    /// <inheritdoc />
    public void Dispose()
    {
        // A value holder holds no OS handle.
    }
}
