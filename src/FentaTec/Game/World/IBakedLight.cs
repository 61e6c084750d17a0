using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Light baked into the level, sampled where a body stands to judge how visible it is.</summary>
public interface IBakedLight
{
    /// <summary>The light at <paramref name="point"/>, or null where this source has none to give.</summary>
    float? LightAt(Vector3d point);
}
