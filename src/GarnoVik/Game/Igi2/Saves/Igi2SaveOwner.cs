namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// Numeric owner of one save-game set
/// </summary>
/// <param name="Profile">The local profile number</param>
/// <param name="Difficulty">The selected difficulty</param>
/// <param name="Mission">The mission number</param>
public readonly record struct Igi2SaveOwner(int Profile, int Difficulty, int Mission);
