namespace GarnoVik.Game.Igi1.Computer;

/// <summary>
/// Interpreted view of IGI-1's <c>ss_hilightOff/On</c> operation: the target IDs, a sprite string,
/// followed by marker, color, and one or two overlay text strings.
/// </summary>
public readonly record struct ComputerHilight(
    IReadOnlyList<int> Ids, string Sprite, int Marker, int Color, string Text, string Text2)
{
    /// <summary>
    /// Not a positional parameter, so it defaults to false unless set with an initializer; this is
    /// what tells on from off.
    /// </summary>
    public bool IsOn { get; init; }
}
