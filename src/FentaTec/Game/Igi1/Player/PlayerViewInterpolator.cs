using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Variable-rate rendering for the human view rig. The eye, sway/recoil pitch,
/// shake, zoom, wall pull-back, root motion, rig dip and the held weapon's bones
/// are captured at every fixed-step tick and interpolated between the two most
/// recent ticks at render time, so motion stays fluid at every refresh rate.
/// </summary>
internal sealed class PlayerViewInterpolator
{
    private readonly HumanViewShake _viewShake;
    private Vector3d _prevTickEye;
    private Vector3d _tickEye;
    private float _prevTickRigDip;
    private float _tickRigDip;
    private double _prevTickWallPullback;
    private double _tickWallPullback;
    private Vector3f _prevTickRootMotion;
    private Vector3f _tickRootMotion;
    private ViewBonePair _weaponBone;
    private ViewBonePair _magazineBone;
    private ViewBonePair _movingPartBone;
    private float _prevTickSwayPitch;
    private float _tickSwayPitch;
    private float _prevTickSwayYaw;
    private float _tickSwayYaw;
    private float _prevTickRecoilPitch;
    private float _tickRecoilPitch;
    /// <summary>
    /// The zoom pairs start at the unzoomed values rather than zero, since a zero tangent would
    /// give a zero field of view.
    /// </summary>
    private float _prevTickTanX = 1;
    private float _tickTanX = 1;
    /// <summary>
    /// 0.57735026 is 1/sqrt(3), the tangent of 30 degrees, so the view model starts with a
    /// 60-degree horizontal field of view.
    /// </summary>
    private float _prevTickViewModelTanX = 0.57735026f;
    private float _tickViewModelTanX = 0.57735026f;
    private (float Pitch, float Roll, float Yaw) _prevTickShake;
    private (float Pitch, float Roll, float Yaw) _tickShake;

    internal PlayerViewInterpolator(HumanViewShake viewShake) => _viewShake = viewShake;

    /// <summary>
    /// True once at least one fixed-step tick has been captured.
    /// </summary>
    internal bool HasPair { get; set; }

    /// <summary>Drops the captured tick pair so the next <see cref="Capture"/> re-seeds it.</summary>
    internal void Forget()
    {
        // Only the flag drops; the stored values stay and are overwritten as the seed on the next
        // Capture.
        HasPair = false;
        _weaponBone.Forget();
        _magazineBone.Forget();
        _movingPartBone.Forget();
    }

    /// <summary>
    /// Collapses the zoom tick pairs to the unzoomed field of view and forgets the
    /// interpolator, so a vehicle/eyepoint swap snaps the FOV out with the rest of
    /// its view state instead of tweening the prior view's zoom.
    /// </summary>
    internal void ResetZoom()
    {
        _prevTickTanX = 1;
        _tickTanX = 1;
        _prevTickViewModelTanX = 0.57735026f;
        _tickViewModelTanX = 0.57735026f;
        // HasPair is cleared so the next Capture re-seeds every pair, not just zoom; the bone
        // pairs keep their own flags, so they still interpolate from their last tick.
        HasPair = false;
    }

    /// <summary>
    /// Records the tick just simulated as the most recent (eye, body).
    /// </summary>
    internal void Capture(
        HumanView view,
        Vector3d eye,
        float swayPitch,
        float swayYaw,
        float recoilPitch,
        float rigDipUnits)
    {
        // On the first capture after construction, Forget or ResetZoom, the previous slot is
        // seeded with this tick, so the first interpolation is a still frame rather than a glide
        // from stale or zero values.
        _prevTickEye = HasPair ? _tickEye : eye;
        _tickEye = eye;
        _prevTickRigDip = HasPair ? _tickRigDip : rigDipUnits;
        _tickRigDip = rigDipUnits;
        // Shake interpolates in step with the eye/body pair, not at full
        // display rate.
        _prevTickShake = HasPair ? _tickShake : (_viewShake.Pitch, _viewShake.Roll, _viewShake.Yaw);
        _tickShake = (_viewShake.Pitch, _viewShake.Roll, _viewShake.Yaw);
        // The wall pull-back interpolates across the same two ticks as the eye
        // and is back-projected to world at read time.
        double wallSnapshot = view.WallPullbackInUnits;
        // Wall pull-back is stored as a scalar in view units, not a world point, so it can follow
        // the orientation built each frame.
        _prevTickWallPullback = HasPair ? _tickWallPullback : wallSnapshot;
        _tickWallPullback = wallSnapshot;

        // Authored animation root motion interpolates across the same two
        // ticks and joins the smoothed eye in the once-per-frame rig build.
        Vector3f rootMotionSnapshot = view.RootMotion;
        _prevTickRootMotion = HasPair ? _tickRootMotion : rootMotionSnapshot;
        _tickRootMotion = rootMotionSnapshot;

        _prevTickSwayPitch = HasPair ? _tickSwayPitch : swayPitch;
        _prevTickSwayYaw = HasPair ? _tickSwayYaw : swayYaw;
        _tickSwayPitch = swayPitch;
        _tickSwayYaw = swayYaw;
        // Recoil is its own tick pair.
        _prevTickRecoilPitch = HasPair ? _tickRecoilPitch : recoilPitch;
        _tickRecoilPitch = recoilPitch;
        // Zoom snapshots interpolate across the same two ticks as the eye/recoil,
        // so the FOV glides between the hip and sighted values instead of snapping.
        _prevTickTanX = HasPair ? _tickTanX : view.TanX;
        _prevTickViewModelTanX = HasPair ? _tickViewModelTanX : view.ViewModelTanX;
        _tickTanX = view.TanX;
        _tickViewModelTanX = view.ViewModelTanX;

        BonePose pose = view.Bones.Pose();
        // The weapon bone is the held gun alone; everything else is view furniture.
        _weaponBone.Capture(pose, 3);
        // The magazine bone.
        _magazineBone.Capture(pose, 52);
        // The gun's moving part.
        _movingPartBone.Capture(pose, 55);

        // Set last so every HasPair check above reads the state from before this capture.
        HasPair = true;
    }

