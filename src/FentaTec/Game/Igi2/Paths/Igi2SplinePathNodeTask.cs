using System.Runtime.CompilerServices;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Paths;

/// <summary>
/// One control point of a spline path (<c>SplinePathNodeQTask</c>).
/// </summary>
public sealed class Igi2SplinePathNodeTask : Igi2Task, IIgi2CameraTarget
{
    public const string TypeName = "SplinePathNodeQTask";

    /// <summary>Ten sub-intervals per segment; the length table is tabulated at this resolution.</summary>
    public const int Tenths = 10;

    private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);
    private Vector3d _tangent;   // the derived per-node tangent
    private readonly float[] _lengthPerTenth = new float[Tenths];

    /// <summary>
    /// The node's authored world position.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>
    /// The authored orientation, as Euler angles.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>When set, the frame is kept as authored instead of following the tangent.
    /// "Use Free Orientation".</summary>
    [ScriptParam(ScriptParamType.Bool8, "Use Free Orientation")]
    public bool IsFreeOrientation { get; set; }

    /// <summary>Speed (KMH).</summary>
    [ScriptParam(ScriptParamType.Real32, "Speed (KMH)")]
    public float Speed { get; set; }

    /// <summary>The node's cumulative travel time, seconds.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time from start (Sec)")]
    public float TimeFromStart { get; set; }

    /// <summary>The author's tangent, kept for when the tangent is not computed.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Tangent")]
    public Vector3d AuthoredTangent { get; set; }

    /// <summary>The node's orientation frame, nine floats.</summary>
    public IReadOnlyList<float> Frame => _frame;

    /// <summary>The node's rotation, derived from its frame.</summary>
    public Quaternion32 Rotation { get; private set; } = new Quaternion32(0f, 0f, 0f, 1f);

    /// <summary><see cref="IIgi2CameraTarget.CameraTargetPosition"/> — the node position.</summary>
    public Vector3d CameraTargetPosition => Position;

    /// <summary><see cref="IIgi2CameraTarget.CameraTargetOrientation"/> — all nine floats of the frame.</summary>
    public IReadOnlyList<float> CameraTargetOrientation => _frame;

    /// <summary>Evaluated tangent — the walk direction and the spline's derivative alike.</summary>
    public Vector3d Tangent => _tangent;

    /// <summary>
    /// True while the author has left the tangent to the engine.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "UseComputedTangent")]
    public bool IsUseComputedTangent { get; set; } = true;

    /// <summary>The distance to the next node.</summary>
    public float DistanceToNext { get; internal set; }

    /// <summary>The length of each tenth of this segment.</summary>
    public IReadOnlyList<float> LengthPerTenth => _lengthPerTenth;

    /// <summary>
    /// The per-unit step at parameter <paramref name="t"/>.
    ///
    /// The tenth is the truncated image of the parameter, clamped to [0,9]; the step is the inverse of
    /// ten times that tenth's length.
    /// </summary>
    public X87Single TPerUnit(float t)
    {
        // t of 0.37 gives tenth 3 (3.7 truncated); t of 1.0 gives 10, which the clamp pulls back
        // to 9 so the last tenth is reused at the segment end.
        var tenth = X87Single.ToInt32((X87Single)t * (X87Single)10f);
        tenth = Math.Clamp(tenth, 0, Tenths - 1);
        // A zero tenth length, as left by OnParsed or by a path with fewer than MinNodes nodes,
        // divides by zero here and yields infinity rather than throwing.
        return (X87Single)1f / ((X87Single)_lengthPerTenth[tenth] * (X87Single)10f);
    }

    /// <summary>The node's orientation frame, built once the whole path has measured its tangents.</summary>
    /// <remarks>
    /// A zero tangent gives the identity frame.  Otherwise, unless <see cref="IsFreeOrientation"/> is set,
    /// the frame is rebuilt from the tangent and the current frame's up column as a normalised triad.
    /// </remarks>
    internal void LimitOrientation()
    {
        // The tangent must already hold its final value, which is why the path calls this only
        // after Measure has set every computed tangent.
        var tangent = _tangent;
        if (tangent.X == 0 && tangent.Y == 0 && tangent.Z == 0)
        {
            // A zero tangent has no direction to build a triad from, so the frame falls back to
            // identity regardless of IsFreeOrientation.
            _frame = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
        }
        else if (!IsFreeOrientation)
        {
            /* Side = dir x up, normal = side x dir */
            var x = (X87Single)tangent.X;
            var y = (X87Single)tangent.Y;
            var z = (X87Single)tangent.Z;
            var yf = y.F;
            var zf = z.F;

            // The third column of the frame (elements 2, 5, 8) is read as the up reference, so the
            // result depends on the frame left by OnParsed or an earlier call.
            var up = _frame;
            var ux = up[2];
            var uy = up[5];
            var uz = up[8];

            // Side is the cross product of the tangent and the up column, written out per
            // component.
            var sx = (y * (X87Single)uz - z * (X87Single)uy).F;
            var sy = (-(x * (X87Single)uz - z * (X87Single)ux)).F;
            var sz = (x * (X87Single)uy - y * (X87Single)ux).F;

            float nx, ny, nz;

            // A zero side means the tangent lies along the up column, and crossing with it again
            // would give a zero normal too.
            if (sx != 0f || sy != 0f || sz != 0f)
            {
                nx = ((X87Single)sy * z - (X87Single)sz * y).F;
                ny = (-((X87Single)sx * z - (X87Single)sz * x)).F;
                nz = ((X87Single)sx * y - (X87Single)sy * x).F;
            }
            else
            {
                /*
                 * The tangent is parallel to the up column: the normal falls back to
                 * X x dir and the side is rebuilt from it.
                 */
                var ys = (X87Single)yf;
                var zs = (X87Single)zf;
                var xZero = x * (X87Single)0f;

                // With the X axis standing in for up, the normal works out to (0, -z, y) for a
                // tangent (x, y, z).
                nx = ((X87Single)0f * zs - ys * (X87Single)0f).F;
                ny = (-(zs - xZero)).F;
                nz = (ys - xZero).F;

                sx = (ys * (X87Single)nz - zs * (X87Single)ny).F;
                sy = (-(x * (X87Single)nz - zs * (X87Single)nx)).F;
                sz = (x * (X87Single)ny - ys * (X87Single)nx).F;
            }

            // Only normal and side are normalised here; the tangent column is normalised
            // separately below because it is kept in X87Single precision until stored.
            Unit(ref nx, ref ny, ref nz);
            Unit(ref sx, ref sy, ref sz);

            X87Single ex = x, ey = (X87Single)yf, ez = (X87Single)zf;
            // This test is always true on this branch, since a zero tangent took the identity path
            // above.
            if (x.Value != 0d || yf != 0f || zf != 0f)
            {
                var magnitude = (X87Single)1d / X87Single.Sqrt(x * x + (X87Single)yf * (X87Single)yf + (X87Single)zf * (X87Single)zf);

                ex = x * magnitude;
                ey = (X87Single)yf * magnitude;
                ez = (X87Single)zf * magnitude;
            }

            // Row-major layout: side, tangent and normal become columns 0, 1 and 2, so the tangent
            // is the frame's second axis and the normal its new up column.
            _frame = [sx, ex.F, nx, sy, ey.F, ny, sz, ez.F, nz];
        }

        // Runs on both branches, so a free-orientation node still gets a rotation from its
        // authored frame.
        Rotation = Igi2Pose.ToQuaternion(_frame);
    }

    /// <summary>Stores the tangent the path assembled for this node.</summary>
    internal void SetTangent(Vector3d tangent) => _tangent = tangent;

    /// <summary>Stores one tenth of the length segment.</summary>
    internal void SetLengthPerTenth(int tenth, float length) => _lengthPerTenth[tenth] = length;

    protected override void OnParsed()
    {
        var orientation = Orientation;
        // The frame is reset from the authored Euler angles on every parse, so LimitOrientation
        // always starts from the authored up column.
        _frame = EngineEuler.Rotation(orientation.X, orientation.Y, orientation.Z);

        // The authored tangent is the starting value; Measure overwrites it only when
        // IsUseComputedTangent is set.
        _tangent = AuthoredTangent;
        // Negative speeds are clamped to zero so they cannot reduce the summed speed in the
        // travel-time step.
        if (Speed <= 0f)
        {
            Speed = 0f;
        }

        // Stale lengths are cleared because Rebuild leaves them untouched when the path has fewer
        // than MinNodes nodes.
        Array.Clear(_lengthPerTenth);
        DistanceToNext = 0f;

        (Parent as Igi2SplinePathTask)?.Rebuild();
    }

    /// <summary>Unit normalisation: skipped for a fully zero vector, otherwise each component is
    /// multiplied by the inverse of the length.</summary>
    private static void Unit(ref float x, ref float y, ref float z)
    {
        // An all-zero vector is left as it is, avoiding a division by zero.
        if (x == 0 && y == 0 && z == 0)
        {
            return;
        }

        var invMagnitude = (X87Single)1d / X87Single.Sqrt((X87Single)x * (X87Single)x + (X87Single)y * (X87Single)y + (X87Single)z * (X87Single)z);

        x = ((X87Single)x * invMagnitude).F;
        y = ((X87Single)y * invMagnitude).F;
        z = ((X87Single)z * invMagnitude).F;
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Use Free Orientation", ScriptParamType.Bool8),
        new("Speed (KMH)", ScriptParamType.Real32),
        new("Time from start (Sec)", ScriptParamType.Real32),
        new("Tangent", ScriptParamType.Real64x3),
        new("UseComputedTangent", ScriptParamType.Bool8),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters; protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Values are read in the same order as GeneratedScriptParameters; reordering either side
        // shifts every following field.
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        IsFreeOrientation = reader.ReadBool8();
        Speed = reader.ReadReal32();
        TimeFromStart = reader.ReadReal32();
        AuthoredTangent = reader.ReadReal64x3();
        IsUseComputedTangent = reader.ReadBool8();
    }
    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Use Free Orientation": value = IsFreeOrientation; return true;
            case "Speed (KMH)": value = Speed; return true;
            case "Time from start (Sec)": value = TimeFromStart; return true;
            case "Tangent": value = AuthoredTangent; return true;
            case "UseComputedTangent": value = IsUseComputedTangent; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }
    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d tc_0) { Position = tc_0; return true; } return false;
            case "Orientation": if (value is Vector3f tc_1) { Orientation = tc_1; return true; } return false;
            case "Use Free Orientation": if (value is bool tc_2) { IsFreeOrientation = tc_2; return true; } return false;
            case "Speed (KMH)": if (value is float tc_3) { Speed = tc_3; return true; } return false;
            case "Time from start (Sec)": if (value is float tc_4) { TimeFromStart = tc_4; return true; } return false;
            case "Tangent": if (value is Vector3d tc_5) { AuthoredTangent = tc_5; return true; } return false;
            case "UseComputedTangent": if (value is bool tc_6) { IsUseComputedTangent = tc_6; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
