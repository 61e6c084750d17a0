/*
 * Immutable record holding a room's fields, with equality compared by value across every field.
 */
namespace FentaTec.Net.Rooms;

public sealed record RoomRequest(
    string Title,
    string Protocol,
    string Name,
    string Map,
    string Mode,
    string Version,
    int MaxPlayers,
    bool Public,
    bool Passworded);