    /// <summary>
    /// Interpolates the body pitch plus recoil on its own, without building the
    /// full rig matrix. Returns <paramref name="aimPitch"/> until a tick has been
    /// captured.
    /// </summary>
    internal float SmoothedAimPitch(float bodyPitch, float aimPitch, float alpha)
    {
        if (!HasPair) return aimPitch;
        // aimPitch is used only before the first tick; after that the result is body pitch plus
        // the interpolated recoil, so any recoil already in aimPitch is not added twice.
        return bodyPitch + _prevTickRecoilPitch
            + (_tickRecoilPitch - _prevTickRecoilPitch) * alpha;
    }

    /// <summary>
    /// Interpolates the combined player shake on its own.
    /// </summary>
    internal (float Pitch, float Roll, float Yaw) SmoothedShake(float alpha)
    {
        if (!HasPair)
        {
            return (_viewShake.Pitch, _viewShake.Roll, _viewShake.Yaw);
        }

        // Shake offsets are angles, so they interpolate as angles.
        return (
            Interpolation.LerpAngle(_prevTickShake.Pitch, _tickShake.Pitch, alpha),
            Interpolation.LerpAngle(_prevTickShake.Roll, _tickShake.Roll, alpha),
            Interpolation.LerpAngle(_prevTickShake.Yaw, _tickShake.Yaw, alpha));
    }

    /// <summary>
    /// The interpolated eye alone, without building the full rig matrix.
    /// Returns <paramref name="current"/> until a tick has been captured.
    /// </summary>
    internal Vector3d SmoothedEye(Vector3d current, float alpha)
    {
        if (!HasPair)
        {
            return current;
        }

        // Alpha is not clamped here, so a value outside 0..1 extrapolates past the captured ticks.
        return Vector3d.Lerp(_prevTickEye, _tickEye, alpha);
    }

    /// <summary>
    /// Interpolates the sight-zoom FOV across the two captured ticks, alongside the
    /// eye and recoil, so the zoom glides between the hip and sighted values instead
    /// of snapping between the discrete fixed-step ticks. Returns the unzoomed FOV
    /// when there is no body to read or no tick pair has been captured yet.
    /// </summary>
    internal SightZoomFrame SmoothedSightZoom(HumanView? view, float alpha)
    {
        // A null view means the body is not loaded yet; a zero-initialized
        // SightZoomFrame would be a zero field of view (an inside-out frustum),
        // so fall back to the unzoomed (1, 1/sqrt3) pair.
        if (view is null)
        {
            return new SightZoomFrame(1, 0.57735026f);
        }

        if (!HasPair)
        {
            return new SightZoomFrame(view.TanX, view.ViewModelTanX);
        }

        // Zoom is the only value clamped to 0..1, so an overshooting alpha cannot push the tangent
        // past the hip or sighted value, or below zero.
        float clamped = Math.Clamp(alpha, 0, 1);
        return new SightZoomFrame(
            _prevTickTanX + (_tickTanX - _prevTickTanX) * clamped,
            _prevTickViewModelTanX + (_tickViewModelTanX - _prevTickViewModelTanX) * clamped);
    }

