namespace FentaTec.Game.Multiplayer;

/// <summary>
/// A human's state as a replicated human carries it; the flags fill one byte. A human without
/// <see cref="Alive"/> is dead.
/// </summary>
[Flags]
public enum ReplicatedHumanCondition : byte
{
    None = 0,
    Dead = None,
    Alive = 1 << 0,
    KeepingLow = 1 << 1,
    OnGround = 1 << 2,
    /// <summary>The body lies in a death clip rather than standing.</summary>
    BodyClip = 1 << 3,
    /// <summary>The human fired this tick.</summary>
    Fired = 1 << 4,
    /// <summary>The upper-body clip plays once rather than looping.</summary>
    UpperOneShot = 1 << 5,
    /// <summary>The human carries a game mode's bomb.</summary>
    Bomb = 1 << 6,
}
