/*
 * Positions a third-person camera on an orbit behind a look point, so the eye sits at look +
 * Back() * distance. Begin seeds the state, and Tick advances it at the fixed simulation rate.
 * Present blends between the previous and current tick at the renderer's phase, and Control adds
 * mouse yaw and pitch and then re-presents at the last phase. BuildCamera pulls the eye in front
 * of a wall only when the ray from look to eye is blocked and every body corner is hidden from the
 * eye. In death mode, Tick also runs Collide, which probes around the eye and may snap the
 * distance closer.
 */
namespace GarnoVik.Presentation.Igi1.Cameras;

using Core.Graphics;
using Core.Numerics;
using Game.Player;
using Game.World;

/// <summary>
/// Igi1's human-proxy camera: the caller supplies look, feet, facing, and wall probe.
/// </summary>
public sealed class Igi1HumanCamera
{
    private Camera3D _camera = Camera3D.Default;
    /// <summary>
    /// Last clamped phase, kept so that Control can re-project at the same frame phase.
    /// </summary>
    private float _presentedAlpha = 1f;
    public bool IsActive { get; private set; }
    public Camera3D Camera => _camera;
    public double TargetDistance => _target;
    public double Distance => _distance;

    public MouseLookSettings LookSettings { get; set; } = MouseLookSettings.Default;
    public const double UnitsPerMetre = 4096;
    public const double InitialDistanceInUnits = 1024;
    /// <summary>
    /// 4096 * 2.5 = 10240 units.
    /// </summary>
    public const double TargetDistanceInUnits = UnitsPerMetre * 2.5;
    public const double EaseInUnits = 341.33334;
    /// <summary>
    /// 4096 / 20 = 204.8 units left between the eye and a blocking hit.
    /// </summary>
    public const double KeepOffInUnits = UnitsPerMetre / 20;
    /// <summary>
    /// Pitch clamp in radians, applied in Control; Back feeds it to Sin and Cos.
    /// </summary>
    public const double PitchLimit = 1.3089969;

    public void Begin(
        Vector3d look,
        Vector3d feet,
        float facing,
        WorldRayCast walls,
        bool death)
    {
        _death = death;
        _facing = facing;
        _pitch = 0;
        _yaw = 0;
        _distance = InitialDistanceInUnits;
        _target = TargetDistanceInUnits;
        // Matching the previous target avoids a jump in Present's blend before the first Tick.
        _targetPrevTick = _target;
        _walls = walls;
        _look = look;
        _lookPrevTick = look;
        _feet = feet;
        // Until the first Tick, Present uses the raw look with no blend.
        _hasTickPair = false;
        _presentedAlpha = 1f;
        IsActive = true;
        BuildCamera(_look, _target);
    }

    /// <summary>
    /// Advances one fixed simulation step. Its old look is the previous tick
    /// endpoint, so interpolation remains continuous across the first presented frame.
    /// </summary>
    public void Tick(Vector3d look, Vector3d feet)
    {
        if (!IsActive)
            return;

        // On the first tick the incoming look fills both endpoints, so Present starts from it
        // instead of from Begin's look.
        _lookPrevTick = _hasTickPair ? _look : look;
        _look = look;
        _feet = feet;
        _targetPrevTick = _target;
        _hasTickPair = true;
        // Moves at most 341.33334 units per tick; from 1024 toward 10240 the gap of 9216 takes 27
        // ticks. Only Collide reads _distance, and BuildCamera uses _target.
        _distance += Math.Clamp(_target - _distance, -EaseInUnits, EaseInUnits);
        if (_death)
            Collide();

        BuildCamera(_look, _target);
    }

    /// <summary>Re-projects the camera to the renderer's current host-rate phase.</summary>
    public void Present(float alpha)
    {
        if (!IsActive)
            return;

        _presentedAlpha = Math.Clamp(alpha, 0, 1);
        if (!_hasTickPair)
            BuildCamera(_look, _target);
        else
            BuildCamera(
                Vector3d.Lerp(_lookPrevTick, _look, _presentedAlpha),
                _targetPrevTick
                    + (_target - _targetPrevTick) * _presentedAlpha);
    }

    /// <summary>
    /// Applies raw pointer motion at control rate, then re-projects at the latest window phase.
    /// </summary>
    public void Control(float mouseDeltaX, float mouseDeltaY)
    {
        if (!IsActive)
            return;

        _yaw += LookSettings.YawDelta(mouseDeltaX);
        _pitch = Math.Clamp(
            _pitch + LookSettings.PitchDelta(mouseDeltaY),
            -PitchLimit,
            PitchLimit);
        // Reuses the stored phase so mouse motion between ticks does not reset interpolation.
        Present(_presentedAlpha);
    }

    public void Reset()
    {
        IsActive = false;
        _camera = Camera3D.Default;
        // After Reset, only Begin supplies a wall probe again.
        _walls = null;
        _hasTickPair = false;
        _presentedAlpha = 1f;
    }

