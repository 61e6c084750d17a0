using System;
using System.Collections.Generic;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Rhi;
using FentaTec.Core.Graphics;

namespace FentaTec.Rendering.Pipeline.Textures;

/// <summary>
/// The engine's texture table — the one thing that maps a layer's texture id to a drawable.
/// It owns GPU textures and samplers, resolves ids for batching and binding, and (with a
/// retire queue) keeps replaced textures alive over the in-flight frame before freeing them.
/// It also implements <see cref="ITextureBindingSource"/>, so the quad raster stage pulls its
/// <see cref="RhiTextureBinding"/>s here instead of holding a pre-resolved set.
/// </summary>
/// <remarks>
/// Ids are engine-generated, monotonic and never reused: a newly created texture can never
/// masquerade as an old one. Id 0 is the built-in white, the reserved fallback for ids the
/// table does not know.
/// <para>
/// Single-threaded, like the device and the quad chain it feeds: the game thread creates and
/// destroys textures between frames, and binding reads without allocating.
/// </para>
/// </remarks>
public sealed class TextureTable : ITextureBindingSource, IDisposable
{
    readonly IRhiDevice _device;
    readonly RetiredResources? _retired;
    readonly EntryMap _textures = new();

    // Samplers repeat across textures — one per filter in use.
    readonly Dictionary<RhiSamplerDescriptor, IRhiSampler> _samplers = new();
    uint _next;
    bool _disposed;

    /// <param name="device">The device every texture and sampler is created on.</param>
    /// <param name="retired">
    /// The device's retire queue; when present, replaced and destroyed textures are retired
    /// through it rather than disposed on the spot.
    /// </param>
    public TextureTable(IRhiDevice device, RetiredResources? retired = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _retired = retired;

        // The reserved fallback the vertex format's zeroed id binds to.
        var white = new Bgra32(255, 255, 255, 255);
        White = Create(new TextureDescription(1, 1),
            new ReadOnlySpan<Bgra32>(in white), "white");
        // Neutral grey, i.e. a multiply-by-1 identity for detail maps.
        // Holds-data flavour so its bytes are not gamma-decoded on upload.
        var neutral = new Bgra32(128, 128, 128, 255);
        NeutralDetail = Create(new TextureDescription(1, 1) { HoldsData = true },
            new ReadOnlySpan<Bgra32>(in neutral), "neutral-detail");
    }

    /// <summary>The live mip LOD bias, starting from the settings.</summary>
    public float MipLodBias { get; private set; } = TextureLodBias.FromSettings();

