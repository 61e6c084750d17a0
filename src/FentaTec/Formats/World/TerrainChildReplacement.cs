using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// The generated node that stands in place of a leaf's child.
/// </summary>
public readonly record struct TerrainChildReplacement(TerrainGeneratedNode Node);
