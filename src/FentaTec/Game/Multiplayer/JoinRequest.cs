/*
 * Turns a player's join request into a bit-packed message and reads it back. Encode writes the
 * protocol version first, then each string with its byte cap, the update rate, the rate and two
 * flags. Decode must read the same fields in the same order. It returns null if the version
 * differs or the read runs past the data.
 */
using System;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

public sealed record JoinRequest(
    string PlayerName,
    string Version,
    string Password,
    string Content = "",
    string Skin = "",
    int UpdateRate = 0,
    int Rate = 0,
    bool Watch = false,
    bool Sync = false)
{
    public const int MaxNameBytes = 32;

    public int Rate { get; init; } = Rate;

    public byte[] Encode()
    {
        var writer = new BitWriter(256);
        writer.WriteRanged(MultiplayerProtocol.Version, 0, 255);
        writer.WriteString(PlayerName, MaxNameBytes);
        writer.WriteString(Version, MaxNameBytes);
        writer.WriteString(Password, 64);
        writer.WriteString(Content, 16);
        writer.WriteString(Skin, 16);
        writer.WriteRanged(Math.Clamp(UpdateRate, 0, 255), 0, 255);
        // Rate is sent in units of 1024 and clamped to 12 bits, so it comes back rounded down:
        // 50000 is sent as 48 and decodes as 49152, and negative rates become 0.
        writer.WriteRanged(Math.Clamp(Rate / 1024, 0, 4095), 0, 4095);
        writer.WriteBool(Watch);
        writer.WriteBool(Sync);
        return writer.ToArray();
    }

    public static JoinRequest? Decode(ReadOnlySpan<byte> data)
    {
        var reader = new BitReader(data);
        if (reader.ReadRanged(0, 255) != MultiplayerProtocol.Version) return null;
        var request = new JoinRequest(
            PlayerName: reader.ReadString(MaxNameBytes),
            Version: reader.ReadString(MaxNameBytes),
            Password: reader.ReadString(64),
            Content: reader.ReadString(16),
            Skin: reader.ReadString(16))
        {
            UpdateRate = reader.ReadRanged(0, 255),
            Rate = reader.ReadRanged(0, 4095) * 1024,
            Watch = reader.ReadBool(),
            Sync = reader.ReadBool(),
        };
        // If a read runs past the end of the data, the reader is left overflowed, and the partly
        // filled request is dropped.
        return reader.IsOverflowed ? null : request;
    }
}
