namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// How much of a player the planted bomb takes, by how far the blast has to carry to them. The
/// damage falls away as a bell: five times a full health at the charge, a standard deviation of a
/// third of the blast radius, and nothing past the radius itself - so it kills outright to a little
/// over half the radius and barely scratches at its edge.
/// </summary>
public static class BombDamage
{
    /// <summary>The damage at the charge itself, in whole healths.</summary>
    public const double PeakShare = 5.0;

    /// <summary>
    /// The share of a full health the blast takes at <paramref name="metres"/> from the charge,
    /// for a bomb of <paramref name="blastMetres"/> radius; zero past the radius. Above one is
    /// more than a full health.
    /// </summary>
    public static float Share(double metres, double blastMetres)
    {
        if (blastMetres <= 0 || metres > blastMetres)
        {
            return 0f;
        }

        double sigma = blastMetres / 3.0;
        double d = Math.Max(metres, 0.0);
        return (float)(PeakShare * Math.Exp(-(d * d) / (2.0 * sigma * sigma)));
    }
}
