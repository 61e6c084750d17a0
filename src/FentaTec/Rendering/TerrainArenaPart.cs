using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>One contiguous bucket range selected by a view.</summary>
public readonly record struct TerrainArenaPart(int Bucket, int IndexOffset, int IndexCount);
