namespace FentaTec.Frontend;

/// <summary>
/// Where the multiplayer flow stands, as the screen reads it. A phase rather than a
/// set of flags, because the states are mutually exclusive.
/// </summary>
public enum CoopPhase
{
    /// <summary>No match is running and none is being set up.</summary>
    Idle,
    /// <summary>Joining a room; no answer yet.</summary>
    Joining,
    /// <summary>The guest is in a room and ready.</summary>
    GuestReady,
    /// <summary>The host's room is up and guests may come in.</summary>
    Hosting,
    /// <summary>The host left the room.</summary>
    HostEnded,
    /// <summary>The host's room was lost; <see cref="CoopStatus.Error"/> says why.</summary>
    RoomLost,
    /// <summary>The connection came up.</summary>
    Connected,
    /// <summary>The connection was lost; <see cref="CoopStatus.Error"/> says why.</summary>
    ConnectionLost,
    /// <summary>The attempt failed; <see cref="CoopStatus.Error"/> says why.</summary>
    Failed,
    /// <summary>Peers are linked but the room is not ready to launch yet.</summary>
    Cooking,
}

/// <summary>Where the last attempt stands - see <see cref="ICoopRooms.Status"/>.</summary>
/// <param name="Phase">Where the flow stands right now.</param>
/// <param name="Code">The room code. Null while unknown.</param>
/// <param name="Hosting">Whether this player hosts the room.</param>
/// <param name="Error">Plain text to show the player when something went wrong.</param>
public readonly record struct CoopStatus(CoopPhase Phase, string? Code = null, bool Hosting = false, string? Error = null);

/// <summary>One room on the list, shaped for the lobby pane's row.</summary>
public sealed record CoopRoomInfo(
    string Code,
    string Name,
    int MissionId,
    int Players,
    int MaxPlayers,
    bool Passworded)
{
    /// <summary>Game mode; empty when not given.</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>
    /// <c>null</c> where the distance was never measured; the pane shows it as unknown.
    /// </summary>
    public int? PingMs { get; init; }

    /// <summary>
    /// Empty when not given, like Mode, rather than null. It sits outside the positional list, so
    /// it is set with an object initializer. It still counts in the record's value equality.
    /// </summary>
    public string Region { get; init; } = string.Empty;

    /// <summary>
    /// False unless the listing sets it. Compatible and Reachable default to true, but an unset
    /// flag here reads as a room that is not dedicated.
    /// </summary>
    public bool Dedicated { get; init; }

    /// <summary>Reached on the local network.</summary>
    public bool Lan { get; init; }

    /// <summary>Pinned by the player.</summary>
    public bool Favourite { get; init; }

    /// <summary>Among the rooms the player was recently in.</summary>
    public bool Recent { get; init; }

    /// <summary>This build can run the room's mission.</summary>
    public bool Compatible { get; init; } = true;

    /// <summary>This build can actually reach and join the room.</summary>
    public bool Reachable { get; init; } = true;
}
