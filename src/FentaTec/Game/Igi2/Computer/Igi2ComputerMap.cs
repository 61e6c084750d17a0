/*
 * Drives the overhead map camera of the level computer: each Run applies any pending start
 * position, handles keyboard scrolling, mouse dragging, zooming and following, keeps the camera a
 * fixed height above the ground and inside the computer's limit, and updates the screen noise.
 * Enter must come before Run, since it sets the field of view for the current zoom level and arms
 * the one-time start position; Leave remembers the position for the next visit. Project maps a
 * world point to screen pixels and Ray does the reverse, and TraceFromPointer uses Ray to pick a
 * world point, a human to follow or a remote mine under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Tasks;

namespace FentaTec.Game.Igi2.Computer;

public sealed class Igi2ComputerMap
{
    /// <summary>
    /// Angles whose tangents become the field of view; index 0 is the widest view and 3 the
    /// narrowest, so ZoomLevel runs 0 to 3.
    /// </summary>
    public static IReadOnlyList<float> ZoomLevels { get; } =
        [0.785398f, 0.261799f, 0.109083f, 0.017453f];

    public const double Distance = 921600;
    public const double GroundReach = -1_843_200;
    public const double TraceReach = 4_096_000;
    public const float ScrollStep = 27_306.666f;
    public const float DragScale = 819_200f;
    public const int DoubleClickTicks = 13;
    public const float HeightFactor = 4_096f;

    private static readonly float Cos =
        (float)Math.Cos(-MathF.PI / 2f);

    public Vector3d Position { get; private set; }
    public Vector3d LastPosition { get; private set; }
    public Vector3d TargetPosition { get; private set; }
    public Vector3d LockPosition { get; private set; }
    public static Matrix3f Orientation { get; } = Matrix3f.FromRows(
        new Vector3f(1, 0, 0),
        new Vector3f(0, 1, 0),
        new Vector3f(0, 0, -1));
    public int ZoomLevel { get; set; }
    public float FieldOfView { get; private set; } = 1f;
    public IIgi2CameraTarget? Following { get; private set; }
    /// <summary>
    /// Run calls this on its first run after Enter, then clears it.
    /// </summary>
    public Func<IIgi2ComputerMapWorld, Vector3d?>? PositionTask { get; set; }
    public int PositionTaskId
    {
        set => PositionTask = world =>
            world?.Task(value)?.CameraTargetPosition;
    }
    public bool IsScrolling { get; private set; }

    private bool _isEntering;
    private int _zoomInClick;
    private int _zoomOutClick;
    private bool _isMouseLeft;
    private readonly ComputerMapNoise<X87Single> _noise = new();
    private float _traceX;
    private float _traceY;

    public float Noise => _noise.Level;
    public int NoiseTimer => _noise.Timer;

    /// <summary>
    /// Returns the camera position for looking at a point: the cosine of -π/2 is nearly zero, so
    /// the result is the point offset by +Distance along Z with Y almost unchanged.
    /// </summary>
    private static Vector3d Back(Vector3d at)
    {
        // The backward direction is straight upwards in world space.
        return new Vector3d(
            at.X + (0 * -Distance),
            ((X87Single)Cos * (X87Single)(-Distance)).Value + at.Y,
            ((X87Single)(-1f) * (X87Single)(-Distance)).Value + at.Z);
    }

    public void Enter(Igi2ComputerDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);
        _isEntering = true;
        // The field of view starts at the target value for the zoom level instead of easing toward
        // it as Trace does.
        FieldOfView = (float)Math.Tan(ZoomLevels[Math.Clamp(ZoomLevel, 0, 3)]);
        _noise.Reset();
        _zoomInClick = 0;
        _zoomOutClick = 0;
        Following = null;
        IsScrolling = false;
    }

    public void Leave()
    {
        LastPosition = Position;
        Following = null;
        IsScrolling = false;
    }

    public void Run(
        Igi2ComputerDisplay display,
        in Igi2ComputerInput input,
        IIgi2ComputerMapWorld? world,
        IgiRandom? random)
    {
        ArgumentNullException.ThrowIfNull(display);

        if (_isEntering)
        {
            _isEntering = false;
            if (PositionTask is not null)
            {
                SetFromTask(PositionTask(world!));
                PositionTask = null;
            }
        }
        _isMouseLeft = input.MouseLeft;

        Trace(display, input, world, random);
        // Snapping to Back of the ground hit keeps the camera at a constant height above the
        // terrain after every move.
        if (world?.GroundBelow(Position, GroundReach) is { } ground)
            Position = Back(ground);

        if (display.Computer.Limit is { } limit)
            Position = limit.Limit.Clamp<X87Single>(Position);

        // Without a random source the noise level falls by 1/30 each run and the timer counts down
        // while non-zero.
        if (random is not null) _noise.Run(random);
        else if (NoiseTimer != 0)
        {
            _noise.Timer--;
            _noise.Level = ((X87Single)Noise - (X87Single)(1f / 30f)).F;
        }
        else _noise.Level = ((X87Single)Noise - (X87Single)(1f / 30f)).F;

        // While dragging, the pointer is held on the screen position of the locked world point, so
        // it stays on the same spot of the map.
        if (display.IsPointerLocked &&
            Project(LockPosition, display.Width, display.Height) is (var x, var y))
            display.HoldPointer(x, y);
    }

    public (float X, float Y)? Project(
        Vector3d at, float width, float height)
    {
        double dx = at.X - Position.X;
        double dy = at.Y - Position.Y;
        double dz = Position.Z - at.Z;
        // Points level with or above the camera, or a non-positive field of view, have no
        // projection; both axes scale by half the width, so a point straight below the camera
        // lands at (width/2, height/2).
        if (dz <= 0 || FieldOfView <= 0) return null;
        return (
            (float)(dx / dz / FieldOfView * width * 0.5 + width * 0.5),
            (float)(-dy / dz / FieldOfView * width * 0.5 + height * 0.5));
    }

    private void SetFromTask(Vector3d? at)
    {
        // Both callers have PositionTask set, so a found task position always wins; with none, the
        // view returns above LastPosition.
        if (at is { } target &&
            (LastPosition == default || PositionTask is not null))
            Position = Back(target);
        else
            Position = Back(LastPosition);
    }

    private static bool InsideLimit(Igi2DefineComputerLimitTask? limit, Vector3d at) =>
        limit is null || limit.Limit.Contains<X87Single>(at);

    private void PlayZoomSound(Igi2ComputerDisplay display, IgiRandom? random)
    {
        if (random is not null) _noise.Flare(random);
        display.PlaySound?.Invoke("mapcomp_03");
    }

    private void Trace(
        Igi2ComputerDisplay display,
        in Igi2ComputerInput input,
        IIgi2ComputerMapWorld? world,
        IgiRandom? random)
    {
        bool scrolling = false;
        bool tracedPointer = false;
        bool centred = false;
        bool zoomIn = false;
        bool zoomOut = false;

        float moveX = 0, moveY = 0;
        if (input.Control)
        {
            // Up and Down together, or Left and Right together, cancel to zero because the second
            // assignment subtracts or adds.
            if (input.Up) { Following = null; moveY = ScrollStep; scrolling = true; }
            if (input.Down) { Following = null; scrolling = true; moveY -= ScrollStep; }
            if (input.Left) { Following = null; moveX = -ScrollStep; scrolling = true; }
            if (input.Right) { Following = null; scrolling = true; moveX += ScrollStep; }
        }

        // The step scales with the field of view to the power 0.7, so scrolling slows when zoomed
        // in: at a field of view of 1 a step moves 27,306.666 units.
        float distance = (float)Math.Pow(FieldOfView, 0.7f);
        Position = new Vector3d(
            Position.X + ((X87Single)moveX * (X87Single)distance).Value,
            Position.Y + ((X87Single)moveY * (X87Single)distance).F,
            Position.Z + ((X87Single)distance * (X87Single)0d).F);

        if (!input.MouseLeft || display.Items.Active is not null)
            display.IsPointerLocked = false;
        else
        {
            scrolling = true;
            if (!display.IsPointerLocked)
            {
                display.IsPointerLocked = true;
                _traceX = display.PointerX;
                _traceY = display.PointerY;
                tracedPointer = true;
            }

            float dragX = ((X87Single)(-display.MouseSpeedX) * (X87Single)DragScale).F;
            float dragY = ((X87Single)display.MouseSpeedY * (X87Single)DragScale).F;
            float drag = (float)Math.Pow(FieldOfView, 0.7f);
            Position = new Vector3d(
                Position.X + ((X87Single)dragX * (X87Single)drag).Value,
                Position.Y + ((X87Single)dragY * (X87Single)drag).F,
                Position.Z + ((X87Single)drag * (X87Single)0d).F);
            Following = null;
        }

        if ((display.EdgeButtons & Igi2ComputerButtons.Select) != 0 &&
            display.Items.Active is null)
        {
            // A second Select press within DoubleClickTicks runs zooms in; the first only arms the
            // counter, which is counted down near the end of Trace.
            if (_zoomInClick != 0) { zoomIn = true; _zoomInClick = 0; }
            else _zoomInClick = DoubleClickTicks;
        }
        if (input.WheelUp) zoomIn = true;
        if ((display.EdgeButtons & Igi2ComputerButtons.Back) != 0 &&
            display.Items.Active is null)
        {
            if (_zoomOutClick != 0) { zoomOut = true; _zoomOutClick = 0; }
            else _zoomOutClick = DoubleClickTicks;
        }
        if (input.WheelDown) zoomOut = true;

        if (input.Home && PositionTask is not null)
        {
            LastPosition = default;
            SetFromTask(PositionTask(world!));
        }

        if (Following is { } camera) TargetPosition = camera.CameraTargetPosition;
        if (TargetPosition != default)
        {
            double dx = TargetPosition.X - Position.X;
            double dy = TargetPosition.Y - Position.Y;
            // Moves a third of the remaining distance each run until both axes are within about
            // 409.6 units, then clears the target; a gap of 3000 in X closes by 1000, then by
            // about 667.
            if (Math.Abs(dx) > HeightFactor * 0.1f ||
                Math.Abs(dy) > HeightFactor * 0.1f)
            {
                Position = new Vector3d(
                    dx * 0.33333334f + Position.X,
                    dy * (1f / 3f) + Position.Y,
                    Position.Z);
            }
            else
                TargetPosition = default;
        }

        if (zoomIn)
        {
            _traceX = display.PointerX;
            _traceY = display.PointerY;
            tracedPointer = true;
            centred = true;
            display.CentrePointer();
            if (ZoomLevel < 3) { ZoomLevel++; PlayZoomSound(display, random); }
        }

        if (zoomOut && ZoomLevel != 0)
        {
            ZoomLevel--;
            PlayZoomSound(display, random);
            display.CentrePointer();
        }

        // Eases a third of the way toward the zoom level's tangent each run.
        float goalFieldOfView = (((X87Single)(float)Math.Tan(ZoomLevels[ZoomLevel]) -
                (X87Single)FieldOfView) * (X87Single)(1f / 3f) + (X87Single)FieldOfView).F;
        if (goalFieldOfView != FieldOfView) FieldOfView = goalFieldOfView;

        if (_zoomInClick > 0) _zoomInClick--;
        if (_zoomOutClick > 0) _zoomOutClick--;

        if (tracedPointer && world is not null)
            TraceFromPointer(display, world, centred);
        if (scrolling && !IsScrolling) display.PlaySound?.Invoke("mapcomp_04");
        IsScrolling = scrolling;
    }

    private void TraceFromPointer(
        Igi2ComputerDisplay display, IIgi2ComputerMapWorld world, bool centre)
    {
        float width = display.Width, height = display.Height;
        if (_traceX < 0 || _traceY < 0 ||
            _traceX >= width || _traceY >= height)
            return;

        var ray = Ray(_traceX, _traceY, width, height, FieldOfView);
        var at = new Vector3d(
            Position.X + ray.X * TraceReach,
            Position.Y + ray.Y * TraceReach,
            Position.Z + ray.Z * TraceReach);
        var (point, hit, hitCamera) = world.Trace(Position, at);
        LockPosition = point;

        // The pick radius is 4096 times the square root of the field of view, so it shrinks when
        // zoomed in; the first human within it is chosen.
        double distanceSquared = FieldOfView * (4096 * 4096d);
        IIgi2CameraTarget? human = null;
        bool pointsAtHuman = false;
        foreach (var (position, camera) in world.Humans)
        {
            double hx = position.X - point.X;
            double hy = position.Y - point.Y;
            double hz = position.Z - point.Z;
            if (hz * hz + hy * hy + hx * hx < distanceSquared)
            {
                human = camera;
                pointsAtHuman = true;
                break;
            }
        }

        bool detonatePointer = _isMouseLeft &&
                               world.DetonateRemoteMine(point, distanceSquared);

        // A trace without a hit also drops any followed target, after a possible mine detonation.
        if (!hit) { Following = null; return; }

        // A detonation click never recentres the map, and a point outside the limit is not used as
        // a target.
        if (!detonatePointer && centre &&
            InsideLimit(display.Computer.Limit, point))
            TargetPosition = point;
        if (pointsAtHuman && centre) Following = human;
        else Following = hitCamera;
    }

    public static Vector3d Ray(
        float x, float y, float width, float height, float fieldOfView)
    {
        // Inverse of Project: both axes divide by width, and the screen centre gives the
        // straight-down ray (0, 0, -1).
        double dx = ((double)(x + x) - width) * fieldOfView / width;
        double dy = ((double)(y + y) - height) * fieldOfView / width;
        double dz = -1;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return new Vector3d(dx / length, -dy / length, dz / length);
    }
}
