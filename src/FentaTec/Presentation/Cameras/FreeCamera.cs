using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Input;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// A fly camera driven by raw mouse and keyboard, modelled on the viewer most level editors ship with.
/// <para>
/// The world here is Z-up. Hold the <b>right button</b> to look around and fly with WASD, E and Q
/// climbing and sinking; the scroll wheel then steps the cruise speed by a constant factor per notch.
/// Hold the <b>middle button</b> to pan in the view plane. Otherwise the wheel dollies along the view.
/// The arrow keys turn, Shift keeps the altitude, and Ctrl creeps.
/// </para>
/// </summary>
public sealed class FreeCamera
{
    /// <summary>World units per second at the default cruise speed.</summary>
    public const float DefaultSpeed = 12f;

    /// <summary>The slowest the cruise speed can get, however far the wheel is scrolled in.</summary>
    public const float MinimumSpeed = 0.5f;

    /// <summary>
    /// The fastest the cruise speed can get, however far out the wheel is scrolled.
    /// <para>
    /// The clamp guarantees the wheel can never push the speed to infinity.
    /// </para>
    /// </summary>
    public const float MaximumSpeed = 400f;

    /// <summary>
    /// How much <i>slower</i> the camera travels while Ctrl is held.
    /// <para>
    /// Precision rather than damping: the left hand stays on the movement keys, and the modifier only
    /// changes the rate. It multiplies the travel distance and nothing else, so the mouse look keeps
    /// its feel.
    /// </para>
    /// </summary>
    public const float CreepMultiplier = 0.2f;

    /// <summary>
    /// Speed change per notch of the wheel. A multiplier rather than a constant, so one notch is
    /// perceptibly the same step whether the camera is creeping over detail or crossing the map.
    /// </summary>
    public const float SpeedStep = 1.15f;

    /// <summary>How far one notch of the wheel moves the camera when not right-dragging - 20% of the cruise speed.</summary>
    public const float ZoomStep = 0.2f;

    /// <summary>How far the camera pans for one unit of mouse movement, as a multiple of <see cref="Speed"/>.</summary>
    public const float PanStep = 0.01f;

    /// <summary>Radians of look per pixel of drag. Screen space is inverted, so dragging up pitches the camera up.</summary>
    public const float MouseSensitivity = 0.0035f;

    /// <summary>Radians per second turned with the arrow keys. The keys reach the same axes the mouse does.</summary>
    public const float KeyTurnRate = 1.5f;

    /// <summary>
    /// Pitch at or past which the camera turns over.
    /// <para>
    /// Just shy of vertical: held at +/-90&#176; exactly, the forward vector degenerates to a
    /// pure world axis and the yaw no longer says which way is sideways.
    /// </para>
    /// </summary>
    public const float PitchLimit = 1.55f;

    /// <summary>
    /// The largest mouse or wheel delta a single frame is believed to have actually produced.
    /// <para>
    /// Anything bigger is a discontinuity, not a gesture - a big drag sent as one message, or
    /// <c>WM_MOUSEWHEEL</c>'s cumulative 120-per-notch total read as a per-frame count - and applying
    /// it would slam the yaw round or blink the camera across the scene. <b>Ignoring</b> it preserves
    /// the angle and position, which is what an immediate view change needs. Clamping instead would
    /// carry part of the old camera's velocity into the new view.
    /// </para>
    /// </summary>
    public const float MaximumFrameMotion = 400f;

    /// <summary>
    /// Yaw stays wrapped to (-pi, pi] and pitch stays within +/-PitchLimit, except straight after
    /// MoveTo, which stores the values unchanged.
    /// </summary>
    private float _yaw, _pitch;
    /// <summary>
    /// Carries last frame's capture state so that only the press edge counts as beginning a drag.
    /// </summary>
    private bool _wasCapturing;

    /// <summary>World units per second the camera travels at - the one number the wheel changes.</summary>
    public float Speed { get; set; } = DefaultSpeed;

