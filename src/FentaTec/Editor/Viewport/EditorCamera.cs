using FentaTec.Core.Numerics;
using FentaTec.Input;
using FentaTec.Presentation.Cameras;

namespace FentaTec.Editor.Viewport;

/// <summary>The viewport's camera — drives a free-flight <see cref="FreeCamera"/> while a
/// mouse drag is held.</summary>
/// <remarks>
///   A look drag turns the view and flies with <b>W A S D</b> (<b>Q</b> falls, <b>E</b>
///   rises); a pan drag slides the view; an orbit drag turns about the point
///   <see cref="PivotDistance"/> ahead; the wheel changes fly speed or dollies. Movement
///   eases to rest on a damped spring rather than stopping dead. The camera works in
///   flight-sim axes (+X right, +Y forward, +Z up — see <see cref="FreeCamera"/>), so the
///   ground plane is X–Y.
/// </remarks>
internal sealed class EditorCamera
{
    /// <summary>Radians of turn per unit of mouse movement at 100% sensitivity.</summary>
    private const float BaseSensitivity = 0.0035f;

    /// <summary>Just short of vertical, in radians.</summary>
    private const float PitchLimit = 1.55f;

    /// <summary>Smoothing time, in seconds, of the glide after <see cref="Focus"/>.</summary>
    private const double GlideSmoothing = 0.18;

    /// <summary>The pitch a framed point is reached at, about 20 degrees below the horizon.
    /// A camera already looking lower keeps its pitch.</summary>
    private const float FramePitch = -0.35f;

    /// <summary>Smoothing time, in seconds, of the current glide.</summary>
    private double _smoothing = 0.06;

    /// <summary>The current drag, or <see cref="CameraDrag.None"/>.</summary>
    public CameraDrag Drag { get; private set; }

    /// <summary>The orbit pivot's distance from the eye, in metres. Orbit keeps it; the
    /// wheel dolly shortens it.</summary>
    public double PivotDistance { get; set; } = 20.0;

    /// <summary>Multiplies the mouse sensitivity — 1 at 100%, 2 at 200%.</summary>
    public float SensitivityScale { get; set; } = 1f;

    /// <summary>True to reverse the direction a pan drag moves the camera.</summary>
    public bool InvertPan { get; set; }

    /// <summary>
    ///   Smoothing time, in seconds, of the spring that chases the flight target; lower it
    ///   for a more responsive camera, raise it for a floatier one.
    /// </summary>
    public double FlySmoothing { get; set; } = 0.06;

    /// <summary>Seconds since the last <see cref="ChangeSpeed"/>.</summary>
    public double SecondsSinceSpeedChange { get; private set; } = double.MaxValue;

    /// <summary>Turn in radians per unit of mouse movement.</summary>
    private float Sensitivity => BaseSensitivity * SensitivityScale;

    /// <summary>The eye glides here; null when at rest.</summary>
    private Vector3d? _target;

    /// <summary>Spring velocity for the flight path's damping.</summary>
    private Vector3d _velocity;

    /// <summary>
    ///   Set when a drag starts and cleared by the first frame, which discards its mouse
    ///   movement — the pointer's travel to the button press.
    /// </summary>
    private bool _settling;

    /// <summary>Starts a mouse drag. The next frame ignores its mouse movement.</summary>
    public void Begin(CameraDrag drag)
    {
        Drag = drag;
        _settling = true;
    }

    /// <summary>Ends the drag.</summary>
    public void End() => Drag = CameraDrag.None;

