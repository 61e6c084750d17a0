namespace FentaTec.Game.World;

using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Formats.Ilff;
using FentaTec.Engine.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

/// <summary>
/// Everything the loader can currently produce for one mission: the parsed descriptor,
/// the scenario packs, and the list of steps it could not do yet.
/// </summary>
public sealed record LoadedMission(
    MissionDescriptor Descriptor,
    LoadedPack CommonPack,
    LoadedPack LevelPack,
    IReadOnlyList<string> PendingSteps,
    TerrainData? Terrain = null,
    IReadOnlyList<LoadedPack>? Packs = null)
{
    public const string LightmapArchive = "lightmaps/lightmaps.res";

    /// <summary>
    /// Scenario packs in load order when available; when the collection is absent or
    /// empty, falls back to the common and level pack pair.
    /// </summary>
    public IReadOnlyList<LoadedPack> PacksInLoadOrder => Packs is { Count: > 0 } packs
        ? packs
        : [CommonPack, LevelPack];

    public bool IsComplete => PendingSteps.Count == 0;

    public LoadedPack PackFor(PackId model) => model.IsCommon ? CommonPack : LevelPack;

    public bool TryGetModel(string name, out MefModel model)
    {
        // Lookup order is level, then common, then the remaining packs from the last loaded to the
        // first.
        if (LevelPack.TryGetModel(name, out model) || CommonPack.TryGetModel(name, out model))
        {
            return true;
        }

        foreach (var pack in OtherPacks)
        {
            if (pack.TryGetModel(name, out model))
            {
                return true;
            }
        }

        model = null!;
        return false;
    }

    /// <summary>
    /// Selects one (pack, instance, model) binding from a single pack, level pack first,
    /// then common pack, so an instance is never paired with a model from another pack.
    /// Returns null when neither pack both places the instance and ships its model.
    /// </summary>
    public WorldModelBinding? BindModel(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Instance and model both come from the same pack, unlike TryGetModel, which searches
        // across packs.
        foreach (var pack in new[] { LevelPack, CommonPack })
        {
            // Null is checked because a true return from TryGetModel is not enough to rule out a
            // null model here.
            if (pack.TryGetInstance(name, out var instance)
                && pack.TryGetModel(instance, out var model)
                && model is not null)
            {
                return new WorldModelBinding(instance, pack, model);
            }
        }

        return null;
    }

    public bool TryFindInstance(string name, [NotNullWhen(true)] out LoadedPack pack, out MtpInstance instance, bool modelled = false, bool commonFirst = false)
    {
        ArgumentNullException.ThrowIfNull(name);

        var first = commonFirst ? CommonPack : LevelPack;
        var second = commonFirst ? LevelPack : CommonPack;
        // This searches first, then second, then the other packs; commonFirst only swaps the first
        // two.
        foreach (var candidate in Enumerable.Prepend(Enumerable.Prepend(OtherPacks, second), first))
        {
            foreach (var found in candidate.Instances)
            {
                // Instance names match without regard to case, and the first match in search order
                // wins.
                if (string.Equals(found.Name, name, StringComparison.OrdinalIgnoreCase)
                    && (!modelled || candidate.TryGetModel(found, out _)))
                {
                    pack = candidate;
                    instance = found;
                    return true;
                }
            }
        }

        pack = null!;
        instance = default;
        return false;
    }

    public bool TryGetTextureName(string model, int materialSlot, out string textureName)
    {
        if (LevelPack.TryGetTextureName(model, materialSlot, out textureName)
            || CommonPack.TryGetTextureName(model, materialSlot, out textureName))
        {
            return true;
        }

        foreach (var pack in OtherPacks)
        {
            if (pack.TryGetTextureName(model, materialSlot, out textureName))
            {
                return true;
            }
        }

        textureName = string.Empty;
        return false;
    }

    public bool TryGetAnimationSet(int skeletonId, out BoneAnimationSet set)
    {
        // Animation sets are searched level first, then common, then the other packs; the first
        // skeleton id match wins.
        foreach (var pack in Enumerable.Prepend(Enumerable.Prepend(OtherPacks, CommonPack), LevelPack))
        {
            foreach (var found in pack.AnimationSets)
            {
                if (found.Skeleton.Id == skeletonId)
                {
                    set = found;
                    return true;
                }
            }
        }

        set = null!;
        return false;
    }

    /// <summary>
    /// Packs are reversed so that later-loaded packs take precedence. Level and common are left out
    /// because every lookup checks them explicitly first.
    /// </summary>
    private IEnumerable<LoadedPack> OtherPacks => PacksInLoadOrder
        .Reverse()
        .Where(pack => pack != LevelPack && pack != CommonPack);

    /// <summary>
    /// Loads the lightmap archive from the level pack's directory through the resource
    /// registry. Returns false when the archive is not present so pack-only missions still load.
    /// </summary>
    public bool TryReadLightmapArchive(ResourceRegistry resources, out IresArchive archive)
    {
        ArgumentNullException.ThrowIfNull(resources);
        archive = null!;
        // The path is made by plain concatenation, so Directory must already end with a separator.
        if (!resources.TryLoad(LevelPack.Directory + LightmapArchive, out var bytes))
        {
            return false;
        }

        // A failed read from IresArchive.Read is not caught here; only a missing resource returns
        // false.
        archive = IresArchive.Read(bytes);
        return true;
    }

    public override string ToString() => IsComplete
        ? $"{Descriptor} (complete)"
        : $"{Descriptor} ({PendingSteps.Count} step(s) pending)";
}