    public FreeCamera(Vector3d position, float yaw = 0f, float pitch = 0f)
    {
        Position = position;
        // A non-finite yaw collapses to 0 instead of poisoning the camera.
        _yaw = Wrap(yaw);
        _pitch = Math.Clamp(pitch, -PitchLimit, PitchLimit);
    }

    public Vector3d Position { get; private set; }

    /// <summary>Whether the right or middle button is held - the camera owns the mouse, so selection stands down.</summary>
    public bool IsCapturingMouse { get; private set; }

    /// <summary>
    /// The settled view - what the scene renders between updates.
    /// <para>
    /// Every part of the camera lands here together - yaw, pitch, and position alike. The free
    /// camera has no shake or other tween at its tip to keep apart from that settled state.
    /// </para>
    /// </summary>
    public Camera3D Camera => new(Position, Camera3D.LookRotation(_yaw, _pitch));

    /// <summary>Horizontal angle in radians, wrapped to (-pi, pi].</summary>
    public float Yaw => _yaw;

    /// <summary>Vertical angle in radians, clamped to +/-<see cref="PitchLimit"/>. Positive looks up.</summary>
    public float Pitch => _pitch;

    /// <summary>
    /// Places the camera at a given position and orientation, discarding its own.
    /// <para>
    /// For entering a new camera - a cut, a rail, a viewer - which needs to land on that camera's view
    /// exactly rather than drift there from wherever this one was flying.
    /// </para>
    /// </summary>
    public void MoveTo(Vector3d position, float yaw, float pitch)
    {
        Position = position;
        // Unlike the constructor, no wrap or clamp happens here; the next Update wraps the yaw and
        // clamps the pitch only if mouse look or the arrow keys act on it.
        _yaw = yaw;
        _pitch = pitch;
    }

