using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>A door set in the map at a real position, and the live <see cref="IAiDoor"/>.</summary>
/// <remarks>
/// Positions are kept in whole units (4096 to the metre) and accumulate in double precision; the
/// orientation and the sums building it go through <see cref="X87"/> so they round as the original did.
/// <see cref="Place"/> moves the door along its stop vector by the slide, and <see cref="Swing"/> turns
/// its base orientation about Z by the angle; the two are kept separate. Doors hung off this one keep
/// a local transform and follow it through <see cref="MoveChildren"/>.
/// </remarks>
public sealed record PlacedDoor(
    GameTask Task,
    Vector3d Position,
    Matrix3f Orientation,
    float StopX,
    float StopY,
    float StopZ,
    DoorState State,
    string OpenSound = "",
    string CloseSound = "",
    string MoveSound = "") : IAiDoor
{
    double[] _start = new double[3];
    float[] _base = new float[9];
    double[] _pose = new double[3];
    float[] _m = new float[9];
    double[] _previousPose = new double[3];
    float[] _previousM = new float[9];
    double[] _local = new double[3];
    float[] _localM = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
    List<PlacedDoor> _children = [];
    bool _placed;
    bool _hasPrevious;
    float _poseSlide, _poseAngle;

    Vector3d IAiDoor.DoorPosition => Position;
    int IAiDoor.UseState => State.UseState;
    void IAiDoor.OpenForSoldier() => State.CommandOpen();

    /// <summary>Conditions attached to the door.</summary>
    public Action? Conditions { get; set; }
    /// <summary>Whether the door's sound is playing.</summary>
    public bool IsSounding { get; set; }

    /// <summary>
    /// Doors compare by reference, so two doors whose members all line up still stay distinct.
    /// </summary>
    public bool Equals(PlacedDoor? other) => ReferenceEquals(this, other);
    /// <summary>
    /// The hash follows the reference equality above, so equal-looking doors still land in separate
    /// buckets.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    PlacedDoor? _parent;
    /// <summary>The door this one is hung off, if any.</summary>
    public PlacedDoor? Parent => _parent;
    /// <summary>
    /// Reading the pose syncs first, so it always reflects the state's current slide and angle.
    /// </summary>
    public Vector3d PoseUnits { get { Sync(); return new Vector3d(_pose[0], _pose[1], _pose[2]); } }
    public Matrix3f PoseOrientation { get { Sync(); return RetailOrientation.ToMatrix(_m); } }

    /// <summary>Where the door stands when shut, in metres.</summary>
    public Vector3d ClosedPosition
        => new Vector3d(Position.X / 4096d, Position.Y / 4096d, Position.Z / 4096d);

    /// <summary>
    /// How wide the doorway is, half each side of it, in metres.
    /// </summary>
    public double DoorwayHalfWidth { get; set; } = 1.0;

    /// <summary>
    /// The doorway's segment: from <see cref="ClosedPosition"/> along the orientation's column 1,
    /// <see cref="DoorwayHalfWidth"/> each side of it.
    /// </summary>
    public (Vector3d Left, Vector3d Right) DoorwaySegment
    {
        get
        {
            Vector3d axis = new(Orientation.Column1.X, Orientation.Column1.Y, Orientation.Column1.Z);
            double length = axis.Length;
            // A zero column leaves the axis at zero, so the segment collapses to the closed
            // position.
            if (length > 0) axis /= length;
            Vector3d centre = ClosedPosition;
            Vector3d reach = axis * DoorwayHalfWidth;
            return (centre - reach, centre + reach);
        }
    }

    /// <summary>
    /// Whole units are divided by 4096, so 8192 units draw at 2 metres.
    /// </summary>
    public Vector3d DrawPosition { get { Sync(); return Metres(_pose); } }
    public Matrix3f DrawOrientation { get { Sync(); return RetailOrientation.ToMatrix(_m); } }

    /// <summary>
    /// Where the door is drawn for a frame <paramref name="tickFraction"/> of the way through a
    /// simulation tick.
    /// </summary>
    /// <remarks>
    /// The position is blended from the previous pose (or, before one was kept, from the slide's previous
    /// fraction) to the current one, and the angle is blended only when it changed. Without smoothing, or
    /// at the tick's end, this is <see cref="DrawPosition"/> and <see cref="DrawOrientation"/>.
    /// </remarks>
    public (Vector3d Position, Matrix3f Orientation) PresentedPose(float tickFraction, bool smooth)
    {
        // Without smoothing the blend is 1, so the tick's own pose is shown.
        float blend = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f;
        if (blend >= 1f)
            return (DrawPosition, DrawOrientation);
        Sync();
        Vector3d position = Metres(_pose);
        Vector3d before = _hasPrevious
            ? Metres(_previousPose)
            : position + (SlideOffset(State.PreviousSlideFraction) - SlideOffset(State.SlideFraction));
        Vector3d presented = before + (position - before) * blend;
        // An unchanged angle reuses the exact composed orientation, which avoids rebuilding it in
        // plain floats and changing its rounding.
        if (State.PreviousAngleDegrees == State.AngleDegrees)
            return (presented, DrawOrientation);
        float angle = State.PreviousAngleDegrees + (State.AngleDegrees - State.PreviousAngleDegrees) * blend;
        // The blended angle is composed in ordinary float arithmetic, not through X87, so
        // in-between frames may round differently from the tick poses.
        return (presented, RetailOrientation.ToMatrix(_base) * Matrix3f.RotationZ(angle * DegreesToRadians));
    }

    /// <summary>
    /// Places the door at its start, hangs it off <paramref name="parent"/> and keeps its local transform.
    /// </summary>
    /// <param name="baseOrientation">The orientation's rows.</param>
    /// <param name="parent">The door this one hangs off, if any.</param>
    public void Initialise(float[] baseOrientation, PlacedDoor? parent)
    {
        PlaceAtStart(baseOrientation);
        _parent = parent;
        parent?._children.Add(this);
        Capture();
        // Seeding the previous pose here means smoothing before the first KeepPrevious blends from
        // where the door started, not from the origin.
        Array.Copy(_pose, _previousPose, 3);
        Array.Copy(_m, _previousM, 9);
    }

    /// <summary>
    /// Remembers the door as it stands, for <see cref="PresentedPose" />'s smoothing; called at the
    /// tick's start, before anything has moved this tick.
    /// </summary>
    public void KeepPrevious()
    {
        // Syncing first keeps a pose that already holds any state change made before the tick
        // began.
        Sync();
        Array.Copy(_pose, _previousPose, 3);
        Array.Copy(_m, _previousM, 9);
        _hasPrevious = true;
    }

    /// <summary>
    /// Places the door on first use, then re-places or re-swings it whenever the state's slide or
    /// angle has changed.
    /// </summary>
    public void Sync()
    {
        // The first call builds the base orientation from the record's Orientation, so a door that
        // was never initialised still places itself before it is read.
        if (!_placed)
        {
            float[] b = { Orientation.M11, Orientation.M12, Orientation.M13,
                          Orientation.M21, Orientation.M22, Orientation.M23,
                          Orientation.M31, Orientation.M32, Orientation.M33 };
            PlaceAtStart(b);
        }
        // Place and Swing are re-run only when the state's slide or angle differs from the one
        // last applied, so an unchanged door costs two comparisons.
        if (State.SlideFraction != _poseSlide) Place();
        if (State.AngleDegrees != _poseAngle) Swing();
    }

    void PlaceAtStart(float[] baseOrientation)
    {
        _placed = true;
        _start[0] = Position.X; _start[1] = Position.Y; _start[2] = Position.Z;
        Array.Copy(baseOrientation, _base, 9);
        Place();
        // The orientation starts as the base and the recorded angle is set to 0, so Swing runs
        // only when the state already holds a turn.
        Array.Copy(_base, _m, 9);
        _poseAngle = 0;
        if (State.AngleDegrees != 0) Swing();
    }

    /// <summary>Where the door's corner runs to with the slide at <paramref name="slide"/> of its travel.</summary>
    Vector3d SlideOffset(float slide)
    {
        double sx = StopX * slide, sy = StopY * slide;
        float[] b = _base;
        return new Vector3d(b[1] * sy + b[0] * sx, b[4] * sy + b[3] * sx, b[7] * sy + b[6] * sx);
    }

    /// <summary>
    /// Re-composes the orientation from the live <see cref="DoorState" />'s angle, turning the base
    /// orientation about Z, without moving the position the way <see cref="Place" /> does.
    /// </summary>
    public void Swing()
    {
        _poseAngle = State.AngleDegrees;
        // The angle in radians is rounded to single before the Euler rotation about Z is built and
        // composed with the base orientation.
        float radians = ((X87)State.AngleDegrees * DegreesToRadians).F;
        float[] e = RetailOrientation.Euler(0, 0, radians);
        float[] b = _base;
        for (int i = 0; i < 3; i++)
        {
            float m1 = b[3 * i], m2 = b[3 * i + 1], m3 = b[3 * i + 2];
            _m[3 * i] = ((X87)e[0] * m1 + (X87)e[6] * m3 + (X87)e[3] * m2).F;
            _m[3 * i + 1] = ((X87)e[1] * m1 + (X87)e[7] * m3 + (X87)e[4] * m2).F;
            _m[3 * i + 2] = ((X87)e[2] * m1 + (X87)e[8] * m3 + (X87)e[5] * m2).F;
        }
    }

    /// <summary>
    /// Moves the door along its stop vector by the live slide fraction, in whole units, added to the
    /// start position in double precision.
    /// </summary>
    public void Place()
    {
        float slide = State.SlideFraction;
        _poseSlide = slide;
        // The stop vector is in metres and scaled by 4096 to whole units, so a StopX of 1.5 at
        // half slide gives 0.75 metres, 3072 units.
        X87 ox = (X87)StopX * slide * 4096d;
        X87 oy = (X87)StopY * slide * 4096d;
        float[] b = _base;
        // Only rows 0, 1 and 3 of the base orientation's first two columns are used, so the stop
        // vector has no Z part in the door's own frame.
        double oz = ((X87)b[7] * oy + (X87)b[6] * ox).Value;
        _pose[0] = X87.Add(((X87)b[1] * oy + (X87)b[0] * ox).Value, _start[0]);
        _pose[1] = X87.Add(((X87)b[4] * oy + (X87)b[3] * ox).Value, _start[1]);
        _pose[2] = X87.Add(oz, _start[2]);
    }

    /// <summary>Keeps the local transform that carries the door's pose into its parent's.</summary>
    public void Capture()
    {
        // A door with no parent keeps its identity local transform and zero offset.
        if (_parent is not PlacedDoor p) return;
        double[] pp = p._pose;
        float[] pm = p._m;
        double x = X87.Add(_start[0], -pp[0]), y = X87.Add(_start[1], -pp[1]), z = X87.Add(_start[2], -pp[2]);
        // The parent's rows are applied transposed, so the offset lands in the parent's local
        // frame; Follow applies them untransposed to carry it back out.
        _local[0] = ((X87)pm[0] * x + (X87)pm[3] * y + (X87)pm[6] * z).Value;
        _local[1] = ((X87)pm[1] * x + (X87)pm[7] * z + (X87)pm[4] * y).Value;
        _local[2] = ((X87)pm[2] * x + (X87)pm[8] * z + (X87)pm[5] * y).Value;
        float m1 = pm[0], m2 = pm[3], m3 = pm[6], m4 = pm[1], m5 = pm[4], m6 = pm[7], m7 = pm[2], m8 = pm[5], m9 = pm[8];
        float[] b = _base, o = _localM;
        o[0] = ((X87)m4 * b[1] + (X87)b[0] * m1 + (X87)b[2] * m7).F;
        o[1] = ((X87)m5 * b[1] + (X87)b[0] * m2 + (X87)m8 * b[2]).F;
        o[2] = ((X87)m6 * b[1] + (X87)m3 * b[0] + (X87)m9 * b[2]).F;
        o[3] = ((X87)m1 * b[3] + (X87)b[5] * m7 + (X87)m4 * b[4]).F;
        o[4] = ((X87)b[3] * m2 + (X87)m8 * b[5] + (X87)m5 * b[4]).F;
        o[5] = ((X87)m3 * b[3] + (X87)m9 * b[5] + (X87)m6 * b[4]).F;
        o[6] = ((X87)m4 * b[7] + (X87)m7 * b[8] + (X87)m1 * b[6]).F;
        o[7] = ((X87)m8 * b[8] + (X87)m5 * b[7] + (X87)b[6] * m2).F;
        o[8] = ((X87)m9 * b[8] + (X87)m6 * b[7] + (X87)m3 * b[6]).F;
    }

    /// <summary>
    /// Puts the doors hung off this one where they hang, in their list order.
    /// </summary>
    public void MoveChildren()
    {
        // Children follow this door's current pose, so call this after the door has been synced or
        // moved.
        foreach (PlacedDoor child in _children)
            child.Follow(_pose, _m);
    }

    /// <summary>
    /// Re-places the door in its parent's transform and lets its own doors follow it on.
    /// </summary>
    void Follow(double[] pp, float[] p)
    {
        double[] l = _local;
        _start[0] = X87.Add(pp[0], ((X87)p[2] * l[2] + (X87)p[1] * l[1] + (X87)p[0] * l[0]).Value);
        _start[1] = X87.Add(pp[1], ((X87)p[5] * l[2] + (X87)p[4] * l[1] + (X87)p[3] * l[0]).Value);
        _start[2] = X87.Add(pp[2], ((X87)p[8] * l[2] + (X87)p[7] * l[1] + (X87)p[6] * l[0]).Value);
        float[] lm = _localM;
        Array.Copy(new float[]
        {
            ((X87)p[2] * lm[6] + (X87)p[1] * lm[3] + (X87)lm[0] * p[0]).F,
            ((X87)p[2] * lm[7] + (X87)p[1] * lm[4] + (X87)lm[1] * p[0]).F,
            ((X87)p[2] * lm[8] + (X87)p[1] * lm[5] + (X87)lm[2] * p[0]).F,
            ((X87)p[4] * lm[3] + (X87)lm[6] * p[5] + (X87)lm[0] * p[3]).F,
            ((X87)p[4] * lm[4] + (X87)lm[7] * p[5] + (X87)lm[1] * p[3]).F,
            ((X87)p[4] * lm[5] + (X87)lm[8] * p[5] + (X87)lm[2] * p[3]).F,
            ((X87)p[7] * lm[3] + (X87)lm[6] * p[8] + (X87)lm[0] * p[6]).F,
            ((X87)p[7] * lm[4] + (X87)lm[7] * p[8] + (X87)lm[1] * p[6]).F,
            ((X87)p[7] * lm[5] + (X87)lm[8] * p[8] + (X87)lm[2] * p[6]).F,
        }, _base, 9);
        // Place runs before the base is orthonormalised, so the slide uses the composed base as it
        // came out of the product.
        Place();

        // The composed base is orthonormalised so rounding drift from repeated parent products
        // does not build up in the orientation.
        Orthonormalise(_base);
        Array.Copy(_base, _m, 9);
        _poseAngle = 0;
        if (State.AngleDegrees != 0) Swing();
        // Following recurses, so a whole chain of hung doors moves in one call, each after its
        // parent.
        MoveChildren();
    }

    /// <summary>Normalises the first row and rebuilds the other two from cross products, normalised.</summary>
    static void Orthonormalise(float[] v)
    {
        float[] t = new float[9];
        t[0] = v[0]; t[1] = v[1]; t[2] = v[2];
        // A zero first row is left at zero rather than divided by a zero length.
        if (v[0] != 0 || v[1] != 0 || v[2] != 0)
        {
            X87 q = 1d / X87.Sqrt((X87)v[0] * v[0] + (X87)v[1] * v[1] + (X87)v[2] * v[2]);
            t[0] = ((X87)v[0] * q).F; t[1] = ((X87)t[1] * q).F; t[2] = ((X87)t[2] * q).F;
        }
        // The second row is rebuilt as the cross product of the first and third rows as given, and
        // the third from the normalised first and that second.
        float a = ((X87)v[2] * v[7] - (X87)v[1] * v[8]).F;
        float b = (-((X87)v[2] * v[6] - (X87)v[0] * v[8])).F;
        float c = ((X87)v[1] * v[6] - (X87)v[0] * v[7]).F;
        float d = ((X87)c * t[1] - (X87)b * t[2]).F;
        float e = (-((X87)c * t[0] - (X87)a * t[2])).F;
        float f = ((X87)b * t[0] - (X87)a * t[1]).F;
        t[3] = a; t[4] = b; t[5] = c;
        t[6] = d; t[7] = e; t[8] = f;
        // Each row is normalised only when it is non-zero, so a degenerate input leaves zero rows
        // in place of a division by zero.
        if (a != 0 || b != 0 || c != 0)
        {
            X87 q = 1d / X87.Sqrt((X87)a * a + (X87)c * c + (X87)b * b);
            t[3] = ((X87)a * q).F; t[4] = ((X87)t[4] * q).F; t[5] = ((X87)t[5] * q).F;
        }
        if (d != 0 || e != 0 || f != 0)
        {
            X87 q = 1d / X87.Sqrt((X87)d * d + (X87)e * e + (X87)f * f);
            t[6] = ((X87)d * q).F; t[7] = ((X87)t[7] * q).F; t[8] = ((X87)t[8] * q).F;
        }
        Array.Copy(t, v, 9);
    }

    static Vector3d Metres(double[] units) => new(units[0] / 4096.0, units[1] / 4096.0, units[2] / 4096.0);
    static readonly float DegreesToRadians = (float)(Math.PI / 180d);
}
