namespace FentaTec.Presentation.Igi2.World;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

public sealed partial class Igi2WaterTessellation
{
    /// <summary>Record units to the metre; the built vertices are placed in metres.</summary>
    private const float UnitsPerMetre = 4096f;

    /// <summary>
    /// An edge is split while it is longer than this fraction of its distance from the eye, so the
    /// mesh is finest close to the eye and coarsest far from it.
    /// </summary>
    private const float SplitDistanceRatio = 0.25f;

    /// <summary>The most squares a side of the starting grid is divided into.</summary>
    private const int MaximumDetail = 64;

    /// <summary>
    /// Builds the sheet's mesh for one view: a grid of <see cref="Igi2WaterSheet.Detail"/> squares
    /// a side over the sheet's square, each edge split while it is long for its distance from the
    /// eye, every corner sampled from the wave field at <paramref name="seconds"/> and every
    /// triangle wholly outside the view dropped.
    /// </summary>
    /// <param name="sheet">The sheet as the level names it.</param>
    /// <param name="field">The motion the sheet is sampled with.</param>
    /// <param name="seconds">The time the waves are sampled at.</param>
    /// <param name="eye">The eye, in record units around the sheet's centre.</param>
    /// <param name="orientation">The camera's rows: right, up and forward.</param>
    /// <param name="projection">The projection, whose scale terms give the view's half-extents.</param>
    /// <param name="ground">The ground height under a world point, or null for no ground.</param>
    /// <remarks>
    /// The vertices come out in metres around the sheet's centre, with the base texture repeating
    /// <see cref="Igi2WaterSheet.UvScale"/> times a metre, and white in colour with the sheet's
    /// alpha, thinned where the ground lies close below.
    /// </remarks>
    public void Build(
        in Igi2WaterSheet sheet,
        Igi2WaterWaveField field,
        double seconds,
        Vector3f eye,
        Matrix3f orientation,
        Matrix4f projection,
        Func<double, double, double?>? ground)
    {
        ArgumentNullException.ThrowIfNull(field);
        VertexCount = 0;
        IndexCount = 0;
        _stack.Clear();

        var context = new Context(sheet, field, seconds, eye, orientation, projection, ground);

        // The starting grid, corner by corner; its size is held so that the grid alone always fits
        // the vertex budget.
        var detail = Math.Clamp((int)sheet.Detail, 1, MaximumDetail);
        var radius = (float)sheet.Radius;
        var step = radius * 2f / detail;
        for (var row = 0; row <= detail; row++)
        {
            for (var column = 0; column <= detail; column++)
            {
                var x = column * step - radius;
                var y = row * step - radius;
                var distance = (new Vector3f(x, y, 0f) - eye).Length;
                var vertex = context.Sample(x, y, distance);
                vertex.Outcode = context.Outcode(vertex.Position);
                _vertices[VertexCount++] = vertex;
            }
        }

        for (var row = 0; row < detail; row++)
        {
            for (var column = 0; column < detail; column++)
            {
                var a = row * (detail + 1) + column;
                var b = a + 1;
                var c = a + detail + 1;
                var d = c + 1;
                Push(a, b, d);
                Push(a, d, c);
            }
        }

        Span<int> corners = stackalloc int[3];
        Span<float> morph = stackalloc float[3];
        while (_stack.Count > 0)
        {
            (corners[0], corners[1], corners[2]) = _stack.Pop();
            // A split adds at most three vertices; once they no longer fit, every triangle left is
            // emitted as it stands.
            var room = VertexCount + 3 <= MaximumVertices;
            var splits = 0;
            var whole = 0;
            var split = 0;
            for (var edge = 0; edge < 3; edge++)
            {
                morph[edge] = room ? MorphOf(corners[edge], corners[(edge + 1) % 3]) : 0f;
                if (morph[edge] > 0f)
                {
                    splits++;
                    split = edge;
                }
                else
                {
                    whole = edge;
                }
            }

            switch (splits)
            {
                case 0:
                    Emit(corners[0], corners[1], corners[2]);
                    break;
                case 1:
                    SplitOne(in context, corners, split, morph[split]);
                    break;
                case 2:
                    SplitTwo(in context, corners, whole, morph);
                    break;
                default:
                    SplitThree(in context, corners, morph);
                    break;
            }
        }

        for (var i = 0; i < VertexCount; i++)
        {
            ref var vertex = ref _vertices[i];
            var metres = vertex.Position * (1f / UnitsPerMetre);
            var alpha = Math.Clamp(sheet.Alpha * (1f - vertex.Shallowness), 0f, 1f);
            _output[i] = new Vertex3D(
                metres,
                vertex.Normal,
                metres.X * sheet.UvScale,
                metres.Y * sheet.UvScale,
                color: new Bgra32(255, 255, 255, (byte)(alpha * 255f)));
        }
    }

    /// <summary>
    /// How far an edge has grown into its split, from zero while it is not to be split up to one;
    /// edges no longer than <see cref="ShortestSplitSquared"/> are never split.
    /// </summary>
    private float MorphOf(int from, int to)
    {
        ref var first = ref _vertices[from];
        ref var second = ref _vertices[to];
        var lengthSquared = (second.Position - first.Position).LengthSquared;
        if (lengthSquared <= ShortestSplitSquared)
        {
            return 0f;
        }

        var reach = (first.Depth + second.Depth) * 0.5f * SplitDistanceRatio;
        var threshold = reach * reach;
        if (lengthSquared <= threshold)
        {
            return 0f;
        }

        // An edge just past its threshold splits with a small morph, which grows to one as the
        // eye comes closer, so new vertices rise into place rather than pop.
        return threshold <= 0f ? 1f : Math.Min((lengthSquared / threshold - 1f) * MorphRate, 1f);
    }

    private readonly partial struct Context
    {
        /// <summary>
        /// The surface at a point around the sheet's centre: its wave height and normal, and how
        /// close the ground lies below it, carrying <paramref name="depth"/> as its distance from
        /// the eye. The outcode is left for the caller to take.
        /// </summary>
        public Vertex Sample(float x, float y, float depth)
        {
            // The waves fade with the range from the sheet's centre.
            var range = MathF.Sqrt(x * x + y * y);
            var height = _field.HeightAt(x, y, _seconds, range);
            var shallowness = _ground is null
                ? 0f
                : Igi2WaterPresenter.ShallownessAt(
                    _sheet.Centre.Z + height,
                    _ground(_sheet.Centre.X + x, _sheet.Centre.Y + y),
                    _sheet.AbsorptionLength);
            return new Vertex
            {
                Position = new Vector3f(x, y, height),
                Normal = _field.NormalAt(x, y, _seconds, range),
                Shallowness = shallowness,
                Depth = depth,
            };
        }
    }
}
