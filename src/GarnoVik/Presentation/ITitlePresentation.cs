using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// The demo camera: parked views cut between when the idle-return timer fires,
/// on four boards — three in the submarine, one on the aircraft carrier below
/// it — with the mouse steering the look stopped and the wheel piloting the
/// forward walk between the stations.
/// </summary>
/// <remarks>
/// The mission scene drawn behind the title is the same <c>MissionScreen</c>
/// body a level plays, so the camera here is a view over it rather than a
/// second world.
///
/// <para>
/// Guards stand on the deck and wander a short way on each mounted station's
/// own route, and those routes are simulated whether or not anything watches;
/// what makes the bob a demo is that nothing here draws it and nothing is
/// allowed to hear the step it takes, so no presence follows it through a wall
/// and no alert comes open.
/// </para>
///
/// <para>
/// The parked camera is a pure projection of the title clock: the timers
/// advance only between frames, so two frames at one clock value return the
/// same eye, a view change is visible the instant it happens, and a missed
/// frame hands the next one the real step rather than queueing presses.
/// </para>
/// </remarks>
public interface ITitlePresentation
{
    /// <summary>
    /// The demo world's placed objects – windows, doors, and the submarine's
    /// own scenery – loaded in place of a mission's own, so the title plays
    /// without the one-shot mission content it borrows.
    /// </summary>
    IWorldPresenter World { get; }

    /// <summary>
    /// The characters standing that world out: the submarine's guards hold
    /// the stations the parked views look from, and the platoon on the
    /// carrier holds the one stop on the walk below the submarine.
    /// </summary>
    ICharacterPresenter Characters { get; }

}
