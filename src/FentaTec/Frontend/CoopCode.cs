namespace FentaTec.Frontend;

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
