using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Rendering;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// The first-person viewpoint is IGI-1: the walking camera, the death eyes and
/// the shared viewpoint arbitration. The engine sees none of it — it asks an
/// <see cref="IMissionViewpoint"/>.
/// </summary>
internal sealed class Igi1Viewpoint : IMissionViewpoint
{
    /// <summary>
    /// Owns the camera states for third person, death, interaction and teammate follow; ComposeEye
    /// decides each frame which of them the scene is drawn from.
    /// </summary>
    private Igi1Gameplay _gameplay;
    private FentaTec.Core.Diagnostics.IFentaTecLogger _logger;

    public Igi1Viewpoint(Igi1Gameplay gameplay, FentaTec.Core.Diagnostics.IFentaTecLogger logger)
    {
        _gameplay = gameplay;
        _logger = logger;
        _thirdPerson = new ThirdPersonCamera();
        _death = new Igi1HumanCamera();
        _interaction = new Igi1HumanCamera();
        _teammate = new TeammateView();
    }

    private readonly ThirdPersonCamera _thirdPerson;
    private Igi1HumanCamera _death;
    private Igi1HumanCamera _interaction;
    private readonly TeammateView _teammate;
    private WorldRayCast? _deathWalls;
    private FentaTec.Core.Numerics.Vector3d _interactionOrigin;
    private int _thirdPersonMilliseconds;
    private bool _following;
    private WorldRayCast? _followWalls;

    /// <summary>The held body's eye height above the feet.</summary>
    private static Vector3d EyeOver(Vector3d feet) => new(feet.X, feet.Y, feet.Z + PlayerBody.StandingEyeHeight);

    /// <summary>The held body's eye height above a body-space origin.</summary>
    private static Vector3d EyeOverOrigin(Vector3d origin) => new(origin.X, origin.Y, origin.Z + PlayerBody.StandingEyeOverOrigin);

    /// <summary>The held body's rotation centre above the feet.</summary>
    private static Vector3d OriginOver(Vector3d feet) => new(feet.X, feet.Y, feet.Z + PlayerBody.StandingOriginHeight);

    /// <summary>The held body's feet under a rotation centre.</summary>
    private static Vector3d FeetUnder(Vector3d centre) => new(centre.X, centre.Y, centre.Z - 3351.72);

    public MouseLookSettings LookSettings
    {
        set
        {
            _death.LookSettings = value;
            _interaction.LookSettings = value;
        }
    }

    public bool IsDeathViewActive => _gameplay.World.IsPlayerDead && _death.IsActive;
    public bool IsInteractionViewActive => _interaction.IsActive;

    /// <summary>Whether the camera turns about the body rather than walking with
    /// it — on a ladder, or held in an interaction other than a mounted gun.</summary>
    public bool OrbitsBody => _gameplay.World.Player is { IsOnLadder: true }
        or { IsInWorldInteraction: true, IsMountedStationaryGun: false };
    /// <summary>
    /// A follow view or a takeover that hides the view model keeps the hands from drawing even when
    /// third person would show them.
    /// </summary>
    public bool ShowsViewModel => _thirdPerson.ShowsViewModel && !_following
        && _gameplay.World.ViewTakeover is not { HidesViewModel: true };

    /// <summary>Whether the player's own body is drawn. A follow view hides it.</summary>
    public bool ShowsBody => _thirdPerson.ShowsBody && !_following;

    /// <summary>Show a surviving subject's own first-person view.</summary>
    public void FollowPlayerView(Vector3d feet, float yaw, float pitch)
    {
        _following = true;
        // Walls are captured at the start of the follow and reused for every frame of it; they are
        // null when the world has no solids.
        _followWalls = _gameplay.World.Solids?.Caster();
        _teammate.Follow(EyeOver(feet), yaw, pitch);
    }

    public void StopFollowingPlayer()
    {
        // Ignored when no follow is in progress, so the teammate view is not reset twice.
        if (!_following)
            return;
        _following = false;
        _teammate.Reset();
    }

