namespace GarnoVik.Game.Igi2.Saves;

/// <summary>A save file's header: its save version, the mission it belongs to and the mission clock in ticks.</summary>
public readonly record struct Igi2SaveInfo(int Version, int MissionId, int Ticks)
{
	/// <summary>
	/// Raising this makes every save written before it fail IsValid, so those slots show as empty.
	/// </summary>
	public const int CurrentVersion = 63;

	/// <summary>Whether the save was written by the current save version or a later one.</summary>
	public bool IsValid => Version >= CurrentVersion;
}
