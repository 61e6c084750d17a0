using System.Collections.Generic;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// The texture each subset of a mesh is drawn with, resolved once per mesh and kept until the
/// texture cache, its generation, the instance or the pack it was resolved from changes.
/// </summary>
internal sealed class SubsetTextureMemo
{
    private readonly Dictionary<MeshGeometry, Entry> _entries = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// One texture per subset of <paramref name="geometry"/>, in subset order; a subset without a
    /// material, or whose material names no texture in the pack, gets <see cref="TextureHandle.None"/>.
    /// </summary>
    public TextureHandle[] For(MeshGeometry geometry, MtpInstance? instance, LoadedPack? pack, TexTextureCache cache)
    {
        if (_entries.TryGetValue(geometry, out Entry? entry) &&
            ReferenceEquals(entry.Cache, cache) &&
            entry.Generation == cache.Generation &&
            ReferenceEquals(entry.Pack, pack) &&
            Equals(entry.Instance, instance))
        {
            return entry.Textures;
        }

        TextureHandle[] textures = new TextureHandle[geometry.Subsets.Length];
        for (int index = 0; index < textures.Length; index++)
        {
            MeshSubset subset = geometry.Subsets[index];
            textures[index] = TextureHandle.None;
            // Without an instance and pack there is no material table to look the name up in, so
            // the mesh is drawn plain.
            if (instance is null || pack is null || !subset.HasMaterial ||
                !pack.TryGetTextureName(instance.Value, subset.MaterialSlot, out string name))
            {
                continue;
            }

            textures[index] = cache.Get(name);
        }

        _entries[geometry] = new Entry(textures, cache, cache.Generation, instance, pack);
        return textures;
    }

    private sealed record Entry(
        TextureHandle[] Textures,
        TexTextureCache Cache,
        int Generation,
        MtpInstance? Instance,
        LoadedPack? Pack);
}
