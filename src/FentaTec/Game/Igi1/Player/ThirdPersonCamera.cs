using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
namespace FentaTec.Game.Igi1.Player;
/// <summary>
/// Blends the first-person view out to an over-the-shoulder third-person one and back,
/// kept off the walls behind and beside the body.
/// </summary>
public sealed class ThirdPersonCamera
{
    #region Engine symbols
    public const double UnitsPerMetre = 4096;
    /// <summary>Clearance kept between the camera and a wall that pulls it in.</summary>
    public const double CollisionMarginInMetres = 0.35;
    /// <summary>How fast a pulled-in camera moves back out once the wall is gone.</summary>
    public const double RecoveryMetresPerSecond = 3.5;
    #endregion
    /// <summary>Offsets under which his own weapon model shows, with hysteresis.</summary>
    private const double ArmsAwayInMetres = 0.2;
    /// <summary>
    /// The weapon model hides once the offset reaches 0.2 m and returns only below 0.14 m, so it
    /// does not flicker near the limit.
    /// </summary>
    private const double ArmsBackInMetres = 0.14;
    /// <summary>Offsets from which the body shows, with hysteresis.</summary>
    private const double BodyShownInMetres = 0.45;
    /// <summary>
    /// The body shows once the offset reaches 0.45 m and hides again only below 0.36 m.
    /// </summary>
    private const double BodyHiddenInMetres = 0.36;
    private float _blend;
    private bool _showsBody;
    private double _limitInMetres = double.PositiveInfinity;
    private Camera3D _camera = Camera3D.Default;
    private bool _showsViewModel = true;
    /// <summary>Third-person distance, metres.</summary>
    public double DistanceInMetres { get; set; } = 2.6;
    /// <summary>Horizontal shoulder offset.</summary>
    public double ShoulderInMetres { get; set; } = 0.55;
    /// <summary>Camera height before the offset contribution.</summary>
    public double HeightInMetres { get; set; } = 0.25;
    /// <summary>Transition time between first and third person.</summary>
    public double BlendSeconds { get; set; } = 0.35;
    /// <summary>0 is first person, 1 third person.</summary>
    public float Blend => _blend;
    /// <summary>
    /// The blend through <see cref="Smootherstep"/>.
    /// </summary>
    public float Eased => Smootherstep(_blend);
    /// <summary>Whether any of it is showing the body this frame.</summary>
    public bool IsEngaged => _blend > 0;
    /// <summary>How far the camera sits from the first-person eye, metres.</summary>
    public double OffsetInMetres { get; private set; }
    /// <summary>The camera the last update worked out.</summary>
    public Camera3D Camera => _camera;
    /// <summary>Whether the body is meant to be drawn, with hysteresis each way.</summary>
    public bool ShowsBody => _showsBody;
    /// <summary>Whether his own weapon model is, the second threshold.</summary>
    public bool ShowsViewModel => _showsViewModel;
    /// <summary>Puts it back where the first person camera was.</summary>
    public void Reset()
    {
        _blend = 0;
        _limitInMetres = double.PositiveInfinity;
        OffsetInMetres = 0;
        _showsBody = false;
        _showsViewModel = true;
        _camera = Camera3D.Default;
    }
    /// <summary>
    /// Settles the blend, and derives the camera from where the first person one is.
    /// </summary>
    public Camera3D Update(float seconds, bool wanted, in Camera3D firstPerson,
        WorldWalls.Blocked? walls = null)
    {
        // Frame time is capped at 0.1 s, so one long frame moves the blend at most about 0.29. A
        // BlendSeconds of zero or less switches at once.
        var step = BlendSeconds > 0 ? Math.Clamp(seconds, 0f, 0.1f) / BlendSeconds : 1;
        _blend = wanted ? (float)Math.Min(1, _blend + step) : (float)Math.Max(0, _blend - step);
        // Back in full first person, the wall limit is cleared so the next blend out starts
        // unconstrained.
        if (_blend <= 0)
        {
            _limitInMetres = double.PositiveInfinity;
            OffsetInMetres = 0;
            _showsBody = false;
            _showsViewModel = true;
            _camera = firstPerson;
            return firstPerson;
        }
        var basis = firstPerson.Orientation;
        var right = new Vector3d(basis.M11, basis.M12, basis.M13);
        var up = new Vector3d(basis.M21, basis.M22, basis.M23);
        var forward = new Vector3d(basis.M31, basis.M32, basis.M33);
        var eye = firstPerson.Position;
        var anchor = new Vector3d(right.X * ShoulderInMetres + up.X * HeightInMetres,
            right.Y * ShoulderInMetres + up.Y * HeightInMetres,
            right.Z * ShoulderInMetres + up.Z * HeightInMetres);
        var fraction = 1.0;
        // The shoulder offset is cut short by a wall beside the eye.
        var hit = default(Vector3d);
        // A zero-length shoulder offset is skipped, since it would divide by zero below.
        if (walls is not null && (double)anchor.Length > 0)
        {
            var far = Add(eye, anchor, 1);
            // For example, a hit 0.5 m off with a 0.6 m offset gives (0.5 - 0.35) / 0.6, a
            // fraction of 0.25.
            if (walls(ToUnits(eye), ToUnits(far), out hit))
                fraction = Math.Clamp((Subtract(FromUnits(hit), eye).Length
                    - CollisionMarginInMetres) / (double)anchor.Length, 0, 1);
        }
        var origin = Add(eye, anchor, fraction);
        var raised = DistanceInMetres;
        var blocked = default(Vector3d);
        if (walls is not null && DistanceInMetres > 0)
        {
            // The point behind the shoulder origin at the full distance.
            var up2 = Add(origin, forward, -DistanceInMetres);
            if (walls(ToUnits(origin), ToUnits(up2), out blocked))
                raised = Math.Clamp(Subtract(FromUnits(blocked), origin).Length
                    - CollisionMarginInMetres, 0, DistanceInMetres);
        }
        // A nearer wall takes effect at once. Moving back out is limited to 3.5 m/s, which is at
        // most 0.35 m per update.
        _limitInMetres = raised < _limitInMetres ? raised : Math.Min(raised,
            _limitInMetres + RecoveryMetresPerSecond * Math.Clamp(seconds, 0f, 0.1f));
        var eased = Smootherstep(_blend);
        var offsetInMetres = _limitInMetres * eased;
        // The shoulder shift and the pull back both follow the eased blend.
        var position = Add(Add(eye, anchor, fraction * eased), forward, -offsetInMetres);
        OffsetInMetres = Subtract(position, eye).Length;
        _showsBody = OffsetInMetres >= (_showsBody ? BodyHiddenInMetres : BodyShownInMetres);
        _showsViewModel = OffsetInMetres < (_showsViewModel ? ArmsAwayInMetres : ArmsBackInMetres);
        _camera = new(position, basis);
        return _camera;
    }
    /// <summary>Smooth in and out: no speed or acceleration at either end of the blend.</summary>
    public static float Smootherstep(float t)
    {
        var x = Math.Clamp(t, 0f, 1f);
        // 6x^5 - 15x^4 + 10x^3. For example, 0.5 maps to 0.5 and 0.25 to about 0.10.
        return x * x * x * (x * (x * 6 - 15) + 10);
    }
    static Vector3d Add(Vector3d origin, Vector3d direction, double scale) =>
        new(origin.X + direction.X * scale, origin.Y + direction.Y * scale, origin.Z + direction.Z * scale);
    static Vector3d Subtract(Vector3d left, Vector3d right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    static Vector3d ToUnits(Vector3d metres) => new(metres.X * UnitsPerMetre, metres.Y * UnitsPerMetre,
        metres.Z * UnitsPerMetre);
    static Vector3d FromUnits(Vector3d units) => new(units.X / UnitsPerMetre, units.Y / UnitsPerMetre,
        units.Z / UnitsPerMetre);
}
