using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using FentaTec.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>The mode's round state as the server broadcasts it: how the round last ended, where the bomb stands and who carries it,
/// the fuse, buy and freeze times, the work going on at each site and each peer's risk share.</summary>
public sealed record ModeReport
{
    /// <summary>Nothing judged yet: no body of a team and no work.</summary>
    public static ModeReport None { get; } = new() { Attackers = -1, Carrier = -1, Planted = string.Empty, Working = Array.Empty<ModeWork>(), Risks = Array.Empty<ModeRisk>() };

    public int Target { get; init; }

    public int Attackers { get; init; } = -1;

    public RoundEnd Reason { get; init; }

    public string Planted { get; init; } = string.Empty;

    public Vector3d? BombAt { get; init; }

    public float BombYaw { get; init; }

    public int Carrier { get; init; } = -1;

    public Vector3d? DroppedAt { get; init; }

    public bool BombFlies { get; init; }

    public double FuseLeft { get; init; }

    public double FuseSeconds { get; init; }

    public double BuyLeft { get; init; }

    public double FreezeLeft { get; init; }

    public IReadOnlyList<ModeWork> Working { get; init; } = Array.Empty<ModeWork>();

    public IReadOnlyList<ModeRisk> Risks { get; init; } = Array.Empty<ModeRisk>();

    /// <summary>
    /// Clamps to 1.275 so the scaled value never exceeds 255 and fits the byte Read expects.
    /// </summary>
    private static int RiskByte(float share) => (int)Math.Round(Math.Clamp(share, 0f, 1.275f) * 200);

    private static int RiskStep(float share) => (int)Math.Round(Math.Clamp(share, 0f, 1.05f) * 20f);

    /// <summary>
    /// What a client sees of the report, as text: two reports with the same key draw the same,
    /// so the server tells a report again only when its key changes. Times left are not in it
    /// (the client counts them down), work shows in tenths and each risk in twentieths.
    /// </summary>
    public string Key
    {
        get
        {
            var key = new System.Text.StringBuilder();
            key.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"{Target}|{Attackers}|{(int)Reason}|{Planted}|{BombAt}|{Carrier}|{DroppedAt}|{BombFlies}|{FuseSeconds}");
            foreach (var work in Working)
            {
                key.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"|w{work.Slot}:{(int)Math.Round(Math.Clamp(work.Progress, 0f, 1f) * 10)}:{work.Defusing}");
            }

            foreach (var risk in Risks)
            {
                key.Append(System.Globalization.CultureInfo.InvariantCulture, $"|r{risk.Slot}:{RiskStep(risk.Share)}");
            }

