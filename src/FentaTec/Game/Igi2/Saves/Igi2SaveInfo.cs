namespace FentaTec.Game.Igi2.Saves;

/// <summary>
/// A save file's identifying header, read without decoding the body.
/// </summary>
/// <param name="Version">The save format version the file was made with.</param>
/// <param name="MissionId">The mission to resume.</param>
/// <param name="Ticks">The simulation time the save was taken at, in ticks.</param>
public readonly record struct Igi2SaveInfo(int Version, int MissionId, int Ticks)
{
    /// <summary>The save format version the current code writes.</summary>
    public const int CurrentVersion = 63;

    /// <summary>
    /// Whether the file was made with the current save format version or a
    /// later one.
    /// </summary>
    public bool IsValid => Version >= CurrentVersion;
}
