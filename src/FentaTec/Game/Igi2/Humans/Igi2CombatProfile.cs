namespace FentaTec.Game.Igi2.Humans;

/// <summary>How a fighting human's controls map onto its weapon's fire types.</summary>
public static class Igi2CombatProfile
{
    /// <summary>
    /// The trigger channel of each fire type: the primary fire type answers to Fire, the
    /// secondary to AlternateFire.
    /// </summary>
    public static readonly Igi2HumanChannel[] FireTypeChannel = [Igi2HumanChannel.Fire, Igi2HumanChannel.AlternateFire];
}
