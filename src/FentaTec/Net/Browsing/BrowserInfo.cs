namespace FentaTec.Net.Browsing;

/// <summary>What a server said it was, as the server list shows it: decoded from its own answer,
/// read from the master's list, or — before either — only the name it was remembered or typed in
/// by. A record, so two rows that say the same compare equal.</summary>
/// <param name="Title">The game title it serves; answers for another title are dropped.</param>
/// <param name="Name">The server's own name.</param>
/// <param name="Map">The level being played; empty until the server or the master has said.</param>
/// <param name="Mode">The game mode.</param>
/// <param name="Players">How many players are in it now.</param>
/// <param name="MaxPlayers">How many it will take; 0 where not known.</param>
/// <param name="Passworded">Whether joining needs a password.</param>
/// <param name="Version">The server's version.</param>
/// <param name="Compatible">Whether this build can play on it.</param>
public sealed record BrowserInfo(
    string Title,
    string Name,
    string Map,
    string Mode,
    int Players,
    int MaxPlayers,
    bool Passworded,
    string Version,
    bool Compatible)
{
    /// <summary>Nothing is known yet of what is being played: no map. A row taken from the book or
    /// from a typed address carries only a name until something fills this in.</summary>
    public bool IsEmpty => Map.Length == 0;
}
