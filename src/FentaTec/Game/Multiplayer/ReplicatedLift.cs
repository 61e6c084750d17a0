/*
 * Carries one lift through a snapshot: Write emits position, floor, target and speed, and Read
 * takes them back in that same order, so the two must change together.
 */
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// One moving lift: its position, current floor, target floor and speed.
/// </summary>
public readonly record struct ReplicatedLift(Int3 Position, int Floor, int Target, float Speed)
{
    /// <summary>
    /// Lifts replicated per snapshot.
    /// </summary>
    public const int MaxPerSnapshot = 64;

    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteVarInt(Position.X);
        writer.WriteVarInt(Position.Y);
        writer.WriteVarInt(Position.Z);
        writer.WriteVarUInt((uint)Floor);

        // Target goes out plus one so a target of -1 encodes as 0 in the unsigned varint; Read
        // subtracts the one again.
        writer.WriteVarUInt((uint)(Target + 1));
        // Speed travels as a full single rather than quantized.
        writer.WriteSingle(Speed);
    }

    public static ReplicatedLift Read(ref BitReader reader)
    {
        var position = new Int3(
            reader.ReadVarInt(),
            reader.ReadVarInt(),
            reader.ReadVarInt());
        var floor = (int)reader.ReadVarUInt();
        var target = (int)reader.ReadVarUInt() - 1;
        var speed = reader.ReadSingle();

        return new ReplicatedLift(position, floor, target, speed);
    }
}
