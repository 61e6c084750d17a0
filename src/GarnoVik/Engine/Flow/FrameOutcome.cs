/*
 * Names the possible results of one frame, from idle, tick and render to suspension and abort.
 */
namespace GarnoVik.Engine.Flow;

public enum FrameOutcome
{
    Idle,

    Tick,

    Render,

    Suspended,

    SuspendedWithoutRender,

    Aborted
}
