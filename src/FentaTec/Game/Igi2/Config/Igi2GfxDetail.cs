namespace FentaTec.Game.Igi2.Config;

/// <summary>The graphics detail levels.</summary>
public static class Igi2GfxDetail
{
    /// <summary>
    /// Only High (0) and Custom (3) are named; values 1 and 2 have no constant here.
    /// </summary>
    public const int High = 0;
    public const int Custom = 3;
}
