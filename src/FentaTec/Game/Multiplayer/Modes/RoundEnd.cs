namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>How a round last ended, as a <see cref="ModeReport"/> sends it in four bits.</summary>
public enum RoundEnd : byte
{
    None,
    /// <summary>A team had no one left standing.</summary>
    Eliminated,
    TimeRanOut,
    /// <summary>The bomb went off.</summary>
    Detonated,
    Defused,
}
