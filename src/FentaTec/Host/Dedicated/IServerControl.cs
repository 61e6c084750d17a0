using FentaTec.Host.Multiplayer;

namespace FentaTec.Host.Dedicated;

/// <summary>
/// What a server offers to whatever administers it: who is here, who is out, what
/// plays next. A headless dedicated process implements it.
/// </summary>
public interface IServerControl
{
    /// <summary>
    /// Name, map and mode are what administration reads back about the running server.
    /// </summary>
    string Name { get; }
    string Map { get; }
    string Mode { get; }
    int MaxPlayers { get; }

    /// <summary>Who is here, in slot order.</summary>
    IReadOnlyList<ServerPlayer> Players { get; }

    /// <summary>The addresses banned from here.</summary>
    BanList Bans { get; }

    /// <summary>The maps to play, in order.</summary>
    IReadOnlyList<RotationEntry> Rotation { get; }

    /// <summary>Takes <paramref name="slot"/> out; whether anybody held it.</summary>
    bool Remove(int slot, string reason);

    /// <summary>Says something to everybody.</summary>
    void Say(string text);

    /// <summary>Changes the map; empty when the change was made.</summary>
    string ChangeMap(int mission, string mode);

    /// <summary>The next entry to play, or <c>null</c> when there is none.</summary>
    RotationEntry? NextMap();

    /// <summary>Restarts the current level in another mode; whether it did.</summary>
    bool UseMode(string mode);

    /// <summary>Takes the host down.</summary>
    void Quit();

    /// <summary>Where the players are; none by default.</summary>
    IReadOnlyList<string> Where() => Array.Empty<string>();

    /// <summary>Puts <paramref name="who"/> <paramref name="metres"/> to the side of
    /// where they are; empty when it did.</summary>
    string Teleport(string who, string before, double metres) => "This server can't move its players.";

    /// <summary>Saves what it watches; empty when it did.</summary>
    string SaveDemo(string path) => "this server keeps no recording";

    /// <summary>Ends the match; by default nothing happens.</summary>
    void EndMatch() { }
}
