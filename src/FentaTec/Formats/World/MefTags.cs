using FentaTec.Core;
using FentaTec.Formats.Animation;

namespace FentaTec.Formats.World;

/// <summary>
/// The chunk tags of a mef model file.
/// </summary>
public static class MefTags
{
    /// <summary>The tag of the bone hierarchy chunk.</summary>
    public static FourCc BoneHierarchy => Igi2BoneHierarchy.ChunkTag;

    /// <summary><c>HSEM</c>: the mesh.</summary>
    public static FourCc Mesh { get; } = FourCc.FromString("HSEM");

    /// <summary><c>SEMS</c>: the shadow mesh.</summary>
    public static FourCc ShadowMesh { get; } = FourCc.FromString("SEMS");

    /// <summary><c>XTVM</c>: the vertices in the older layout.</summary>
    public static FourCc LegacyVertices { get; } = FourCc.FromString("XTVM");

    /// <summary><c>ATTA</c>: the model's attached objects.</summary>
    public static FourCc Attachments { get; } = FourCc.FromString("ATTA");

    /// <summary><c>MANB</c>: the bone names.</summary>
    public static FourCc BoneNames { get; } = FourCc.FromString("MANB");

    /// <summary>
    /// <c>HPRM</c>: sixteen morph channels, each a count then that many (vertex index, three
    /// deltas) quadruples; see <see cref="MefMorph"/>.
    /// </summary>
    public static FourCc Morphs { get; } = FourCc.FromString("HPRM");

    /// <summary><c>WOLG</c>: the glows.</summary>
    public static FourCc Glows { get; } = FourCc.FromString("WOLG");

    /// <summary>
    /// <c>TROP</c>: the model's portals, twenty bytes each — five little-endian integers; see
    /// <see cref="MefPortal"/>.
    /// </summary>
    public static FourCc Portals { get; } = FourCc.FromString("TROP");

    /// <summary><c>CFTP</c>: the faces the portals cut, three integers each.</summary>
    public static FourCc PortalFaces { get; } = FourCc.FromString("CFTP");

    /// <summary><c>XVTP</c>: the vertices the portal faces index, three floats each.</summary>
    public static FourCc PortalVertices { get; } = FourCc.FromString("XVTP");

    /// <summary><c>TXAN</c>: the texture animation.</summary>
    public static FourCc TextureAnimation { get; } = FourCc.FromString("TXAN");

    /// <summary><c>D3DR</c>: the render header.</summary>
    public static FourCc RenderHeader { get; } = FourCc.FromString("D3DR");

    /// <summary><c>XTRV</c>: the vertices.</summary>
    public static FourCc Vertices { get; } = FourCc.FromString("XTRV");

    /// <summary><c>DNER</c>: the draw records.</summary>
    public static FourCc DrawRecords { get; } = FourCc.FromString("DNER");

    /// <summary><c>ECAF</c>: the face indices.</summary>
    public static FourCc FaceIndices { get; } = FourCc.FromString("ECAF");

    /// <summary><c>PMTL</c>: the lightmap page names.</summary>
    public static FourCc LightmapPages { get; } = FourCc.FromString("PMTL");

    /// <summary><c>HSMC</c>: the collision mesh.</summary>
    public static FourCc CollisionMesh { get; } = FourCc.FromString("HSMC");

    /// <summary><c>XTVC</c>: the collision vertices.</summary>
    public static FourCc CollisionVertices { get; } = FourCc.FromString("XTVC");

    /// <summary><c>ECFC</c>: the collision faces.</summary>
    public static FourCc CollisionFaces { get; } = FourCc.FromString("ECFC");

    /// <summary><c>TAMC</c>: the collision materials.</summary>
    public static FourCc CollisionMaterials { get; } = FourCc.FromString("TAMC");

    /// <summary><c>HPSC</c>: the collision spheres.</summary>
    public static FourCc CollisionSpheres { get; } = FourCc.FromString("HPSC");
}
