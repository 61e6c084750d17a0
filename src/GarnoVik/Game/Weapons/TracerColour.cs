namespace GarnoVik.Game.Weapons;

/// <summary>
/// A tracer colour declared by an ammo script, one 0–255 integer per channel.
/// </summary>
public readonly record struct TracerColour(int Red, int Green, int Blue)
{
    /// <summary>Scale from a 0–255 channel value to a 0–1 fraction (1/255).</summary>
    public const float ComponentScale = 0.003921569f;

    /// <summary>Red channel as a 0–1 fraction.</summary>
    public float RedFraction => Red * ComponentScale;

    /// <summary>Green channel as a 0–1 fraction.</summary>
    public float GreenFraction => Green * ComponentScale;

    /// <summary>Blue channel as a 0–1 fraction.</summary>
    public float BlueFraction => Blue * ComponentScale;
}
