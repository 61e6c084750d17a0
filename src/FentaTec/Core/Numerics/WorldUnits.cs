namespace FentaTec.Core.Numerics;

/// <summary>
/// The game's world units: 4096 to the metre, the scale mission files store positions in.
/// </summary>
public static class WorldUnits
{
    private const double UnitsPerMetre = 4096.0;

    /// <summary>One metre in world units.</summary>
    public const double MetreSize = UnitsPerMetre;

    /// <summary>A length in metres as world units.</summary>
    public static double FromMetres(double metres) => metres * UnitsPerMetre;

    /// <summary>A length in world units as metres.</summary>
    public static double ToMetres(double units) => units / UnitsPerMetre;
}
