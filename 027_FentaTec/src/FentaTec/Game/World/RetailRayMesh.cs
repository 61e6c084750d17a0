namespace FentaTec.Game.World;

/// <summary>Native IGI mesh data for retail ray tests.</summary>
public sealed class RetailRayMesh
{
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
