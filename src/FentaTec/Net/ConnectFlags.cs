/*
 * Bit flags, stored in one byte, for conditions that a connection request can carry.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Net;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1008",
    Justification = "A flag requests nothing on its own; each one names a condition a server may refuse.")]
[Flags]
internal enum ConnectFlags : byte
{
    None = 0,
    Sealed = 1
}
