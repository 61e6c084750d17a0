using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Input;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The player's own view: the first-person body (its skeleton, the landing and melee-hit kicks, and the sight
/// zoom), the mouse look that turns the body or a manned gun, and the cameras built from both.
/// </summary>
internal sealed class PlayerFirstPersonView
{
    /// <summary>
    /// The body whose yaw, pitch and eye this view reads and turns; the view only writes yaw and
    /// pitch, in Turn.
    /// </summary>
    private readonly PlayerBody _body;

    /// <summary>The display pair for the rigged first-person body; see <see cref="PlayerViewInterpolator"/>.</summary>
    private readonly PlayerViewInterpolator _pair;

    /// <summary>
    /// Whether the last tick was capturing; while <see langword="false"/> there is no previous frame to measure a
    /// delta from, so the next captured tick turns nothing.
    /// </summary>
    private bool _wasCapturing;

    /// <summary>
    /// The kick of the body's own landing; a new touchdown replaces it rather than adding to it.
    /// </summary>
    private readonly HumanLandingViewKick _landingKick = new HumanLandingViewKick();

    /// <summary>The camera jolt of a survived melee hit (<see cref="HumanViewShake"/>).</summary>
    private readonly HumanViewShake _viewShake = new HumanViewShake();

    /// <summary>How the mouse turns the view.</summary>
    internal MouseLookSettings LookSettings { get; set; } = MouseLookSettings.Default;

    /// <summary>
    /// The interpolator is given the same shake instance, so the display pair reads the jolt this
    /// view advances.
    /// </summary>
    internal PlayerFirstPersonView(PlayerBody body)
    {
        _body = body;
        _pair = new PlayerViewInterpolator(_viewShake);
    }

    /// <summary>The rigged first-person body, when one has loaded.</summary>
    internal HumanView? Rig { get; private set; }

    /// <summary>The current and previous tick of the first-person body, for interpolated presentation.</summary>
    internal PlayerViewInterpolator Pair => _pair;

    /// <summary>Whether the mouse is captured for looking.</summary>
    internal bool IsCapturingMouse { get; private set; }

    /// <summary>
    /// Null until UseRig has loaded a rig, as are the two held weapons below.
    /// </summary>
    internal BoneAttachment? HeldWeapon => Rig?.HeldWeapon;

    internal BoneAttachment? HeldWeaponSecondary => Rig?.HeldWeaponSecondary;

    internal BoneAttachment? HeldWeaponTertiary => Rig?.HeldWeaponTertiary;

    /// <summary>
    /// The view's kick from the body's own landing. A new touchdown takes the kick outright rather than stacking;
    /// see <see cref="HumanLandingViewKick"/>.
    /// </summary>
    internal HumanLandingViewKick LandingKick => _landingKick;

    /// <summary>The melee-hit jolt on the camera.</summary>
    internal HumanViewShake ViewShake => _viewShake;

    /// <summary>How far the landing kick (<see cref="LandingKick"/>) moves the eye vertically.</summary>
    private Vector3d LandingKickOffsetUnits => new Vector3d(0, 0, _landingKick.OffsetUnits);

    /// <summary>
    /// How far the melee jolt (<see cref="ViewShake"/>) moves the point the camera is made from: sideways along the
    /// body's yaw by its right offset, and up by its up offset.
    /// </summary>
    private Vector3d ViewShakeOffsetUnits => new(
        _viewShake.RightUnits * Math.Cos(_body.Yaw),
        -_viewShake.RightUnits * Math.Sin(_body.Yaw),
        _viewShake.UpUnits);

    /// <summary>Drive the first-person body with a rigged skeleton and bone animation set.</summary>
    internal void UseRig(BoneAnimationSet set)
    {
        // A new rig starts at its own zoom; ResetZoom is what sets plain magnification explicitly.
        Rig = new HumanView(set);
    }

    /// <summary>Start the view's kick from a survived melee hit.</summary>
    internal void InstallViewShake(float positionUnits, float angleRadians, int ticks) => _viewShake.Install(positionUnits, angleRadians, ticks);

    /// <summary>
    /// Take the view's kick of this tick's landing; a new touchdown replaces any in progress
    /// (<see cref="HumanLandingViewKick"/>).
    /// </summary>
    internal void InstallLandingViewKick(float amplitudeUnits) => _landingKick.Install(amplitudeUnits);

    /// <summary>Advance the melee jolt and the landing kick by one tick.</summary>
    internal void AdvanceKicks(Func<double> random)
    {
        // Only the melee jolt draws on the random source; the landing kick advances the same way
        // every tick.
        _viewShake.Advance(random);
        _landingKick.Advance();
    }

    /// <summary>Drop any landing and melee-hit kick the view was carrying.</summary>
    internal void ResetKicks()
    {
        _landingKick.Reset();
        _viewShake.Reset();
    }

