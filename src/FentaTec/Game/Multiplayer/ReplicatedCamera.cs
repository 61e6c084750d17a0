using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>A hidden camera as everybody else's simulation last knew it — where it
/// points and what it has seen.</summary>
/// <remarks>Each one is 48 bits on the wire.</remarks>
/// <param name="Alpha">The camera's first servo angle.</param>
/// <param name="Gamma">The camera's second servo angle.</param>
/// <param name="DetectionTime">How long the camera has been alerted.</param>
/// <param name="Flags">The camera's condition.</param>
public readonly record struct ReplicatedCamera(
    ushort Alpha,
    ushort Gamma,
    byte DetectionTime,
    ReplicatedCameraCondition Flags)
{
    /// <summary>Writes this camera onto <paramref name="writer"/>.</summary>
    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Field order and widths must match Read exactly: 16, 16, 8 and 8 bits, 48 in all.
        writer.WriteBits(Alpha, 16);
        writer.WriteBits(Gamma, 16);
        writer.WriteBits(DetectionTime, 8);
        // Flags is written as one byte, so condition values above 255 would be cut off.
        writer.WriteBits((byte)Flags, 8);
    }

    /// <summary>
    /// The reader is passed by ref so its position moves past the 48 bits read for the next field.
    /// </summary>
    public static ReplicatedCamera Read(ref BitReader reader) => new(
        (ushort)reader.ReadBits(16),
        (ushort)reader.ReadBits(16),
        (byte)reader.ReadBits(8),
        (ReplicatedCameraCondition)(byte)reader.ReadBits(8));

    /// <summary>The most cameras one snapshot carries.</summary>
    public const int MaxPerSnapshot = 128;
}
