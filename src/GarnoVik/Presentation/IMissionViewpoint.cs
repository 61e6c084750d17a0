using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// The player's camera in every state – walking, running, climbing, each ADS
/// weapon, the binoculars, the computer, the death drag, and the thrown-eye
/// interaction view – and the prompts that sit in the same frame.
/// </summary>
/// <remarks>
/// One presenter per mission, shared by the interactive host and the test host;
/// a held key must move the same amount of angle in both.
/// </remarks>
public interface IMissionViewpoint
{
    /// <summary>
    /// Mouse-look speed, acceleration, and invert settings applied to the
    /// first-person input driver.
    /// </summary>
    MouseLookSettings LookSettings { set; }

    /// <summary>
    /// True while the player is lying dead and the opt-in death cam is
    /// drawing the body drag.
    /// </summary>
    bool IsDeathViewActive { get; }

    /// <summary>
    /// True while the thrown eye is at large: the simulation is frozen, the
    /// body is moving only under the eye's mouse look, and the HUD belongs to
    /// the eye rather than to the player.
    /// </summary>
    bool IsInteractionViewActive { get; }

    /// <summary>
    /// Whether the view-model belongs in this frame. It is drawn on the plain
    /// first-person eye and on the crouch-aim drop, and nowhere else –
    /// wrong-view and either ADS show the world or the zoomed optic instead.
    /// </summary>
    bool ShowsViewModel { get; }

    /// <summary>
    /// Whether the body belongs in the frame: the wrong-view camera is an
    /// outside observer, so watching it say hello while the gun is still in
    /// the player's hand is exactly the thing it must never do.
    /// </summary>
    bool ShowsBody { get; }

    /// <summary>
    /// True only when the wrong-view third-person camera is deliberately
    /// engaged: the presenter is not just the player's home camera being
    /// composed, so platform camera cuts must not retarget or hide it.
    /// </summary>
    bool IsThirdPersonEngaged { get; }
    /// <summary>
    /// Whether a player has been spawned and there is a body to project a
    /// camera from.
    /// </summary>
    bool HasPlayer { get; }

    /// <summary>
    /// Where the player's standing body is, in the retail units the gameplay
    /// view matrix sees it in (five units per sixteen-unit cell) – the
    /// coordinate gameplay defines place with and the radio reports. Every
    /// quit of the game writes this out as its return anchor, and that file
    /// is the only channel Resume has: left where it was, it kept naming the
    /// quit's own cell on every mission after the first, where the save's
    /// byte-70 feet anchor sits under the point every placed object glues to,
    /// and the Ctrl+S accelerator is the one way to leave mid-objective.
    /// </summary>
    Vector3d? BodyPositionUnits { get; }

    /// <summary>
    /// Where the eye is, in the same units, for the load story's centred
    /// third-person station alone.
    /// </summary>
    /// <remarks>
    /// Its callers divide it by the cell and take the whole number, which on
    /// the game core's truncating integer division is the standing point's
    /// floor cell. A player placed at an exact cell corner then reads one
    /// cell down on the axis the camera turns into the longitude, because
    /// half a frame of eye-height interpolation puts the older frame's
    /// zero-length eyeline ahead of the new feet. Feet-based consumers have
    /// to use <see cref="BodyPositionUnits"/> instead, which is what the
    /// station itself uses for its axis.
    /// </remarks>
    Vector3d? EyeUnits { get; }

    /// <summary>Floating-eye telemetry when the first-person HUD is drawn.</summary>
    IReadOnlyList<string> DebugLines();

    /// <summary>
    /// The quad surface arrow the interaction prompt is reading, for the
    /// debug line.
    /// </summary>
    WorldRayCast GroundTrace { get; }

    /// <summary>
    /// Whether the binoculars are up, and not merely bought.
    /// </summary>
    bool IsBinocularsOpen { get; }

    /// <summary>
    /// Whether there is a player for the first-person HUD to belong to.
    /// </summary>
    bool HasPlayerHud { get; }

