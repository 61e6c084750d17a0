/*
 * Builds one tile's terrain mesh for one view by walking a quadtree of grid squares with an
 * explicit stack. Run pushes the root square and asks Decide about each edge and the diagonal. A
 * square is then either split through SplitVertex or emitted as a leaf. BuildMesh turns the
 * per-vertex lists into one pass per used material slot plus a ground index list. Vertices and
 * edge decisions are cached by grid key and by vertex pair, so squares sharing an edge share its
 * vertices and its split answer. All per-run state lives in fields that Reset clears at the start
 * of each run.
 */
using System.Numerics;

using FentaTec.Core.Collections;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;
/// <summary>
/// One instance is tied to one owner and its slot count; runs reuse its lists and, when
/// reuseBuffers is set, its output arrays.
/// </summary>
internal sealed class Igi2TerrainTessellationBuilder {
    /// <summary>
    /// X and Y are the square's lower cell; V0 to V3 are vertex indices for the corners at offsets
    /// (0,0), (Size,0), (Size,Size) and (0,Size), the order CornerX and CornerY give.
    /// </summary>
    private readonly record struct Square(
                            int X, int Y,
                            int Size,
                            int V0, int V1, int V2, int V3) {
        public int Corner(int index) => index switch {
            0 => V0,
            1 => V1,
            2 => V2,
            3 => V3,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// Split asks the square to divide; Morph in [0,1] feeds the new midpoint's height blend and
    /// material weight in SplitVertex.
    /// </summary>
    private readonly record struct EdgeDecision(bool Split, float Morph);

    private readonly Stack<Square>              _stack  = new();
    private readonly List<Igi2TerrainPass>      _passes = [];

    private readonly Igi2TerrainLod _owner;

    private Igi2TerrainView             _view;
    private Igi2TerrainLodSettings      _settings;
    private readonly bool               _reuseBuffers;
    /// <summary>
    /// Per-slot output arrays kept across runs when reuse is on; they only grow.
    /// </summary>
    private readonly float[][]          _passWeights;
    private readonly int[][]            _passIndices;
    private int[]                       _groundBuffer   = [];

    /// <summary>
    /// Per-vertex lists indexed by vertex number; each new vertex appends one entry to each, and
    /// _weights gets one entry per slot, so slot s of vertex v sits at v * slots + s.
    /// </summary>
    private readonly List<Vector3d>         _positions  = [];
    private readonly List<Vector3f>         _normals    = [];
    /// <summary>
    /// Height before any held seam or submap height replaces it; Threshold measures against it.
    /// </summary>
    private readonly List<double>           _trueZ      = [];
    private readonly List<Bgra32>           _lights     = [];
    private readonly List<bool>             _discarded  = [];
    private readonly List<float>            _weights    = [];
    /// <summary>
    /// Keyed by y * (RootSize + 1) + x, e.g. with RootSize 64 the point (2,1) gives 67, so each
    /// grid point gets one vertex per run.
    /// </summary>
    private readonly Dictionary<long, int>              _vertices   = new(PackedKeyComparer.Instance);
    private readonly Dictionary<long, EdgeDecision>     _edges      = new(PackedKeyComparer.Instance);
    /// <summary>
    /// Per slot, the first slot a triangle touches lists it in _baseIndices and every further slot
    /// in _indices.
    /// </summary>
    private readonly List<List<int>>                    _indices    = [];
    private readonly List<List<int>>                    _baseIndices = [];
    private readonly List<int>                          _ground     = [];

    private int     _culled;
    private int     _visited;
    private int     _drawn;
    private int     _uncovered;
    /// <summary>
    /// _covered and _superseded are areas in squared cells; _uncovered counts vertices whose
    /// material has no slot.
    /// </summary>
    private long    _covered;
    private long    _superseded;
    private int     _largestOverSubmap;

    /// <summary>
    /// The slot count is read once here and all per-slot lists and buffers are sized to it.
    /// </summary>
    public Igi2TerrainTessellationBuilder(Igi2TerrainLod owner, bool reuseBuffers) {
        _owner        = owner;
        _reuseBuffers = reuseBuffers;
        int slots = owner.SlotMaterials.Count;
        _passWeights = new float[slots][];
        _passIndices = new int[slots][];
        for (int slot = 0; slot < slots; slot++) {
            _indices.Add([]);
            _baseIndices.Add([]);
            _passWeights[slot] = [];
            _passIndices[slot] = [];
        }
    }

    /// <summary>
    /// Walks the tile's quadtree for one view. From the root square, a square is split into four
    /// while it is larger than one cell and lies on a join, reaches past the tile, or has an edge
    /// or its diagonal the view asks to split; the new edge and centre vertices take the morph of
    /// the edge they halve. Every other square is drawn as two triangles. The walk's buffers and
    /// counts start empty on every run.
    /// </summary>
    public Igi2TerrainTessellation Run(in Igi2TerrainView view, in Igi2TerrainLodSettings settings) {
        _view = view;
        _settings = settings;
        Reset();
        int root = _owner.RootSize;
        int width = _owner.Tile.Width;
        int height = _owner.Tile.Height;
        // The root spans RootSize from cell 0,0 and can reach past the tile; Push may still drop
        // it.
        Push(_stack, new Square(0, 0, root, Vertex(0, 0), Vertex(root, 0), Vertex(root, root), Vertex(0, root)));
        // Reused for each popped square; the Middle closure reads it, so every midpoint is made
        // before the next pop overwrites it.
        var decisions = new EdgeDecision[5];
        while (_stack.Count > 0) {
            var square = _stack.Pop();
            _visited++;
            bool split = false;
            if (square.Size > 1) {
                // Every edge is decided, so the cache holds each shared edge's answer for the
                // neighbour that reaches it later.
                for (int edge = 0; edge < decisions.Length; edge++) {
                    int a = square.Corner(EdgeFrom[edge]);
                    int b = square.Corner(EdgeTo[edge]);
                    decisions[edge] = Decide(square, edge, a, b);
                    split |= decisions[edge].Split;
                }
                // A square on a join or reaching past the tile splits even if no edge asked, and
                // its unsplit edges carry morph 0.
                split |= IsOnJoin(square) || square.X + square.Size > width || square.Y + square.Size > height;
            }
            if (!split) {
                EmitLeaf(square);
                continue;
            }
            int half = square.Size / 2;
            int Middle(int edge) {
                var (x, y) = Midpoint(square, edge);
                return SplitVertex(x, y, square.Corner(EdgeFrom[edge]), square.Corner(EdgeTo[edge]), decisions[edge].Morph);
            }
            // Midpoints are made or fetched before any child is pushed, so a neighbour finds the
            // same vertex for a shared midpoint.
            int bottom = Middle(0);
            int right = Middle(1);
            int top = Middle(2);
            int left = Middle(3);
            int centre = Middle(4);
            int x0 = square.X, y0 = square.Y, x1 = square.X + half, y1 = square.Y + half;
            // A child wholly past the tile's last cell holds no terrain and is not walked.
            void Child(Square child) {
                if (child.X < width && child.Y < height) {
                    Push(_stack, child);
                }
            }
            // Pushed in this order, the lower left child pops first; each child keeps its parent's
            // V0 to V3 corner order.
            Child(new Square(x0, y1, half, left, centre, top, square.V3));
            Child(new Square(x1, y1, half, centre, right, square.V2, top));
            Child(new Square(x1, y0, half, bottom, square.V1, right, centre));
            Child(new Square(x0, y0, half, square.V0, bottom, centre, left));
        }
        var mesh = BuildMesh();
        return new Igi2TerrainTessellation(mesh, _drawn, _culled, _visited, _covered, _superseded) {
            LargestLeafOverSubmap = _largestOverSubmap,
        };
    }

    /// <summary>Empties every buffer and count a run fills.</summary>
    private void Reset() {
        _stack.Clear();
        _passes.Clear();
        _positions.Clear();
        _normals.Clear();
        _trueZ.Clear();
        _lights.Clear();
        _discarded.Clear();
        _weights.Clear();
        _vertices.Clear();
        _edges.Clear();
        foreach (var list in _indices) list.Clear();
        foreach (var list in _baseIndices) list.Clear();
        _ground.Clear();
        _culled = _visited = _drawn = _uncovered = _largestOverSubmap = 0;
        _covered = _superseded = 0;
    }

    /// <summary>
    /// Order-independent: the smaller index goes into the high 32 bits, so (5,3) and (3,5) both
    /// give (3 &lt;&lt; 32) | 5.
    /// </summary>
    private static long EdgeKey(int a, int b)
        => a < b
            ? ((long)a << 32) | (uint)b
            : ((long)b << 32) | (uint)a;

    private static readonly int[] CornerX   = [0, 1, 1, 0];
    private static readonly int[] CornerY   = [0, 0, 1, 1];
    /// <summary>
    /// Edges 0 to 3 run round the square, V0 to V1, V1 to V2, V2 to V3, V3 to V0; edge 4 is the
    /// diagonal V1 to V3, whose midpoint is the centre.
    /// </summary>
    private static readonly int[] EdgeFrom  = [0, 1, 2, 3, 1];
    private static readonly int[] EdgeTo    = [1, 2, 3, 0, 3];

    /// <summary>
    /// A square wholly inside a submap only adds its area to _superseded, and one out of sight only
    /// adds to _culled.
    /// </summary>
    private void Push(Stack<Square> stack, Square square) {
        if (_owner.Tile.IsWithinSubmap(square.X, square.Y, square.Size)) {
            _superseded += (long)square.Size * square.Size;
            return;
        }
        if (IsOutOfSight(square)) {
            _culled++;
            return;
        }
        stack.Push(square);
    }

    /// <summary>
    /// Splitting is forced when the square touches a submap, or when seams are on and a square
    /// larger than SeamSize lies on the root square's border.
    /// </summary>
    private bool IsOnJoin(Square square) {
        if (_owner.Tile.TouchesSubmap(square.X, square.Y, square.Size)) {
            return true;
        }
        int seam = _owner.SeamSize;
        int root = _owner.RootSize;
        return seam > 0 && square.Size > seam
            && (square.X == 0 || square.Y == 0
                || square.X + square.Size == root || square.Y + square.Size == root);
    }

    /// <summary>
    /// On the root border with seams on, the tile's seam height wins; otherwise points on a submap
    /// edge take HeightAt, and all others return null and keep their own or morphed height.
    /// </summary>
    private double? HeldHeight(int x, int y) {
        var tile = _owner.Tile;
        int root = _owner.RootSize;
        bool horizontal = y == 0 || y == root;
        if (_owner.SeamSize > 0 && (horizontal || x == 0 || x == root)) {
            if (tile.SeamHeight(_owner.EdgeX(x), _owner.EdgeY(y), horizontal) is { } h) {
                return h;
            }
        }
        return tile.IsOnSubmapEdge(_owner.EdgeX(x), _owner.EdgeY(y))
            ? _owner.HeightAt(x, y)
            : null;
    }

    /// <summary>
    /// E.g. edge 1 of a square at 8,0 with Size 8 runs from 16,0 to 16,8 and gives 16,4.
    /// </summary>
    private static (int X, int Y) Midpoint(Square square, int edge) {
        int ax = square.X + CornerX[EdgeFrom[edge]] * square.Size;
        int ay = square.Y + CornerY[EdgeFrom[edge]] * square.Size;
        int bx = square.X + CornerX[EdgeTo[edge]] * square.Size;
        int by = square.Y + CornerY[EdgeTo[edge]] * square.Size;
        return ((ax + bx) / 2, (ay + by) / 2);
    }

    /// <summary>
    /// The new vertex's Z is replaced by any held height, and it gets weight 1 in its material's
    /// slot and 0 elsewhere.
    /// </summary>
    private int Vertex(int x, int y) {
        long key = (long)y * (_owner.RootSize + 1) + x;
        if (_vertices.TryGetValue(key, out int vertex)) {
            return vertex;
        }
        vertex = _positions.Count;
        _vertices[key] = vertex;
        var position = _owner.PositionOf(x, y);
        double trueZ = position.Z;
        if (HeldHeight(x, y) is { } held) {
            position = new Vector3d(position.X, position.Y, held);
        }
        _positions.Add(position);
        _normals.Add(_owner.NormalAt(x, y));
        _trueZ.Add(trueZ);
        _lights.Add(_owner.LightAt(x, y));
        _discarded.Add(_owner.IsDiscarded(position.X, position.Y));
        byte material = _owner.MaterialAt(x, y);
        // A negative slot leaves every weight 0 and counts the vertex as uncovered.
        int homeSlot = _owner.SlotOf[material];
        for (int slot = 0; slot < _owner.SlotMaterials.Count; slot++) {
            _weights.Add(slot == homeSlot ? 1f : 0f);
        }
        _uncovered += homeSlot < 0 ? 1 : 0;
        return vertex;
    }

    /// <summary>
    /// If the point already has a vertex, the cached one is returned and a, b and morph are
    /// ignored.
    /// </summary>
    private int SplitVertex(int x, int y, int a, int b, float morph) {
        long key = (long)y * (_owner.RootSize + 1) + x;
        if (_vertices.TryGetValue(key, out int vertex)) {
            return vertex;
        }
        vertex = _positions.Count;
        _vertices[key] = vertex;

        double interior = _owner.HeightAt(x, y);
        // The average uses the endpoints' stored Z, so held or morphed ends feed into it.
        double parent = (_positions[a].Z + _positions[b].Z) * 0.5;
        double held = HeldHeight(x, y) ?? parent + Igi2TerrainLodSettings.MorphFraction(morph) * (interior - parent);
        _positions.Add(new Vector3d(_owner.EdgeX(x), _owner.EdgeY(y), held));
        _normals.Add(_owner.NormalAt(x, y));
        _trueZ.Add(interior);
        _lights.Add(_owner.LightAt(x, y));
        _discarded.Add(_owner.IsDiscarded(_owner.EdgeX(x), _owner.EdgeY(y)));
        // Example: morph 0.25 gives weight 0.5; endpoint weights 1 and 0 in a slot give
        // parentWeight 0.25, and 0.75 if that slot is home. If both ends' weights sum to 1 and
        // homeSlot is not negative, the new weights also sum to 1.
        float weight = MathF.Min(1f, morph * 2f);
        int slots = _owner.SlotMaterials.Count;
        int homeSlot = _owner.SlotOf[_owner.MaterialAt(x, y)];
        for (int slot = 0; slot < slots; slot++) {
            float parentWeight = (_weights[a * slots + slot] + _weights[b * slots + slot]) * (1f - weight) * 0.5f;
            _weights.Add(slot == homeSlot ? parentWeight + weight : parentWeight);
        }
        _uncovered += homeSlot < 0 ? 1 : 0;
        return vertex;
    }

    /// <summary>
    /// One answer per vertex pair makes both squares sharing an edge split it or neither, so no gap
    /// opens along it.
    /// </summary>
    private EdgeDecision Decide(Square square, int edge, int a, int b) {
        long key = EdgeKey(a, b);
        if (_edges.TryGetValue(key, out var cached)) {
            return cached;
        }
        var decision = Evaluate(square, edge, a, b);
        _edges[key] = decision;
        return decision;
    }

    private EdgeDecision Evaluate(Square square, int edge, int a, int b) {
        var eye = _view.Eye;
        var va = _positions[a];
        var vb = _positions[b];
        float ax = (float)(va.X - eye.X);
        float ay = (float)(va.Y - eye.Y);
        float az = (float)(va.Z - eye.Z);
        float bx = (float)(vb.X - va.X);
        float by = (float)(vb.Y - va.Y);
        float bz = (float)(vb.Z - va.Z);
        float cameraToVertex = 10f;
        // Near-vertical edges, whose height change exceeds ten times both the X and Y change,
        // never split.
        if (MathF.Abs(bz) > cameraToVertex * MathF.Abs(bx)
            && MathF.Abs(bz) > cameraToVertex * MathF.Abs(by)) {
            return new EdgeDecision(false, 0f);
        }

        float edgeLengthSquared = bx * bx + by * by + bz * bz;
        // Edges with squared length at most 4194304, length 2048 or less, never split.
        if (edgeLengthSquared <= 4194304f) {
            return new EdgeDecision(false, 0f);
        }

        // t locates the edge point closest to the eye, clamped to the ends; distanceSquared is
        // that point's squared distance.
        float t = Math.Clamp(-((ax * bx + ay * by + az * bz) / edgeLengthSquared), 0f, 1f);
        float cx = ax + t * bx;
        float cy = ay + t * by;
        float cz = az + t * bz;
        float distanceSquared = cx * cx + cy * cy + cz * cz;

        float threshold = Threshold(square, edge, a, b);
        // With f from Threshold, the edge splits only when its length over its distance exceeds f.
        threshold *= threshold * distanceSquared;
        if (edgeLengthSquared <= threshold) {
            return new EdgeDecision(false, 0f);
        }

        // Example: f 0.25 at distance 10000 gives threshold 6,250,000; an edge 3000 long has
        // squared length 9,000,000, so morph = (1.44 - 1) * 0.5 = 0.22.
        float morph = (edgeLengthSquared / threshold - 1f) * 0.5f;
        // The negated test also rejects NaN.
        if (!(morph > 0f)) {
            return new EdgeDecision(false, 0f);
        }
        // Morph reaches 1 once the squared ratio is 3 or more; below that it is rounded to a
        // multiple of 1/65535.
        return morph >= 1f
            ? new EdgeDecision(true, 1f)
            : new EdgeDecision(true, MathF.Round(morph * 65535f) / 65535f);
    }

    /// <summary>
    /// Compares the average true height of the ends with the tile height at the edge's midpoint
    /// cell, per Size * TexelWidth; a midpoint outside the tile gives 0.
    /// </summary>
    private float Threshold(Square square, int edge, int a, int b) {
        var (cellX, cellY) = Midpoint(square, edge);
        float delta = 0f;
        if ((uint)cellX < (uint)_owner.Tile.Width && (uint)cellY < (uint)_owner.Tile.Height) {
            delta = (float)(Math.Abs((_trueZ[a] + _trueZ[b]) * 0.5 - _owner.Tile.HeightAt(cellX, cellY))
                / (square.Size * _owner.Tile.TexelWidth));
        }
        return _settings.ThresholdFor(delta);
    }

    /// <summary>
    /// Bounds come from the level for this size, with cells shifted to that level (Size 8 at 16,24
    /// reads level 3, entry 2,3), then widened by the corners' stored Z.
    /// </summary>
    private bool IsOutOfSight(Square square) {
        var planes = _view.PlaneNormals;
        if (planes.IsEmpty) {
            return false;
        }

        int level = BitOperations.Log2((uint)square.Size);
        _owner.Bounds.GetBounds(level, square.X >> level, square.Y >> level,
            out float minZ, out float maxZ);
        for (int i = 0; i < 4; i++) {
            float z = (float)_positions[square.Corner(i)].Z;
            minZ = MathF.Min(minZ, z);
            maxZ = MathF.Max(maxZ, z);
        }

        var eye = _view.Eye;
        float minX = (float)(_owner.EdgeX(square.X) - eye.X);
        float maxX = (float)(_owner.EdgeX(square.X + square.Size) - eye.X);
        float minY = (float)(_owner.EdgeY(square.Y) - eye.Y);
        float maxY = (float)(_owner.EdgeY(square.Y + square.Size) - eye.Y);
        float minZr = (float)(minZ - eye.Z);
        float maxZr = (float)(maxZ - eye.Z);

        // Coordinates are eye-relative with no plane offset, so each plane passes through the eye;
        // the square is culled when all eight box corners lie strictly on the positive side of any
        // one plane.
        foreach (var normal in planes) {
            bool allInside = true;
            for (int i = 0; i < 8 && allInside; i++) {
                float px = (i & 1) == 0 ? minX : maxX;
                float py = (i & 2) == 0 ? minY : maxY;
                float pz = (i & 4) == 0 ? minZr : maxZr;
                allInside = px * normal.X + py * normal.Y + pz * normal.Z > 0f;
            }
            if (allInside) {
                return true;
            }
        }
        return false;
    }

    private void EmitLeaf(Square square) {
        _drawn++;
        _covered += (long)square.Size * square.Size;
        if (square.Size > _largestOverSubmap && _owner.Tile.OverlapsSubmap(square.X, square.Y, square.Size)) {
            _largestOverSubmap = square.Size;
        }
        // Both triangles share the V1 to V3 diagonal, edge 4 of the decisions.
        Emit(square.V0, square.V3, square.V1);
        Emit(square.V1, square.V3, square.V2);
    }

    /// <summary>
    /// A triangle with all three vertices discarded is dropped. Otherwise it joins the ground list
    /// and each slot with weight above 0 at any corner; a triangle touching no slot is only in the
    /// ground list.
    /// </summary>
    private void Emit(int a, int b, int c) {
        if (_discarded[a] && _discarded[b] && _discarded[c]) {
            return;
        }
        _ground.Add(a);
        _ground.Add(b);
        _ground.Add(c);
        int slots = _owner.SlotMaterials.Count;
        bool first = false;
        for (int slot = 0; slot < slots; slot++) {
            bool touches = _weights[a * slots + slot] > 0f
                || _weights[b * slots + slot] > 0f
                || _weights[c * slots + slot] > 0f;
            if (!touches) {
                continue;
            }
            var target = first ? _indices[slot] : _baseIndices[slot];
            first = true;
            target.Add(a); target.Add(b); target.Add(c);
        }
    }

    /// <summary>
    /// Each pass gets its slot's weights unpacked from the interleaved list, and its base triangles
    /// followed by its extra ones, with baseIndexCount counting the base triangles.
    /// </summary>
    private Igi2TerrainMesh BuildMesh() {
        int slots = _owner.SlotMaterials.Count;
        int vertexCount = _positions.Count;
        for (int slot = 0; slot < slots; slot++) {
            if (_indices[slot].Count + _baseIndices[slot].Count == 0) {
                continue;
            }
            int materialId = _owner.SlotMaterials[slot];
            var task = _owner.Materials[materialId];
            // With reuse on, the returned slices point into arrays the builder keeps and rewrites
            // on later runs.
            var weights = _reuseBuffers ? _passWeights[slot] : new float[vertexCount];
            if (_reuseBuffers) {
                EnsureCapacity(ref _passWeights[slot], vertexCount);
                weights = _passWeights[slot];
            }
            for (int v = 0; v < vertexCount; v++) {
                weights[v] = _weights[v * slots + slot];
            }
            int baseIndexCount = _baseIndices[slot].Count / 3;
            var combined = _baseIndices[slot];
            // AddRange appends into _baseIndices itself, which Reset clears at the next run.
            combined.AddRange(_indices[slot]);
            _passes.Add(new Igi2TerrainPass(
                materialId, task.TextureScale, task.DetailTextureScale,
                _reuseBuffers
                    ? CopyToBuffer(combined, ref _passIndices[slot])
                    : combined.ToArray(),
                baseIndexCount,
                weights.AsMemory(0, vertexCount),
                0));
        }
        return Igi2TerrainMesh.Create(_positions, _normals, _lights, _passes,
            _reuseBuffers ? CopyToBuffer(_ground, ref _groundBuffer) : _ground.ToArray(),
            _owner.Tile.Width, _owner.Tile.Height, _uncovered);
    }

    /// <summary>
    /// The returned slice has exactly the list's length; any slack past it is ignored.
    /// </summary>
    private static ReadOnlyMemory<int> CopyToBuffer(List<int> values, ref int[] buffer) {
        EnsureCapacity(ref buffer, values.Count);
        values.CopyTo(buffer);
        return buffer.AsMemory(0, values.Count);
    }

    /// <summary>
    /// Grows to the largest of count, 16 and double the old length: 0 with count 5 gives 16, 16
    /// with 20 gives 32, 16 with 40 gives 40.
    /// </summary>
    private static void EnsureCapacity<T>(ref T[] buffer, int count) {
        if (buffer.Length < count) {
            Array.Resize(ref buffer, Math.Max(count, Math.Max(16, buffer.Length * 2)));
        }
    }
}
