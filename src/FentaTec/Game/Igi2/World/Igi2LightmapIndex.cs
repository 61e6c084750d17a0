using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>Names every lightmap the game ships and which object placement uses each one.</summary>
/// <remarks>An object's lightmaps are found from the archive's <c>.olm</c> entry names.</remarks>
public sealed class Igi2LightmapIndex
{
    /// <summary>The path of the lightmap archive: <c>lightmaps/lightmaps.res</c>.</summary>
    public const string ArchivePath = "lightmaps/lightmaps.res";

    private readonly Dictionary<int, Igi2LightmapBinding[]> _byTask;

    /// <summary>
    /// Keeps the grouped arrays as built, so each object's bindings stay in variant, model,
    /// level-of-detail order.
    /// </summary>
    private Igi2LightmapIndex(Dictionary<int, Igi2LightmapBinding[]> byTask, int entries)
    {
        _byTask = byTask;
        // Count is every parsed .olm entry, so it can exceed ObjectCount when one object owns
        // several maps.
        Count = entries;
    }

    /// <summary>The number of lightmaps in the archive.</summary>
    public int Count { get; }

    /// <summary>The number of objects at least one lightmap belongs to.</summary>
    public int ObjectCount => _byTask.Count;

    /// <summary>Gets the ids of the objects that own a lightmap.</summary>
    public IEnumerable<int> TaskIds => _byTask.Keys;

    /// <summary>Classifies every <c>.olm</c> entry in a per-game lightmap archive.</summary>
    public static Igi2LightmapIndex Read(IresArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        Dictionary<int, List<Igi2LightmapBinding>> grouped = [];
        var entries = 0;
        foreach (IresEntry entry in archive.Entries)
        {
            // Entries without the .olm suffix, or whose name does not parse, are skipped and not
            // counted; an archive with none yields an empty index.
            if (!entry.Name.EndsWith(".olm", StringComparison.OrdinalIgnoreCase)
                || !ObjectLightmap.TryParseIgi2Name(entry.Name, out int taskId, out int model, out int lod, out int variant))
            {
                continue;
            }

            // Duplicate names are each counted and each kept as a binding, so TryGetLightmap
            // returns the first match after sorting.
            entries++;
            if (!grouped.TryGetValue(taskId, out List<Igi2LightmapBinding>? bindings))
            {
                bindings = [];
                grouped[taskId] = bindings;
            }

            bindings.Add(new Igi2LightmapBinding(entry.Name, model, lod, variant));
        }

        Dictionary<int, Igi2LightmapBinding[]> byTask = new(grouped.Count);
        foreach ((int taskId, List<Igi2LightmapBinding> bindings) in grouped)
        {
            // Orders by variant, then model index, then level of detail; for example variant 0
            // model 1 comes before variant 1 model 0.
            bindings.Sort((a, b) =>
            {
                int byVariant = a.Variant.CompareTo(b.Variant);
                byVariant = byVariant != 0 ? byVariant : a.ModelIndex.CompareTo(b.ModelIndex);
                return byVariant != 0 ? byVariant : a.Lod.CompareTo(b.Lod);
            });
            byTask[taskId] = bindings.ToArray();
        }

        return new Igi2LightmapIndex(byTask, entries);
    }

    /// <summary>Gets the lightmaps an object's placement selects.</summary>
    public bool TryGetBindings(Igi2Placement placement, [NotNullWhen(true)] out IReadOnlyList<Igi2LightmapBinding>? bindings)
    {
        bindings = null;
        // The lookup key is the placement's LevelId, which must match the task id parsed from the
        // entry names.
        if (_byTask.TryGetValue(placement.LevelId, out Igi2LightmapBinding[]? byTask))
        {
            bindings = byTask;
        }

        return bindings is not null;
    }

    /// <summary>Gets the resource name of one variant's lightmap for an object's model and level of
    /// detail, or <see langword="false"/> if no such lightmap exists.</summary>
    public bool TryGetLightmap(Igi2Placement placement, int variant, int modelIndex, int lod, [NotNullWhen(true)] out string? resourceName)
    {
        resourceName = null;
        if (!TryGetBindings(placement, out IReadOnlyList<Igi2LightmapBinding>? bindings))
        {
            return false;
        }

        // A linear scan over one object's bindings, returning the first entry that matches all
        // three numbers.
        foreach (Igi2LightmapBinding binding in bindings)
        {
            if (binding.Variant == variant && binding.ModelIndex == modelIndex && binding.Lod == lod)
            {
                resourceName = binding.ResourceName;
                return true;
            }
        }

        return false;
    }

    /// <summary>Gets the archive entry name of one object's lightmap.</summary>
    /// <remarks>The object's task index, then a variant letter unless the variant is 0, then its model
    /// index and its level of detail — e.g. <c>0148_0000_1.olm</c> is object 148's model 0 at detail 1,
    /// variant 0, and <c>0148a_0000_1.olm</c> the same at variant 1.</remarks>
    public static string EntryName(int taskId, int variant, int modelIndex, int lod)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(taskId);
        ArgumentOutOfRangeException.ThrowIfNegative(variant);
        // The variant indexes a 27-character table, so it must be below 27; index 0 is never used
        // because variant 0 takes the name without a letter.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(variant,
            "!abcdefghijklmnopqrstuvwxyz".Length);
        ArgumentOutOfRangeException.ThrowIfNegative(modelIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(lod);

        // Numbers are padded but never cut, so task id 12345 gives five digits and a level of
        // detail of 12 gives two.
        return variant == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{taskId:D4}_{modelIndex:D4}_{lod:D1}.olm")
            : string.Create(CultureInfo.InvariantCulture, $"{taskId:D4}{"!abcdefghijklmnopqrstuvwxyz"[variant]}_{modelIndex:D4}_{lod:D1}.olm");
    }

    /// <inheritdoc />
    public override string ToString()
        => $"I.G.I. 2 lightmap index, {Count} maps over {ObjectCount} objects";
}
