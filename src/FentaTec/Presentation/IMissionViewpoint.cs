using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>The per-frame inputs for composing the live eye.</summary>
public readonly record struct ViewpointFrame(
    bool PlayerMode,
    bool Smooth,
    float TickBlend,
    Camera3D? TitleEye,
    Camera3D FreeEye,
    bool ThirdPersonAllowed,
    bool Paused,
    int NowMilliseconds,
    WorldWalls.Blocked Walls);

/// <summary>The view modes: binocular zoom, death view, interaction view, and the
/// walking eye.</summary>
public interface IMissionViewpoint
{
    /// <summary>The mouse-look settings threaded through every look-driven mode.</summary>
    MouseLookSettings LookSettings { set; }

    /// <summary>Whether the death camera owns the view.</summary>
    bool IsDeathViewActive { get; }

    /// <summary>Whether the interaction camera owns the view.</summary>
    bool IsInteractionViewActive { get; }

    /// <summary>Whether the live viewpoint orbits a pinned eye instead of following the
    /// body.</summary>
    bool OrbitsBody { get; }

    /// <summary>Whether the live viewpoint draws a first-person view model.</summary>
    bool ShowsViewModel { get; }

    /// <summary>Whether the live viewpoint draws the player's body model.</summary>
    bool ShowsBody { get; }

    /// <summary>Whether the third-person follow is engaged this frame.</summary>
    bool IsThirdPersonEngaged { get; }

    /// <summary>Whether the mission has a player loaded at all.</summary>
    bool HasPlayer { get; }

    /// <summary>The player's own displayed position in world units. Null before the player
    /// is loaded.</summary>
    Vector3d? BodyPositionUnits { get; }

    /// <summary>The eye's own position in world units. Null when no eye composed this
    /// frame.</summary>
    Vector3d? EyeUnits { get; }

    /// <summary>The debug screen's camera lines.</summary>
    IReadOnlyList<string> DebugLines();

    /// <summary>
    /// Ray cast every implementer must expose; unlike the defaulted player-follow methods below, it
    /// has no fallback.
    /// </summary>
    WorldRayCast GroundTrace { get; }

    /// <summary>Whether the player is looking through the binoculars.</summary>
    bool IsBinocularsOpen { get; }

    /// <summary>Whether the player HUD is shown.</summary>
    bool HasPlayerHud { get; }

    /// <summary>Whether the first-person overlay passes draw at all.</summary>
    bool HasFirstPersonHud { get; }

    /// <summary>The sight-zoom state this frame, or null when there is none.</summary>
    SightZoomFrame? SightZoom(float tickBlend);

    /// <summary>The binoculars' zoom-in remap of a sight fraction.</summary>
    float BinocularZoomIn(float tanX);

    /// <summary>The interaction prompt's target, or null when there is no such
    /// target.</summary>
    InteractionPromptTarget? InteractionPrompt(float tickBlend);

    /// <summary>The walking eye this frame, or null when there is none.</summary>
    Camera3D? WalkingEye(bool smooth, float tickBlend);

    /// <summary>
    /// Abstract like the view-control members that follow, so every viewpoint implements it; only
    /// the player-follow pair at the end has an empty default.
    /// </summary>
    void Renew();
    void ControlDeathView(float deltaX, float deltaY);
    void ControlInteractionView(float deltaX, float deltaY);
    /// <summary>
    /// The walls ray cast is handed in when the interaction view begins, together with the origin
    /// and facing it starts from.
    /// </summary>
    void BeginInteractionView(Vector3d origin, float facing, WorldRayCast walls);
    /// <summary>
    /// Takes only a new origin; any facing set when the view began is not passed again.
    /// </summary>
    void FollowInteractionView(Vector3d origin);

    /// <summary>Step the interaction framing one frame.</summary>
    void TickInteractionView();

    /// <summary>Hide the interaction framing.</summary>
    void ResetInteractionView();

    /// <summary>
    /// The death view likewise receives its walls ray cast and starting facing only when it begins.
    /// </summary>
    void BeginDeathView(Vector3d position, float facing, WorldRayCast walls);

    /// <summary>
    /// Takes only a centre point; no angles are passed while following.
    /// </summary>
    void FollowDeathView(Vector3d centre);

    /// <summary>Hold the view on a teammate's eye and look angles.</summary>
    void FollowTeammateView(Vector3d eye, float yaw, float pitch);

    /// <summary>
    /// Counterpart to BeginDeathView, as ResetInteractionView is to BeginInteractionView.
    /// </summary>
    void ResetDeathView();

    /// <summary>
    /// Composes the live eye from this frame's inputs; the frame is passed by readonly reference.
    /// The eye to draw from is returned, and the body's own eye is written to bodyEye, which C#
    /// requires to be assigned on every path.
    /// </summary>
    Camera3D ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye);

    /// <summary>Turn the live viewpoint to the player's look and hold it on the player.
    /// Does nothing by default.</summary>
    public void FollowPlayerView(Vector3d feet, float yaw, float pitch)
    {
    }

    /// <summary>Release the live viewpoint from player control &#8212; the inverse of
    /// <see cref="FollowPlayerView"/>. Does nothing by default.</summary>
    public void StopFollowingPlayer()
    {
    }
}
