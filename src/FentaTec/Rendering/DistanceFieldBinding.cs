namespace FentaTec.Rendering;

/// <summary>The distance-field clipmaps bound for a frame, with up to four levels.</summary>
public readonly record struct DistanceFieldBinding(
    TextureHandle Clipmaps,
    int Levels,
    int Resolution,
    DistanceFieldLevel Level0,
    DistanceFieldLevel Level1,
    DistanceFieldLevel Level2,
    DistanceFieldLevel Level3)
{
    /// <summary>The most levels a binding holds.</summary>
    public const int MaxLevels = 4;

    /// <summary>No distance field bound.</summary>
    public static DistanceFieldBinding None { get; }

    /// <summary>Whether a usable distance field is bound.</summary>
    public bool IsPresent => Clipmaps.IsValid && Levels > 0 && Resolution > 0;

    /// <summary>The level at the given index, 0 to 3.</summary>
    public DistanceFieldLevel this[int level] => level switch
    {
        0 => Level0,
        1 => Level1,
        2 => Level2,
        3 => Level3,
        _ => throw new ArgumentOutOfRangeException(nameof(level)),
    };
}
