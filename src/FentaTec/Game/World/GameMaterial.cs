using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// The effect drawn where a shot lands.
/// </summary>
/// <param name="Model">The effect's model.</param>
/// <param name="LeavesMark">Whether the effect leaves a mark.</param>
public readonly record struct GunShotEffect(
    bool SpawnsParticles,
    bool LeavesMark,
    string EntryTexture,
    string ExitTexture,
    float SizeInMetres,
    string Model)
{
    /// <summary>One metre, in world units.</summary>
    public const float UnitsPerMetre = 4096f;

    /// <summary>The size of the effect, in world units.</summary>
    public float SizeInUnits => SizeInMetres * UnitsPerMetre;

    /// <summary>Whether either side names a texture.</summary>
    public bool HasMark => !string.IsNullOrEmpty(EntryTexture)
        || !string.IsNullOrEmpty(ExitTexture);

    /// <summary>The entry texture for an entry that names one, the exit texture otherwise.</summary>
    public string TextureFor(bool isEntry)
        => isEntry && !string.IsNullOrEmpty(EntryTexture)
            ? EntryTexture
            : ExitTexture;
}

/// <summary>
/// One surface material: its bullet response, its sounds and its shot effects.
/// </summary>
public sealed class GameMaterial
{
    /// <summary>Whether a global material does not block sight.</summary>
    public static bool IsSightTransparent(int globalMaterial) => globalMaterial is
        2 or
        14 or
        18 or
        22 or 23;

    /// <summary>How much of the sight a global material lets through.</summary>
    public static double SightVisibility(int globalMaterial) => globalMaterial switch
    {
        18 => 0.80,
        2 or 14 or 22 or 23 => 1.0,
        _ => 0.0,
    };

    /// <summary>Whether a blast passes through a global material.</summary>
    public static bool IsBlastTransparent(int globalMaterial) => globalMaterial is
        14 or
        18 or
        22 or 23;

    /// <summary>The material's global index.</summary>
    public int Index { get; init; }

    /// <summary>The material's name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The resistance to a bullet.</summary>
    public float BulletResistance { get; init; }

    /// <summary>The ricochet angle, in degrees.</summary>
    public float RicochetAngleDegrees { get; init; }

    /// <summary>The definition's fourth value.</summary>
    public float Value3 { get; init; }

    /// <summary>The definition's fifth value, as a flag.</summary>
    public bool Flag4 { get; init; }

    /// <summary>A radius in metres.</summary>
    public float HearingRadiusMetres { get; init; }

    /// <summary>The footsteps on this material, one per walk slot.</summary>
    public IReadOnlyList<string> WalkSounds { get; init; } = Array.Empty<string>();

    /// <summary>The footstep on landing.</summary>
    public string LandSound { get; init; } = string.Empty;

    /// <summary>The footstep in rain.</summary>
    public string RainSound { get; init; } = string.Empty;

    /// <summary>The sounds of a bullet strike.</summary>
    public IReadOnlyList<string> BulletSounds { get; init; } = Array.Empty<string>();

    /// <summary>The two extra sounds.</summary>
    public IReadOnlyList<string> ExtraSounds { get; init; } = Array.Empty<string>();

    /// <summary>The effect where a shot enters the material.</summary>
    public GunShotEffect Entry { get; init; }

    /// <summary>The effect where a shot leaves the material.</summary>
    public GunShotEffect Exit { get; init; }

    /// <summary>Whether the entry effect names a mark texture.</summary>
    public bool RecordsImpacts => Entry.HasMark;

    /// <inheritdoc />
    public override string ToString()
        => $"{Index}: {Name}{(RecordsImpacts ? " (" + Entry.EntryTexture + ")" : " (no mark)")}";
}
