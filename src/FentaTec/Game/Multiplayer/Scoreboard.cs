/*
 * Builds the score table from a Match and serializes it in full. Of keeps only players with a
 * non-negative slot, sorts them by slot, and fills entity and ping from optional lookups. Write
 * emits the round, both team scores, a row count and each row. Read returns null when the count
 * exceeds 256 or the reader overflows.
 */
using System;
using System.Linq;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// One row of the score table.
/// </summary>
public readonly record struct ScoreboardLine(
    int Slot,
    string Name,
    int Team,
    int Money,
    int Kills,
    int Deaths,
    bool IsAlive,
    int Entity = -1,
    int Ping = 0,
    string Skin = "");

/// <summary>The whole table, sent whole rather than as a delta.</summary>
public sealed record Scoreboard(int Round, int GoodScore, int BadScore, ScoreboardLine[] Lines)
{
    public static Scoreboard Of(Match match, Func<int, int>? entityOf = null, Func<int, int>? pingOf = null)
    {
        ArgumentNullException.ThrowIfNull(match);
        // Team scores come from ScoreOf(0) as good and ScoreOf(1) as bad; without entityOf a row
        // gets entity -1, and without pingOf it gets ping 0.
        return new(
            match.Round,
            match.ScoreOf(0),
            match.ScoreOf(1),
            match.Players.Values.Where(p => p.Slot >= 0).OrderBy(p => p.Slot).Select(p => new ScoreboardLine(p.Slot, p.Name, p.Team, p.Money, p.Kills, p.Deaths, p.IsAlive, entityOf?.Invoke(p.Slot) ?? -1, pingOf?.Invoke(p.Slot) ?? 0, p.Skin)).ToArray());
    }

    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteVarUInt((uint)Round);
        writer.WriteVarInt(GoodScore);
        writer.WriteVarInt(BadScore);
        writer.WriteVarUInt((uint)Lines.Length);
        foreach (var line in Lines)
        {
            writer.WriteVarUInt((uint)line.Slot);
            writer.WriteString(line.Name, 32);
            writer.WriteVarInt(line.Team);
            writer.WriteVarInt(line.Money);
            writer.WriteVarUInt((uint)line.Kills);
            writer.WriteVarUInt((uint)line.Deaths);
            writer.WriteBool(line.IsAlive);
            writer.WriteVarInt(line.Entity);
            // Ping is clamped before the unsigned cast, so -5 goes out as 0 and 12000 as 9999.
            writer.WriteVarUInt((uint)Math.Clamp(line.Ping, 0, 9_999));
            writer.WriteString(line.Skin, 16);
        }
    }

    public static Scoreboard? Read(ref BitReader reader)
    {
        int round = (int)reader.ReadVarUInt();
        int good = reader.ReadVarInt();
        int bad = reader.ReadVarInt();
        uint count = reader.ReadVarUInt();
        // Checking the count before allocating caps the array at 256 rows, however large a count
        // the stream claims.
        if (reader.IsOverflowed || count > 256u)
            return null;
        var lines = new ScoreboardLine[(int)count];
        for (int i = 0; i < lines.Length; i++)
            lines[i] = new ScoreboardLine((int)reader.ReadVarUInt(), reader.ReadString(32), reader.ReadVarInt(),
                                          reader.ReadVarInt(), (int)reader.ReadVarUInt(), (int)reader.ReadVarUInt(),
                                          reader.ReadBool(), reader.ReadVarInt(), (int)reader.ReadVarUInt(),
                                          reader.ReadString(16));
        // This second overflow check catches rows cut short after a count that passed the first
        // check.
        return reader.IsOverflowed ? null : new Scoreboard(round, good, bad, lines);
    }
}
