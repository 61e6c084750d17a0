namespace FentaTec.Game.Igi2.Humans;

/// <summary>The dead body's cycling sound channels.</summary>
public sealed class Igi2DeadBodySoundCycle
{
    /// <summary>
    /// Index of the next sound channel in the cycle; nothing here wraps or bounds it.
    /// </summary>
    public int Next { get; set; }
}