    public bool IsThirdPersonEngaged => _thirdPerson.IsEngaged;

    public bool HasPlayer => _gameplay.World.Player is not null;
    public Vector3d? BodyPositionUnits => _gameplay.World.Player?.Body.Position;
    public Vector3d? EyeUnits => _gameplay.World.Player?.Body.Eye;

    public IReadOnlyList<string>? DebugLines()
    {
        PlayerCamera? player = _gameplay.World.Player;
        if (player is null)
            return null;
        var position = player.PositionUnits;
        var metres = player.Position;
        return
        [
            "mode: WALK",
            string.Create(CultureInfo.InvariantCulture, $"pos units ({position.X:F0}, {position.Y:F0}, {position.Z:F0})"),
            string.Create(CultureInfo.InvariantCulture, $"pos m     ({metres.X:F2}, {metres.Y:F2}, {metres.Z:F2})"),
            string.Create(CultureInfo.InvariantCulture, $"yaw {player.Yaw * 180f / MathF.PI:F1}  pitch {player.Pitch * 180f / MathF.PI:F1}"),
            string.Create(CultureInfo.InvariantCulture, $"grounded {player.IsGrounded}  crouch {player.IsCrouched}  wall {player.TouchedWall}")
        ];
    }

    public WorldRayCast? GroundTrace => _gameplay.World.Player?.GrenadeWalls;

    public bool IsBinocularsOpen => _gameplay.World.Player is { IsBinocularsOpen: true };

    public bool HasPlayerHud => _gameplay.World.Player is { View: not null }
        and { IsMountedStationaryGun: false };

    public bool HasFirstPersonHud => _gameplay.World.Player is not { IsOnLadder: true }
        and { IsInWorldInteraction: false }
        && _gameplay.World.ViewTakeover is not { HidesHud: true };

    public SightZoomFrame? SightZoom(float tickBlend) => _gameplay.World.Player?.SmoothedSightZoom(tickBlend);

    public float BinocularZoomIn(float tanX) => _gameplay.World.Player?.BinocularZoomInFraction(tanX) ?? 0f;

    public InteractionPromptTarget? InteractionPrompt(float tickBlend)
    {
        if (_gameplay.World.Player?.InteractionPrompt(tickBlend) is { } target)
            return target;
        if (_gameplay.World.OfferedPrompt is not { } offered)
            return null;
        // A prompt offered by the world has no target entity (-1) and only its anchor and title
        // are meaningful.
        return new InteractionPromptTarget(-1, default(InteractionActivateType), null, offered.AnchorUnits, 0, false, false, null)
        {
            Title = offered.Title
        };
    }

    public Camera3D? WalkingEye(bool smooth, float tickBlend)
    {
        PlayerCamera? player = _gameplay.World.Player;
        // A ladder or interaction has its own eye, so no walking eye is given then.
        if (player is null || player.IsOnLadder || player.IsInWorldInteraction)
            return null;
        var motion = smooth && player.HasViewTickPair
            ? player.SmoothedCamera(tickBlend) : player.Camera;
        var offset = player.ViewError.Offset(tickBlend);
        // The view-error offset is added only when it is nonzero, so the common case returns the
        // motion camera unchanged.
        return offset == default
            ? motion
            : new Camera3D(motion.Position + offset, motion.Orientation);
    }

    /// <summary>A new life starts with the dead body's stance and travel forgotten.</summary>
    public void Renew()
    {
        // Fresh instances drop the previous life's state; the mouse settings set through
        // LookSettings are not carried over to them.
        _death = new Igi1HumanCamera();
        _interaction = new Igi1HumanCamera();
    }

    /// <summary>Swing the death view's eye with the mouse.</summary>
    public void ControlDeathView(float deltaX, float deltaY) => _death.Control(deltaX, deltaY);

    /// <summary>Swing the interaction view's eye with the mouse.</summary>
    public void ControlInteractionView(float deltaX, float deltaY) => _interaction.Control(deltaX, deltaY);

