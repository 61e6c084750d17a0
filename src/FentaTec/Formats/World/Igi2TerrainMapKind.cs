namespace FentaTec.Formats.World;

/// <summary>
/// How the engine uses one of a terrain's grid sidecar entries, recorded in the entry's
/// <c>+0x73</c> byte.
/// </summary>
public enum Igi2TerrainMapKind
{
    /// <summary>The material-index map.</summary>
    Material = 0,

    /// <summary>
    /// The 80 x 80 height column, read as little-endian wire shorts.
    /// </summary>
    Height = 2,

    /// <summary>The 80 x 80 light column, read as little-endian wire shorts.</summary>
    Light = 3
}
