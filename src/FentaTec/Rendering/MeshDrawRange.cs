namespace FentaTec.Rendering;

/// <summary>
/// The range of a mesh's shared index array one draw should play: the mesh's own
/// <c>index_bank_start</c> and <c>index_count</c> fields.
/// </summary>
/// <remarks>
/// This is the seam between the CSF parser and the renderer. A mesh's index array is one flat
/// array shared across every mesh in the level; <see cref="IndexOffset"/> and <see cref="IndexCount"/>
/// are how an individual mesh owns a slice of it.
/// </remarks>
/// <param name="IndexOffset">Where the range starts, in indices rather than bytes.</param>
/// <param name="IndexCount">How many indices it runs.</param>
public readonly record struct MeshDrawRange(int IndexOffset, int IndexCount);
