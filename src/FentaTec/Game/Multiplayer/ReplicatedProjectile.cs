/*
 * Packs one displayed projectile into a bit stream and back so replicas can draw it. Of builds it
 * from a ShownProjectile. Write emits the owner, the integer position, the nine orientation
 * entries quantized to [-1, 1], and the model key. Read consumes the same fields in the same
 * order.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// One live round: enough to draw its billboard on every replica. Motion is not carried here.
/// </summary>
public readonly record struct ReplicatedProjectile(
    int Owner,
    Int3 Position,
    Matrix3f Orientation,
    string Model) // billboard key
{
    public const int MaxPerSnapshot = 64;

    private const int FrameBits = 12; // ±1 component, 4096 steps

    /// <summary>
    /// Position is converted to integer coordinates through Int3.From, while orientation and model
    /// are copied across as given.
    /// </summary>
    public static ReplicatedProjectile Of(int owner, in ShownProjectile shown)
        => new(owner, Int3.From(shown.Position), shown.Orientation, shown.Model);

    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Adding one keeps the value non-negative for the unsigned varint, so an owner of -1 goes
        // out as 0 and Read subtracts one to restore it.
        writer.WriteVarUInt((uint)(Owner + 1)); // -1 = undetermined shooter
        writer.WriteVarInt(Position.X);
        writer.WriteVarInt(Position.Y);
        writer.WriteVarInt(Position.Z);
        // Entries go out row by row from M11 to M33, and Read rebuilds rows from consecutive
        // triples, so both orders must match.
        foreach (float c in new[]
        {
            Orientation.M11, Orientation.M12, Orientation.M13,
            Orientation.M21, Orientation.M22, Orientation.M23,
            Orientation.M31, Orientation.M32, Orientation.M33,
        })
            writer.WriteQuantized(c, -1f, 1f, FrameBits);

        writer.WriteString(Model, MaxModelLength);
    }

    private const int MaxModelLength = 16;

    public static ReplicatedProjectile Read(ref BitReader reader)
    {
        int owner = (int)reader.ReadVarUInt() - 1;
        var position = new Int3(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());

        Span<float> c = stackalloc float[9];
        for (int i = 0; i < c.Length; i++)
            c[i] = reader.ReadQuantized(-1f, 1f, FrameBits);

        var model = reader.ReadString(MaxModelLength);
        var rotation = Matrix3f.FromRows(new Vector3f(c[0], c[1], c[2]), new Vector3f(c[3], c[4], c[5]), new Vector3f(c[6], c[7], c[8]));
        return new ReplicatedProjectile(owner, position, rotation, model);
    }
}
