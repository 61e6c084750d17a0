using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One point source resolved out of the area scene, in world units,
/// with the half-size and colour of the glow drawn for it.
/// </summary>
public readonly record struct WorldGlow(Vector3d PositionUnits, float HalfSizeUnits, Bgra32 Colour);
