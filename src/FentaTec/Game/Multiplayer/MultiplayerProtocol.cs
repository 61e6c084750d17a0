/*
 * Holds the wire protocol version and derives identifiers that tie a connection to a game title
 * and its content. ContentFingerprint hashes the title with its mod list, and IdFor hands off to
 * the server browser's protocol id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FentaTec.Net;
using FentaTec.Net.Browsing;

namespace FentaTec.Game.Multiplayer;

public static class MultiplayerProtocol
{
    public const int Version = 21;

    public static string? ContentFingerprint(string? titleId, IEnumerable<string>? mods)
    {
        ArgumentNullException.ThrowIfNull(titleId);
        ArgumentNullException.ThrowIfNull(mods);
        // The ordinal sort makes the fingerprint the same whatever order the mods are listed in.
        string list = string.Join('\n', mods.Order(StringComparer.Ordinal));
        byte[] input = Encoding.UTF8.GetBytes(titleId + "\n" + list);
        return SipHash.Compute(0x4F70656E49474931UL, 0x436F6E74656E7473UL, input)
            .ToString("x16", CultureInfo.InvariantCulture);
    }

    public static ulong IdFor(string titleId) => ServerInfo.ProtocolIdFor(titleId);
}
