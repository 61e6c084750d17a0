using System;

namespace FentaTec.Net.Browsing;

/// <summary>How a <see cref="ServerBrowser"/> finds games: one master address — given by the host,
/// never hardcoded — and a decoder for what servers said.</summary>
/// <param name="Master">Where to ask.</param>
/// <param name="Title">The game title the master is asked for.</param>
/// <param name="Decode">Decodes a server's reply into its <see cref="BrowserInfo"/>, or
/// <see langword="null"/> for a game whose reply needs no game-specific decoding.</param>
public sealed record ServerBrowserOptions(
    Uri Master,
    string Title,
    Func<byte[], BrowserInfo>? Decode)
{
    /// <summary>The game's LAN port.</summary>
    public int LanPort { get; init; } = 26001;

    /// <summary>How often, in seconds, a cached value is asked again.</summary>
    public double RequerySeconds { get; init; } = 10;

    /// <summary>The version of the game making the request; empty omits it.</summary>
    public string Version { get; init; } = "";

    /// <summary>The protocol value sent to the master; empty omits it.</summary>
    public string Protocol { get; init; } = "";
}
