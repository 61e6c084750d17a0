using System.Runtime.CompilerServices;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Paths;

/// <summary>
/// A connected spline of control points (<c>SplinePathDynCubeObj</c>): one segment per consecutive
/// node pair.
///
/// The path derives the node tangents, the per-segment and tenth-segment length tables, and the
/// time from start out of the node speeds.
/// </summary>
public sealed class Igi2SplinePathTask : Igi2Task
{
    public const string TypeName = "SplinePathDynCubeObj";

    /// <summary>`Rebuild` keeps at most a hundred.</summary>
    public const int MaxNodes = 100;

    /// <summary>Fewer nodes than this are not measured.</summary>
    public const int MinNodes = 3;

    /// <summary>The parameter step of the whole-segment length scan.</summary>
    private const float LengthStep = 0.01f;

    /// <summary>The parameter step of each tenth's length scan.</summary>
    private const float TenthStep = 0.005f;

    /// <summary>KMH to metres per second.</summary>
    private const float KilometresAnHour = 5f / 18f;

    /// <summary>The distance scale of the travel time.</summary>
    private const float HalfMetre = 0.5f / 1024f;

    /// <summary>The nodes, in order; the segment count is one fewer.</summary>
    public IReadOnlyList<Igi2SplinePathNodeTask> Nodes => _nodes;

    /// <summary>
    /// Gather the child nodes, derive the tangents and lengths, then build each node's orientation.
    /// </summary>
    public void Rebuild()
    {
        _nodes.Clear();
        foreach (var child in Children)
        {
            // Nodes beyond the hundredth are ignored, and children of other types are skipped
            // without ending the scan.
            if (child is Igi2SplinePathNodeTask node && _nodes.Count < MaxNodes)
            {
                _nodes.Add(node);
            }
        }

        // Tangents must be measured before LimitOrientation runs, because the frames are built
        // from them.
        Measure();

        foreach (var node in _nodes)
        {
            node.LimitOrientation();
        }
    }

    /// <summary>
    /// The position at <paramref name="t"/> within <paramref name="segment"/>: the cubic Hermite blend
    /// of its two nodes' positions and tangents.
    /// </summary>
    public Vector3d Position(int segment, float t)
    {
        var from = _nodes[segment];
        var to = _nodes[segment + 1];

        var tt = (X87Single)t;
        var t2 = tt * tt;
        var t3 = tt * t2;

        // Hermite basis weights: at t of 0 only afterA is 1, at t of 1 only dataB is 1, so the
        // curve passes through both node positions.
        var afterB = (X87Single)(t3 - (t2 + t2) + tt).F;                                   // t3 - 2*t2 + tt
        var afterA = (X87Single)(t3 + t3 - t2 * (X87Single)3f + (X87Single)1f).F;          // 2*t3 - 3*t2 + 1
        var afterC = (X87Single)(t3 - t2).F;                                               // t3 - t2
        var dataB = t3 * (X87Single)(-2f) + t2 * (X87Single)3f;                            // -2*t3 + 3*t2

        var fromPosition = from.Position;
        var throughPosition = to.Position;
        var fromTangent = from.Tangent;
        var throughTangent = to.Tangent;

        var x = dataB * (X87Single)throughPosition.X + afterC * (X87Single)throughTangent.X + afterA * (X87Single)fromPosition.X + afterB * (X87Single)fromTangent.X;
        var y = dataB * (X87Single)throughPosition.Y + afterC * (X87Single)throughTangent.Y + afterA * (X87Single)fromPosition.Y + afterB * (X87Single)fromTangent.Y;
        var z = dataB * (X87Single)throughPosition.Z + afterC * (X87Single)throughTangent.Z + afterA * (X87Single)fromPosition.Z + afterB * (X87Single)fromTangent.Z;

        return new Vector3d(x.Value, y.Value, z.Value);
    }

    /// <summary>The orientation at <paramref name="t"/> within <paramref name="segment"/>: the spherical
    /// interpolation between the two nodes' rotations, as a frame.</summary>
    public float[] Orientation(int segment, float t)
    {
        var from = _nodes[segment];
        var to = _nodes[segment + 1];

        return Igi2Pose.FromQuaternion(Igi2Pose.Slerp(from.Rotation, to.Rotation, t));
    }