    /// <param name="input">The whole frame's input; only the mouse and keyboard halves are read.</param>
    /// <param name="seconds">Seconds since the previous update.</param>
    public void Update(InputState input, float seconds)
    {
        ArgumentNullException.ThrowIfNull(input);
        MouseState mouse = input.Mouse;
        KeyboardState keys = input.Keyboard;

        // Right drag looks around; middle drag pans.
        bool turning = mouse.IsDown(MouseButton.Right), panning = mouse.IsDown(MouseButton.Middle);
        bool capturing = turning || panning;
        // Only true on the frame a right or middle press begins, when neither button was held the
        // frame before.
        bool beginning = capturing && !_wasCapturing;
        _wasCapturing = capturing;
        IsCapturingMouse = capturing;

        // The first frame of a capture carries no motion, and implausibly large deltas are dropped.
        bool first = beginning;
        // The press frame's delta can include cursor travel from before the capture, so it is
        // discarded instead of applied.
        float deltaX = first ? 0f : Motion(mouse.DeltaX);
        float deltaY = first ? 0f : Motion(mouse.DeltaY);
        // The wheel has a much tighter limit of 10 notches, so a raw cumulative 120-per-notch
        // count is dropped rather than applied.
        float wheel = first ? 0f : Motion(mouse.WheelDelta, 10f);

        // Mouse-look while the right button is held.
        if (turning)
        {
            _yaw += deltaX * MouseSensitivity;
            // Subtracting is what inverts screen Y: a negative DeltaY, dragging up, raises the
            // pitch.
            _pitch = Math.Clamp(_pitch - deltaY * MouseSensitivity, -PitchLimit, PitchLimit);
        }

        // The arrow keys reach the same camera as the mouse.
        _yaw += Axis(keys, KeyCode.Right, KeyCode.Left) * seconds * KeyTurnRate;
        // The arrow keys turn whether or not a button is held, and scale by frame time rather than
        // by pixels.
        _pitch = Math.Clamp(_pitch + Axis(keys, KeyCode.Up, KeyCode.Down) * seconds * KeyTurnRate, -PitchLimit, PitchLimit);
        _yaw = Wrap(_yaw);
        if (turning && wheel != 0f)
        {
            // The wheel steps the cruise speed by a constant ratio per notch, and is then spent,
            // so it does not also dolly.
            Speed = Math.Clamp(Speed * MathF.Pow(SpeedStep, wheel), MinimumSpeed, MaximumSpeed);
            wheel = 0f;
        }

        // The view basis, laid out as the renderer's look rotation.
        Matrix3f look = Camera3D.LookRotation(_yaw, _pitch);
        // The rows are right, up and forward, and movement uses them directly as world-space axes.
        Vector3f right = look.Row1, up = look.Row2, dir = look.Row3;

        // Shift keeps the altitude; Ctrl creeps.
        bool holding = keys.IsDown(KeyCode.LeftShift) || keys.IsDown(KeyCode.RightShift);
        // Creep scales the step for every movement below, but not the mouse or key turn rates.
        bool walking = keys.IsDown(KeyCode.LeftControl) || keys.IsDown(KeyCode.RightControl);
        float step = Speed * seconds;
        if (walking) step *= CreepMultiplier;
        double dx = 0, dy = 0, dz = 0;
        if (turning)
        {
            // WASD flies while the right button is held, with E and Q climbing and sinking along world Z.
            float forward = Axis(keys, KeyCode.W, KeyCode.S);
            float strafe = Axis(keys, KeyCode.D, KeyCode.A);
            float stepUp = Axis(keys, KeyCode.E, KeyCode.Q);
            dx += (dir.X * forward + right.X * strafe) * step;
            dy += (dir.Y * forward + right.Y * strafe) * step;
            // E and Q add straight world Z, not the camera's up, so climbing keeps the same ground
            // track at any pitch.
            dz += (dir.Z * forward + right.Z * strafe + stepUp) * step;
        }

        if (panning)
        {
            // Panning scales with cruise speed and not with frame time: at speed 12, one pixel
            // pans 0.12 units.
            float pan = Speed * PanStep;
            // The right vector is negated so the scene follows the drag, as if the world were
            // being pulled.
            dx += (-right.X * deltaX + up.X * deltaY) * pan;
            dy += (-right.Y * deltaX + up.Y * deltaY) * pan;
            dz += (-right.Z * deltaX + up.Z * deltaY) * pan;
        }

        if (wheel != 0f)
        {
            // One notch dollies 20% of the cruise speed: at speed 12 that is 2.4 units per notch.
            float dolly = Speed * ZoomStep * wheel;
            dx += dir.X * dolly; dy += dir.Y * dolly; dz += dir.Z * dolly;
        }

        // Shift holds the altitude: the flight stays level.
        if (holding)
        {
            // The level hold is applied after every contribution, so it also flattens pans and
            // dollies, not just WASD.
            dz = 0;
        }

        // Position is only reassigned when there was motion; a still frame leaves it bit-for-bit
        // unchanged.
        if (dx == 0 && dy == 0 && dz == 0) return;
        Position = new(Position.X + dx, Position.Y + dy, Position.Z + dz);
    }

    /// <summary>+1/-1 for a positive/negative key pair, 0 when both or neither are held.</summary>
    private static float Axis(KeyboardState keys, KeyCode positive, KeyCode negative)
        => (keys.IsDown(positive) ? 1f : 0f) - (keys.IsDown(negative) ? 1f : 0f);

    /// <summary>
    /// A mouse delta unless it is implausibly large, which no hand makes this fast.
    /// <para>
    /// The failure mode it guards is immediate and violent: a view change lands while the button is
    /// still held, the next frame sees the displacement as motion, and the scene slews or blinks.
    /// </para>
    /// </summary>
    private static float Motion(float delta, float limit = MaximumFrameMotion)
        => float.IsFinite(delta) && Math.Abs(delta) <= limit ? delta : 0f;

    /// <summary>
    /// Wraps an angle into (-pi, pi]. Rejects non-finite input, which would otherwise return NaN: a
    /// live consumer cannot come back from a poisoned yaw, so the angle collapses to 0 instead.
    /// </summary>
    private static float Wrap(float radians)
    {
        if (!float.IsFinite(radians)) return 0f;
        float remainder = MathF.IEEERemainder(radians, 2f * MathF.PI);
        // A finite input can still give a non-finite remainder, so the result is checked a second
        // time.
        return float.IsFinite(remainder) ? remainder : 0f;
    }
}