    /// <summary>Begin an eye over the body's interaction spot.</summary>
    public void BeginInteractionView(
        Vector3d origin, float facing, WorldRayCast? walls)
    {
        _interactionOrigin = origin;
        _interaction.Begin(EyeOverOrigin(origin), origin, facing, walls, death: false);
    }

    /// <summary>Track the spot the interaction view is centred on.</summary>
    public void FollowInteractionView(Vector3d origin) => _interactionOrigin = origin;

    /// <summary>One step of the interaction view about its tracked spot.</summary>
    public void TickInteractionView() => _interaction.Tick(EyeOverOrigin(_interactionOrigin), _interactionOrigin);

    public void ResetInteractionView() => _interaction.Reset();

    /// <summary>Begin the first-person death view at eye height over the body.</summary>
    public void BeginDeathView(Vector3d position, float facing, WorldRayCast walls)
    {
        ArgumentNullException.ThrowIfNull(walls);
        _deathWalls = walls;
        _death.Begin(EyeOver(position), OriginOver(position), facing, walls, death: true);
    }

    /// <summary>Track the dead body's centre: the eye rides over the feet found
    /// under that centre.</summary>
    public void FollowDeathView(Vector3d centre)
    {
        // The dead body's own eye replaces any teammate view that was showing.
        _teammate.Reset();
        var feet = FeetUnder(centre);
        _death.Tick(EyeOver(feet), OriginOver(feet));
    }

    /// <summary>Track a surviving subject's own view.</summary>
    public void FollowTeammateView(Vector3d eye, float yaw, float pitch)
        => _teammate.Follow(eye, yaw, pitch);

    public void ResetDeathView()
    {
        _death.Reset();
        _teammate.Reset();
    }