    private void Measure()
    {
        var count = _nodes.Count;

        // With fewer than three nodes no tangents, lengths or times are computed, and Position
        // still works from the authored tangents.
        if (count < MinNodes)
        {
            return;
        }

        var first = _nodes[0];
        var last = _nodes[count - 1];

        if (first.IsUseComputedTangent)
        {
            // End nodes use a one-sided difference to their only neighbour, not halved.
            first.SetTangent(Step(_nodes[1].Position, first.Position));
        }

        if (last.IsUseComputedTangent)
        {
            last.SetTangent(Step(last.Position, _nodes[count - 2].Position));
        }

        for (var index = 1; index < count - 1; index++)
        {
            var node = _nodes[index];

            if (node.IsUseComputedTangent)
            {
                // Inner nodes take half the difference between their neighbours, a Catmull-Rom
                // style tangent.
                var tangent = Step(_nodes[index + 1].Position, _nodes[index - 1].Position);
                node.SetTangent(new Vector3d(
                    ((X87Single)tangent.X * (X87Single)0.5).Value,
                    ((X87Single)tangent.Y * (X87Single)0.5).Value,
                    ((X87Single)tangent.Z * (X87Single)0.5).Value));
            }
        }

        // Then integrate: position -> distance -> time -> per-tenth lengths.

        last.DistanceToNext = 0f;
        first.TimeFromStart = 0f;

        for (var index = 0; index < count - 1; index++)
        {
            var node = _nodes[index];
            var next = _nodes[index + 1];

            // A hundred steps of 0.01 cover the parameter from 0 to 1, each chord measured from
            // the previous sample.
            node.DistanceToNext = Length(index, 0f, LengthStep,
                MaxNodes, node.Position, 0f);

            // Speeds are converted from KMH to metres per second, 36 KMH giving 10; the two ends
            // are summed rather than averaged.
            var speed = (X87Single)node.Speed * (X87Single)KilometresAnHour + (X87Single)next.Speed * (X87Single)KilometresAnHour;
            // If both node speeds are zero the next node's time is set to zero, not carried from
            // the previous node.
            next.TimeFromStart = speed.Value > 0d
                ? ((X87Single)node.DistanceToNext * (X87Single)HalfMetre / speed + (X87Single)node.TimeFromStart).F
                : 0f;

            for (var tenth = 0; tenth < Igi2SplinePathNodeTask.Tenths; tenth++)
            {
                // Each tenth starts at 0.1 times its index and is scanned in 20 steps of 0.005,
                // covering exactly that tenth.
                var start = ((X87Single)(double)tenth * (X87Single)0.1f).F;
                node.SetLengthPerTenth(tenth, Length(index, start, TenthStep, 20, Position(index, start), 0f));
            }
        }
    }

    /// <summary>
    /// Sums the chord lengths of <paramref name="steps"/> samples taken <paramref name="step"/> apart
    /// from <paramref name="start"/>; the first chord runs from <paramref name="from"/>.
    /// </summary>
    private float Length(int segment, float start, float step, int steps, Vector3d from, float length)
    {
        // Both slots start at the starting point, so the first chord runs from it to the first
        // sample.
        Span<Vector3d> buffer = [from, from];
        var t = start;

        for (var index = 0; index < steps; index++)
        {
            t = ((X87Single)t + (X87Single)step).F;

            var position = Position(segment, t);
            // Samples alternate between the two slots, so each chord is measured between the
            // newest sample and the one before it.
            var slot = index & 1;

            buffer[slot] = position;

            var x = (X87Single)buffer[0].X - (X87Single)buffer[1].X;
            var y = (X87Single)buffer[0].Y - (X87Single)buffer[1].Y;
            var z = (X87Single)buffer[0].Z - (X87Single)buffer[1].Z;

            length = (X87Single.Sqrt(x * x + y * y + z * z) + (X87Single)length).F;
        }

        return length;
    }

    /// <summary>
    /// The difference of two positions, taken per axis in <see cref="X87Single"/>.
    /// </summary>
    private static Vector3d Step(Vector3d to, Vector3d from) => new(
        ((X87Single)to.X - (X87Single)from.X).Value,
        ((X87Single)to.Y - (X87Single)from.Y).Value,
        ((X87Single)to.Z - (X87Single)from.Z).Value);

    private readonly List<Igi2SplinePathNodeTask> _nodes = [];

    [ScriptParam(ScriptParamType.Bool8, "Show in editor")]
    public bool IsShowInEditor { get; set; } = true;

    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Show in editor", ScriptParamType.Bool8),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters; protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        IsShowInEditor = reader.ReadBool8();
    }
    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        if (name == "Show in editor") { value = IsShowInEditor; return true; }
        return base.TryGetScriptValue(name, out value);
    }
    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        if (name == "Show in editor") { if (value is bool tc_0) { IsShowInEditor = tc_0; return true; } return false; }
        return base.TrySetScriptValue(name, value);
    }
}
