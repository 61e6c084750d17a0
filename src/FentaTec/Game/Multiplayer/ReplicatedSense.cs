/*
 * Serializes one AI observation as an entity id, a 4-bit kind, a vector, two floats, a tick count
 * and up to 32 characters of text, with Read mirroring Write field for field.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// An observation made by an entity's AI, carried inside a snapshot.
/// </summary>
public readonly record struct ReplicatedSense(
    int Entity,
    byte Kind,
    Vector3f Vector = default,
    float A = 0f,
    float B = 0f,
    int Ticks = 0,
    string Text = "")
{
    public const int MaxPerSnapshot = 32;

    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteVarUInt((uint)Entity);
        // Only four bits are read back, so Kind round-trips only when it is 0 to 15.
        writer.WriteBits(Kind, 4);
        writer.WriteSingle(Vector.X);
        writer.WriteSingle(Vector.Y);
        writer.WriteSingle(Vector.Z);
        writer.WriteSingle(A);
        writer.WriteSingle(B);
        // Negative tick counts are sent as 0, so Read never returns one.
        writer.WriteVarUInt((uint)Math.Max(0, Ticks));
        writer.WriteString(Text, 32);
    }

    /// <summary>
    /// C# evaluates constructor arguments left to right, so these reads happen in the order Write
    /// emitted the fields.
    /// </summary>
    public static ReplicatedSense Read(ref BitReader reader) => new(
        (int)reader.ReadVarUInt(), (byte)reader.ReadBits(4),
        new Vector3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
        reader.ReadSingle(), reader.ReadSingle(),
        (int)reader.ReadVarUInt(), reader.ReadString(32));
}
