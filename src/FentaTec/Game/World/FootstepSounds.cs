using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The walking-sound rotation, the landing sound and the probe a footfall queries the
/// surface under.
/// </summary>
public static class FootstepSounds {
    /// <summary>The footstep's event id.</summary>
    public const int EventId = 1010;

    /// <summary>The name of the terrain material.</summary>
    public const string TerrainMaterialName = "Ground";

    /// <summary>How far above the footing the probe begins, in world units.</summary>
    public const double ProbeAboveInUnits = 204.8;

    /// <summary>How far below the footing the probe ends, in world units.</summary>
    public const double ProbeDepthInUnits = 2048;

    /// <summary>One metre, in world units.</summary>
    public const double UnitsPerMetre = 4096;

    /// <summary>The volume scale a crouched footstep plays at.</summary>
    public const float CrouchedVolumeScale = 0.66f;

    /// <summary>
    /// The game-material index of the terrain material with the lowest index, or
    /// <c>null</c> where there is no terrain material.
    /// </summary>
    public static int? TerrainGameMaterialIndex(
        IReadOnlyDictionary<int, TerrainMaterial> terrainMaterials)
    {
        ArgumentNullException.ThrowIfNull(terrainMaterials);

        // Tracks the lowest material index seen so far; its game-material index is what gets
        // returned, so iteration order does not matter.
        int? result = null;
        int best = 0;
        foreach (var (materialIndex, material) in terrainMaterials) {
            // A later entry wins only with a strictly lower index, so with no terrain materials
            // result stays null and the method returns null.
            if (result is not null && materialIndex >= result) {
                continue;
            }
            result = materialIndex;
            best = material.GameMaterialIndex;
        }

        // best starts at 0 only as a placeholder; it is returned only once some entry has set
        // result.
        return result is null ? null : best;
    }

    /// <summary>The order a walk's slots are taken in.</summary>
    public static ReadOnlySpan<int> Cycle =>
        new[] { 0, 1, 2, 3, 4, 5, 3, 1, 4, 2, 3, 5 };

    /// <summary>
    /// The next walking sound a material names, which may be <see cref="string.Empty"/>
    /// where the material names fewer sounds than the slot taken.
    ///
    /// <paramref name="cursor"/> is the caller's position in the walk and is advanced here.
    /// </summary>
    public static string Next(GameMaterial material, ref int cursor)
        => Next(material, ref cursor, out _);

    /// <summary>As <see cref="Next(GameMaterial, ref int)"/>, also naming the slot taken.</summary>
    public static string Next(GameMaterial material, ref int cursor, out int slot)
    {
        ArgumentNullException.ThrowIfNull(material);

        // The cycle has twelve entries over six slots, so slots 3 recur three times and 1, 2, 4, 5
        // twice, while slot 0 is taken once per walk.
        slot = NextSlot(Cycle, ref cursor);
        // A material that names fewer walk sounds than the slot yields an empty name rather than
        // throwing, so callers must allow an empty result.
        return slot < material.WalkSounds.Count ? material.WalkSounds[slot] : string.Empty;
    }

    /// <summary>The slot a walk's next step takes from an <paramref name="order"/>, advancing it.</summary>
    public static int NextSlot(ReadOnlySpan<int> order, ref int cursor)
    {
        // The double modulo maps any cursor, including a negative one, into range: with length 12,
        // a cursor of -1 gives (-1 + 12) % 12 = 11.
        int slot = order[((cursor % order.Length) + order.Length) % order.Length];
        // The stored cursor stays below the order length for a non-negative input, but a negative
        // cursor can stay negative here, which the read above tolerates.
        cursor = (cursor + 1) % order.Length;
        return slot;
    }

    /// <summary>The <c>walk_rain_N</c> sound of a slot, clamped into the six slots.</summary>
    public static string RainSoundName(int slot)
        => $"walk_rain_{Math.Clamp(slot, 0, 5) + 1}";

    /// <summary>Whether a material names at least one walking sound.</summary>
    public static bool NamesAWalk(GameMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);

        foreach (var name in material.WalkSounds) {
            if (!string.IsNullOrEmpty(name)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>A per-play pitch: <c>0.8 + Random() * 0.5</c>.</summary>
    public static float Pitch(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Gives a pitch from 0.8 up to, but not including, 1.3 for a NextDouble in [0, 1).
        return (float)(random.NextDouble() * 0.5 + 0.8);
    }

    /// <summary>The material's radius, given in metres, in world units.</summary>
    public static double HearingRadiusInUnits(GameMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);
        // A material whose fifth value is 2 metres gives 2 * 4096 = 8192 world units.
        return material.HearingRadiusMetres * UnitsPerMetre;
    }

    /// <summary>The landing sound a material names.</summary>
    public static string LandSound(GameMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);
        return material.LandSound;
    }

    /// <summary>
    /// The probe the footfall queries the surface material under: from
    /// <see cref="ProbeAboveInUnits"/> above the ground point to
    /// <see cref="ProbeDepthInUnits"/> below it.
    /// </summary>
    public static (Vector3d Start, Vector3d End) Probe(Vector3d groundPoint)
        => (
            new Vector3d(groundPoint.X, groundPoint.Y, groundPoint.Z + ProbeAboveInUnits),
            new Vector3d(groundPoint.X, groundPoint.Y, groundPoint.Z - ProbeDepthInUnits));
}
