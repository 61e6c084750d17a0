namespace FentaTec.Presentation.Igi2.World;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

/// <summary>
/// Builds a water sheet's triangle mesh for one view, splitting triangles
/// and dropping those that lie wholly outside the view.
/// </summary>
public sealed partial class Igi2WaterTessellation
{
    /// <summary>The most vertices one build can fill.</summary>
    public const int MaximumVertices = 15000;

    /// <summary>The most indices one build can fill.</summary>
    public const int MaximumIndices = 45000;

    /// <summary>The squared edge length below which edges are no longer split.</summary>
    public const float ShortestSplitSquared = 4194304f;

    /// <summary>The rate at which split vertices morph toward their sampled position.</summary>
    public const float MorphRate = 0.3f;

    /// <summary>What <see cref="Vertex.Outcode"/> of 16 means — behind the eye.</summary>
    private const int Behind = 16;

    /// <summary>
    /// Both arrays are sized once for the worst case and reused by every build, so building
    /// allocates nothing.
    /// </summary>
    private readonly Vertex[] _vertices = new Vertex[MaximumVertices];
    /// <summary>
    /// Indices are 16-bit, which holds because the vertex budget of 15000 stays below 65536.
    /// </summary>
    private readonly ushort[] _indices = new ushort[MaximumIndices];

    // Depth-first work.
    private readonly Stack<(int A,int B,int C)> _stack = new();
    private readonly Vertex3D[] _output = new Vertex3D[MaximumVertices];

    /// <summary>How many vertices the last build filled.</summary>
    public int VertexCount { get; private set; }

    /// <summary>How many of the worst case's indices it used.</summary>
    public int IndexCount { get; private set; }

    /// <summary>The vertices the last build produced, in upload order.</summary>
    public ReadOnlySpan<Vertex3D> Vertices => _output.AsSpan(0,VertexCount);

    /// <summary>Indices into <see cref="Vertices"/> for the first <see cref="IndexCount"/> entries, as <see cref="FentaTec.Rendering.IMeshDevice.UploadMeshRange"/> takes them.</summary>
    public ReadOnlySpan<ushort> Indices => _indices.AsSpan(0,IndexCount);

    /// <summary>Whether all three corners lie outside one and the same frustum plane.</summary>
    private bool Culled(int a,int b,int c) => (_vertices[a].Outcode & _vertices[b].Outcode & _vertices[c].Outcode) != 0;

    private void Push(int a,int b,int c) {
        // A triangle wholly outside one plane is dropped before any splitting, so no work is spent
        // below it.
        if (!Culled(a,b,c)) _stack.Push((a,b,c));
    }

    /// <summary>
    /// Emits a leaf, unless it is wholly off screen or the budget is spent, so
    /// <see cref="Indices"/> is what the mesh upload takes directly.
    /// </summary>
    private void Emit(int a,int b,int c) {
        // Once the budget is spent, later leaves are silently dropped, so a dense view can lose
        // triangles rather than overflow.
        if (Culled(a,b,c) || IndexCount+3 > MaximumIndices) return;
        _indices[IndexCount++] = (ushort)a;
        _indices[IndexCount++] = (ushort)b;
        _indices[IndexCount++] = (ushort)c;
    }

    /// <summary>The midpoint of an edge, sampled afresh and blended toward the edge's average while the morph is below one.</summary>
    private int Midpoint(in Context context,int from,int to,float grown) {
        ref var first = ref _vertices[from];
        ref var second = ref _vertices[to];
        // The depth used for sampling is the mean of the two end depths.
        var depth = (first.Depth+second.Depth)*0.5f;
        var at = (first.Position+second.Position)*0.5f;
        var middle = context.Sample(at.X,at.Y,depth);
        // A morph below one blends height, normal and shallowness between the parents' average and
        // the fresh sample. For example, 0.3 keeps 70% of the average and adds 30% of the sample,
        // so new vertices grow in without popping.
        if (grown < 1) {
            var parentDepth = (first.Position.Z+second.Position.Z)*0.5f;
            var parentNormal = (first.Normal+second.Normal)*0.5f;
            var parentShallowness = (first.Shallowness+second.Shallowness)*0.5f;
            middle.Position = new Vector3f(middle.Position.X,middle.Position.Y,
                (middle.Position.Z-parentDepth)*grown+parentDepth);
            middle.Normal = (middle.Normal-parentNormal)*grown+parentNormal;
            middle.Shallowness = (middle.Shallowness-parentShallowness)*grown+parentShallowness;
        }

        // The outcode is taken after blending, so culling tests the position that is actually
        // drawn.
        middle.Outcode = context.Outcode(middle.Position);
        // The vertex count is bumped here without any bound check against the vertex array.
        var index = VertexCount++;
        _vertices[index] = middle;
        return index;
    }

