using FentaTec.Game;

namespace FentaTec.Frontend;

/// <summary>
/// The lobby's multiplayer surface: rooms to list, host, join and leave. Split out of
/// <see cref="IGame"/> so nothing multiplayer has to read the rest of the game. The
/// optional extras have defaults, so a host without them does not have to implement them.
/// </summary>
public interface ICoopRooms
{
    /// <summary>Where the screen reads phase, host/guest and the room code from.</summary>
    CoopStatus Status { get; }

    /// <summary>
    /// The room list. Empty until a list arrives; the pane treats that as "no rooms yet",
    /// not as a failure.
    /// </summary>
    IReadOnlyList<CoopRoomInfo> Listing { get; }

    /// <summary>
    /// Why the listing is empty, when a reason is known. Null when nothing is known,
    /// which keeps the "no rooms yet" reading.
    /// </summary>
    string? ListingError { get; }

    /// <summary>
    /// Stands up this player's own room and waits for guests, on the given mission and
    /// difficulty. <paramref name="listed"/> is whether the room is announced on the list;
    /// unlisted rooms are reached by their code only. <paramref name="mode"/> is the rule set
    /// the room plays under, <c>"coop"</c> by default.
    /// </summary>
    void Host(int missionId, int difficulty, bool listed, string mode = "coop");

    /// <summary>Joins a room by its code.</summary>
    void Join(string code);

    /// <summary>Every player in the room, host and guests.</summary>
    IReadOnlyList<string> Players { get; }

    /// <summary>Removes a player from the room by name.</summary>
    void Kick(string name);

    /// <summary>
    /// Whether the respawn-from-checkpoint control is both possible and permitted right now.
    /// The lobby pane reads this to show or hide the action.
    /// </summary>
    bool CanRetryFromCheckpoint { get; }

    /// <summary>"Retry from last savepoint" from the lobby.</summary>
    void RetryFromCheckpoint();

    /// <summary>Leaves the room.</summary>
    void Leave();

    /// <summary>Asks for the room list again without leaving the room.</summary>
    void RefreshListing();

    /// <summary>
    /// Dresses the pre-join preview with this visual skin. <c>null</c> puts it back on the
    /// stock look.
    /// </summary>
    void PreviewLook(string? skinId);

    /// <summary>Turns the pre-join preview by the given yaw.</summary>
    void TurnLook(float radians);

    /// <summary>Pins or unpins a room. Default no-op.</summary>
    void SetFavourite(string code, bool favourite) { }

    /// <summary>Whether this build's arena geometry covers <paramref name="mission"/>.</summary>
    bool HasArena(int mission) => true;

    /// <summary>Whether this build can act as a dedicated host right now.</summary>
    bool CanHostServer => false;

    /// <summary>
    /// The dedicated host's status text. Null where there is no dedicated host.
    /// </summary>
    string? ServerStatus => null;

    /// <summary>Starts a dedicated server room. Default no-op.</summary>
    void HostServer(int missionId, string mode, bool listed) { }

    /// <summary>Tears that hosted room down. Default no-op.</summary>
    void StopServer() { }

    /// <summary>
    /// The last room played in, worth writing to a screen. Null before anyone has played,
    /// or on a surface that keeps no record.
    /// </summary>
    string? LastPlayed => null;

    /// <summary>When <see cref="LastPlayed"/> was set down.</summary>
    DateTimeOffset? LastPlayedAt => null;

    /// <summary>Goes back to the last room played in. Default no-op.</summary>
    void Reconnect() { }

    /// <summary>Joins or hosts a room in one action. Default no-op.</summary>
    void QuickPlay() { }
}
