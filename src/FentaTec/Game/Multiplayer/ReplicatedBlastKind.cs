namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Which blast a replicated <see cref="ImpactKind.Blast"/> impact replays; sent in three bits.
/// </summary>
public enum ReplicatedBlastKind
{
    None,
    Grenade,
    Frag,
    Flashbang,
    Mine,
    Missile,
    M203,
    /// <summary>A game mode's bomb.</summary>
    ModeBomb,
}
