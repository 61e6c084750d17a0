namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>What a mode sees of the host it lives in: the match, the world,
/// and who is who.</summary>
public interface IModeHost
{
    /// <summary>The match's state.</summary>
    Match Match { get; }

    /// <summary>The world the host runs.</summary>
    IReplicatedWorld World { get; }

    /// <summary>Simulation steps per second.</summary>
    int TickRate { get; }

    /// <summary>Slots of every player in the session.</summary>
    IReadOnlyList<int> PlayerSlots { get; }

    /// <summary>Slots of the connected clients.</summary>
    IReadOnlyList<int> ClientSlots { get; }

    /// <summary>The player slot that controls an entity.</summary>
    public int SlotOf(int entity);

    /// <summary>Brings one soldier back into play.</summary>
    void Respawn(int slot);

    /// <summary>Tells the players of a death and who caused it.</summary>
    /// <param name="victim">The soldier who died.</param>
    /// <param name="killer">Who killed them, or a negative value for nobody.</param>
    void Announce(int victim, int killer) {}

    /// <summary>The map's multiplayer layout, or null when there is none.</summary>
    public MpLayout? Layout => null;

    /// <summary>Hands a weapon and rounds to the soldier in a slot.</summary>
    /// <param name="slot">Who gets the goods.</param>
    /// <param name="weapon">The weapon's name.</param>
    /// <param name="rounds">Rounds to hand over.</param>
    /// <returns>True when the soldier took them.</returns>
    public bool Give(int slot, string weapon, int rounds) => World.Give(slot, weapon, rounds);

    /// <summary>How many of a weapon's rounds a soldier has room for, counting
    /// no further than <paramref name="upTo"/>.</summary>
    /// <param name="slot">Who, through their soldier.</param>
    /// <param name="weapon">The weapon's name.</param>
    /// <param name="upTo">The most worth counting up to.</param>
    /// <returns>Rounds free, or null when the world cannot tell.</returns>
    public int? AmmoRoom(int slot, string weapon, int upTo) => World.AmmoRoom(slot, weapon, upTo);

    /// <summary>The level's name, or empty when none is known.</summary>
    public string Title => string.Empty;

    /// <summary>Puts the level back to its starting state so a new match plays
    /// it from the top.</summary>
    public void ResetLevel() {}
}
