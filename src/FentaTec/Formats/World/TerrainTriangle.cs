namespace FentaTec.Formats.World;

/// <summary>
/// One packed terrain triangle: three byte-wide vertex indices and a run-restart flag.
/// </summary>
public readonly record struct TerrainTriangle(uint Packed)
{
    /// <summary>The bit that marks a triangle as starting a new run.</summary>
    public const uint RestartFlag = 0x10000000;

    /// <summary>The first vertex index.</summary>
    public int I0 => (int)(Packed & 0xFF);

    /// <summary>The second vertex index.</summary>
    public int I1 => (int)(Packed >> 8 & 0xFF);

    /// <summary>The third vertex index.</summary>
    public int I2 => (int)(Packed >> 16 & 0xFF);

    /// <summary>Whether this triangle starts a new run.</summary>
    public bool RestartsRun => (Packed & RestartFlag) != 0;
}
