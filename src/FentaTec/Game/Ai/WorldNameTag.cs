namespace FentaTec.Game.Ai;

using FentaTec.Core.Numerics;

/// <summary>
/// A name the post-pass draws, its centre at a world point.
/// </summary>
/// <remarks>
/// The screen position is the renderer's: it comes from the same projection
/// that places the sprite.
/// </remarks>
public readonly record struct WorldNameTag(Vector3d AnchorMetres, string Name);
