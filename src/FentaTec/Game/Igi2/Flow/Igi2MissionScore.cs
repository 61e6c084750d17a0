namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// A mission's outcome: the time in ticks, the times spotted, the health, and the shots fired and hits landed.
/// </summary>
public readonly record struct Igi2MissionScore(uint Ticks, int TimesSpotted, int Health, uint Shots, uint Hits);
