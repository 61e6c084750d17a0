using System.Diagnostics.CodeAnalysis;

using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Looks up virtual models by name across the loaded packs, and resolves the
/// mesh and material textures of an instance. Models marked as common are
/// resolved through the first pack.
/// </summary>
/// <remarks>
/// Immutable. When several packs carry the same name, the first pack in load
/// order keeps it. Names are compared without regard to case.
/// </remarks>
public sealed class Igi2ModelTable
{
    private readonly IReadOnlyList<MtpPack> _packs;
    private readonly Dictionary<
        string,
        Entry> _byName;

    private Igi2ModelTable(
        IReadOnlyList<MtpPack> packs,
        Dictionary<
        string,
        Entry> byName)
    {
        _packs = packs;
        _byName = byName;
    }

    /// <summary>
    /// The number of virtual model names in the table.
    /// </summary>
    public int Count => _byName.Count;

    /// <summary>
    /// Takes the packs in load order; an empty list, or one holding a null
    /// pack, throws.
    /// </summary>
    public static Igi2ModelTable Create(IReadOnlyList<MtpPack> packsInLoadOrder)
    {
        ArgumentNullException.ThrowIfNull(packsInLoadOrder);
        if (
            packsInLoadOrder.Count == 0 ||
            packsInLoadOrder.Any(p => p is null))
        {
            throw new ArgumentException(
                "At least one pack is needed, and none may be null.",
                nameof(packsInLoadOrder));
        }

        // Ignoring case here is what lets lookups match names that differ only in case.
        Dictionary<
            string,
            Entry> byName = new(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in packsInLoadOrder)
        {
            foreach (var instance in pack.Instances)
            {
                // TryAdd keeps the first entry for a name, so a pack earlier in load order wins
                // and later duplicates are dropped silently.
                byName.TryAdd(
                    instance.Name,
                    new Entry(
                        instance,
                        pack));
            }
        }
        // The packs are copied into a new list, so later changes to the caller's list do not shift
        // which pack counts as first.
        return new Igi2ModelTable(
            [.. packsInLoadOrder],
            byName);
    }

    /// <summary>
    /// The mesh name of a virtual model, taken from the pack that holds the
    /// instance, or from the first pack for a common model.
    /// </summary>
    public bool TryResolveMesh(
        string virtualModel,
        [NotNullWhen(true)] out string? mesh)
    {
        ArgumentNullException.ThrowIfNull(virtualModel);
        mesh = null;
        // An unknown name and an instance with no model both report no mesh.
        if (
            !_byName.TryGetValue(
                virtualModel,
                out var entry) ||
            entry.Instance.Model.IsNone)
        {
            return false;
        }

        // Common models index into the first pack's model names, whatever pack holds the instance;
        // other models index into their own pack.
        var owner = entry.Instance.Model.IsCommon
            ? _packs[0]
            : entry.Pack;
        var index = entry.Instance.Model.Index;
        // An index outside the owner's names yields false rather than throwing, so a bad reference
        // reads as unresolved.
        if (
            index < 0 ||
            index >= owner.ModelNames.Count)
        {
            return false;
        }

        mesh = owner.ModelNames[index];
        return true;
    }

    /// <summary>
    /// The whole instance recorded under a virtual model name.
    /// </summary>
    public bool TryGetInstance(
        string virtualModel,
        out MtpInstance instance)
    {
        ArgumentNullException.ThrowIfNull(virtualModel);
        if (
            _byName.TryGetValue(
                virtualModel,
                out var entry))
        {
            instance = entry.Instance;
            return true;
        }

        // On a miss the instance is the default value, which callers must not treat as found.
        instance = default;
        return false;
    }

    /// <summary>
    /// The texture an instance paints the given material slot with, as named
    /// by the pack that holds the instance.
    /// </summary>
    public bool TryResolveTexture(
        string virtualModel,
        int materialSlot,
        [NotNullWhen(true)] out string? texture)
    {
        ArgumentNullException.ThrowIfNull(virtualModel);
        texture = null;
        // Unlike the mesh, the texture always comes from the holding pack, even for a common
        // model.
        return
            _byName.TryGetValue(
                virtualModel,
                out var entry) &&
            entry.Pack.TryGetTextureName(
                entry.Instance,
                materialSlot,
                out texture);
    }

    /// <summary>
    /// A texture name as the resource it is loaded from.
    /// </summary>
    public static string TextureResourceName(string texture)
    {
        ArgumentException.ThrowIfNullOrEmpty(texture);
        return LoadedPack.TextureResourceName(texture);
    }

    public override string ToString()
    {
        return $"I.G.I. 2 model table, {Count} virtual models over {_packs.Count} packs";
    }

    private readonly record struct Entry(MtpInstance Instance, MtpPack Pack);
}
