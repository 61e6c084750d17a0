namespace FentaTec.Formats;

/// <summary>
/// Where a mesh draw record keeps its faces.
/// </summary>
public enum MeshDrawRecordStorage
{
    /// <summary>The indices are held inline in the record.</summary>
    InlineIndices = 0,

    /// <summary>The record refers to a face group table.</summary>
    FaceGroupTable = 1
}
