using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
/// One placement in a mission's attachment table: a named position and orientation.
/// </summary>
/// <param name="Name">The attachment's name.</param>
/// <param name="Position">The world-space position the attachment is placed at.</param>
/// <param name="Orientation">The orientation, a row-major rotation matrix.</param>
/// <param name="Value">Game-defined.</param>
public readonly record struct MefAttachment(string Name, Vector3f Position, Matrix3f Orientation, int Value)
{
    /// <summary>
    /// The size of one attachment record.
    /// </summary>
    public const int Stride = 68;

    /// <summary>
    /// The size of the name field in an attachment record.
    /// </summary>
    public const int NameSize = 16;

    /// <inheritdoc />
    public override string ToString() => $"{Name} at {Position}";
}

/// <summary>
/// One collision face in a mission's vertex table - an index triangle over its vertices, carrying its
/// material and lightmap rather than any shape of its own.
/// </summary>
public readonly record struct MefCollisionFace
{
    /// <summary>
    /// Creates one face.
    /// </summary>
    public MefCollisionFace(int I0, int I1, int I2, int Material, int Lightmap = 65535)
    {
        // Lightmap defaults to 65535, which the property documents as meaning no lightmap is
        // given. Leaving out the argument sets that value.
        this.I0 = I0;
        this.I1 = I1;
        this.I2 = I2;
        this.Material = Material;
        this.Lightmap = Lightmap;
    }

    /// <summary>
    /// The first vertex the face indexes.
    /// </summary>
    public int I0 { get; init; }

    /// <summary>
    /// The second vertex the face indexes.
    /// </summary>
    public int I1 { get; init; }

    /// <summary>
    /// The third vertex the face indexes.
    /// </summary>
    public int I2 { get; init; }

    /// <summary>
    /// The texture the face is drawn with.
    /// </summary>
    public int Material { get; init; }

    /// <summary>
    /// The lightmap the face is lit by; 65535 when none is given.
    /// </summary>
    public int Lightmap { get; init; }

    /// <summary>
    /// Splits the face into its fields.
    /// </summary>
    public void Deconstruct(out int I0, out int I1, out int I2, out int Material, out int Lightmap)
    {
        // The parameter names match the property names, so positional deconstruction gives the
        // fields in constructor order: three indices, then material, then lightmap.
        I0 = this.I0;
        I1 = this.I1;
        I2 = this.I2;
        Material = this.Material;
        Lightmap = this.Lightmap;
    }
}

/// <summary>
/// One collision sphere in a mission's sphere table.
/// </summary>
public readonly record struct MefCollisionSphere
{
    /// <summary>
    /// Creates one sphere.
    /// </summary>
    public MefCollisionSphere(Vector3f Centre, float Radius, int Field4, int Field5)
    {
        // The field order follows the constructor, and the numbering Field4 and Field5 places them
        // after centre and radius.
        this.Centre = Centre;
        this.Radius = Radius;
        this.Field4 = Field4;
        this.Field5 = Field5;
    }

    /// <summary>
    /// The sphere's world-space centre.
    /// </summary>
    public Vector3f Centre { get; init; }

    /// <summary>
    /// The sphere's radius.
    /// </summary>
    public float Radius { get; init; }

    /// <summary>
    /// The record's fourth field, game-defined.
    /// </summary>
    public int Field4 { get; init; }

    /// <summary>
    /// The record's fifth field, game-defined.
    /// </summary>
    public int Field5 { get; init; }

    /// <summary>
    /// Splits the sphere into its fields.
    /// </summary>
    public void Deconstruct(out Vector3f Centre, out float Radius, out int Field4, out int Field5)
    {
        // The out order matches the constructor, so a deconstructed sphere can be passed straight
        // back in to rebuild an equal value.
        Centre = this.Centre;
        Radius = this.Radius;
        Field4 = this.Field4;
        Field5 = this.Field5;
    }
}
