using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The human's death constants: the dead state, the blend into it, the three-variant
/// death sound, and the choice of death reaction from the hit-zone table.
/// </summary>
public static class HumanPlayerDeath
{
    /// <summary>The dead state.</summary>
    public const int State = 47;

    /// <summary>The blend time into the dead pose.</summary>
    public const float BlendSeconds = 0.2f;

    /// <summary>The death sound's name prefix; variant 1..3 completes the name.</summary>
    public const string SoundPrefix = "player_death_";

    /// <summary>How many alternate death sounds the human's set carries.</summary>
    public const int SoundVariants = 3;

    /// <summary>
    /// The death reaction for a hit zone: -1 for a zone outside the table, otherwise the
    /// zone's second reaction when bit 0 of <paramref name="flip"/> is set, else its first.
    /// </summary>
    public static int Choose(int zone, IReadOnlyList<HumanHitZone> table, int flip)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A negative zone or one past the table end gives -1 rather than throwing.
        if (zone < 0 || zone >= table.Count) return -1;
        // Only bit 0 of flip counts, so any odd value chooses ReactionB.
        return (flip & 1) != 0 ? table[zone].ReactionB : table[zone].ReactionA;
    }
}
