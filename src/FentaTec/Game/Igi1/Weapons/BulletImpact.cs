namespace FentaTec.Game.Igi1.Weapons;

/// <summary>One surface crossing along a shot's line.</summary>
public readonly record struct BulletImpact(int MaterialTypeId, int Surface, bool IsEntry)
{
    /// <summary>
    /// Judge whether <paramref name="index"/> of <paramref name="impactCount"/>
    /// crossings is an entry.
    ///
    /// A crossing after a deflection is never an entry; every crossing but
    /// the last is; the last is an entry when the travel does not run along
    /// the surface normal.
    /// </summary>
    public static bool ClassifyEntry(int index, int impactCount, bool hasDeflected, float normalDotTravel)
    {
        if (hasDeflected)
            return false;

        // Example: with 3 crossings, indices 0 and 1 are entries and only index 2 looks at the
        // normal.
        if (index < impactCount - 1)
            return true;

        // A travel exactly along the surface plane, with a dot of 0, counts as an entry.
        return normalDotTravel <= 0.0f;
    }
}
