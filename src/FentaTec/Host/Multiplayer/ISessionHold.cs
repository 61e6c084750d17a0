namespace FentaTec.Host.Multiplayer;

/// <summary>
/// What a session keeps a game alive for: the level while it plays, a lobby while it waits, both
/// while it waits in a level it does not play.
/// </summary>
public interface ISessionHold
{
    /// <summary>Whether the session holds a level.</summary>
    bool HoldsLevel { get; }

    /// <summary>Pumps the session once a tick.</summary>
    void Pump(object title);

    /// <summary>Tells the players the next game has started, once the last map has been played.</summary>
    void AnnounceGoing(string map) { }
}