    private Vector3d _look;
    private Vector3d _lookPrevTick;
    private Vector3d _feet;
    private bool _hasTickPair;
    private bool _death;
    /// <summary>
    /// Box corners relative to the feet: ±1433.6 units across and 0 or 2662.4 units up.
    /// </summary>
    private static readonly Vector3d[] BodyPoints =
    [
        new(-7 * UnitsPerMetre / 20, 7 * UnitsPerMetre / 20, 0),
        new(7 * UnitsPerMetre / 20, 7 * UnitsPerMetre / 20, 0),
        new(-7 * UnitsPerMetre / 20, -7 * UnitsPerMetre / 20, 0),
        new(7 * UnitsPerMetre / 20, -7 * UnitsPerMetre / 20, 0),
        new(-7 * UnitsPerMetre / 20, 7 * UnitsPerMetre / 20, 13 * UnitsPerMetre / 20),
        new(7 * UnitsPerMetre / 20, 7 * UnitsPerMetre / 20, 13 * UnitsPerMetre / 20),
        new(-7 * UnitsPerMetre / 20, -7 * UnitsPerMetre / 20, 13 * UnitsPerMetre / 20),
        new(7 * UnitsPerMetre / 20, -7 * UnitsPerMetre / 20, 13 * UnitsPerMetre / 20),
    ];
    private double _distance = InitialDistanceInUnits;
    private double _target = TargetDistanceInUnits;
    private const double DeathFrameScale = 0.40959999084472654;
    /// <summary>
    /// Places the eye 5% beyond a front-facing hit along the back axis.
    /// </summary>
    private const double DeathPull = 21.0 / 20.0;
    /// <summary>Igi1 flooring before the named death-envelope scale.</summary>
    public const double DeathNearestInUnits = UnitsPerMetre;
    private double _targetPrevTick = TargetDistanceInUnits;
    private double _facing;
    private double _pitch;
    private double _yaw;
    private WorldRayCast? _walls;

    /// <summary>Pulls the final high-fidelity death-cam distance in front of level geometry.</summary>
    private void Collide()
    {
        var walls = _walls;
        if (walls is null)
            return;

        var back = Back();
        // Horizontal unit vector perpendicular to Back's horizontal part, since sin·cos − cos·sin
        // = 0.
        var flatRight = new Vector3d(Math.Cos(_facing + _yaw), Math.Sin(_facing + _yaw), 0);
        var up = Vector3d.Cross(back, flatRight).Normalized();
        // The probe cross grows with distance.
        var scale = _distance * DeathFrameScale;
        var center = _look + back * _distance;

        ReadOnlySpan<Vector3d> sideProbes =
        [
            center - flatRight * scale,
            center + flatRight * scale,
            center + up * scale,
            center - up * scale,
        ];
        var rightVisible = true;
        var leftVisible = true;

        var hit = default(WorldRayHit);
        for (var i = 0; i < sideProbes.Length; ++i)
        {
            var probe = sideProbes[i] - _look;
            // A hit counts only when the probe direction opposes the surface normal, which means a
            // front face.
            if (walls(_look, sideProbes[i], ref hit)
                && probe.X * hit.Normal.X
                + probe.Y * hit.Normal.Y
                + probe.Z * hit.Normal.Z < 0)
            {
                // Example: a hit 2000 units along back gives 2100, while 900 gives 945, which is
                // floored to 4096. Both fields are set, so there is no easing.
                var required = Vector3d.Dot(hit.Position - _look, back) * DeathPull;
                _distance = _target = Math.Max(DeathNearestInUnits, required);
                // Probes 0 and 1 (horizontal) clear rightVisible, and probes 2 and 3 (vertical)
                // clear leftVisible.
                if (i < 2)
                    rightVisible = false;
                else
                    leftVisible = false;
            }
        }

        // With no counted hit, the target regrows by one ease step per tick, capped at 10240.
        if (rightVisible && leftVisible)
            _target = Math.Min(TargetDistanceInUnits, _target + EaseInUnits);
    }

    private void BuildCamera(Vector3d look, double target)
    {
        var back = Back();
        var eye = look + back * target;
        var walls = _walls;
        var hit = default(WorldRayHit);
        // If any body corner still sees the eye, the eye stays where it is even though the look
        // ray is blocked.
        if (walls is not null
            && walls(look, eye, ref hit)
            && IsBodyHidden(walls, eye))
        {
            var protection = Vector3d.Distance(look, hit.Position);
            // Stops 204.8 units short of the hit, never behind the look point.
            eye = look + back * Math.Max(0, protection - KeepOffInUnits);
        }

        var view = look - eye;
        var distance = view.Length;
        var yaw = (float)Math.Atan2(view.X, view.Y);
        // If the eye coincides with look, the length is zero, so pitch defaults to 0 to avoid
        // dividing by zero.
        var pitch = distance > 0 ? (float)Math.Asin(view.Z / distance) : 0;
        _camera = new Camera3D(
            eye / UnitsPerMetre,
            Camera3D.LookRotation(yaw, pitch));
    }

    private Vector3d Back()
    {
        var azimuth = _facing + _yaw;
        // The result has unit length because cos²·(sin²+cos²) + sin² = 1.
        var elevation = Math.Cos(_pitch);
        return new Vector3d(
            Math.Sin(azimuth) * elevation,
            -Math.Cos(azimuth) * elevation,
            Math.Sin(_pitch));
    }

    private bool IsBodyHidden(WorldRayCast walls, Vector3d eye)
    {
        var hit = default(WorldRayHit);
        foreach (var point in BodyPoints)
            if (!walls(_feet + point, eye, ref hit))
                return false;
        return true;
    }
}
