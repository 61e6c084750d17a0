namespace GarnoVik.Formats.World;

/// <summary>
/// One record of <c>ASSETS/TERRAIN.MAT</c>: 32 bands of seven floats apiece.
/// <see cref="GameMaterialIndex"/> is the record's flags field.
/// </summary>
public sealed class TerrainMaterial
{
    /// <summary>The number of bands per material.</summary>
    public const int BandCount = 32;
    /// <summary>The number of floats per band.</summary>
    public const int ValuesPerBand = 7;
    /// <summary>The number of shader arguments per material.</summary>
    public const int ArgumentCount = 226;

    private readonly TerrainMaterialBand[] _bands;

    /// <summary>Creates a material from its 32 bands.</summary>
    public TerrainMaterial(int id, int flags, TerrainMaterialBand[] bands)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // Band indexes 0 to 31 rely on the array being exactly this long.
        if (bands.Length != BandCount)
        {
            throw new ArgumentException(
                $"A terrain material has {BandCount} bands, got {bands.Length}.", nameof(bands));
        }
        Id = id;
        Flags = flags;
        // The array is kept, not copied, and Bands wraps the same array, so a caller's later
        // writes to it show through both.
        _bands = bands;
        Bands = new System.Collections.ObjectModel.ReadOnlyCollection<TerrainMaterialBand>(bands);
    }

    /// <summary>The record's index in the table.</summary>
    public int Id { get; }
    /// <summary>The record's flags field.</summary>
    public int Flags { get; }
    /// <summary><see cref="Flags"/>, under the name the game gives it.</summary>
    public int GameMaterialIndex => Flags;
    /// <summary>The 32 bands, in table order.</summary>
    public IReadOnlyList<TerrainMaterialBand> Bands { get; }

    /// <summary>The band at index <paramref name="exponent"/>.</summary>
    public TerrainMaterialBand Band(int exponent)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(exponent);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(exponent, BandCount);
        return _bands[exponent];
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"terrain material {Id} (flags {Flags})";
}
