using FentaTec.Game.Multiplayer;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// What a <see cref="HostedSession"/> needs to declare itself in the browser.
/// </summary>
/// <param name="Name">The server's name.</param>
/// <param name="MaxPlayers">Player positions, the host's included.</param>
/// <param name="Password">Empty means an open server.</param>
/// <param name="Mode">The game mode's wire name.</param>
/// <param name="Map">The wire name of the mission being played.</param>
/// <param name="Version">The game version; a join must match it.</param>
/// <param name="IncludesHost">Whether one position is the host's, already filled.</param>
/// <param name="HostName">The host pilot's name, shown as a member like any other.</param>
/// <param name="Content">The host's mod identity; a join must match it.</param>
/// <param name="HostSkin">The host's chosen appearance skin id; empty is the template.</param>
public sealed record HostedSessionOptions(
    string Name,
    int MaxPlayers,
    string Password,
    string Mode,
    string Map,
    string Version,
    bool IncludesHost,
    string HostName = "Jones",
    string Content = "",
    string HostSkin = "",
    int MaxPerAddress = 4);
