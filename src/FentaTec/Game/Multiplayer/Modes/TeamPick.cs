using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The team pick when joining: the player's own team, both teams' rosters, and the
/// gate on which team may be chosen.
/// </summary>
public sealed record TeamPick(int OwnTeam, IReadOnlyList<string> Igi, IReadOnlyList<string> Conspiracy)
{
    /// <summary>The cyclable choices: a team, then automatic balance.</summary>
    public static IReadOnlyList<string> Choices { get; } = ["igi", "conspiracy", "auto"];

    /// <summary>The roster of one team.</summary>
    public IReadOnlyList<string> On(int team) => team == 1 ? Conspiracy : Igi;

    /// <summary>
    /// Whether <paramref name="team"/> can take another player: the player's own team
    /// always can; any other team only while it has no more players than the other
    /// team, not counting the player's own seat there.
    /// </summary>
    public bool Open(int team)
    {
        // Staying on one's own team never counts against the balance.
        if (team == OwnTeam)
        {
            return true;
        }

        int other = team == 1 ? 0 : 1;
        int total = On(team).Count;
        // The player's own seat is dropped from the team being left, so moving cannot be refused
        // by the player's own count: 2 against 3 including the player becomes 2 against 2, which
        // is open.
        int others = On(other).Count - (OwnTeam == other ? 1 : 0);
        // Equal counts are allowed; only a team already larger than the other is closed.
        return total <= others;
    }

    /// <summary>Builds a pick from the scoreboard lines and the player's own team.</summary>
    public static TeamPick Of(IReadOnlyList<ScoreboardLine> lines, int ownTeam)
    {
        ArgumentNullException.ThrowIfNull(lines);
        int firstTeam = ownTeam;
        // Lines with a team other than 0 or 1 land in neither roster.
        IReadOnlyList<string> igi = [.. lines.Where(l => l.Team == 0).Select(l => l.Name)];
        return new TeamPick(firstTeam, igi, [.. lines.Where(l => l.Team == 1).Select(l => l.Name)]);
    }
}
