using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>A level's collision as a ray query: whether a segment strikes a wall or the ground.</summary>
public interface ICollisionWorld
{
    /// <summary>Casts from <paramref name="origin"/> to <paramref name="target"/>; true with the hit where something is struck.</summary>
    bool Cast(Vector3d origin, Vector3d target, out WorldRayHit hit);
}
