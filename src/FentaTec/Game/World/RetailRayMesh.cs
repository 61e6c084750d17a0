namespace FentaTec.Game.World;

/// <summary>Native IGI mesh data for retail ray tests.</summary>
public sealed class RetailRayMesh
{
    /// <summary>The most faces a sphere-tree leaf holds before it is split.</summary>
    private const int LeafFaces = 4;

    /// <summary>
    /// Creates the native arrays of a collision mesh: its vertices, its faces with their
    /// materials, a material's portal flag and global material, and a sphere tree over the faces.
    /// The tree is built here - node 0 bounding them all, each node halved at the median of its
    /// faces' centres along its longest side until a leaf holds at most four - with the faces
    /// reordered so every leaf's run is contiguous.
    /// </summary>
    public RetailRayMesh(FentaTec.Formats.World.MefCollisionMesh mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var vertices = new float[3 * mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            vertices[3 * i] = mesh.Vertices[i].X;
            vertices[3 * i + 1] = mesh.Vertices[i].Y;
            vertices[3 * i + 2] = mesh.Vertices[i].Z;
        }

        ReadOnlySpan<FentaTec.Formats.World.MefCollisionFace> source = mesh.Faces;
        // A face may name a material past the table; the tables reach every material a face names,
        // those rows reading as no portal and as the material itself.
        int materials = mesh.Materials;
        foreach (var face in source) materials = Math.Max(materials, face.Material + 1);
        Portal = new bool[materials];
        GlobalMaterial = new int[materials];
        for (int m = 0; m < materials; m++)
        {
            Portal[m] = mesh.IsPortal(m);
            GlobalMaterial[m] = mesh.GlobalMaterial(m);
        }

        var order = new int[source.Length];
        var centres = new Core.Numerics.Vector3f[source.Length];
        for (int f = 0; f < source.Length; f++)
        {
            order[f] = f;
            var face = source[f];
            centres[f] = (mesh.Vertices[face.I0] + mesh.Vertices[face.I1] + mesh.Vertices[face.I2]) * (1f / 3f);
        }

        var links = new List<int>();
        var spheres = new List<float>();
        var faceArray = source.ToArray();
        Build(0, source.Length);
        Faces = new int[4 * source.Length];
        for (int slot = 0; slot < order.Length; slot++)
        {
            var face = faceArray[order[slot]];
            Faces[4 * slot] = face.I0;
            Faces[4 * slot + 1] = face.I1;
            Faces[4 * slot + 2] = face.I2;
            Faces[4 * slot + 3] = face.Material;
        }

        Vertices = vertices;
        Links = [.. links];
        Spheres = [.. spheres];

        // Adds the node over order[start..start+count) and returns its index.
        int Build(int start, int count)
        {
            int node = links.Count / 4;
            links.AddRange([0, 0, 0, 0]);
            spheres.AddRange([0f, 0f, 0f, 0f]);
            Bound(node, start, count);
            if (count <= LeafFaces)
            {
                links[4 * node] = start;
                links[4 * node + 1] = count;
                return node;
            }

            var low = new Core.Numerics.Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var high = new Core.Numerics.Vector3f(float.MinValue, float.MinValue, float.MinValue);
            for (int i = start; i < start + count; i++)
            {
                var c = centres[order[i]];
                low = new(MathF.Min(low.X, c.X), MathF.Min(low.Y, c.Y), MathF.Min(low.Z, c.Z));
                high = new(MathF.Max(high.X, c.X), MathF.Max(high.Y, c.Y), MathF.Max(high.Z, c.Z));
            }

            float sx = high.X - low.X, sy = high.Y - low.Y, sz = high.Z - low.Z;
            int axis = sx >= sy && sx >= sz ? 0 : sy >= sz ? 1 : 2;
            Array.Sort(order, start, count, Comparer<int>.Create((p, q) =>
                Along(centres[p], axis).CompareTo(Along(centres[q], axis))));
            int half = count / 2;
            int left = Build(start, half);
            int right = Build(start + half, count - half);
            links[4 * node + 2] = left;
            links[4 * left + 3] = right;
            return node;
        }

        // The node's sphere: the centre of its faces' box, reaching the farthest of their vertices.
        void Bound(int node, int start, int count)
        {
            var low = new Core.Numerics.Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var high = new Core.Numerics.Vector3f(float.MinValue, float.MinValue, float.MinValue);
            for (int i = start; i < start + count; i++)
            {
                var face = faceArray[order[i]];
                foreach (int v in (ReadOnlySpan<int>)[face.I0, face.I1, face.I2])
                {
                    var p = mesh.Vertices[v];
                    low = new(MathF.Min(low.X, p.X), MathF.Min(low.Y, p.Y), MathF.Min(low.Z, p.Z));
                    high = new(MathF.Max(high.X, p.X), MathF.Max(high.Y, p.Y), MathF.Max(high.Z, p.Z));
                }
            }

            if (count == 0) return;
            var centre = (low + high) * 0.5f;
            float reach = 0f;
            for (int i = start; i < start + count; i++)
            {
                var face = faceArray[order[i]];
                foreach (int v in (ReadOnlySpan<int>)[face.I0, face.I1, face.I2])
                {
                    var offset = mesh.Vertices[v] - centre;
                    reach = MathF.Max(reach, offset.X * offset.X + offset.Y * offset.Y + offset.Z * offset.Z);
                }
            }

            spheres[4 * node] = centre.X;
            spheres[4 * node + 1] = centre.Y;
            spheres[4 * node + 2] = centre.Z;
            spheres[4 * node + 3] = MathF.Sqrt(reach);
        }

        static float Along(Core.Numerics.Vector3f value, int axis) => axis == 0 ? value.X : axis == 1 ? value.Y : value.Z;
    }

    /// <summary>Creates a native mesh from another mesh with replacement vertices and spheres.</summary>
    public RetailRayMesh(
        RetailRayMesh source, float[] vertices, float[] spheres)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(spheres);
        // Faces, links and material tables are shared by reference with the source, not copied, so
        // edits to them show through both meshes.
        Faces = source.Faces;
        Links = source.Links;
        Portal = source.Portal;
        GlobalMaterial = source.GlobalMaterial;
        // The replacement arrays are stored as given; callers must keep them sized for the shared
        // faces and links, three floats per vertex and four per sphere.
        Vertices = vertices;
        Spheres = spheres;
    }

    /// <summary>Four integers per face: three vertex indices and a material index.</summary>
    public int[] Faces { get; }

    /// <summary>Native float vertices, three floats per vertex.</summary>
    public float[] Vertices { get; }

    /// <summary>Native float spheres, four floats per tree node.</summary>
    public float[] Spheres { get; }

    /// <summary>Native face links.</summary>
    public int[] Links { get; }

    /// <summary>Portal flag for each face material index.</summary>
    public bool[] Portal { get; }

    /// <summary>Global material for each face material index.</summary>
    public int[] GlobalMaterial { get; }

    /// <summary>Number of native face records.</summary>
    public int FaceCount => Faces.Length / 4;

    /// <summary>Number of native sphere-tree records.</summary>
    public int SphereCount => Spheres.Length / 4;
}