    /// <summary>
    /// Retunes the mip LOD bias and swaps every mipmapped texture onto the matching sampler —
    /// idempotent on an unchanged bias, so a per-frame retune pays nothing between changes.
    /// Returns the ids whose sampler changed, so the caller drops any bind cache before the
    /// next fetch: the bias folds into the sampler identity. Mip-1 textures keep their bias-0
    /// sampler — they have no real mip chain to bias into.
    /// </summary>
    /// <remarks>
    /// The sampler objects themselves always stay live in <see cref="_samplers"/>: a sampler
    /// destroyed while still referenced is a use-after-free.
    /// </remarks>
    public IReadOnlyList<uint> Rebias(float bias)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The tolerance makes a bias within 0.0001 of the current one a no-op, so tiny float noise
        // from settings does not reissue samplers every frame.
        if (MathF.Abs(bias - MipLodBias) < 0.0001f)
            return [];
        MipLodBias = bias;
        var changed = new List<uint>();
        // Iterates a snapshot, because writing an entry back through the indexer while walking the
        // live slot arrays would mix reads and writes on the same storage.
        foreach (var (id, entry) in _textures.ToArray())
        {
            // Single-level textures are skipped because SamplerFor keys them on a bias of 0, so
            // their sampler cannot change with the bias.
            if (entry.Description.MipLevels <= 1) continue;
            var sampler = SamplerFor(entry.Description);
            // Reference comparison is enough because samplers are cached by descriptor: the same
            // key always returns the same sampler object.
            if (!ReferenceEquals(sampler, entry.Sampler))
            {
                _textures[id] = entry with { Sampler = sampler };
                changed.Add(id);
            }
        }
        return changed;
    }

    /// <summary>The built-in 1×1 opaque-white texture, always present at id 0.</summary>
    public TextureHandle White { get; }

    /// <summary>The built-in 1×1 holds-data neutral grey detail texture, always present.</summary>
    public TextureHandle NeutralDetail { get; }

    /// <summary>Number of live textures, including the built-in white.</summary>
    public int Count => _textures.Count;

    /// <summary>
    /// The anisotropy a mipmapped texture's sampler asks for; 1, the default, means none.
    /// </summary>
    public int MaxAnisotropy { get; set; } = 1;

    /// <summary>
    /// Whether a sampler filters between mip levels by POINT rather than with the texture's
    /// own filter, so a transition between levels is a switch rather than a blend.
    /// Mip 0 is unaffected.
    /// </summary>
    public bool PointMips { get; set; }

    /// <summary>
    /// Upload a texture's pixels and make it live. <paramref name="pixels"/> must cover the
    /// chain the description names — <c>Width·Height</c> for mip 0, then each level down,
    /// packed in order; a span shorter than the chain uploads the levels it covers and
    /// leaves the rest unwritten.
    /// </summary>
    public TextureHandle Create(in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels, string label = "")
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The id is consumed before the device call, so if creation throws the id is lost rather
        // than reused, keeping ids monotonic.
        var id = _next++;
        // HoldsData sources (FXT indexed images) hold slot VALUES, not colour: upload and
        // view them as raw UNORM so the device does not gamma-decode them.
        var format = description.HoldsData
            ? RhiTextureFormat.Bgra8Unorm
            : RhiTextureFormat.Bgra8UnormSrgb;
        var texture = _device.CreateTexture(new RhiTextureDescriptor(
            Math.Max(1, description.Width), Math.Max(1, description.Height), format,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            MipLevelCount: Math.Max(1, description.MipLevels),
            Label: label.Length > 0 ? label : $"texture-{id}"));
        // The entry is made live before the upload, so the id resolves even when the pixel span is
        // short and some levels stay unwritten.
        _textures[id] = new Entry(texture, SamplerFor(description), description);
        UploadChain(texture, description, pixels);
        return new TextureHandle(id);
    }

    /// <summary>
    /// Upload a whole block-compressed texture verbatim: one texel block per 4×4 texel area,
    /// sampled on the GPU through a BC1 or BC7 view. <paramref name="chain"/> must cover the
    /// levels the description names, packed in order; a shorter chain uploads the levels it
    /// covers.
    /// </summary>
    public TextureHandle CreateCompressed(in TextureDescription description,
        BlockFormat format, ReadOnlySpan<byte> chain, string label = "")
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The id is taken before the format check, so a rejected format still advances the
        // sequence.
        var id = _next++;
        if (format is not (BlockFormat.Bc1 or BlockFormat.Bc7))
            throw new ArgumentOutOfRangeException(nameof(format), format,
                "Not a block format.");
        var rhiFormat = format == BlockFormat.Bc1
            ? (description.HoldsData ? RhiTextureFormat.Bc1RgbaUnorm : RhiTextureFormat.Bc1RgbaUnormSrgb)
            : (description.HoldsData ? RhiTextureFormat.Bc7RgbaUnorm : RhiTextureFormat.Bc7RgbaUnormSrgb);
        var texture = _device.CreateTexture(new RhiTextureDescriptor(
            Math.Max(1, description.Width), Math.Max(1, description.Height), rhiFormat,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            MipLevelCount: Math.Max(1, description.MipLevels),
            Label: label.Length > 0 ? label : $"texture-{id}"));
        _textures[id] = new Entry(texture, SamplerFor(description), description);
        int levels = Math.Max(1, description.MipLevels), offset = 0;
        for (int level = 0; level < levels; level++)
        {
            var (w, h) = MipSize(texture, level);
            int size = BlockCompression.LevelBytes(format, w, h);
            // As with plain uploads, the first level whose bytes overrun the chain ends the loop;
            // every level below it stays unwritten.
            if (offset + size > chain.Length) break;
            _device.WriteTexture(
                new RhiTextureRegion(texture, level, new RhiOrigin3D(0, 0, 0)),
                chain.Slice(offset, size),
                BlockCompression.RowBytes(format, w),
                new RhiExtent3D(w, h, 1));
            offset += size;
        }
        return new TextureHandle(id);
    }

    /// <summary>Replace the pixels of one mip level in place.</summary>
    public void Update(TextureHandle handle, int mipLevel, ReadOnlySpan<Bgra32> pixels)
    {
        // An empty span or an unknown id is silently ignored rather than reported.
        if (pixels.IsEmpty || !_textures.TryGetValue(handle.Id, out var entry)) return;
        // The size comes from the live texture, so pixels must match that level exactly: for a
        // 64×64 texture, mip 2 takes 16×16 = 256 pixels.
        var (width, height) = MipSize(entry.Texture, mipLevel);
        Upload(entry.Texture, mipLevel, pixels, new TextureDescription(width, height));
    }

    /// <summary>
    /// Destroy a texture. Its memory is retired through the retire queue when one is wired,
    /// so a frame still reading it is protected; the built-in white and neutral detail
    /// textures are never destroyed. Returns whether the id was live and destroyed.
    /// </summary>
    public bool Destroy(TextureHandle handle)
    {
        // The built-in ids are checked before removal, so they stay in the table and Resolve's
        // fallback to white can always index it.
        if (handle.Id == White.Id || handle.Id == NeutralDetail.Id ||
            !_textures.Remove(handle.Id, out var entry))
        {
            return false;
        }
        if (_retired is not null) _retired.Retire(entry.Texture);
        else entry.Texture.Dispose();
        return true;
    }

    /// <summary>
    /// The texture table's public contract on the RHI boundary: which texture view and sampler
    /// a texture id binds. Unknown ids resolve to the white fallback rather than failing; the
    /// bound id is the resolved one, so two ids that fall back to white still share a run.
    /// </summary>
    public RhiTextureBinding Resolve(TextureHandle handle)
    {
        if (!_textures.TryGetValue(handle.Id, out var entry))
        {
            // This indexer throws on a missing id, which cannot happen here because Destroy
            // refuses to remove the white texture.
            entry = _textures[White.Id];
            // Binding under White.Id rather than the requested id lets all unknown ids batch
            // together with white.
            return new RhiTextureBinding(White.Id, entry.Texture.View, entry.Sampler);
        }
        return new RhiTextureBinding(handle.Id, entry.Texture.View, entry.Sampler);
    }

    /// <summary>The GPU texture behind an id, or null for an unknown or destroyed id.</summary>
    public IRhiTexture? Find(TextureHandle handle)
        => _textures.TryGetValue(handle.Id, out var entry) ? entry.Texture : null;

    /// <summary>
    /// Rebuild a texture's GPU texture in <paramref name="format"/> so the SAME texture id can
    /// be bound, for example, as a linear render target. The id is unchanged, the OLD texture
    /// is retired through the retire queue (its contents become meaningless — the caller
    /// re-uploads), the entry's sampler and description are kept. No-op returning the existing
    /// texture when the format already matches. Returns null for an unknown id.
    /// </summary>
    public IRhiTexture? Reformat(TextureHandle handle, RhiTextureFormat format)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_textures.TryGetValue(handle.Id, out var entry)) return null;
        // Checking the format first means a repeated call costs no allocation and does not retire
        // a texture still in use.
        if (entry.Texture.Format == format) return entry.Texture;
        var old = entry.Texture;
        // Width, height, usage, mip count and label are copied from the old texture, so only the
        // format differs.
        var replacement = _device.CreateTexture(new RhiTextureDescriptor(
            old.Width, old.Height, format, old.Usage,
            MipLevelCount: old.MipLevelCount, Label: old.Label));
        _textures[handle.Id] = entry with { Texture = replacement };
        // The new texture is installed before the old one is retired, so no lookup can return a
        // texture that is already queued for freeing.
        if (_retired is not null) _retired.Retire(old);
        else old.Dispose();
        return replacement;
    }

    /// <summary>
    /// Allocate the next id without creating a texture, for one produced by the targets
    /// allocator: a scene target is written by its draw rather than uploaded. The id joins the
    /// monotonic sequence, so a later <see cref="Create"/> can never collide with it.
    /// </summary>
    public TextureHandle Reserve()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A reserved id has no entry, so until adopted or created it resolves to the white
        // fallback and Find returns null.
        return new TextureHandle(_next++);
    }

    /// <summary>
    /// Take ownership of a texture this table did not create — a scene render target, adopted
    /// under a fresh id. <paramref name="description"/> picks the sampler filter and address
    /// mode the render passes sample it with — hence the description rather than a prebuilt
    /// sampler.
    /// </summary>
    public TextureHandle Adopt(IRhiTexture texture, in TextureDescription description)
    {
        ArgumentNullException.ThrowIfNull(texture);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = _next++;
        _textures[id] = new Entry(texture, SamplerFor(description), description);
        return new TextureHandle(id);
    }

    public void Dispose()
    {
        // A second Dispose is a no-op, so textures and samplers are never disposed twice.
        if (_disposed) return;
        _disposed = true;
        // Teardown, not retirement: nothing else is in flight once the device is going to be
        // disposed, so the textures go directly.
        foreach (var entry in _textures.Values) entry.Texture.Dispose();
        // Samplers are freed only here: Rebias and Destroy keep them cached, so a sampler still
        // bound elsewhere is never freed early.
        foreach (var sampler in _samplers.Values) sampler.Dispose();
        _textures.Clear();
        _samplers.Clear();
    }

    // ------------------------------------------------------------ internals

    void UploadChain(IRhiTexture texture, in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels)
    {
        var levels = Math.Max(1, description.MipLevels);
        var offset = 0;
        for (int level = 0; level < levels; level++)
        {
            var (w, h) = MipSize(texture, level);
            var count = w * h;
            // A level that does not fully fit stops the upload, so a partial level is never
            // written and every later level is skipped too, even if smaller levels would fit.
            if (offset + count > pixels.Length) return; // short chain: upload what fits
            Upload(texture, level, pixels.Slice(offset, count), new TextureDescription(w, h));
            offset += count;
        }
    }

    /// <summary>
    /// Each level halves by shift and clamps at 1, so a 16×4 texture gives 8×2, 4×1, 2×1, 1×1 for
    /// levels 1 to 4.
    /// </summary>
    static (int Width, int Height) MipSize(IRhiTexture texture, int level) =>
        (Math.Max(1, texture.Width >> level), Math.Max(1, texture.Height >> level));

    void Upload(IRhiTexture texture, int level, ReadOnlySpan<Bgra32> pixels,
        in TextureDescription size) =>
        _device.WriteTexture(
            new RhiTextureRegion(texture, level, new RhiOrigin3D(0, 0, 0)),
            pixels,
            bytesPerRow: Math.Max(1, size.Width) * 4,
            size: new RhiExtent3D(Math.Max(1, size.Width), Math.Max(1, size.Height), 1));

    /// <summary>
    /// The shared sampler for a texture's repeat and filter behaviour. Repeat is the default
    /// address mode; clamp is used where the description asks for it.
    /// </summary>
    IRhiSampler SamplerFor(in TextureDescription description)
    {
        bool linear = description.Filter == TextureFilter.Linear;
        bool clamp = description.AddressMode == TextureAddressMode.Clamp;
        // The texture's filter serves magnification, minification and, unless PointMips is
        // set, filtering between mip levels; anisotropy applies only to mipmapped textures.
        var filter = linear ? RhiFilter.Linear : RhiFilter.Nearest;
        var address = clamp ? RhiAddressMode.ClampToEdge : RhiAddressMode.Repeat;
        var magFilter = filter;
        var minFilter = filter;
        // PointMips is read when the sampler is built, so changing it later affects only textures
        // created, adopted or rebiased afterwards.
        var mipFilter = PointMips ? RhiFilter.Nearest : filter;
        var addressU = address;
        var addressV = address;
        var addressW = address;
        // Anisotropy below 1 is raised to 1, and single-level textures always get 1 whatever
        // MaxAnisotropy says.
        var maxAniso = description.MipLevels > 1 ? Math.Max(1, MaxAnisotropy) : 1;
        // Identity includes the bias: an undistinguished bias would make a later Rebias on a
        // shared sampler a lie about which textures changed.
        var key = new RhiSamplerDescriptor(
            magFilter, minFilter, mipFilter, addressU, addressV, addressW, maxAniso,
            null, 0f, 1000f,
            $"{filter}-{address}{(PointMips ? "-pointmip" : string.Empty)}",
            description.MipLevels > 1 ? MipLodBias : 0f);
        if (_samplers.TryGetValue(key, out var existing)) return existing;
        var sampler = _device.CreateSampler(key);
        _samplers[key] = sampler;
        return sampler;
    }

    /// <summary>One texture's bindable parts — the GPU texture, its shared sampler and the
    /// description it was created from.</summary>
    readonly record struct Entry(IRhiTexture Texture, IRhiSampler Sampler,
        TextureDescription Description);

    /// <summary>
    /// Texture ids are dense ascending integers that are never reused, so every id alive at
    /// once sits in <c>[0, _next)</c>. A slot vector indexed by id gives O(1) lookup with no
    /// hashing, and enumerating it allocates no key collection.
    /// </summary>
    sealed class EntryMap
    {
        /// <summary>
        /// Starts at 256 slots; higher ids grow the arrays in the setter, and ids never used leave
        /// gaps that Values and ToArray skip.
        /// </summary>
        Entry[] _entries = new Entry[256];
        bool[] _present = new bool[256];

        public int Count { get; private set; }

        public IEnumerable<Entry> Values
        {
            get
            {
                for (int i = 0; i < _entries.Length; i++)
                    if (_present[i]) yield return _entries[i];
            }
        }

        public Entry this[uint id]
        {
            get
            {
                if (!TryGetValue(id, out var entry)) throw new KeyNotFoundException($"No texture {id}.");
                return entry;
            }
            set
            {
                if (id >= (uint)_entries.Length)
                {
                    // Growth at least doubles but never falls short of the id itself, so id 600
                    // against 256 slots grows to 601, while id 300 grows to 512.
                    int newLength = Math.Max((int)id + 1, _entries.Length * 2);
                    Array.Resize(ref _entries, newLength);
                    Array.Resize(ref _present, newLength);
                }
                // Count rises only when a slot is filled for the first time, so overwriting a live
                // id, as Rebias and Reformat do, leaves it unchanged.
                if (!_present[(int)id]) { _present[(int)id] = true; Count++; }
                _entries[(int)id] = value;
            }
        }

        public bool TryGetValue(uint id, out Entry entry)
        {
            // Ids beyond the array are unknown rather than out of range, so lookups never throw on
            // large or reserved ids.
            if (id < (uint)_present.Length && _present[(int)id])
            {
                entry = _entries[(int)id];
                return true;
            }
            entry = default;
            return false;
        }

        public bool Remove(uint id, out Entry entry)
        {
            if (!TryGetValue(id, out entry)) return false;
            _present[(int)id] = false;
            // The slot is cleared to default so the table no longer holds the removed texture and
            // sampler.
            _entries[(int)id] = default;
            Count--;
            return true;
        }

        public KeyValuePair<uint, Entry>[] ToArray()
        {
            // Sized from Count, which must equal the number of present flags; the indexer and
            // Remove keep the two in step.
            var arr = new KeyValuePair<uint, Entry>[Count];
            int k = 0;
            for (int i = 0; i < _entries.Length; i++)
                if (_present[i]) arr[k++] = new KeyValuePair<uint, Entry>((uint)i, _entries[i]);
            return arr;
        }

        public void Clear()
        {
            Array.Clear(_entries);
            Array.Clear(_present);
            Count = 0;
        }
    }
}
