using FentaTec.Core.Numerics;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// One impact the host resolved: its kind, the source, a world position and a unit direction, plus the
/// blast kind, radius and falloff when the impact is a blast.
/// </summary>
public readonly record struct ReplicatedImpact(
    ImpactKind Kind,
    int Source,
    Int3 Position,
    Vector3f Direction,
    ReplicatedBlastKind Blast = ReplicatedBlastKind.Grenade,
    int RadiusUnits = 0,
    int FalloffUnits = 0)
{
    /// <summary>
    /// Impacts sent per snapshot.
    /// </summary>
    public const int MaxPerSnapshot = 64;

    /// <summary>
    /// Bits per quantized component of the unit direction.
    /// </summary>
    private const int DirectionBits = 12;

    /// <summary>
    /// Writes one impact: a 3-bit kind, the source as a varint (<c>Source + 1</c>, so <c>-1</c> fits),
    /// three varint coordinates, the direction as three quantized components, then for a blast only its
    /// <see cref="ReplicatedBlastKind"/>, radius and falloff.
    /// </summary>
    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteBits((uint)Kind, 3);
        // Adding 1 maps a source of -1 to 0 so it fits the unsigned varint. Write and Read must
        // change together to keep this offset in step.
        writer.WriteVarUInt((uint)(Source + 1));
        writer.WriteVarInt(Position.X);
        writer.WriteVarInt(Position.Y);
        writer.WriteVarInt(Position.Z);
        // Each component is clamped to the range -1 to 1 and stored in 12 bits, which gives about
        // 4096 steps. That is a step of roughly 0.0005.
        writer.WriteQuantized(Direction.X, -1f, 1f, DirectionBits);
        writer.WriteQuantized(Direction.Y, -1f, 1f, DirectionBits);
        writer.WriteQuantized(Direction.Z, -1f, 1f, DirectionBits);

        // Only blasts carry the trailing fields. Read checks the same condition, so the two must
        // stay matched or the stream will go out of step.
        if (Kind == ImpactKind.Blast)
        {
            writer.WriteBits((uint)Blast, 3);

            // Negative values are sent as 0, because a negative int cast to uint would become a
            // huge varint.
            writer.WriteVarUInt((uint)Math.Max(0, RadiusUnits));
            writer.WriteVarUInt((uint)Math.Max(0, FalloffUnits));
        }
    }

    public static ReplicatedImpact Read(ref BitReader reader)
    {
        var kind = (ImpactKind)reader.ReadBits(3);
        // This undoes the +1 offset from Write, so a stored 0 comes back as -1. Reading 0 as an
        // unsigned value and subtracting 1 gives -1 as an int.
        var source = (int)reader.ReadVarUInt() - 1;
        var x = reader.ReadVarInt();
        var y = reader.ReadVarInt();
        var z = reader.ReadVarInt();
        var direction = new Vector3f(
            reader.ReadQuantized(-1f, 1f, DirectionBits),
            reader.ReadQuantized(-1f, 1f, DirectionBits),
            reader.ReadQuantized(-1f, 1f, DirectionBits));

        if (kind != ImpactKind.Blast)
            return new ReplicatedImpact(kind, source, new Int3(x, y, z), direction);

        var blast = (ReplicatedBlastKind)reader.ReadBits(3);
        // The value is capped at int.MaxValue so that a large varint cannot wrap around to a
        // negative int.
        var radius = (int)Math.Min(reader.ReadVarUInt(), int.MaxValue);
        var falloff = (int)Math.Min(reader.ReadVarUInt(), int.MaxValue);

        return new ReplicatedImpact(
            kind,
            source,
            new Int3(x, y, z),
            direction,
            blast,
            radius,
            falloff);
    }
}
