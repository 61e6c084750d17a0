using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One placed tree: its world placement, size and the light it is lit with.
/// </summary>
/// <param name="Position">IGI world coordinates.</param>
/// <param name="Angles">Euler angles in <b>radians</b>.</param>
/// <param name="Scale">Per-tree size.</param>
/// <param name="Light">The tree's light colour.</param>
public readonly record struct Igi2Tree(Vector3d Position, Vector3f Angles, Vector3f Scale, Bgra32 Light);