    /// <summary>
    /// Splits one edge at its midpoint into two triangles; which end is deeper
    /// decides the order they are pushed in.
    /// </summary>
    private void SplitOne(in Context context,ReadOnlySpan<int> corners,int edge,float grown) {
        var from = corners[edge];
        var to = corners[(edge+1)%3];
        var apex = corners[(edge+2)%3];
        var middle = Midpoint(in context,from,to,grown);
        // The order in which the two halves are pushed depends on which end is deeper, and that
        // decides which half the depth-first stack works on first.
        if (_vertices[from].Depth >= _vertices[to].Depth) {
            Push(to,apex,middle);
            Push(apex,from,middle);
            return;
        }

        Push(apex,from,middle);
        Push(to,apex,middle);
    }

    /// <summary>
    /// Splits the two edges that meet opposite the edge <paramref name="whole"/>,
    /// leaving that edge whole, into three triangles.
    /// </summary>
    private void SplitTwo(in Context context,ReadOnlySpan<int> corners,int whole,ReadOnlySpan<float> morph) {
        var shared = corners[whole];
        var first = corners[(whole+1)%3];
        var second = corners[(whole+2)%3];
        // Each midpoint uses the morph of the edge it splits. Edge i runs from corner i to corner
        // i+1.
        var farMiddle = Midpoint(in context,first,second,morph[(whole+1)%3]);
        var nearMiddle = Midpoint(in context,shared,second,morph[(whole+2)%3]);
        Push(second,nearMiddle,farMiddle);
        Push(farMiddle,nearMiddle,shared);
        Push(farMiddle,shared,first);
    }

    /// <summary>Splits all three edges, into four triangles.</summary>
    private void SplitThree(in Context context,ReadOnlySpan<int> corners,ReadOnlySpan<float> morph) {
        Span<int> middles = stackalloc int[3];
        for (var edge = 0;edge < 3;edge++)
            middles[edge] = Midpoint(in context,corners[edge],corners[(edge+1)%3],morph[edge]);
        // The centre triangle joins the three midpoints, and each corner triangle uses its own two
        // adjacent midpoints.
        Push(middles[0],middles[1],middles[2]);
        for (var edge = 0;edge < 3;edge++)
            Push(corners[edge],middles[edge],middles[(edge+2)%3]);
    }

    /// <summary>
    /// The sheet, its motion and the view one build samples and culls against.
    /// </summary>
    private readonly partial struct Context(
        Igi2WaterSheet sheet,Igi2WaterWaveField field,double seconds,
        Vector3f eye,Matrix3f orientation,Matrix4f projection,
        Func<double,double,double?>? ground)
    {
        private readonly Igi2WaterSheet _sheet = sheet;
        private readonly Igi2WaterWaveField _field = field;
        private readonly double _seconds = seconds;
        private readonly Vector3f _eye = eye;
        private readonly Func<double,double,double?>? _ground = ground;
        /// <summary>The camera basis and the projection's half-extents.</summary>
        private readonly Vector3f _right = orientation.Row1;
        private readonly Vector3f _up = orientation.Row2;
        private readonly Vector3f _forward = orientation.Row3;
        /// <summary>
        /// A zero scale term gives an unbounded half-extent, so that axis never culls.
        /// </summary>
        private readonly float _wide = projection.M11 is not 0f ? 1/Math.Abs(projection.M11) : float.MaxValue;
        private readonly float _tall = projection.M22 is not 0f ? 1/Math.Abs(projection.M22) : float.MaxValue;

        /// <summary>
        /// Which planes a point falls outside, or <see cref="Behind"/> when it
        /// is not in front of the eye.
        /// </summary>
        public int Outcode(Vector3f position) {
            var offset = position - _eye;
            var horizontal = Vector3f.Dot(_right,offset);
            var vertical = Vector3f.Dot(_up,offset);
            var depth = Vector3f.Dot(_forward,offset);
            // Points at or behind the eye plane get only the behind code, since dividing by a
            // non-positive depth would flip the side tests.
            if (depth <= 0) return Behind;
            // A point is outside a side plane when its offset exceeds depth times the half-extent,
            // so each test compares against a cone without any division.
            return (horizontal < -depth*_wide ? 1 : 0)
                 | (vertical < -depth*_tall ? 2 : 0)
                 | (horizontal > depth*_wide ? 4 : 0)
                 | (vertical > depth*_tall ? 8 : 0);
        }
    }

    /// <summary>
    /// One mesh vertex's state: its position, normal, shallowness, depth and
    /// which frustum planes it lies outside.
    /// </summary>
    private struct Vertex
    {
        public Vector3f Position;
        public Vector3f Normal;
        public float Shallowness;
        public float Depth;
        public int Outcode;
    }
}
