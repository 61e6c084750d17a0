/*
 * Tracks the money and score of one match: each player's money, kills, deaths and objectives,
 * keyed by slot, plus two team scores and a round count. Callers report events such as joins,
 * kills, spawns, objectives and round ends. The slot-keyed calls ignore or refuse slots that are
 * not in the match. Earnings go through Pay, which applies the cap and the zero floor. Every
 * amount comes from the current MultiplayerRules, which can be replaced during the match.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Match.Move changes Slot so that it keeps matching this player's key in Players.
/// </summary>
public sealed class MatchPlayer(int slot, string name, int team, int money)
{
    public int Slot { get; internal set; } = slot;
    public string Name { get; } = name;
    public string Skin { get; set; } = "";
    public int Team { get; set; } = team;
    public int? NextTeam { get; set; }
    public int Money { get; set; } = money;
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Objectives { get; set; }
    public bool IsAlive { get; set; }
    /// <summary>
    /// Holds the time of the last death, in the same clock as the now arguments. It is null while
    /// the player is alive, and SpawnCost charges nothing when it is null.
    /// </summary>
    public double? DiedAt { get; set; }
}

public sealed class Match
{
    /// <summary>
    /// -1 matches no team, so SpawnCost gives no player the defender price until this is set.
    /// </summary>
    public int DefendingTeam { get; set; } = -1;

    private MultiplayerRules _rules;
    private readonly Dictionary<int, MatchPlayer> _players = [];
    /// <summary>
    /// Only teams 0 and 1 have scores; ScoreOf returns 0 for any other team number, negatives
    /// included, because of the unsigned cast.
    /// </summary>
    private readonly int[] _teamScores = new int[2];

    public Match(MultiplayerRules rules)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
    }

    public MultiplayerRules Rules
    {
        get => _rules;
        set => _rules = value ?? throw new ArgumentNullException(nameof(value));
    }
    public IReadOnlyDictionary<int, MatchPlayer> Players => _players;
    public int Round { get; private set; }

    public bool IsFreeForAll { get; set; }

    public int ScoreOf(int team) => (uint)team < 2 ? _teamScores[team] : 0;

    public MatchPlayer Join(int slot, string name, int team)
    {
        var player = new MatchPlayer(slot, name, team, Math.Min(Rules.MoneyStart, Rules.MoneyCap))
        {
            IsAlive = true,
        };
        // A slot that is already taken is overwritten, so a rejoin starts over with fresh stats
        // and starting money.
        _players[slot] = player;
        return player;
    }

    public void Leave(int slot) => _players.Remove(slot);

    public void Move(int from, int to)
    {
        // If the target slot is occupied, the player there is replaced.
        if (_players.Remove(from, out var player))
        {
            player.Slot = to;
            _players[to] = player;
        }
    }

    /// <summary>The money books of one kill.</summary>
    public void Kill(int victim, int killer, double now)
    {
        if (!_players.TryGetValue(victim, out var victimPlayer)) return;
        victimPlayer.Deaths++;
        victimPlayer.IsAlive = false;
        victimPlayer.DiedAt = now;
        // A suicide, or a killer slot that is not in the match, counts only the victim's death.
        if (killer == victim || !_players.TryGetValue(killer, out var killerPlayer))
            return;
        // A team kill pays MoneyTeamKill and gives no kill credit; in free-for-all, teammates
        // count as normal kills.
        if (killerPlayer.Team == victimPlayer.Team && !IsFreeForAll)
        {
            Pay(killerPlayer, Rules.MoneyTeamKill);
            return;
        }
        killerPlayer.Kills++;
        Pay(killerPlayer, Rules.MoneyKill);
    }

    public int SpawnCost(int slot, double now)
    {
        if (!_players.TryGetValue(slot, out var player) || player.DiedAt is not { } died)
            return 0;
        // The rules set the price from the time since death and from whether the player's team is
        // defending.
        return Rules.SpawnCost(now - died, player.Team == DefendingTeam);
    }

    /// <summary>Spends the cost of a life and brings the player back.</summary>
    public bool TrySpawn(int slot, double now)
    {
        if (!_players.TryGetValue(slot, out var player) || player.IsAlive)
            return false;
        int cost = SpawnCost(slot, now);
        // If the player cannot pay, they stay dead and nothing is charged.
        if (player.Money < cost)
            return false;
        player.Money -= cost;
        player.IsAlive = true;
        player.DiedAt = null;
        return true;
    }

    public void ObjectiveWon(int winningTeam, int resolver)
    {
        foreach (var player in _players.Values)
            Pay(player, player.Team == winningTeam ? Rules.MoneyObjectiveTeamWin : Rules.MoneyObjectiveTeamLost);
        if (_players.TryGetValue(resolver, out var mvp))
        {
            mvp.Objectives++;
            Pay(mvp, Rules.MoneyObjectivePlayerWin);
        }
    }

    public void RoundOver(int winningTeam)
    {
        Round++;
        // Round still advances for a winner outside 0 and 1, such as -1, but no team scores.
        if ((uint)winningTeam < 2) _teamScores[winningTeam]++;
        foreach (var player in _players.Values)
            Pay(player, player.Team == winningTeam ? Rules.MoneyMissionWin : Rules.MoneyMissionLost);
    }

    public bool IsMapOver(double minutes)
    {
        // A limit of zero or less turns that check off. For example, MapMaxRounds 30 ends the map
        // after the thirtieth RoundOver.
        if (Rules.MapMaxRounds > 0 && Round >= Rules.MapMaxRounds)
            return true;
        if (Rules.MapMaxMinutes > 0 && minutes >= Rules.MapMaxMinutes)
            return true;
        return Rules.MapMaxTeamScore > 0
            && (_teamScores[0] >= Rules.MapMaxTeamScore || _teamScores[1] >= Rules.MapMaxTeamScore);
    }

    /// <summary>
    /// A new map: the rounds and scores nil and everyone back to starting money,
    /// alive — players stay in the match.
    /// </summary>
    public void NewMap()
    {
        Round = 0;
        Array.Clear(_teamScores);
        foreach (var player in _players.Values)
        {
            player.Money = Math.Min(Rules.MoneyStart, Rules.MoneyCap);
            player.Kills = 0;
            player.Deaths = 0;
            player.Objectives = 0;
            player.IsAlive = true;
            player.DiedAt = null;
        }
    }

    public void Award(int slot, int amount)
    {
        if (_players.TryGetValue(slot, out var player))
            Pay(player, amount);
    }

    public bool TrySpend(int slot, int price)
    {
        if (!_players.TryGetValue(slot, out var player) || player.Money < price)
            return false;
        player.Money -= price;
        return true;
    }

    /// <summary>A round's pay on its own.</summary>
    public void PayRound(int winningTeam)
    {
        // Pays like RoundOver, but does not count a round or give a team a point.
        foreach (var player in _players.Values)
            Pay(player, player.Team == winningTeam ? Rules.MoneyMissionWin : Rules.MoneyMissionLost);
    }

    /// <summary>
    /// Swaps sides: the scores swap, money resets to its start, the team rolls
    /// over, teams 0 and 1 only.
    /// </summary>
    public void SwapSides()
    {
        (_teamScores[0], _teamScores[1]) = (_teamScores[1], _teamScores[0]);
        foreach (var player in _players.Values)
        {
            player.Money = Math.Min(Rules.MoneyStart, Rules.MoneyCap);
            // Players on teams other than 0 and 1 keep their team, but their money is still reset.
            player.Team = player.Team switch
            {
                0 => 1,
                1 => 0,
                _ => player.Team,
            };
        }
    }

    public void AddTeamScore(int team, int points)
    {
        // Points may be negative; the score does not go below zero.
        if ((uint)team < 2)
            _teamScores[team] = Math.Max(0, _teamScores[team] + points);
    }

    /// <summary>Positive sums are capped at the max; negative sums floor at zero.</summary>
    private void Pay(MatchPlayer player, int amount)
    {
        // The cap is the higher of MoneyCap and current money, so a player already above the cap
        // keeps the excess but gains nothing. With cap 16000, money 17000 plus 300 stays 17000,
        // and money 15900 plus 300 becomes 16000. Debits stop at 0.
        player.Money = amount >= 0
            ? Math.Min(player.Money + amount, Math.Max(Rules.MoneyCap, player.Money))
            : Math.Max(0, player.Money + amount);
    }
}