    /// <summary>
    /// True while there is a first-person chrome worth drawing: a player, and
    /// neither view behind it has taken it. Gates the crosshair and the
    /// remastered overlay alike, for the reason spelled out at the base
    /// predicate.
    /// </summary>
    bool HasFirstPersonHud { get; }

    /// <summary>
    /// Apparent angular size of a scoped weapon's optic or of the binoculars,
    /// or <c>null</c> while the view is not zoomed and the hand belongs on
    /// screen.
    /// </summary>
    SightZoomFrame? SightZoom(float tickBlend);

    /// <summary>
    /// How far to scale the crosshair up for the binoculars' current zoom; 1
    /// means leave it at the rest size.
    /// </summary>
    float BinocularZoomIn(float tanX);

    /// <summary>
    /// What the player could do right now, or <c>null</c> when there is
    /// nothing to offer.
    /// </summary>
    InteractionPromptTarget? InteractionPrompt(float tickBlend);

    /// <summary>
    /// Where the walking player's eye is, or <c>null</c> when there is no
    /// living player to be walking.
    /// </summary>
    Camera3D? WalkingEye(bool smooth, float tickBlend);

    /// <summary>
    /// Resets the standing timer. Called by the title loop at the start of
    /// every tick so the idle return fires after <c>IdleReturnDelay*60</c>
    /// title ticks; the mission host never calls it, so a mission sits still.
    /// </summary>
    void Renew();

    /// <summary>
    /// Applies a move onto the body and its dead eyes while the death view
    /// is active.
    /// </summary>
    void ControlDeathView(float deltaX, float deltaY);

    /// <summary>
    /// Applies a move onto the disembodied eye while it is looking.
    /// </summary>
    void ControlInteractionView(float deltaX, float deltaY);

    /// <summary>Opens the interaction view on a dormant body.</summary>
    /// <param name="feet">Where the body lies, in game units.</param>
    /// <param name="facing">
    /// The body's yaw, in degrees; the zero eye looks the way this says.
    /// </param>
    /// <param name="walls">
    /// What stands behind the body, so the eye cannot be set down inside it.
    /// </param>
    void BeginInteractionView(
        Vector3d feet,
        float facing,
        WorldRayCast walls);

    /// <summary>
    /// Follows the central unit while the eye is out, without moving the
    /// camera.
    /// </summary>
    /// <remarks>
    /// Kept off the controls so holding fire (centred button 0) does not drag
    /// the body along with it.
    /// </remarks>
    void FollowInteractionView(Vector3d feet);

    /// <summary>Ticks the interaction view's retained-mode look once.</summary>
    void TickInteractionView();

    /// <summary>Puts the thrown eye away without stirring the body.</summary>
    void ResetInteractionView();

    /// <summary>
    /// Opens the death view, bound to the body and its killer.
    /// </summary>
    /// <param name="position">Where the body lies, in game units.</param>
    /// <param name="facing">The body's yaw, in degrees.</param>
    /// <param name="walls">What stands behind the body.</param>
    void BeginDeathView(
        Vector3d position,
        float facing,
        WorldRayCast walls);

    /// <summary>
    /// Follows the body and the killer while the death view is dragging, so
    /// the moves it looks around with stay about the same point however far
    /// the corpse carries.
    /// </summary>
    void FollowDeathView(Vector3d centre);

    /// <summary>Puts the death view away and tidies its own mouse-look.</summary>
    void ResetDeathView();

    /// <summary>
    /// Composes the eye for <paramref name="frame"/> and hands back the body
    /// eye the wrong-view follow camera judges collision against.
    /// </summary>
    /// <param name="frame">The per-frame camera inputs gathered upstream of this.</param>
    /// <param name="bodyEye">
    /// The eye the body composed this frame, before any death-cam, wrong-view,
    /// or body-collision override. The wrong-view clip line is measured from
    /// <i>this</i> eye (<see cref="IBallisticViewFollower.ApplyBodyViewClip"/>),
    /// not the eye returned here, so it has to outlive the branch that swaps
    /// the returned eye out.
    /// </param>
    Camera3D ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye);
}
