namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>A level-owned cycle shared by its soldiers' death animations; <see cref="Next"/>
/// is the position the next death reads.</summary>
public sealed class Igi2DeathAnimCycle
{
    /// <summary>
    /// Shared by every body of one level, so successive deaths read successive positions instead of
    /// each body starting over.
    /// </summary>
    public int Next { get; set; }
}
