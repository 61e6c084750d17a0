using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;

namespace FentaTec.Game.Igi1.Multiplayer;

//   The humans a dropout steers around. vicinity() looks past "other clients": the
// MP_LAST_MISSION_DONE leftover is not a connection in the dedicated server's player slot, yet
// this client keeps steering from it wherever it was left standing. Shown runaways keep moving
// with their input on the server; the dead are not standing anywhere.
internal static class SessionHumans
{
    /// <summary>
    /// The delegate re-reads missionPlayerCounts on every enumeration, so a change takes effect
    /// without calling Meet again.
    /// </summary>
    public static void Meet(MissionWorld world, PlayerCamera self, Func<bool> missionPlayerCounts) =>
        self.OtherHumans = () => Others(world, self, missionPlayerCounts());

    public static IEnumerable<Vector3d> Others(MissionWorld world, PlayerCamera self, bool missionPlayerCounts)
    {
        var claimed = world.Player;
        // The mission's own player counts only when asked for, is not this camera, and is alive.
        if (missionPlayerCounts
            && claimed is not null && !ReferenceEquals(claimed, self) && !world.IsPlayerDead)
            yield return claimed.Body.Position;
        // Each source skips this camera itself and the dead, so a bot never steers around its own
        // position or a corpse.
        foreach (var remote in world.NetworkPlayers)
            if (!ReferenceEquals(remote.Player, self) && !remote.IsDead)
                yield return remote.Player.Body.Position;
        foreach (var partner in world.ShownPartners)
            if (!ReferenceEquals(partner.Player, self) && !partner.IsDead)
                yield return partner.Player.Body.Position;
    }
}
