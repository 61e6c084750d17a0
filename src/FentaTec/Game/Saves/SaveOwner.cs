namespace FentaTec.Game.Saves;

/// <summary>The profile, difficulty, and mission whose progress a save belongs to.</summary>
public readonly record struct SaveOwner(int Profile, int Difficulty, int Mission);
