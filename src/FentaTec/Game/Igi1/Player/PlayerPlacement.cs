using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>The shared ground-snap orchestration: scene spawns, editor placement, and snapshot bodies.</summary>
internal static class PlayerPlacement
{
    /// <summary>Places the body at a scaled anchor with the given yaw and snaps it to the ground.</summary>
    internal static bool Place(
        PlayerBody body,
        IGroundHeightField? terrain,
        Vector3d at,
        float yaw)
    {
        // Anchors are scaled by 4096 on every axis. An anchor of (1, 0.5, 0) becomes (4096, 2048,
        // 0).
        body.Position = new Vector3d(at.X * 4096.0, at.Y * 4096.0, at.Z * 4096.0);
        body.Yaw = yaw;
        // Returns whether the ground snap succeeded. Position and yaw stay set even when it fails.
        return body.PlaceOnGround(terrain);
    }

    /// <summary>
    /// Places a captured spawn: at its position, with its facing (the yaw is the negated
    /// spawn gamma) and a level pitch, snapped to the ground. When a registration ray cast
    /// is supplied it serves as the body's walls for the snap only.
    /// </summary>
    internal static bool PlaceAt(
        PlayerBody body,
        IGroundHeightField? terrain,
        PlayerSpawnPoint spawn,
        WorldRayCast? registrationGround)
    {
        body.Position = spawn.Position;
        // Spawn facing is negated into yaw. A gamma of 0.5 gives a yaw of -0.5.
        body.Yaw = -spawn.Gamma;
        body.Pitch = 0f;
        // The registration ray cast stands in as walls only for this snap.
        var saved = body.Walls;
        if (registrationGround is not null)
            body.Walls = registrationGround;
        try
        {
            return body.PlaceOnGround(terrain);
        }
        finally
        {
            // Restores the original walls even when the snap throws.
            body.Walls = saved;
        }
    }
}