    /// <summary>Advances the camera one frame.</summary>
    public void Update(FreeCamera camera, InputState input, float seconds)
    {
        SecondsSinceSpeedChange += seconds;
        // The first frame of a drag reads no mouse movement, so the travel to the click doesn't
        // jolt the view.
        var pointer = _settling ? 0f : input.Mouse.DeltaX;
        var pointerY = _settling ? 0f : input.Mouse.DeltaY;
        _settling = false;

        var yaw = camera.Yaw;
        var pitch = camera.Pitch;
        var eye = camera.Position;
        var (forward, right, up) = Axes(yaw, pitch);

        // A look drag keeps the flight target; pan and orbit move the eye directly and
        // drop any glide in flight, so the spring does not pull the view back.
        switch (Drag)
        {
            case CameraDrag.Look:
                // The pointer's travel steers the look; WASD flies through where it ends
                // up, on a critically damped chase of the target.
                yaw += pointer * Sensitivity;
                // Pitch stays within ±1.55 rad, short of vertical, where yaw would lose its
                // meaning.
                pitch = Math.Clamp(pitch - pointerY * Sensitivity, -PitchLimit, PitchLimit);
                (forward, right, up) = Axes(yaw, pitch);
                var move = forward * Axis(input, KeyCode.W, KeyCode.S)
                           + right * Axis(input, KeyCode.D, KeyCode.A)
                           + new Vector3d(0, 0, 1) * Axis(input, KeyCode.E, KeyCode.Q);
                if (move.Length > 0)
                {
                    // Shift flies four times faster and Ctrl a quarter as fast.
                    var speed = camera.Speed
                                * (input.Keyboard.IsDown(KeyCode.LeftShift) ? 4.0 : 1.0)
                                * (input.Keyboard.IsDown(KeyCode.LeftControl) ? 0.25 : 1.0);
                    _smoothing = FlySmoothing;
                    // The step builds on the existing target, so holding a key keeps the target
                    // running ahead of the eye. Normalising move keeps diagonals from being
                    // faster: with W+D at speed 10 and 0.1 s, the target moves 1 m, not 1.41 m.
                    _target = (_target ?? eye) + move * (1.0 / move.Length) * speed * seconds;
                }
                break;
            case CameraDrag.Pan:
                // The pan step grows with the pivot distance, so a far view pans farther.
                var step = Math.Max(0.002, PivotDistance * 0.0012);
                var sign = InvertPan ? -1.0 : 1.0;
                // The minus on the x term moves the eye against the pointer by default, so the
                // scene appears to follow the cursor.
                eye += right * -pointer * step * sign + up * pointerY * step * sign;
                _target = null;
                break;
            case CameraDrag.Orbit:
                // The pivot is taken from the view before turning, so the eye swings around the
                // point that was ahead.
                var pivot = eye + forward * PivotDistance;
                yaw += pointer * Sensitivity;
                pitch = Math.Clamp(pitch - pointerY * Sensitivity, -PitchLimit, PitchLimit);
                forward = Axes(yaw, pitch).Forward;
                eye = pivot - forward * PivotDistance;
                _target = null;
                break;
        }

        // Every changed frame is a damped chase of the target — the same spring as a flight
        // step, so a drag, a release and the glide are one seamless motion.
        if (_target is { } target)
        {
            eye = SmoothDamp(eye, target, ref _velocity, _smoothing, seconds);
            // Within 1 mm the eye snaps onto the target and the spring is reset, so the glide ends
            // exactly rather than creeping forever.
            if ((eye - target).Length < 0.001)
            {
                eye = target;
                _target = null;
                _velocity = Vector3d.Zero;
            }
        }

        camera.MoveTo(eye, yaw, pitch);
    }

    /// <summary>A wheel step on <paramref name="camera"/>'s fly speed: half a unit below 5,
    /// one below 20, and about a tenth of the speed (in steps of 2.5) above.</summary>
    public void ChangeSpeed(FreeCamera camera, float notches)
    {
        var speed = camera.Speed;
        // Examples: speed 4 steps by 0.5 and speed 10 by 1. At speed 60, 60 × 0.1 / 2.5 = 2.4,
        // which rounds to 2, giving a step of 5.
        var step = speed < 5f ? 0.5f : speed < 20f ? 1f : Math.Max(2.5f, MathF.Round(speed * 0.1f / 2.5f) * 2.5f);
        // Only the sign of notches is used, so a fast wheel burst still moves one step, and zero
        // notches leaves the speed alone. Speed stays within 0.5 to 400.
        camera.Speed = Math.Clamp(speed + step * MathF.Sign(notches), 0.5f, 400f);
        SecondsSinceSpeedChange = 0.0;
    }

    /// <summary>Scroll-to-zoom: glides along the view axis by 15% of the pivot distance
    /// (at least a quarter metre) per notch, and shortens the pivot distance to match.</summary>
    public void Dolly(FreeCamera camera, float notches)
    {
        // With a pivot of 20 m, one notch glides 3 m forward and leaves the pivot at 17 m.
        // Negative notches back out and lengthen the pivot.
        var distance = Math.Max(0.25, PivotDistance * 0.15) * notches;
        var forward = Axes(camera.Yaw, camera.Pitch).Forward;
        // With no glide in flight, start from where the eye is.
        var target = _target ?? camera.Position;
        // The pivot never drops below 0.5 m, so repeated dollying in can't collapse the orbit onto
        // the eye.
        PivotDistance = Math.Max(0.5, PivotDistance - distance);
        // This uses the responsive fly spring, replacing a slower Focus glide that may still be
        // running.
        _smoothing = FlySmoothing;
        _target = target + forward * distance;
    }

