using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
/// One skinning influence: how strongly a bone pulls one vertex.
/// </summary>
/// <param name="Weight">The influence's share of its vertex.</param>
/// <param name="TargetVertex">The index of the vertex the influence writes to.</param>
/// <param name="BoneIndex">The bone that drives it.</param>
public readonly record struct MefSkinInfluence(float Weight, int TargetVertex, int BoneIndex)
{
    /// <summary>How many bytes into a vertex the influence entries begin.</summary>
    public const int OffsetInVertex = MefVertex.DiffuseStride;

    /// <summary>The stride of the influence entries.</summary>
    public const int SizeInBytes = 8;
}
