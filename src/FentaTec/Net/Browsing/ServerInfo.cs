namespace FentaTec.Net.Browsing;

/// <summary>
/// What a server answers a query with. It is bit-packed, so every string in it is
/// bounded, and <see cref="Protocol"/> leads the encoding.
/// </summary>
/// <param name="TitleId">The game's title id. Bounded at 16 bytes.</param>
/// <param name="Name">The server's own name.</param>
/// <param name="Map">The level being played.</param>
/// <param name="Mode">The game mode; at most 32 bytes.</param>
/// <param name="Players">How many players are in it now.</param>
/// <param name="MaxPlayers">How many it will take.</param>
/// <param name="HasPassword">Whether joining needs a password.</param>
/// <param name="Version">The server's version.</param>
public sealed record ServerInfo(string TitleId, string Name, string Map, string Mode,
    int Players, int MaxPlayers, bool HasPassword, string Version)
{
    /// <summary>The game's own protocol version.</summary>
    public required int Protocol { get; init; }

    /// <summary>
    /// An id for a protocol: <c>SipHash</c> under a fixed key over "FentaTec/"
    /// followed by the title id.
    /// </summary>
    public static ulong ProtocolIdFor(string titleId)
    {
        ArgumentNullException.ThrowIfNull(titleId);
        // Changing either key word changes every protocol id, and builds with different ids no
        // longer match.
        return SipHash.Compute(0x4f70656e49474931UL, 0x4d756c7469706c61UL,
            System.Text.Encoding.UTF8.GetBytes("FentaTec/" + titleId));
    }

    /// <summary>
    /// Whether this server speaks the game's protocol as well as this client does: the
    /// game's own <see cref="Protocol"/> version must match. Nothing negotiates a
    /// downgrade; two builds either agree outright or they do not play together.
    /// </summary>
    public bool IsCompatibleWith(int protocol) => Protocol == protocol;

    public byte[] Encode()
    {
        var w = new BitWriter(256);
        // Protocol goes first so a reader can reject an unknown layout before reading the rest.
        w.WriteRanged(Protocol, 0, 255);
        w.WriteString(TitleId, 16);
        w.WriteString(Name, 64);
        w.WriteString(Map, 64);
        w.WriteString(Mode, 32);
        w.WriteRanged(Players, 0, 255);
        w.WriteRanged(MaxPlayers, 0, 255);
        w.WriteBool(HasPassword);
        w.WriteString(Version, 32);
        return w.ToArray();
    }

    public static ServerInfo? Decode(ReadOnlySpan<byte> data)
    {
        var r = new BitReader(data);
        var protocol = r.ReadRanged(0, 255);
        // Protocol values below 16 are refused before anything else is read.
        if (protocol < 16)
        {
            return null;
        }

        var info = new ServerInfo(r.ReadString(16), r.ReadString(64), r.ReadString(64), r.ReadString(32),
            r.ReadRanged(0, 255), r.ReadRanged(0, 255), r.ReadBool(), r.ReadString(32)) { Protocol = protocol };
        // A truncated or oversized packet makes the reader overflow and yields null rather than
        // half a record.
        return r.IsOverflowed ? null : info;
    }
}
