using System.Collections.Concurrent;
using GarnoVik.Core.Threading;
using GarnoVik.Engine.Resources;
using GarnoVik.Formats.Textures;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Decodes the `.tex` surfaces in a resource registry off the main thread — handed to the
/// mission loader as its prewarm, so the decode overlaps loading. Surfaces are keyed by their
/// name under the textures folder.
/// </summary>
public sealed class TextureDecodeCache
{
    public const float AlphaTestCutoff = 0.5f;

    private const string TexturePrefix = "LOCAL:textures/";
    private const string TextureSuffix = ".tex";

    /// <summary>
    /// Decode parallelism: half the cores, at least one, leaving capacity for the main thread.
    /// </summary>
    internal static int MaxDecodeThreads => Math.Max(1, Environment.ProcessorCount / 2);

    /// <summary>
    /// Lazy with ExecutionAndPublication makes each surface decode at most once, whether a worker
    /// or a taker gets there first.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<DecodedSurface>> _images
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Completes when the background decode and, when a detail pack is given, its
    /// prewarm have finished.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    private TextureDecodeCache()
    {
    }

    public int Count => _images.Count;

    /// <param name="cutoff">The threshold the renderer's alpha test discards at, used when widening
    /// cutout alpha and preserving mip coverage.</param>
    /// <param name="detail">
    /// The detail pack to prewarm with the keys of the queued surfaces, or <c>null</c>.
    /// </param>
    /// <param name="only">
    /// When present, only the surfaces with these names are queued.
    /// </param>
    /// <param name="keepBlocks">
    /// Keep each surface's still-encoded blocks; such a surface yields compressed images
    /// instead of decoded pixels.
    /// </param>
    public static TextureDecodeCache StartFor(
        ResourceRegistry resources,
        float cutoff,
        IWorkScheduler work,
        MaterialDetailPack? detail = null,
        IReadOnlySet<string>? only = null,
        bool keepBlocks = false)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(work);
        TextureDecodeCache cache = new();

        List<Lazy<DecodedSurface>> pending = [];
        List<string> keys = [];
        foreach (ResourceEntry entry in resources.Entries)
        {
            // Only resources named LOCAL:textures/… .tex are taken; the key is the part between,
            // e.g. "LOCAL:textures/wall.tex" gives "wall".
            if (!entry.Name.StartsWith(TexturePrefix, StringComparison.OrdinalIgnoreCase)
                || !entry.Name.EndsWith(TextureSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string name = entry.Name[TexturePrefix.Length..^TextureSuffix.Length];
            if (only is not null && !only.Contains(name))
            {
                continue;
            }

            ReadOnlyMemory<byte> bytes = entry.Data;
            Lazy<DecodedSurface> pending_ = new(
                () => Decode(bytes, cutoff, keepBlocks),
                LazyThreadSafetyMode.ExecutionAndPublication);
            // With a case-insensitive key, the first entry of a duplicate name wins and later ones
            // are neither queued nor prewarmed.
            if (cache._images.TryAdd(name, pending_))
            {
                pending.Add(pending_);
                // The detail key carries the entry's override stamp so a replaced surface gets its
                // own key.
                keys.Add(MaterialDetailPack.KeyFor(name, resources.OverrideStamp(entry.Name)));
            }
        }

        // Detail prewarm starts alongside the decode rather than after it.
        Task priming = detail?.Prewarm(keys) ?? Task.CompletedTask;

        // On a non-concurrent scheduler nothing decodes here; each surface then decodes lazily
        // when first taken.
        Task deciding = pending.Count > 0 && work.IsConcurrent
            ? work.Run(() => work.ForEach(pending, MaxDecodeThreads, static entry => _ = entry.Value)) : Task.CompletedTask;
        cache.Completion = Task.WhenAll([deciding, priming]);
        return cache;
    }

    /// <summary>
    /// The distinct texture names the scene's placements use — the set a caller can hand to
    /// <see cref="StartFor"/> as its filter.
    /// </summary>
    public static IReadOnlySet<string> TexturesUsedBy(WorldScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (WorldPlacement placement in scene.Placements)
        {
            int materialCount = placement.Instance.MaterialIndices.Length;
            for (int slot = 0; slot < materialCount; slot++)
            {
                if (placement.Pack.TryGetTextureName(placement.Instance, slot, out string? name))
                {
                    names.Add(name!);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Drops every surface that was not taken.
    /// </summary>
    public void ReleaseUntaken()
    {
        // Clearing does not cancel a decode already running; its result is simply no longer
        // reachable.
        _images.Clear();
    }

    public bool TryTake(string name, out TextureImage image)
    {
        return TryTake(name, out image, out _);
    }

    /// <summary>
    /// A name that decoded to null still returns true, with a null image and detail.
    /// </summary>
    public bool TryTake(string name, out TextureImage image, out TextureImage? detail)
    {
        bool found = TryTakeSurface(name, out DecodedSurface? surface);
        image = surface?.Image!;
        detail = surface?.Detail;
        return found;
    }

    /// <summary>The full surface record, including the compressed images when the decode kept
    /// the encoded blocks.</summary>
    public bool TryTakeSurface(string name, out DecodedSurface? surface)
    {
        // Removing on take hands each surface out once; a second take of the same name fails.
        // Reading Value may block on a decode in progress or run it here.
        if (_images.TryRemove(name, out Lazy<DecodedSurface>? entry))
        {
            surface = entry.Value;
            return true;
        }

        surface = null;
        return false;
    }

    /// <summary>
    /// Parses a surface once: the compressed pair when the encoded blocks were kept, otherwise
    /// the diffuse image with its cutout alpha widened and its mip chain built, together with
    /// any detail layer. Returns <c>null</c> when the surface does not decode.
    /// </summary>
    private static DecodedSurface? Decode(ReadOnlyMemory<byte> bytes, float cutoff, bool keepBlocks)
    {
        try
        {
            SurfaceAsset asset = keepBlocks
                ? SurfaceAssetReader.ReadKeepingBlocks(bytes)
                : SurfaceAssetReader.Read(bytes.Span);
            if (asset.CompressedDiffuse is { } compressed)
            {
                return new DecodedSurface(null, null, compressed, asset.CompressedDetail);
            }

            TextureImage frame = asset.Diffuse;

            // Snapped before widening mutates level 0; cutouts rebuild their chains so mips keep
            // their edges.
            bool cutout = AlphaCoverage.IsCutout(frame.GetLevel(0));
            frame.WidenCutoutAlpha(cutoff);
            frame = cutout ? frame.RebuildMipChain() : frame.WithMipChain();

            // Mip alpha is adjusted against the same cutoff the renderer tests at, so smaller mips
            // keep the coverage of level 0.
            frame.PreserveAlphaCoverage(cutoff);
            return new DecodedSurface(frame, asset.Detail, null, null);
        }
        catch (Exception ex) when (ex is TextureFormatException or ArgumentException)
        {
            // A surface that fails to decode renders untextured rather than tearing down the load.
            return null;
        }
    }
}