            return key.ToString();
        }
    }

    /// <summary>Writes the report in the order <see cref="Read"/> takes it, each field clamped to its range.</summary>
    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteRanged(Math.Clamp(Target, 0, 255), 0, 255);
        writer.WriteRanged(Math.Clamp(Attackers, -1, 6), -1, 6);
        writer.WriteBits((uint)Reason & 0xF, 4);
        writer.WriteString(Planted ?? string.Empty, 8);
        writer.WriteBool(BombAt.HasValue);
        if (BombAt is { } bomb)
        {
            writer.WriteDouble(bomb.X);
            writer.WriteDouble(bomb.Y);
            writer.WriteDouble(bomb.Z);
        }

        // A full turn is one byte: 1.571 radians goes out as 64.
        double turn = BombYaw / (2 * Math.PI);
        writer.WriteBits((uint)((int)Math.Round((turn - Math.Floor(turn)) * 256) & 0xFF), 8);
        writer.WriteRanged(Math.Clamp(Carrier, -1, 65535), -1, 65535);
        writer.WriteBool(DroppedAt.HasValue);
        if (DroppedAt is { } dropped)
        {
            writer.WriteDouble(dropped.X);
            writer.WriteDouble(dropped.Y);
            writer.WriteDouble(dropped.Z);
            writer.WriteBool(BombFlies);
        }

        // Times left are rounded up to the tenth, so a fuse with any time left never reads zero.
        writer.WriteRanged(Tenths(FuseLeft, 4095, true), 0, 4095);
        writer.WriteRanged(Tenths(FuseSeconds, 4095, false), 0, 4095);
        writer.WriteRanged(Tenths(BuyLeft, 4095, true), 0, 4095);
        writer.WriteRanged(Tenths(FreezeLeft, 1023, true), 0, 1023);
        int workCount = Math.Min(Working.Count, 15);
        writer.WriteBits((uint)workCount, 4);
        for (var i = 0; i < workCount; i++)
        {
            ModeWork work = Working[i];
            writer.WriteRanged(Math.Clamp(work.Slot, 0, 65535), 0, 65535);
            writer.WriteRanged((int)Math.Round(Math.Clamp(work.Progress, 0f, 1f) * 255), 0, 255);
            writer.WriteBool(work.Defusing);
            writer.WriteRanged(Tenths(work.Seconds, 1023, false), 0, 1023);
        }

        int riskCount = Math.Min(Risks.Count, 31);
        writer.WriteBits((uint)riskCount, 5);
        for (var i = 0; i < riskCount; i++)
        {
            writer.WriteRanged(Math.Clamp(Risks[i].Slot, 0, 65535), 0, 65535);
            writer.WriteRanged(RiskByte(Risks[i].Share), 0, 255);
        }
    }

    private static int Tenths(double seconds, int maximum, bool up)
    {
        double tenths = Math.Max(0, seconds) * 10;
        return (int)Math.Min(up ? Math.Ceiling(tenths) : Math.Round(tenths), maximum);
    }

    /// <summary>Reads one report off the wire.</summary>
    public static ModeReport Read(ref BitReader reader)
    {
        // Fields are read in the order the server writes them; moving or adding a read shifts
        // every field after it.
        var target = reader.ReadRanged(0, 255);
        var attackers = reader.ReadRanged(-1, 6);
        var reason = (RoundEnd)(byte)reader.ReadBits(4);
        var planted = reader.ReadString(8);
        var bombAt = reader.ReadBool() ? new Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) : (Vector3d?)null;
        // Yaw comes as one byte of a full turn: 64 reads as 64/256 × 2π, about 1.571 radians.
        var bombYaw = (float)(reader.ReadBits(8) / 256.0 * 2 * Math.PI);
        var carrier = reader.ReadRanged(-1, 65535);
        var droppedAt = reader.ReadBool() ? new Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) : (Vector3d?)null;
        // The flying flag is on the wire only when a drop position was sent, so no bit is read for
        // it otherwise.
        var bombFlies = droppedAt is not null && reader.ReadBool();
        // Times travel in tenths of a second, so 4095 caps at 409.5 seconds and 125 reads as 12.5.
        var fuseLeft = reader.ReadRanged(0, 4095) / 10.0;
        var fuseSeconds = reader.ReadRanged(0, 4095) / 10.0;
        var buyLeft = reader.ReadRanged(0, 4095) / 10.0;
        // Freeze time has a narrower range, topping out at 102.3 seconds.
        var freezeLeft = reader.ReadRanged(0, 1023) / 10.0;
        // Four bits allow at most 15 sites at work in one report.
        var workCount = (int)reader.ReadBits(4);
        var working = new ModeWork[workCount];
        for (var i = 0; i < workCount; i++)
        {
            var site = reader.ReadRanged(0, 65535);
            // Progress arrives as a byte, so 255 reads as a full share of 1.0.
            var share = reader.ReadRanged(0, 255) / 255f;
            var contested = reader.ReadBool();
            var plantLeft = reader.ReadRanged(0, 1023) / 10f;
            working[i] = new ModeWork(site, share, contested, plantLeft);
        }
        // Five bits allow at most 31 risk entries per report.
        var riskCount = (int)reader.ReadBits(5);
        var risks = new ModeRisk[riskCount];
        for (var i = 0; i < riskCount; i++)
        {
            var peer = reader.ReadRanged(0, 65535);
            // Risk shares are scaled by 200, so a byte of 255 reads as 1.275, the same ceiling
            // RiskByte clamps to.
            risks[i] = new ModeRisk(peer, reader.ReadRanged(0, 255) / 200f);
        }
        return new ModeReport
        {
            Target = target, Attackers = attackers, Reason = reason, Planted = planted,
            BombAt = bombAt, BombYaw = bombYaw, Carrier = carrier, DroppedAt = droppedAt, BombFlies = bombFlies,
            FuseLeft = fuseLeft, FuseSeconds = fuseSeconds, BuyLeft = buyLeft, FreezeLeft = freezeLeft,
            Working = working, Risks = risks,
        };
    }

}
