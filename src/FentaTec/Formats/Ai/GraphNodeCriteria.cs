namespace FentaTec.Formats.Ai;

/// <summary>
/// What a node <i>is for</i>, beyond being a routing waypoint.
/// </summary>
/// <remarks>
/// The values are the three <c>NODECRITERIA_*</c> functions FOX2.EXE's symbol table does name.
/// </remarks>
[Flags]
public enum GraphNodeCriteria
{
    /// <summary>No criterion: a node characters stand and walk between by choice.</summary>
    None = 0x00,

    /// <summary>A node characters stand in to open or cross a door.</summary>
    Door = 0x01,

    /// <summary>A node characters stand in to look somewhere.</summary>
    View = 0x02,

    /// <summary>A node characters stand in to take a stair.</summary>
    Stair = 0x04
}