    /// <summary>Put the first-person view back to plain magnification.</summary>
    internal void ResetZoom()
    {
        if (Rig is { } rig)
        {
            // TanX of 1 is plain magnification, and it also sets the mouse-look zoom scale in
            // Turn.
            rig.TanX = 1f;
            // The view model keeps its own fixed projection tangent, independent of the sight
            // zoom.
            rig.ViewModelTanX = 0.57735026f;
        }

        // The display pair is reset too, so the smoothed sight zoom does not blend back from the
        // old magnification.
        _pair.ResetZoom();
    }

    /// <summary>
    /// The mouse look from the pointer's deltas. Where a manned gun is at hand (<paramref name="mounted"/>), the
    /// same delta turns the gun instead; see <see cref="AiStationaryGun.Steer"/>.
    /// </summary>
    internal AiStationaryGun? Turn(MouseState mouse, AiStationaryGun? mounted) => Turn(mouse.DeltaX, mouse.DeltaY, mounted);

    /// <summary>
    /// <see cref="Turn(MouseState, AiStationaryGun?)"/> with the pointer already reduced to its two deltas.
    /// Returns the gun that was steered, or <see langword="null"/>.
    /// </summary>
    internal AiStationaryGun? Turn(float deltaX, float deltaY, AiStationaryGun? mounted)
    {
        IsCapturingMouse = true;

        // The first captured tick has no previous frame to measure a delta from, so it turns nothing.
        var first = !_wasCapturing;
        // Set before the early return, so only the one tick after capture begins is swallowed.
        _wasCapturing = true;
        if (first)
        {
            return null;
        }

        if (mounted is not null)
        {
            // The player is the gunner: the pointer turns the gun they are on rather than the view.
            mounted.Steer(LookSettings.PitchDelta(deltaY), -LookSettings.YawDelta(deltaX));
            return mounted;
        }

        // Zoomed in, the view turns slower in proportion to the magnification.
        var zoom = Rig is { } rig ? MouseLookSettings.ZoomSensitivityScale(rig.TanX) : 1f;

        // Pitch is clamped short of straight up and straight down.
        _body.Yaw += LookSettings.YawDelta(deltaX) * zoom;
        // The pitch limit of 1.553343 rad is about 89 degrees, which keeps the look basis from
        // degenerating at the poles.
        _body.Pitch = Math.Clamp(_body.Pitch + LookSettings.PitchDelta(deltaY) * zoom, -1.553343f, 1.553343f);
        return null;
    }

    /// <summary>
    /// A menu has opened over this world: give the pointer back and forget the display pair, so that nothing
    /// accumulated while the game was stopped is read as movement when play resumes.
    /// </summary>
    internal void HoldStill()
    {
        // Dropping the capture state means the first tick after the menu closes turns nothing,
        // just as after any other release.
        ReleaseLook();
        // Forgetting the pair means smoothing starts afresh rather than blending from a frame
        // taken before the pause.
        _pair.Forget();
    }

    /// <summary>
    /// Give the pointer back, and with it the "no frame to measure yet" state (<see cref="Turn(float, float, AiStationaryGun?)"/>).
    /// </summary>
    internal void ReleaseLook()
    {
        IsCapturingMouse = false;
        _wasCapturing = false;
    }

    /// <summary>Orient and pose the first-person body from this frame's facing.</summary>
    /// <param name="aimPitch">How high the carried weapon is raised.</param>
    /// <param name="weapons">The weapons carried, whose sway turns the body on top of the eye's orientation.</param>
    internal void Sync(float aimPitch, PlayerWeapons? weapons)
    {
        if (Rig is not { } rig)
        {
            return;
        }

        // The eye takes the aim's pitch, the body's yaw and the melee jolt's pitch, roll and yaw; the weapons'
        // sway is laid on top of that for the body's orientation.
        rig.Eye = _body.Eye;
        // The body's yaw is negated here, while Camera passes it unnegated to LookRotation; keep
        // the two conventions together if either changes.
        rig.EyeOrientation = Matrix3f.FromEngineEulerAngles(aimPitch + _viewShake.Pitch, _viewShake.Roll, -_body.Yaw + _viewShake.Yaw);
        // Without weapons the body faces exactly where the eye does.
        rig.Orientation = weapons is null
            ? rig.EyeOrientation
            : rig.EyeOrientation * weapons.Sway.ToMatrix();
    }

    /// <summary>
    /// The camera for this frame's facing: the first-person view from where the body's eyes are, moved by the
    /// landing kick and the melee jolt, unless the player is using a manned gun, which claims the camera outright
    /// through its own sight.
    /// </summary>
    internal Camera3D Camera(float aimPitch, AiStationaryGun? mounted)
    {
        if (mounted is { } gun)
        {
            // On a gun the landing kick and melee jolt are not applied to the camera.
            return GunSight(gun);
        }

        return new Camera3D(
            WorldScene.ToMetres(_body.Eye + LandingKickOffsetUnits + ViewShakeOffsetUnits),
            Shaken(_body.Yaw, aimPitch, _viewShake.Pitch, _viewShake.Roll, _viewShake.Yaw));
    }