    /// <summary>Glides to frame <paramref name="point"/> at 2.4 times the radius (3 to
    /// 400 m), first tipping the view down to <see cref="FramePitch"/> when it looks higher.
    /// Yaw is kept.</summary>
    public void Focus(FreeCamera camera, Vector3d point, double radiusMetres)
    {
        var distance = Math.Clamp(radiusMetres * 2.4, 3.0, 400.0);
        if (camera.Pitch > FramePitch)
            camera.MoveTo(camera.Position, camera.Yaw, FramePitch);
        // Forward is read after the tip, so the eye is backed off along the lowered view.
        var forward = Axes(camera.Yaw, camera.Pitch).Forward;
        PivotDistance = distance;
        _smoothing = GlideSmoothing;
        // The eye stops distance metres back along the view from point, which leaves point exactly
        // at the orbit pivot.
        _target = point - forward * distance;
    }

    /// <summary>Places the camera exactly at <paramref name="eye"/>, looking at
    /// <paramref name="target"/>.</summary>
    public void Place(FreeCamera camera, Vector3d eye, Vector3d target)
    {
        var direction = target - eye;
        var length = direction.Length;
        if (length <= 0)
            return;
        direction /= length;
        // direction is normalised, so its Z lies in [−1, 1] and Asin gives the pitch directly,
        // which matches how Axes builds Forward.
        var pitch = (float)Math.Clamp(Math.Asin(direction.Z), -PitchLimit, PitchLimit);
        // Atan2(X, Y) measures yaw from +Y toward +X, the inverse of Forward in Axes.
        var yaw = Math.Abs(direction.Z) > 0.999
            ? camera.Yaw // vertical: there is no horizontal heading to take
            : (float)Math.Atan2(direction.X, direction.Y);
        _target = null;
        _velocity = Vector3d.Zero;
        // Together with the glide reset above, this makes the placement exact and immediate.
        PivotDistance = length; // so an orbit keeps the point this camera was sent at
        camera.MoveTo(eye, yaw, pitch);
    }

    /// <summary>Turns toward <paramref name="direction"/> while keeping the orbit point
    /// <see cref="PivotDistance"/> ahead in place; the eye moves around it.</summary>
    public void LookAlong(FreeCamera camera, Vector3d direction)
    {
        var length = direction.Length;
        if (length <= 0)
            return;
        direction /= length;
        var forward = Axes(camera.Yaw, camera.Pitch).Forward;
        // The pivot is found from the old view before the turn, so it stays fixed while the eye
        // moves around it.
        var centre = camera.Position + forward * PivotDistance; // orbit must keep its point
        var pitch = (float)Math.Clamp(Math.Asin(direction.Z), -PitchLimit, PitchLimit);
        var yaw = Math.Abs(direction.Z) > 0.999
            ? camera.Yaw // vertical: there is no horizontal heading to take
            : (float)Math.Atan2(direction.X, direction.Y);
        var newForward = Axes(yaw, pitch).Forward;
        _target = null;
        _velocity = Vector3d.Zero;
        camera.MoveTo(centre - newForward * PivotDistance, yaw, pitch);
    }

    /// <summary>
    ///   A critically damped spring, stable at any frame rate.
    /// </summary>
    private static Vector3d SmoothDamp(
        in Vector3d current, in Vector3d target, ref Vector3d velocity,
        double smoothTime, double seconds)
    {
        // Here omega is 2 / smoothTime, floored so a zero smoothing time can't divide by zero.
        var omega = 2.0 / Math.Max(0.0001, smoothTime);
        var x = omega * seconds;
        // This polynomial approximates e^(−x), the spring's decay over this frame, without calling
        // Exp.
        var exp = 1.0 / (1.0 + x + 0.48 * x * x + 0.235 * x * x * x);

        var delta = current - target;
        var temp = (velocity + delta * omega) * seconds;
        velocity = (velocity - temp * omega) * exp;
        return target + (delta + temp) * exp;
    }

    /// <summary>
    /// Each axis gives +1, −1, or 0 when both or neither key is down.
    /// </summary>
    private static double Axis(InputState input, KeyCode positive, KeyCode negative) =>
        (input.Keyboard.IsDown(positive) ? 1.0 : 0.0)
        - (input.Keyboard.IsDown(negative) ? 1.0 : 0.0);

    /// <summary>The camera's basis for a yaw and pitch.</summary>
    /// <remarks>
    ///   A yaw about +Z composed with a pitch about +X, so Forward's arcsine is the pitch.
    /// </remarks>
    public static (Vector3d Forward, Vector3d Right, Vector3d Up) Axes(
        float yaw, float pitch)
    {
        var (sinYaw, cosYaw) = Math.SinCos(yaw);
        var (sinPitch, cosPitch) = Math.SinCos(pitch);
        return (
            new Vector3d(sinYaw * cosPitch, cosYaw * cosPitch, sinPitch),
            new Vector3d(cosYaw, -sinYaw, 0),
            new Vector3d(-sinYaw * sinPitch, -cosYaw * sinPitch, cosPitch));
    }
}
