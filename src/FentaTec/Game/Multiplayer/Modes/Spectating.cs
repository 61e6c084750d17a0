using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Body spectating: who a dead player watches. This is the kill cam, plus watching a
/// live player (only a teammate in team games). As in <see cref="TeamPick"/>, it works
/// from the session's scoreboard and teams.
/// </summary>
public static class Spectating
{
    /// <summary>
    /// How long the camera stays on the killer after a kill.
    /// </summary>
    public const double KillCamSeconds = 3.5;

    /// <summary>
    /// The kill cam, or else a live player: within <see cref="KillCamSeconds"/> of a death
    /// (<paramref name="pick"/> 0), the camera stays on whoever killed the player.
    /// </summary>
    /// <remarks>
    /// The distance to the killer is measured from where the player fell, when that is
    /// given; otherwise it is 0.
    /// </remarks>
    public static SpectateTarget? Pick(
        Scoreboard board, int own, bool teams, Func<int, Vector3d?> positionOf, int pick,
        (int Killer, double Age)? killedBy, Vector3d? fellAt)
    {
        ArgumentNullException.ThrowIfNull(positionOf);
        // The kill cam only holds the first choice and only while the killer's position is known;
        // a suicide or an expired timer falls through to the live players.
        if (pick == 0 && killedBy is (int killer, double age) && killer != own && age < KillCamSeconds && board is not null
            && positionOf(killer) is { } at)
        {
            // A killer missing from the scoreboard still gets a target, named "?".
            string name = board.Lines.Where(l => l.Entity == killer).Select(l => l.Name).FirstOrDefault() ?? "?";
            return new SpectateTarget(killer, name, at, true,
                fellAt is { } f ? (float)(Vector3d.Distance(f, at) / WorldScene.UnitsPerMetre) : 0f);
        }

        // Choice 0 was the kill cam, so the live players start at choice 1; Math.Max keeps a
        // skipped kill cam on choice 0.
        return Pick(board, own, teams, positionOf, Math.Max(0, pick - 1));
    }

    public static SpectateTarget? Pick(Scoreboard board, int own, bool teams, Func<int, Vector3d?> positionOf, int pick)
    {
        ArgumentNullException.ThrowIfNull(positionOf);
        if (board is null)
        {
            return null;
        }

        // A player with no scoreboard line gets team -1, so in team games no one matches and there
        // is nothing to watch.
        int team = board.Lines.Where(l => l.Entity == own).Select(l => l.Team).DefaultIfEmpty(-1).First();
        List<SpectateTarget> candidates = [];
        // Ordering by slot keeps the cycle stable between calls, so the same pick lands on the
        // same player.
        foreach (ScoreboardLine line in board.Lines.OrderBy(l => l.Slot))
        {
            // Negative entities, the player themself, the dead and, in team games, the other side
            // are never offered.
            if (line.Entity < 0 || line.Entity == own || !line.IsAlive || (teams && line.Team != team))
            {
                continue;
            }

            if (positionOf(line.Entity) is { } at)
            {
                candidates.Add(new SpectateTarget(line.Entity, line.Name, at, false, 0f));
            }
        }
        // The double modulo wraps any pick, negative included, into range: with 3 candidates, -1
        // gives 2 and 4 gives 1.
        return candidates.Count == 0 ? null : candidates[((pick % candidates.Count) + candidates.Count) % candidates.Count];
    }
}
