/*
 * Declares how a game title supplies its host-side and client-side replicated worlds, plus a
 * bit-packed record of one hit. CombatNote's Write and Read must match field for field in order
 * and bit width, because nothing else marks where each field starts.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

public interface IReplicatedTitle
{
    IReplicatedWorld CreateReplicatedWorld(bool includesHost);
    IReplicatedClientWorld CreateClientWorld();

    /// <summary>
    /// By default a title has an empty map name and serves as its own level object.
    /// </summary>
    string Map => string.Empty;
    object Level => this;
}

public readonly record struct WorldDeath(int Victim, int Killer);

public readonly record struct CombatNote(int Attacker, int Victim, float Damage, bool Killed, bool Head, Vector3d From)
{
    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Slots are shifted by one, so -1 is sent as 0 within 0..1023; Read subtracts the one
        // back.
        writer.WriteRanged(Attacker + 1, 0, 1023);
        writer.WriteRanged(Victim + 1, 0, 1023);
        // Damage is clamped to 0..1 and quantised to 0..255. For example, 0.5 becomes 128 and
        // reads back as about 0.502.
        writer.WriteRanged((int)Math.Round(Math.Clamp(Damage, 0f, 1f) * byte.MaxValue), 0, byte.MaxValue);
        writer.WriteBool(Killed);
        writer.WriteBool(Head);
        // The cast to int truncates toward zero, so 3.7 is sent as 3 and -2.5 as -2.
        writer.WriteBits((uint)(int)From.X, 32);
        writer.WriteBits((uint)(int)From.Y, 32);
        writer.WriteBits((uint)(int)From.Z, 32);
    }

    public static CombatNote? Read(ref BitReader reader)
    {
        int attacker = reader.ReadRanged(0, 1023) - 1;
        int victim = reader.ReadRanged(0, 1023) - 1;
        float health = reader.ReadRanged(0, byte.MaxValue) / (float)byte.MaxValue;
        bool killed = reader.ReadBool();
        bool head = reader.ReadBool();
        var from = new Vector3d((int)reader.ReadBits(32), (int)reader.ReadBits(32), (int)reader.ReadBits(32));
        // Returns null instead of a partly read note if any read ran past the end of the data.
        return reader.IsOverflowed ? null : new CombatNote(attacker, victim, health, killed, head, from);
    }
}
