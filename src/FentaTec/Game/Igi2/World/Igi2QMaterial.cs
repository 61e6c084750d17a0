using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>One physics material (<c>Q_MATERIAL</c>).</summary>
public readonly record struct Igi2QMaterial(float Transparency, float Density,
    float Friction, Vector3f Color);
