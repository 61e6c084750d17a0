using System.Collections.Concurrent;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Decodes a mission's textures ahead of the upload, on the pool, as it is loaded.
/// </summary>
public sealed class TextureDecodeCache
{
	// Above this alpha a texel counts as solid.
	public const float AlphaTestCutoff = 0.5f;

	private const string TexturePrefix = "LOCAL:textures/";
	private const string TextureSuffix = ".tex";

	private readonly ConcurrentDictionary<string, Lazy<DecodedSurface>> _images =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Done when every material-detail prewarm is finished AND every surface is decoded; awaited before anything reads either.
	/// </summary>
	public Task Completion { get; private set; } = Task.CompletedTask;

	private TextureDecodeCache()
	{
	}

	public int Count => _images.Count;

	internal static int MaxDecodeThreads => Math.Max(1, Environment.ProcessorCount / 2);

	/// <summary>
	/// Starts the decodes and the detail prewarm now. The decodes run ahead on a background task only when the
	/// scheduler is concurrent; otherwise each texture is decoded when it is taken.
	/// </summary>
	/// <remarks>
	/// <c>Completion</c> covers both, because consumers wait for one signal before uploading.
	/// </remarks>
	public static TextureDecodeCache StartFor(ResourceRegistry resources, float cutoff,
		IWorkScheduler work, MaterialDetailPack? detail = null, IReadOnlySet<string>? only = null,
		bool keepBlocks = false)
	{
		ArgumentNullException.ThrowIfNull(resources);
		ArgumentNullException.ThrowIfNull(work);
		TextureDecodeCache cache = new();
		List<Lazy<DecodedSurface>> pending = [];
		List<string> detailNeeds = [];
		foreach (ResourceEntry entry in resources.Entries)
		{
			if (!entry.Name.StartsWith(TexturePrefix, StringComparison.OrdinalIgnoreCase) ||
				!entry.Name.EndsWith(TextureSuffix, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			// Strips prefix and suffix, e.g. "LOCAL:textures/wall.tex" becomes "wall", the key
			// TryTake looks up.
			string name = entry.Name[TexturePrefix.Length..^TextureSuffix.Length];
			if (only != null && !only.Contains(name))
			{
				continue;
			}
			// The decode binds its own copy of the bytes, not the entry.
			ReadOnlyMemory<byte> bytes = entry.Data;
			Lazy<DecodedSurface> lazy = new(
				() => Decode(bytes, cutoff, keepBlocks), LazyThreadSafetyMode.ExecutionAndPublication);
			// A duplicate name keeps the first entry and adds no detail key, so pending and
			// detailNeeds stay one-to-one with the cache.
			if (!cache._images.TryAdd(name, lazy))
			{
				continue;
			}
			pending.Add(lazy);
			// The override stamp goes into the key so an overridden texture does not reuse the
			// base texture's detail.
			detailNeeds.Add(MaterialDetailPack.KeyFor(name, resources.OverrideStamp(entry.Name)));
		}

		Task shaders = detail?.Prewarm(detailNeeds) ?? Task.CompletedTask;

		// With a non-concurrent scheduler nothing decodes here; each lazy runs on the thread that
		// first takes it.
		Task decodes = pending.Count > 0 && work.IsConcurrent
			? work.Run(() => work.ForEach(pending, MaxDecodeThreads, static item => _ = item.Value))
			: Task.CompletedTask;
		cache.Completion = Task.WhenAll(decodes, shaders);
		return cache;
	}

	/// <summary>
	/// Every texture the scene's geometry binds, the set the upload may keep. Material names aren't registry names, so
	/// each placement's pack resolves each one.
	/// </summary>
	public static IReadOnlySet<string> TexturesUsedBy(WorldScene scene)
	{
		ArgumentNullException.ThrowIfNull(scene);
		HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
		foreach (WorldPlacement placement in scene.Placements)
		{
			int count = placement.Instance.MaterialIndices.Length;
			for (int i = 0; i < count; i++)
			{
				if (placement.Pack.TryGetTextureName(placement.Instance, i, out string name))
				{
					keep.Add(name);
				}
			}
		}
		return keep;
	}

	/// <summary>Drops decodes nothing claimed, freeing their buffers.</summary>
	public void ReleaseUntaken() => _images.Clear();

	/// <summary>Hands a decoded texture over and releases it from the cache.</summary>
	public bool TryTake(string name, out TextureImage? image) => TryTake(name, out image, out _);

	/// <summary>Likewise hands over its detail companion.</summary>
	public bool TryTake(string name, out TextureImage? image, out TextureImage? detail)
	{
		bool taken = TryTakeSurface(name, out DecodedSurface? surface);
		image = surface?.Image;
		detail = surface?.Detail;
		return taken;
	}

	/// <summary>
	/// Hands over the whole decoded surface, including any block-compressed form.
	/// </summary>
	public bool TryTakeSurface(string name, out DecodedSurface? surface)
	{
		if (!_images.TryRemove(name, out Lazy<DecodedSurface>? lazy))
		{
			surface = null;
			return false;
		}
		// The entry is removed before the value is read, so each decode is handed over at most
		// once; a failed decode hands over null yet still returns true.
		surface = lazy.Value;
		return true;
	}

	// A `.tex` that won't decode yields null rather than throwing, so the lazy holds a null, not an exception.
	internal static DecodedSurface? Decode(ReadOnlyMemory<byte> bytes, float cutoff, bool keepBlocks)
	{
		try
		{
			SurfaceAsset surface = keepBlocks
				? SurfaceAssetReader.ReadKeepingBlocks(bytes)
				: SurfaceAssetReader.Read(bytes.Span);
			// A block-compressed surface is handed over as it is.
			if (surface.CompressedDiffuse is { } compressed)
			{
				// No alpha processing or mip generation is done on block-compressed data.
				return new DecodedSurface(null, null, compressed, surface.CompressedDetail);
			}
			TextureImage image = surface.Diffuse;
			// Cutout is judged on the top level before the alpha is widened, so the widening
			// cannot change the choice.
			bool cutout = AlphaCoverage.IsCutout(image.GetLevel(0));
			image.WidenCutoutAlpha(cutoff);
			// A cutout gets its mips rebuilt from the widened level; other textures just get a
			// chain added.
			image = cutout ? image.RebuildMipChain() : image.WithMipChain();
			// Runs after the mips exist, since it adjusts each level's alpha against the cutoff.
			image.PreserveAlphaCoverage(cutoff);
			return new DecodedSurface(image, surface.Detail, null, null);
		}
		catch (Exception ex) when (ex is TextureFormatException or ArgumentException)
		{
			return null;
		}
	}
}

/// <summary>One decoded surface: either the RGBA images or the block-compressed ones.</summary>
public sealed record DecodedSurface(
	TextureImage? Image,
	TextureImage? Detail,
	CompressedTextureImage? Compressed,
	CompressedTextureImage? CompressedDetail);