    /// <summary>The eye the scene is drawn from, and the body's own
    /// (<paramref name="bodyEye"/>), before any third-person offset.</summary>
    public Camera3D ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye)
    {
        MissionWorld mission = _gameplay.World;
        // Both views are presented every frame they are active, even when another eye is chosen,
        // so their smoothing stays current. An unsmoothed frame uses blend 1, which is the latest
        // tick.
        if (_interaction.IsActive)
            _interaction.Present(frame.Smooth ? frame.TickBlend : 1f);
        if (_death.IsActive)
            _death.Present(frame.Smooth ? frame.TickBlend : 1f);
        Camera3D scene;
        // Priority runs teammate/follow, then death, then ladder or interaction, then the title,
        // player or free eye.
        if ((mission.IsPlayerDead || _following) && _teammate.IsActive)
            scene = _teammate.Present(
                frame.Smooth ? frame.TickBlend : 1f,
                _following ? _followWalls : _deathWalls);
        else if (mission.IsPlayerDead && _death.IsActive)
            scene = _death.Camera;
        else if (mission.Player is { IsOnLadder: true } or { IsInWorldInteraction: true }
            && _interaction.IsActive)
            scene = _interaction.Camera;
        else
            scene = frame.PlayerMode
                ? frame.TitleEye
                    ?? (mission.Player is not null
                        ? mission.Player.Camera
                        : frame.FreeEye)
                : frame.FreeEye;
        // Smoothing overrides the chosen eye only for a living player walking freely; a title eye
        // is replaced here too when the player can smooth.
        if (frame.Smooth && frame.PlayerMode && !mission.IsPlayerDead
            && mission.Player is { HasViewTickPair: true, IsOnLadder: false,
                                   IsInWorldInteraction: false })
            scene = mission.Player.SmoothedCamera(frame.TickBlend);

        // A scripted takeover beats third person: the offset is cleared and the clock is
        // restamped, so the next third-person frame starts with zero elapsed time.
        if (frame.PlayerMode && !mission.IsPlayerDead
            && TakenEye(
                mission,
                frame.Smooth ? frame.TickBlend : 1f,
                _logger) is { } taken)
        {
            scene = taken;
            bodyEye = scene;
            _thirdPerson.Reset();
            _thirdPersonMilliseconds = frame.NowMilliseconds;
            if (mission.Player is not null)
                mission.Player.AimConvergenceRay = null;
            return scene;
        }

        bodyEye = scene;
        if (frame.PlayerMode && !mission.IsPlayerDead && frame.ThirdPersonAllowed
            && mission.Player is { IsOnLadder: false, IsInWorldInteraction: false })
        {
            PlayerCamera? player = mission.Player;
            if (player is not null)
            {
                // Elapsed time is in seconds despite the name, capped at 0.1 s so a stall cannot
                // jump the camera; for example a 250 ms gap advances it by 0.1.
                float milliseconds = Math.Clamp(
                    (frame.NowMilliseconds - _thirdPersonMilliseconds) / 1000f,
                    0f,
                    0.1f);
                _thirdPersonMilliseconds = frame.NowMilliseconds;
                // The console variables are read again every frame, so changes apply live.
                _thirdPerson.DistanceInMetres = GameplayCVars.ThirdPersonDistance.Value;
                _thirdPerson.ShoulderInMetres = GameplayCVars.ThirdPersonShoulder.Value;
                _thirdPerson.HeightInMetres = GameplayCVars.ThirdPersonHeight.Value;
                _thirdPerson.BlendSeconds = GameplayCVars.ThirdPersonBlend.Value;
                // Binoculars or a sniper scope force the camera back to first person.
                bool requested = GameplayCVars.ThirdPerson.Value
                    && player is { IsBinocularsOpen: false, IsSniperScoped: false };
                scene = _thirdPerson.Update(
                    frame.Paused ? 0f : milliseconds,
                    requested,
                    ref scene,
                    frame.Walls);
                ConvergeThirdPersonAim(player, in scene);
            }
        }
        else
        {
            // With no third-person frame, the aim ray is cleared so shots fall back to the body's
            // own aim.
            _thirdPerson.Reset();
            _thirdPersonMilliseconds = frame.NowMilliseconds;
            if (mission.Player is not null)
                mission.Player.AimConvergenceRay = null;
        }
        return scene;
    }

    Camera3D IMissionViewpoint.ComposeEye(in ViewpointFrame frame, out Camera3D bodyEye)
        => ComposeEye(frame, out bodyEye);

    /// <summary>While the third-person camera is engaged, the aim follows the drawn
    /// eye's forward ray, its origin in world units.</summary>
    private void ConvergeThirdPersonAim(PlayerCamera player, in Camera3D drawn)
    {
        if (!_thirdPerson.IsEngaged)
        {
            player.AimConvergenceRay = null;
            return;
        }
        // A render unit is 4096 world units; for example a camera at X 1.5 gives a ray origin at X
        // 6144.
        const double renderUnitsToSpatialUnits = 4096.0;
        player.AimConvergenceRay = (
            new Vector3d(
                drawn.Position.X * renderUnitsToSpatialUnits,
                drawn.Position.Y * renderUnitsToSpatialUnits,
                drawn.Position.Z * renderUnitsToSpatialUnits),
            drawn.Orientation.Row3);
    }

    /// <summary>The eye a scripted view takeover seats, at the given blend. A
    /// takeover whose eye faults is removed.</summary>
    internal static Camera3D? TakenEye(
        MissionWorld mission,
        float blend,
        FentaTec.Core.Diagnostics.IFentaTecLogger logger)
    {
        ViewTakeover? take = mission.ViewTakeover;
        if (take is null)
            return null;
        // The script's eye runs contained, so an exception is logged rather than thrown.
        if (Contained.Run<(Func<float, Camera3D?> Eye, float Blend), Camera3D?>(logger, "Mods", "A view takeover's eye",
            (Eye: take.Eye, Blend: blend),
            static request => request.Eye(request.Blend),
            out Camera3D? eye))
            return eye;
        mission.ViewTakeover = null;   // a faulting script is removed, not retried
        return null;
    }
}
