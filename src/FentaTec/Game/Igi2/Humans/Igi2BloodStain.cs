using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>A blood stain stamped onto whatever the victim was struck on.</summary>
public readonly record struct Igi2BloodStain(IWorldCollider Struck, WorldIntersection Intersection, string Texture, float Radius);
