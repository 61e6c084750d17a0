namespace FentaTec.Formats.Ilff;

/// <summary>
/// How an <c>IRES</c> entry is classed (<c>FblChunkTypTable::ChunkParser_Ires_Entries</c>,
/// <c>FOX2.EXE</c> <c>0x428b1e</c>).
/// </summary>
public enum IresEntryKind
{
    /// <summary>A primary resource node: class <c>1</c> plus a <c>BODY</c> group child.</summary>
    Body,

    /// <summary>A named secondary resource: class <c>1</c> plus a <c>PATH</c> group child.</summary>
    Path,

    /// <summary>An opaque classification string: class <c>2</c>, no discrimination letter.</summary>
    ContextString
}
