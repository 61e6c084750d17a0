/*
 * Chooses, each frame, the camera the IGI 1 mission is drawn from, and answers HUD and debug
 * queries about the walking player, giving null, false or zero when the world has no player. Two
 * human cameras, one for death and one for world interaction, are started with Begin and moved
 * through the Follow and Tick methods. ComposeEye presents both of them before it picks between
 * them, the title eye, the player camera and the free eye. Third-person framing is applied last,
 * over the chosen first-person eye, and hands its view back to the player as an aim ray.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Igi1.Cameras;

namespace GarnoVik.Presentation.Igi1;

/// <summary>
/// The IGI 1 walking-session viewpoint. It picks the eye each frame from
/// the walking camera, the death and interaction framings and the
/// third-person camera.
/// </summary>
internal sealed class Igi1Viewpoint : IMissionViewpoint
{
    private Igi1Gameplay _gameplay;

    /// <summary>Third-person framing - presentation over the gameplay camera.</summary>
    private readonly ThirdPersonCamera _thirdPerson = new();

    /// <summary>The death framing.</summary>
    private Igi1HumanCamera _death;

    /// <summary>The world-interaction framing.</summary>
    private Igi1HumanCamera _interaction;

    /// <summary>The interaction's feet, in units, as last followed.</summary>
    private Vector3d _interactionFeet;

    /// <summary>
    /// Where the eye sits over the feet, in units.
    /// </summary>
    private const double EyeOverFeetStandardUnits = 6703.44d;

    /// <summary>The pelvis centre's feet drop, in units.</summary>
    private const double FeetUnderCentreStandardUnits = 3351.72d;

    public Igi1Viewpoint(Igi1Gameplay gameplay)
    {
        _gameplay = gameplay;
        _death = new Igi1HumanCamera();
        _interaction = new Igi1HumanCamera();
    }

    /// <summary>
    /// Only Z changes: the eye sits EyeOverFeetStandardUnits above the feet, so feet at Z 1000 give
    /// an eye at Z 7703.44.
    /// </summary>
    private static Vector3d EyeOver(Vector3d feet) => new(feet.X, feet.Y, feet.Z + EyeOverFeetStandardUnits);

    /// <summary>
    /// The drop is exactly half the eye offset, so a centre at Z 10000 gives feet at Z 6648.28, and
    /// EyeOver of those feet gives Z 13351.72.
    /// </summary>
    private static Vector3d FeetUnder(Vector3d centre) => new(centre.X, centre.Y, centre.Z - FeetUnderCentreStandardUnits);

    /// <summary>Mouse look to both human cameras.</summary>
    public MouseLookSettings LookSettings
    {
        set
        {
            // Both cameras get the same settings. Renew replaces them with new instances and does
            // not copy these settings over, so set LookSettings again after Renew.
            _death.LookSettings = value;
            _interaction.LookSettings = value;
        }
    }

    /// <summary>
    /// An active death camera is not enough on its own; it counts only while the world reports the
    /// player dead, the same test as the first branch of ComposeEye.
    /// </summary>
    public bool IsDeathViewActive => _gameplay.World.IsPlayerDead && _death.IsActive;

    public bool IsInteractionViewActive => _interaction.IsActive;

    public bool ShowsViewModel =>
        _thirdPerson.ShowsViewModel;

    public bool ShowsBody =>
        _thirdPerson.ShowsBody;

    public bool IsThirdPersonEngaged => _thirdPerson.IsEngaged;

    public bool HasPlayer =>
        _gameplay.World.Player is not null;

    public Vector3d? BodyPositionUnits => _gameplay.World.Player?.Body.Position;

    public Vector3d? EyeUnits => _gameplay.World.Player?.Body.Eye;

    public IReadOnlyList<string>? DebugLines()
    {
        PlayerCamera? player = _gameplay.World.Player;
        if (player is null)
        {
            return null;
        }

        // Without a player this returns null. Otherwise it returns five invariant-culture lines,
        // and yaw and pitch are turned from radians into degrees, so π/2 shows as 90.0.
        Vector3d units = player.PositionUnits;
        Vector3d metres = player.Position;
        return
        [
            "mode: WALK",
            FormattableString.Invariant($"pos units ({units.X:F0}, {units.Y:F0}, {units.Z:F0})"),
            FormattableString.Invariant($"pos m     ({metres.X:F2}, {metres.Y:F2}, {metres.Z:F2})"),
            FormattableString.Invariant($"yaw {player.Yaw * 180f / MathF.PI:F1}  pitch {player.Pitch * 180f / MathF.PI:F1}"),
            FormattableString.Invariant($"grounded {player.IsGrounded}  crouch {player.IsCrouched}  wall {player.TouchedWall}"),
        ];
    }

    public WorldRayCast? GroundTrace => _gameplay.World.Player?.GrenadeWalls;

    public bool IsBinocularsOpen
    {
        get
        {
            PlayerCamera? player = _gameplay.World.Player;
            return player is not null && player.IsBinocularsOpen;
        }
    }

    public bool HasPlayerHud
    {
        get
        {
            PlayerCamera? player = _gameplay.World.Player;
            // A player with no View, or one mounted on a stationary gun, gets no player HUD.
            return player is not null && player.View is not null && !player.IsMountedStationaryGun;
        }
    }

    public bool HasFirstPersonHud
    {
        get
        {
            PlayerCamera? player = _gameplay.World.Player;
            return player is not null && !player.IsOnLadder && !player.IsInWorldInteraction;
        }
    }

    public SightZoomFrame? SightZoom(float tickBlend) => _gameplay.World.Player?.SmoothedSightZoom(tickBlend);

    /// <summary>
    /// With no player the zoom-in fraction is 0.
    /// </summary>
    public float BinocularZoomIn(float tanX) => _gameplay.World.Player?.BinocularZoomInFraction(tanX) ?? 0f;

    public InteractionPromptTarget? InteractionPrompt(float tickBlend) => _gameplay.World.Player?.InteractionPrompt(tickBlend);

    public Camera3D? WalkingEye(bool smooth, float tickBlend)
    {
        PlayerCamera? player = _gameplay.World.Player;
        // On a ladder or in a world interaction this returns null, since ComposeEye frames those
        // states with the interaction camera when it is active. The smoothed camera is used only
        // when asked for and when the player holds a pair of view ticks to blend.
        if (player is null || player.IsOnLadder || player.IsInWorldInteraction)
        {
            return null;
        }

        return smooth && player.HasViewTickPair ? player.SmoothedCamera(tickBlend) : player.Camera;
    }

    public void Renew()
    {
        // The new cameras drop any death or interaction framing that was active, and LookSettings
        // is not reapplied here.
        _death = new Igi1HumanCamera();
        _interaction = new Igi1HumanCamera();
    }

    public void ControlDeathView(float deltaX, float deltaY) => _death.Control(deltaX, deltaY);

    public void ControlInteractionView(float deltaX, float deltaY)
        => _interaction.Control(deltaX, deltaY);

    public void BeginInteractionView(Vector3d feet, float facing, WorldRayCast walls)
    {
        _interactionFeet = feet;
        // The interaction view begins with reverse false and the death view with reverse true. The
        // feet are kept so TickInteractionView can reframe from them.
        _interaction.Begin(EyeOver(feet), feet, facing, walls, reverse: false);
    }

    public void FollowInteractionView(Vector3d feet)
    {
        // This only records the feet; the camera moves on the next TickInteractionView, so call
        // Follow before Tick in an update.
        _interactionFeet = feet;
    }

    public void TickInteractionView()
    {
        _interaction.Tick(EyeOver(_interactionFeet), _interactionFeet);
    }

    public void ResetInteractionView() => _interaction.Reset();

    public void BeginDeathView(Vector3d position, float facing, WorldRayCast walls)
    {
        ArgumentNullException.ThrowIfNull(walls);

        // Here position is used as the feet directly, while FollowDeathView takes a pelvis centre
        // and lowers it to the feet first.
        _death.Begin(EyeOver(position), position, facing, walls, reverse: true);
    }

    public void FollowDeathView(Vector3d centre)
    {
        Vector3d feet = FeetUnder(centre);
        _death.Tick(EyeOver(feet), feet);
    }

    public void ResetDeathView() => _death.Reset();

    public Camera3D ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye)
    {
        MissionWorld world = _gameplay.World;

        if (_interaction.IsActive)
        {
            // The blend is TickBlend only when smoothing, and a fixed 1 otherwise. Both cameras
            // are presented before the choice below, so whichever one is picked is current.
            _interaction.Present(frame.Smooth ? frame.TickBlend : 1f);
        }

        if (_death.IsActive)
        {
            _death.Present(frame.Smooth ? frame.TickBlend : 1f);
        }

        Camera3D walking;
        // Order of choice: the death camera while dead. Next, the interaction camera, only when
        // the player is on a ladder or in a world interaction and that camera is active. Every
        // other case, including no player, falls to the title eye, the player camera or the free
        // eye.
        if (world.IsPlayerDead && _death.IsActive)
        {
            walking = _death.Camera;
        }
        else if (world.Player is not { IsOnLadder: true } && world.Player is not { IsInWorldInteraction: true }
            || !_interaction.IsActive)
        {
            // In player mode a title eye wins over the player camera. Outside player mode, or with
            // no player, the free eye is used.
            walking = frame.PlayerMode && frame.TitleEye is { } title
                ? title
                : frame.PlayerMode && world.Player is not null
                    ? world.Player.Camera
                    : frame.FreeEye;
        }
        else
        {
            walking = _interaction.Camera;
        }

        // This swaps the unsmoothed player camera for the blended one. It needs no title eye, a
        // living player with a view tick pair, and no ladder or interaction.
        if (frame.Smooth && frame.PlayerMode && frame.TitleEye is null && !world.IsPlayerDead && world.Player is { HasViewTickPair: true, IsOnLadder: false, IsInWorldInteraction: false })
        {
            walking = world.Player.SmoothedCamera(frame.TickBlend);
        }

        // bodyEye keeps the first-person eye from before any third-person offset.
        bodyEye = walking;

        if (frame.PlayerMode && !world.IsPlayerDead && frame.ThirdPersonAllowed
            && world.Player is { IsOnLadder: false, IsInWorldInteraction: false } framed)
        {
            // Elapsed seconds since the last frame, clamped to 0–0.1. A 250 ms gap advances the
            // framing by only 0.1 s, and a clock that runs backwards gives 0.
            float delta = Math.Clamp((frame.NowMilliseconds - _thirdPersonMilliseconds) / 1000f, 0f, 0.1f);
            _thirdPersonMilliseconds = frame.NowMilliseconds;
            // Distance, shoulder, height and blend time are read again from the console variables
            // every frame, so a change applies on the next frame.
            _thirdPerson.DistanceInMetres = GameplayCVars.ThirdPersonDistance.Value;
            _thirdPerson.ShoulderInMetres = GameplayCVars.ThirdPersonShoulder.Value;
            _thirdPerson.HeightInMetres = GameplayCVars.ThirdPersonHeight.Value;
            _thirdPerson.BlendSeconds = GameplayCVars.ThirdPersonBlend.Value;
            // Zoom keeps the first-person rig.
            bool engage = GameplayCVars.ThirdPerson.Value
                && framed is { IsBinocularsOpen: false, IsSniperScoped: false };
            // Paused frames pass zero seconds so the framing does not advance. The first-person
            // eye goes in by reference, and the returned camera becomes the drawn eye.
            walking = _thirdPerson.Update(frame.Paused ? 0f : delta, engage, ref walking, frame.Walls);
            ConvergeThirdPersonAim(framed, in walking);
        }
        else
        {
            // Outside third person the framing resets and the clock moves to now, so the first
            // framed frame measures only a one-frame gap. The aim override is withdrawn as well.
            _thirdPerson.Reset();
            _thirdPersonMilliseconds = frame.NowMilliseconds;
            if (world.Player is not null)
            {
                world.Player.AimConvergenceRay = null;
            }
        }

        return walking;
    }

    /// <summary>
    /// Hands the engaged third-person camera's eye, in units, and its view direction
    /// to the player as this frame's aim ray. Disengaged: withdraws the override.
    /// </summary>
    private void ConvergeThirdPersonAim(PlayerCamera player, in Camera3D drawn)
    {
        // The framing can be updated without being engaged, for example with the console variable
        // off or while scoped, so the override is removed then.
        if (!_thirdPerson.IsEngaged)
        {
            player.AimConvergenceRay = null;
            return;
        }

        // The position is scaled by 4096 into units, so X 1.5 becomes 6144, and orientation Row3
        // serves as the view direction.
        player.AimConvergenceRay = (
            new Vector3d(drawn.Position.X * 4096d,
                drawn.Position.Y * 4096d,
                drawn.Position.Z * 4096d),
            drawn.Orientation.Row3);
    }

    /// <summary>
    /// When the third-person framing last advanced, in milliseconds.
    /// </summary>
    private int _thirdPersonMilliseconds;

    /// <summary>
    /// The interface call forwards to the public ComposeEye.
    /// </summary>
    Camera3D IMissionViewpoint.ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye) =>
        ComposeEye(in frame, out bodyEye);
}
