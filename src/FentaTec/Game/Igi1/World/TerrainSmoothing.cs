using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>The smoothed-ground fields, one for each octree depth that draws a smoothed surface.</summary>
public sealed class TerrainSmoothing
{
    /// <summary>The coarsest octree depth smoothed.</summary>
    public const int CoarsestExponent = 14;

    /// <summary>One field per octree depth, coarsest first (index = exponent - CoarsestExponent).</summary>
    private readonly TerrainSmoothField[] _fields;

    /// <summary>
    ///     Creates the fields for every depth from <see cref="CoarsestExponent" /> to
    ///     <see cref="TerrainSmoothField.FinestExponent" />.
    /// </summary>
    /// <param name="terrain">The map's terrain, whose ground the fields sample.</param>
    /// <param name="subdivisions">Subdivisions per lattice cell (2..8).</param>
    /// <param name="relax">The probe's relax factor for the radius-shaped displacement.</param>
    /// <param name="limitUnits">The probe's magnitude cap in db units (level 16's).</param>
    public TerrainSmoothing(TerrainData terrain, int subdivisions, double relax, double limitUnits)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        var finestExponent = TerrainSmoothField.FinestExponent;
        // With depths 14 to 16 there are three fields.
        _fields = new TerrainSmoothField[finestExponent - CoarsestExponent + 1];
        for (var exponent = CoarsestExponent; exponent <= finestExponent; exponent++)
        {
            // The cap doubles with each coarser depth.
            _fields[exponent - CoarsestExponent] = new TerrainSmoothField(
                terrain,
                subdivisions,
                relax,
                limitUnits * (1 << finestExponent - exponent),
                exponent);
        }
    }

    /// <summary>Whether terrain drawn at this octree depth uses a smoothed field.</summary>
    public static bool Refines(int exponent) =>
        exponent >= CoarsestExponent &&
        exponent <= TerrainSmoothField.FinestExponent;

    /// <summary>The field a drawn depth warps from, or <c>null</c> where it is drawn level.</summary>
    public TerrainSmoothField? For(int exponent) =>
        Refines(exponent) ? _fields[exponent - CoarsestExponent] : null;

    /// <summary>Forgets every cached reading covering the bounds' region.</summary>
    public void Forget(double minX, double minY, double maxX, double maxY)
    {
        foreach (TerrainSmoothField field in _fields)
        {
            field.Forget(minX, minY, maxX, maxY);
        }
    }
}
