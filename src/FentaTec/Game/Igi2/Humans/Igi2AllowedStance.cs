namespace FentaTec.Game.Igi2.Humans;

/// <summary>The stances a weapon's animation set allows its wearer to take.</summary>
[Flags]
public enum Igi2AllowedStance : byte
{
    /// <summary>
    /// All is 0x0F, the four stance bits together. The upper four bits of the byte carry no stance.
    /// </summary>
    None = 0,
    Stand = 0x01,
    Crouch = 0x02,
    Lie = 0x04,
    Jump = 0x08,
    All = 0x0F,
}
