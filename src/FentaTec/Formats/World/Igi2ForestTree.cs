using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>One anonymous Forest decorator (mc_rts38).</summary>
public readonly record struct Igi2ForestTree(Vector3f Position, Vector3f Angles, Vector3f Scale, Bgra32 Light);
