namespace FentaTec.Game.Igi2;

/// <summary>
/// Title-specific behaviour switches for IGI-2; each default can be replaced by the host.
/// </summary>
public sealed class Igi2Quirks
{
    /// <summary>
    /// Whether the given mission is treated as having a broken computer; by default only mission 17.
    /// </summary>
    public Func<int, bool> HasBrokenComputer { get; set; } = mission => mission == 17;
}
