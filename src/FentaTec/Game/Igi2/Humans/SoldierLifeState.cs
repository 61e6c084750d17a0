namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// Whether a soldier lives: 0 while he does, then dying while the death animation plays, then
/// dead. Anything but <see cref="Live"/> silences him.
/// </summary>
public enum SoldierLifeState
{
    Live = 0,
    Dying = 1,
    Dead = 2,
}
