/*
 * Writes and reads the players' chat lines, map marks and voice packets on a bit stream. Each
 * writer puts an 8-bit tag first (4 for chat, 8 for a mark, 9 for voice), then the entity as a
 * varint. The readers start just past that tag. They return null instead of throwing when the
 * reader overflowed or a value is out of range.
 */
using System;
using System.Linq;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// The players talk between themselves: chat and a shared map marker.
/// </summary>
public readonly record struct ChatLine(int Entity, string Text, ChatKind Kind = ChatKind.All);

public readonly record struct WorldMark(int Entity, Int3 Position);

public sealed record VoicePacket(int Entity, byte[] Packet);

public static class SessionTalk
{
    public const int MaxChatLength = 120;

    /// <summary>The largest voice packet that is read.</summary>
    public const int MaxVoiceBytes = 400;

    public static void WriteChat(BitWriter writer, int entity, string text, ChatKind kind = ChatKind.All)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteBits(4, 8);
        writer.WriteVarInt(entity);
        // Two bits hold 0 to 3, and ReadChat drops 3, so only the first three ChatKind values get
        // through.
        writer.WriteBits((uint)kind, 2);
        // The text is cleaned and cut before it is written, so at most MaxChatLength characters go
        // out.
        writer.WriteString(Trim(text), MaxChatLength);
    }

    public static void WriteMark(BitWriter writer, int entity, Int3 position)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteBits(8, 8);
        writer.WriteVarInt(entity);
        writer.WriteVarInt(position.X);
        writer.WriteVarInt(position.Y);
        writer.WriteVarInt(position.Z);
    }

    /// <summary>One voice packet from a player.</summary>
    public static void WriteVoice(BitWriter writer, int entity, ReadOnlySpan<byte> packet)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteBits(9, 8);
        writer.WriteVarInt(entity);
        // ReadVoice takes only lengths from 1 to MaxVoiceBytes, so an empty or longer packet
        // written here comes back as null.
        writer.WriteVarUInt((uint)packet.Length);

        foreach (var b in packet)
        {
            writer.WriteBits(b, 8);
        }
    }

    public static VoicePacket? ReadVoice(ref BitReader reader)
    {
        var entity = reader.ReadVarInt();
        var length = reader.ReadVarUInt();

        // This is checked before the array is made, so a length that was read never sizes a buffer
        // above MaxVoiceBytes.
        if (reader.IsOverflowed || length == 0 || length > MaxVoiceBytes)
        {
            return null;
        }

        var packet = new byte[(int)length];
        for (var i = 0; i < packet.Length; i++)
        {
            packet[i] = (byte)reader.ReadBits(8);
        }

        // Reads past the end still fill the array, so overflow is checked again after the bytes
        // are read.
        return reader.IsOverflowed ? null : new VoicePacket(entity, packet);
    }

    public static ChatLine? ReadChat(ref BitReader reader)
    {
        var entity = reader.ReadVarInt();
        var kind = (ChatKind)reader.ReadBits(2);
        var text = Trim(reader.ReadString(MaxChatLength));

        // A line made only of control characters or whitespace trims to empty and is dropped.
        return reader.IsOverflowed || text.Length == 0 || (int)kind > 2
            ? null
            : new ChatLine(entity, text, kind);
    }

    public static WorldMark? ReadMark(ref BitReader reader)
    {
        var entity = reader.ReadVarInt();
        var position = new Int3(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());

        return reader.IsOverflowed ? null : new WorldMark(entity, position);
    }

    private static string Trim(string text)
    {
        // What was handed in never goes out raw: control characters and stray whitespace
        // have no business arriving on one player's screen from another's.
        var clean = new string((text ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();

        // Control characters are removed before the cut, so a 130-character string with 10 of them
        // keeps all 120 visible ones.
        return clean.Length > MaxChatLength ? clean[..MaxChatLength] : clean;
    }
}