    /// <summary>
    /// Interpolates the eye and body state between the two most recent fixed
    /// ticks and returns the world-space rig: where the camera should stand, how
    /// it is turned (including the weapon sway), and each held-weapon bone's
    /// attachment.
    /// </summary>
    internal (Vector3d Position, Matrix3f Orientation, BoneAttachment? GripAttachment, BoneAttachment? MagazineAttachment, BoneAttachment? MovingPartAttachment)
        SmoothedRig(HumanView? view, float bodyYaw, float bodyPitch, float aimPitch, float alpha)
    {
        if (view is null || !HasPair)
        {
            return (view?.Position ?? default(Vector3d),
                    view?.Orientation ?? Matrix3f.Identity,
                    view?.HeldWeapon,
                    view?.HeldWeaponSecondary,
                    view?.HeldWeaponTertiary);
        }

        // Shake joins the world rig build exactly here, at the once-per-frame
        // build, never on the fixed-step capture path.
        (float shakePitch, float shakeRoll, float shakeYaw) shake = SmoothedShake(alpha);

        float smoothedPitch = SmoothedAimPitch(bodyPitch, aimPitch, alpha);

        // Yaw is negated before being combined with the shake yaw, matching the engine's Euler
        // convention used here.
        Matrix3f combinedOrientation = Matrix3f.FromEngineEulerAngles(
            smoothedPitch + shake.shakePitch,
            shake.shakeRoll,
            -bodyYaw + shake.shakeYaw);

        // The interpolated sway pitch/yaw is applied on top of the body
        // orientation; the result is the rig's returned orientation.
        Matrix3f gunOrientation = combinedOrientation * Matrix3f.FromEngineEulerAngles(
            Interpolation.LerpAngle(_prevTickSwayPitch, _tickSwayPitch, alpha),
            0f,
            Interpolation.LerpAngle(_prevTickSwayYaw, _tickSwayYaw, alpha));

        Vector3d eye = Vector3d.Lerp(_prevTickEye, _tickEye, alpha);
        // Authored root motion, the wall pull-back and the rig dip are
        // interpolated per render frame and composed in here.
        Vector3f rootMotionInterp = Vector3f.Lerp(_prevTickRootMotion, _tickRootMotion, alpha);
        // The transpose maps the view-local root motion into world space with the swayed gun
        // orientation, so the offset turns with the weapon.
        Vector3f rootMotionWorld = gunOrientation.Transposed().Transform(rootMotionInterp);
        double wallPullbackInterp = _prevTickWallPullback
            + (_tickWallPullback - _prevTickWallPullback) * alpha;
        // The pull-back follows the second column of the unswayed orientation, so weapon sway does
        // not move the camera along the wall axis.
        Vector3d worldEye = new(
            eye.X + rootMotionWorld.X + combinedOrientation.M12 * wallPullbackInterp,
            eye.Y + rootMotionWorld.Y + combinedOrientation.M22 * wallPullbackInterp,
            eye.Z + rootMotionWorld.Z + combinedOrientation.M32 * wallPullbackInterp
            + _prevTickRigDip + (_tickRigDip - _prevTickRigDip) * alpha);

        // Each bone is placed relative to the final world eye, so the held weapon carries every
        // offset applied to the camera.
        BoneAttachment? grip = _weaponBone.Smoothed(worldEye, gunOrientation, alpha);

        BoneAttachment? magazine = _magazineBone.Smoothed(worldEye, gunOrientation, alpha);
        BoneAttachment? movingPart = _movingPartBone.Smoothed(worldEye, gunOrientation, alpha);

        return (worldEye, gunOrientation, grip, magazine, movingPart);
    }

    /// <summary>Two consecutive fixed-step samples of one skeleton bone's pose (position + rotation), interpolated at render time.</summary>
    private struct ViewBonePair
    {
        private Vector3f _previousPosition;
        private Vector3f _position;
        private Matrix3f _previousRotation;
        private Matrix3f _rotation;
        private bool _hasPair;

        public ViewBonePair()
        {
            _previousPosition = default;
            _position = default;
            _hasPair = false;
            _previousRotation = Matrix3f.Identity;
            _rotation = Matrix3f.Identity;
        }

        /// <summary>Records the tick just simulated as this pair's most recent (position, rotation).</summary>
        public void Capture(BonePose pose, int bone)
        {
            // A skeleton too short for this bone clears the pair instead of indexing out of range.
            if (bone >= pose.BoneCount)
            {
                _hasPair = false;
                return;
            }

            Vector3f position = pose.Positions[bone];
            Matrix3f rotation = pose.Rotations[bone];
            _previousPosition = _hasPair ? _position : position;
            _previousRotation = _hasPair ? _rotation : rotation;
            _position = position;
            _rotation = rotation;
            _hasPair = true;
        }

        /// <summary>Drops the captured pair so the next <see cref="Capture"/> re-seeds it.</summary>
        public void Forget() => _hasPair = false;

        /// <summary>
        /// World-space attachment for this bone, interpolated between the two
        /// captured ticks. Null when no pair has been captured yet.
        /// </summary>
        public readonly BoneAttachment? Smoothed(Vector3d origin, Matrix3f look, float alpha)
        {
            if (!_hasPair)
            {
                return null;
            }

            Vector3f localPos = Vector3f.Lerp(_previousPosition, _position, alpha);
            Vector3f translation = look.Transposed().Transform(localPos);

            Vector3d position = new(
                origin.X + translation.X,
                origin.Y + translation.Y,
                origin.Z + translation.Z);
            return new BoneAttachment(
                position,
                look * Interpolation.InterpolateRotation(in _previousRotation, in _rotation, alpha));
        }
    }
}
