namespace FentaTec.Host.Multiplayer;

/// <summary>
/// Writes the last mission's demo to a .dat path and names it; null when there is nothing to keep.
/// </summary>
public interface IDemoSource
{
    /// <summary>
    /// Returns null when there is nothing to keep.
    /// </summary>
    string? SaveDemo(string path);
}
