using System.Buffers.Binary;
using FentaTec.Core;

namespace FentaTec.Formats.World;

/// <summary>
/// One chunk of a <c>.mtp</c> description's resource stream.
/// </summary>
public readonly record struct MtpChunk(FourCc Id, int HeaderOffset, ReadOnlyMemory<byte> Payload)
{
    /// <summary>The number of bytes the chunk holds, <see cref="Payload"/>'s length.</summary>
    public int Size => Payload.Length;

    /// <inheritdoc />
    public override string ToString() => $"{Id} @{HeaderOffset} size={Size}";
}
