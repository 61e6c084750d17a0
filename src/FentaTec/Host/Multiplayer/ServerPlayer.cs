namespace FentaTec.Host.Multiplayer;

/// <summary>
/// A connected player as the server list and the server's administration show them.
/// </summary>
/// <param name="Slot">The roster slot, stable while the player stays.</param>
/// <param name="Name">The name the player joined under.</param>
/// <param name="PlayerId">The verified player key; empty when the player has none.</param>
/// <param name="Ping">The round trip, in milliseconds.</param>
/// <param name="Team">The side played on; -1 outside a team.</param>
/// <param name="Kills">Kills this match.</param>
/// <param name="Deaths">Deaths this match.</param>
/// <param name="AddressId">The address the player joined from, as bans name it; empty when unknown.</param>
public readonly record struct ServerPlayer(
    int Slot,
    string Name,
    string PlayerId,
    int Ping,
    int Team,
    int Kills,
    int Deaths,
    string AddressId);
