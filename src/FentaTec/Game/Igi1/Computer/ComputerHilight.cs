namespace FentaTec.Game.Igi1.Computer;

/// <summary>
/// Per-level computerised-map region (port of C_HiLight). Each sprite region owns
/// the alarm/lift/trigger/button/machine ids to highlight and whether its 'on'
/// script flag is set.
/// </summary>
public readonly record struct ComputerHilight(
    IReadOnlyList<int> Ids,
    string Sprite,
    int Marker,
    int Color,
    string Text,
    string Text2)
{
    /// <summary>
    /// Defaults to off; the region's 'on' script flag is what sets it.
    /// </summary>
    public bool IsOn { get; init; } = false;
}