    /// <summary>
    /// The manned gun's sight as a camera: placed at the sight, with the gun's orientation axes reordered into the
    /// camera's rows.
    /// </summary>
    private static Camera3D GunSight(AiStationaryGun gun)
    {
        var orientation = gun.GunOrientation;
        return new Camera3D(WorldScene.ToMetres(gun.SightPosition), Matrix3f.FromRows(
            new Vector3f(orientation.M11, orientation.M21, orientation.M31),
            new Vector3f(orientation.M13, orientation.M23, orientation.M33),
            new Vector3f(orientation.M12, orientation.M22, orientation.M32)));
    }

    /// <summary>
    /// The camera basis for a facing with the melee jolt's yaw and pitch added, banked about its line of sight by
    /// the jolt's roll.
    /// </summary>
    private static Matrix3f Shaken(float yaw, float pitch, float shakePitch, float shakeRoll, float shakeYaw)
    {
        // The shake yaw is subtracted here because LookRotation takes yaw in the opposite sense to
        // the engine Euler angles used in Sync.
        var view = Camera3D.LookRotation(yaw - shakeYaw, pitch + shakePitch);
        // Zero roll skips the rotation; the result is the same, with no trigonometry.
        if (shakeRoll == 0f)
        {
            return view;
        }

        // The roll banks the frame about its own line of sight: the right vector turns towards the up vector.
        var cos = MathF.Cos(shakeRoll);
        var sin = MathF.Sin(shakeRoll);
        var right = new Vector3f(view.M11, view.M12, view.M13);
        var up = new Vector3f(view.M21, view.M22, view.M23);
        var forward = new Vector3f(view.M31, view.M32, view.M33);
        // Forward is unchanged, so the line of sight stays put and only the frame banks around it.
        return Matrix3f.FromRows(right * cos + up * sin, up * cos - right * sin, forward);
    }

    /// <summary>
    /// Copy this frame's view state into the display pair: the body, its kicked eye, the weapons' sway and recoil,
    /// and the landing kick's view-model offset.
    /// </summary>
    internal void Capture(PlayerWeapons? weapons)
    {
        if (Rig is not { } rig)
        {
            // With no rig there is nothing to interpolate, so presentation must not read a stale
            // pair.
            _pair.HasPair = false;
            return;
        }

        // The eye stored already carries both kicks, so the smoothed eye includes them without
        // adding them again.
        _pair.Capture(rig, rig.Eye + LandingKickOffsetUnits + ViewShakeOffsetUnits, weapons?.Sway.Pitch ?? 0f, weapons?.Sway.Yaw ?? 0f, weapons?.RecoilPitch ?? 0f, _landingKick.ViewModelOffsetUnits);
    }

    /// <summary>
    /// The smoothed first-person camera's orientation at the alpha instant: the melee-hit jolt and the aim pitch
    /// interpolated by the display pair, rebuilt through the shared <see cref="Shaken"/> basis.
    /// </summary>
    /// <param name="aimPitch">The aim pitch fed to the body this frame.</param>
    /// <param name="alpha">The interpolation weight between the pair's two ticks.</param>
    internal Matrix3f SmoothedLookRotation(float aimPitch, float alpha)
    {
        var (shakePitch, shakeRoll, shakeYaw) = _pair.SmoothedShake(alpha);

        var (yaw, pitch) = ShownLook ?? (_body.Yaw, _body.Pitch);
        // The aim pitch is shifted by the same difference as the shown pitch, so the weapon stays
        // raised relative to the drawn view.
        return Shaken(yaw, _pair.SmoothedAimPitch(pitch, aimPitch + (pitch - _body.Pitch), alpha), shakePitch, shakeRoll, shakeYaw);
    }

    /// <summary>
    /// The view direction drawn this frame, or <see langword="null"/> for the body's own; the aim's pitch is
    /// shifted by the same difference.
    /// </summary>
    internal (float Yaw, float Pitch)? ShownLook { get; set; }

    /// <summary>The view's position at the alpha instant, in metres.</summary>
    internal Vector3d SmoothedEyeMetres(float alpha)
        => WorldScene.ToMetres(_pair.SmoothedEye(_body.Eye, alpha));

    /// <summary>
    /// Rig may be null here; the pair decides what zoom that yields.
    /// </summary>
    internal SightZoomFrame SmoothedSightZoom(float alpha)
        => _pair.SmoothedSightZoom(Rig, alpha);

    /// <summary>
    /// The smoothed first-person body's view state at the alpha instant: its offset, orientation and the held
    /// weapon attachments (<see cref="PlayerViewInterpolator.SmoothedRig"/>).
    /// </summary>
    internal (Vector3d Offset, Matrix3f Orientation, BoneAttachment? Weapon, BoneAttachment? WeaponSecondary, BoneAttachment? WeaponTertiary) SmoothedRig(float aimPitch, float alpha)
    {
        var (yaw, pitch) = ShownLook ?? (_body.Yaw, _body.Pitch);
        return _pair.SmoothedRig(Rig, yaw, pitch, aimPitch + (pitch - _body.Pitch), alpha);
    }
}
