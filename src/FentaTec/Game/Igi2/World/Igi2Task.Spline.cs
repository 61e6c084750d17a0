/*
 * Turns a spline task tree into path geometry and decorative segment placements, and defines the
 * two serialized task types that make up that tree. Read gathers the waypoint children that carry
 * a position, optionally replaces their orientations with ones derived from neighbouring positions
 * via Facing, then builds one sweep per consecutive waypoint pair. The task classes load their
 * script parameters from a sequential reader and expose them by name through TryGetScriptValue.
 * Read consumes those values, so renaming a parameter or changing a value's type in a task class
 * silently changes what Read sees.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Reads reusable IGI2 spline geometry and its serialized runtime placement.
/// </summary>
public static class Igi2SplineObject
{
    /// <summary>
    /// The serialized parent task type.
    /// </summary>
    public const string SplineType = "SplineObj";

    /// <summary>
    /// The serialized waypoint child type.
    /// </summary>
    public const string WaypointType = "SplineObjWaypoint";

    /// <summary>
    /// The serialized waypoint segment child type.
    /// </summary>
    public const string SegmentType = "SplineObjSegment";

    /// <summary>
    /// The serialized segment model parameter name.
    /// </summary>
    public const string SegmentModelParameter = "Segment Model";

    /// <summary>
    /// Reads spline geometry and its decorative segment placements.
    /// </summary>
    /// <param name="spline">The task tree rooted at <c>SplineObj</c>.</param>
    /// <returns>Path geometry and segment placements.</returns>
    public static Igi2SplineRun Read(GameTask spline)
    {
        // Children are matched by exact, case-sensitive type name, and a waypoint is kept only
        // when TryRead succeeds, which requires a Vector3d position.
        ArgumentNullException.ThrowIfNull(spline);

        // Order follows the children, so the path runs through the waypoints in task-tree order.
        var waypoints = new List<Waypoint>();
        foreach (GameTask child in spline.Children)
        {
            if (string.Equals(child.Type.Name, WaypointType, StringComparison.Ordinal)
                && Waypoint.TryRead(child, out Waypoint waypoint))
            {
                waypoints.Add(waypoint);
            }
        }

        // A path needs at least one pair of waypoints, so zero or one usable waypoint yields an
        // empty path that still carries the spline id, with no placements.
        if (waypoints.Count < 2)
        {
            return new Igi2SplineRun(new Igi2SplinePath(spline.Id, []), []);
        }

        bool linear = Flag(spline, "Linear Segments");
        bool automaticOrientation = Flag(spline, "Automatic Orientation");
        // Falls back to 20 when the parameter is missing or is not an int, matching the task
        // class's property default.
        int matricesPerSegment = Number(spline, "Number of Matrices / Segment", 20);
        // With linear segments the orientations built from each waypoint's Euler angles are kept
        // as they are; otherwise each is either kept or replaced by the neighbour-based facing.
        if (!linear)
        {
            // Orientations go into a side array first and are written back in a second pass.
            var cache = new Matrix3f[waypoints.Count];
            for (int index = 0; index < waypoints.Count; ++index)
            {
                // The first and last waypoints pass null for their missing neighbour, so their
                // facing depends on only one adjacent position.
                cache[index] = automaticOrientation || waypoints[index].Automatic
                    ? Facing(
                        index > 0 ? waypoints[index - 1].Position : null,
                        waypoints[index].Position,
                        index + 1 < waypoints.Count ? waypoints[index + 1].Position : null)
                    : waypoints[index].Orientation;
            }

            for (int index = 0; index < waypoints.Count; ++index)
            {
                // Waypoint is a readonly record struct and the list indexer returns a copy, so the
                // updated value has to be assigned back into the list.
                waypoints[index] = waypoints[index] with { Orientation = cache[index] };
            }
        }

        var placements = new List<Igi2Placement>();
        // N waypoints give N - 1 sweeps; sweep k joins waypoint k to waypoint k + 1.
        var sweeps = new Igi2SplineSweep[waypoints.Count - 1];
        for (int ending = 1; ending < waypoints.Count; ++ending)
        {
            Waypoint stop = waypoints[ending];
            Waypoint outgoing = waypoints[ending - 1];
            // The ending waypoint of each pair supplies the segment settings: with NumAreas 20 and
            // 8 matrices per segment the sweep gets 8, and Align or the spline-wide linear flag
            // makes it straight.
            var sweep = Igi2SplineSweep.Create(
                outgoing.Position,
                stop.Position,
                outgoing.Orientation,
                stop.Orientation,
                Math.Min(stop.Areas, matricesPerSegment),
                linear || stop.Straight,
                stop.Flipped);
            sweeps[ending - 1] = sweep;

            // Because segment settings come from the ending waypoint, the first waypoint's Segment
            // Model is never placed; an empty model means no placement for that segment.
            if (stop.Model.Length != 0)
            {
                // The decoration sits at the sweep's midpoint with identity rotation and a zero
                // vector in both Vector3f slots, and the sweep itself is passed along.
                placements.Add(new Igi2Placement(
                    stop.Id,
                    SegmentType,
                    stop.Model,
                    sweep.Midpoint,
                    Vector3f.Zero,
                    stop.RenderGroup,
                    0,
                    string.Empty,
                    Vector3f.Zero,
                    Matrix3f.Identity,
                    sweep,
                    string.Empty,
                    string.Empty,
                    null));
            }
        }

        return new Igi2SplineRun(new Igi2SplinePath(spline.Id, sweeps), placements);
    }

    /// <summary>
    /// Computes the bisector orientation used by automatic waypoint orientation.
    /// </summary>
    public static Matrix3f Facing(
        Vector3d? previous,
        Vector3d position,
        Vector3d? next)
    {
        // Forward is the sum of the incoming and outgoing offsets, which equals next minus
        // previous when both exist; for previous (0,0,0), position (1,0,0) and next (2,0,0) it
        // becomes (2,0,0).
        Vector3f forward = default;
        if (previous.HasValue)
        {
            // Offsets are taken in double precision and only then narrowed to float.
            Vector3d value = previous.GetValueOrDefault();
            forward = new Vector3f(
                (float)(position.X - value.X),
                (float)(position.Y - value.Y),
                (float)(position.Z - value.Z));
        }

        if (next.HasValue)
        {
            Vector3d value = next.GetValueOrDefault();
            forward = new Vector3f(
                forward.X + (float)(value.X - position.X),
                forward.Y + (float)(value.Y - position.Y),
                forward.Z + (float)(value.Z - position.Z));
        }

        // Coincident or missing neighbours leave a zero vector, so the X axis stands in to keep
        // the cross products below from collapsing.
        if (forward.X == 0 && forward.Y == 0 && forward.Z == 0)
        {
            forward = new Vector3f(1, 0, 0);
        }

        // (Y, -X, 0) is horizontal and perpendicular to forward; for forward (2,0,0) it is
        // (0,-2,0) before normalizing. When forward is purely vertical that vector would be zero,
        // so (0,1,0) is used instead.
        Vector3f previousUp = forward.X != 0 || forward.Y != 0
            ? new Vector3f(forward.Y, -forward.X, 0).NormalizedOrSelf()
            : new Vector3f(0, 1, 0);

        Vector3f right = forward.NormalizedOrSelf();
        // Crossing twice with forward removes any part of the helper vector along forward.
        Vector3f up = Vector3f.Cross(
            Vector3f.Cross(previousUp, forward),
            forward).NormalizedOrSelf();
        // The third axis is derived from right and up.
        Vector3f nextUp = Vector3f.Cross(right, up).NormalizedOrSelf();

        // Each of right, up and nextUp supplies one column of the argument layout: the X
        // components fill the first argument row, the Y components the second and the Z components
        // the third.
        return new Matrix3f(
            right.X, up.X, nextUp.X,
            right.Y, up.Y, nextUp.Y,
            right.Z, up.Z, nextUp.Z);
    }

    /// <summary>
    /// True only when the value exists, is a bool and is true; a missing value or one of another
    /// type reads as false.
    /// </summary>
    private static bool Flag(GameTask task, string name)
        => task.TryGetScriptValue(name, out object? value) && value is bool state && state;

    /// <summary>
    /// Any missing value or non-int value gives the fallback, so an int stored under another
    /// numeric type would be ignored.
    /// </summary>
    private static int Number(GameTask task, string name, int fallback) =>
        task.TryGetScriptValue(name, out object? value) && value is int number
            ? number
            : fallback;

    private readonly record struct Waypoint(
        int Id,
        Vector3d Position,
        Matrix3f Orientation,
        string Model,
        int Areas,
        int RenderGroup,
        bool Straight,
        bool Flipped,
        bool Automatic)
    {
        /// <summary>
        /// Fails only when Position is missing or is not a Vector3d; every other field has a
        /// default.
        /// </summary>
        public static bool TryRead(GameTask task, out Waypoint waypoint)
        {
            waypoint = default;
            if (!task.TryGetScriptValue("Position", out object? positionValue)
                || positionValue is not Vector3d position)
            {
                return false;
            }

            // Missing or non-Vector3f angles become zero before the Euler conversion.
            Vector3f angles = task.TryGetScriptValue("Orientation", out object? angleValue)
                && angleValue is Vector3f value
                    ? value
                    : Vector3f.Zero;
            // Blank or whitespace-only model names become empty, which Read treats as no segment
            // decoration.
            string model = task.TryGetScriptValue(
                    SegmentModelParameter,
                    out object? modelValue)
                && modelValue is string parsed
                && !string.IsNullOrWhiteSpace(parsed)
                    ? parsed
                    : string.Empty;

            // NumAreas defaults to 20 and RenderGroup to 0 when absent; Align becomes Straight and
            // Flip becomes Flipped.
            waypoint = new Waypoint(
                task.Id,
                position,
                Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z),
                model,
                Number(task, "NumAreas", 20),
                Number(task, "RenderGroup", 0),
                Flag(task, "Align"),
                Flag(task, "Flip"),
                Flag(task, "Automatic Orientation"));
            return true;
        }
    }
}

/// <summary>
/// Describes a runnable IGI2 spline-relative object group.
/// </summary>
public sealed class Igi2SplineObjTask : Igi2Task
{
    /// <summary>
    /// The serialized <c>SplineObj</c> task type.
    /// </summary>
    public const string TypeName = "SplineObj";

    /// <summary>
    /// Entries are in the same order as the reads in BindScriptParameters, since the reader
    /// consumes values one after another.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Linear Segments", ScriptParamType.Bool8),
        new TaskParameter("Display waypoints", ScriptParamType.Bool8),
        new TaskParameter("Snap Length", ScriptParamType.Bool8),
        new TaskParameter("Automatic Orientation", ScriptParamType.Bool8),
        new TaskParameter("Number of Matrices / Segment", ScriptParamType.Int32),
        new TaskParameter("Collision LOD", ScriptParamType.Int32),
        new TaskParameter("Position", ScriptParamType.Real32x3),
        new TaskParameter("Gamma Orientation", ScriptParamType.Real32),
    ];

    [ScriptParam(ScriptParamType.Bool8, "Linear Segments")]
    public bool LinearSegments { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Display waypoints")]
    public bool DisplayWaypoints { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Snap Length")]
    public bool SnapLength { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Automatic Orientation")]
    public bool AutomaticOrientation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Number of Matrices / Segment")]
    public int MatricesPerSegment { get; set; } = 20;

    [ScriptParam(ScriptParamType.Int32, "Collision LOD")]
    public int CollisionLod { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Position")]
    public Vector3f Position { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gamma Orientation")]
    public float GammaOrientation { get; set; }

    /// <summary>
    /// Exposes the static parameter table as this task's parameter list.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// The spline group itself does nothing at run time beyond running its child tasks.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
    }

    /// <summary>
    /// The read order must match the serialized layout; swapping two reads would shift every value
    /// that follows.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        LinearSegments = reader.ReadBool8();
        DisplayWaypoints = reader.ReadBool8();
        SnapLength = reader.ReadBool8();
        AutomaticOrientation = reader.ReadBool8();
        MatricesPerSegment = reader.ReadInt32();
        CollisionLod = reader.ReadInt32();
        Position = reader.ReadReal32x3();
        GammaOrientation = reader.ReadReal32();
    }

    /// <summary>
    /// Values come back boxed under the same names Read queries; unknown names are passed to the
    /// base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Linear Segments": value = LinearSegments; return true;
            case "Display waypoints": value = DisplayWaypoints; return true;
            case "Snap Length": value = SnapLength; return true;
            case "Automatic Orientation": value = AutomaticOrientation; return true;
            case "Number of Matrices / Segment": value = MatricesPerSegment; return true;
            case "Collision LOD": value = CollisionLod; return true;
            case "Position": value = Position; return true;
            case "Gamma Orientation": value = GammaOrientation; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value is accepted only when its runtime type matches exactly, so an int offered for Gamma
    /// Orientation is rejected.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Linear Segments" when value is bool linear:
                LinearSegments = linear;
                return true;
            case "Display waypoints" when value is bool display:
                DisplayWaypoints = display;
                return true;
            case "Snap Length" when value is bool snap:
                SnapLength = snap;
                return true;
            case "Automatic Orientation" when value is bool automatic:
                AutomaticOrientation = automatic;
                return true;
            case "Number of Matrices / Segment" when value is int matrices:
                MatricesPerSegment = matrices;
                return true;
            case "Collision LOD" when value is int lod:
                CollisionLod = lod;
                return true;
            case "Position" when value is Vector3f position:
                Position = position;
                return true;
            case "Gamma Orientation" when value is float gamma:
                GammaOrientation = gamma;
                return true;
            // Known names reaching here carried a value of the wrong type; they return false
            // instead of falling through to the base class.
            case "Linear Segments":
            case "Display waypoints":
            case "Snap Length":
            case "Automatic Orientation":
            case "Number of Matrices / Segment":
            case "Collision LOD":
            case "Position":
            case "Gamma Orientation":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}

/// <summary>
/// Describes one waypoint within an IGI2 spline-relative object group.
/// </summary>
public sealed class Igi2SplineObjWaypointTask : Igi2Task, IIgi2PlacedTask
{
    /// <summary>
    /// The serialized <c>SplineObjWaypoint</c> task type.
    /// </summary>
    public const string TypeName = "SplineObjWaypoint";

    /// <summary>
    /// Order again mirrors BindScriptParameters; the segment model name is shared with
    /// Igi2SplineObject so both sides use the same key.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Waypoint Model", ScriptParamType.VarString),
        new TaskParameter(Igi2SplineObject.SegmentModelParameter, ScriptParamType.VarString),
        new TaskParameter("NumAreas", ScriptParamType.Int32),
        new TaskParameter("Align", ScriptParamType.Bool8),
        new TaskParameter("Flip", ScriptParamType.Bool8),
        new TaskParameter("Automatic Orientation", ScriptParamType.Bool8),
    ];

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>
    /// Stored as Vector3d, the type Waypoint.TryRead requires before it keeps a waypoint.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Waypoint Model")]
    public string WaypointModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, Igi2SplineObject.SegmentModelParameter)]
    public string SegmentModel { get; set; } = string.Empty;

    /// <summary>
    /// Read uses this as the upper bound on matrices for the segment that ends at this waypoint,
    /// further capped by the spline's per-segment count.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "NumAreas")]
    public int Areas { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Align")]
    public bool Align { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Flip")]
    public bool Flip { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Automatic Orientation")]
    public bool AutomaticOrientation { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Like the spline group, a waypoint only runs its children.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
    }

    /// <summary>
    /// Reads are sequential and must follow the serialized field order exactly.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Orientation = reader.ReadReal32x9();
        Position = reader.ReadReal64x3();
        WaypointModel = reader.ReadString();
        SegmentModel = reader.ReadString();
        Areas = reader.ReadInt32();
        Align = reader.ReadBool8();
        Flip = reader.ReadBool8();
        AutomaticOrientation = reader.ReadBool8();
    }

    /// <summary>
    /// Read looks up Position, Orientation, Segment Model, NumAreas, Align, Flip and Automatic
    /// Orientation through this method.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Orientation": value = Orientation; return true;
            case "Position": value = Position; return true;
            case "Waypoint Model": value = WaypointModel; return true;
            // The shared constant keeps this case and Read's lookup on the same name.
            case Igi2SplineObject.SegmentModelParameter: value = SegmentModel; return true;
            case "NumAreas": value = Areas; return true;
            case "Align": value = Align; return true;
            case "Flip": value = Flip; return true;
            case "Automatic Orientation": value = AutomaticOrientation; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Each assignment requires the exact runtime type; a Vector3f offered for Position is refused
    /// because Position is a Vector3d.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Orientation" when value is Vector3f orientation:
                Orientation = orientation;
                return true;
            case "Position" when value is Vector3d position:
                Position = position;
                return true;
            case "Waypoint Model" when value is string waypointModel:
                WaypointModel = waypointModel;
                return true;
            case Igi2SplineObject.SegmentModelParameter when value is string segmentModel:
                SegmentModel = segmentModel;
                return true;
            case "NumAreas" when value is int areas:
                Areas = areas;
                return true;
            case "Align" when value is bool align:
                Align = align;
                return true;
            case "Flip" when value is bool flip:
                Flip = flip;
                return true;
            case "Automatic Orientation" when value is bool automatic:
                AutomaticOrientation = automatic;
                return true;
            // A known name with a mistyped value stops here with false, so the base class never
            // receives these names.
            case "Orientation":
            case "Position":
            case "Waypoint Model":
            case Igi2SplineObject.SegmentModelParameter:
            case "NumAreas":
            case "Align":
            case "Flip":
            case "Automatic Orientation":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
