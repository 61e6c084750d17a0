using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Threading;

namespace FentaTec.Rendering;

/// <summary>
/// Owns the material detail maps of diffuse textures.
///
/// <para>
/// A detail map is looked up by name as <c>&lt;name&gt;.png</c> in the
/// cache directory. When none exists and <see cref="DeriveMissing"/> is
/// set, one is derived from the diffuse's own pixels with
/// <see cref="MaterialMapGenerator"/> on a background task, written back
/// to the cache as PNG and handed over to the frame thread.
/// </para>
/// </summary>
public sealed partial class MaterialDetailPack : IDisposable
{
    private const string LogCategory = "Material";
    /// <param name="cacheDirectory">
    /// The directory of cached detail maps; null or blank leaves the pack
    /// without a cache, so <see cref="Attach(string, TextureHandle, ReadOnlySpan{Bgra32}, int, int)"/>
    /// neither loads nor derives maps.
    /// </param>
    public MaterialDetailPack(IGraphicsDevice device, IWorkScheduler work,
        IFentaTecLogger? logger = null, string? cacheDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(work);
        _device = device;
        _work = work;
        _logger = logger ?? NullLogger.Instance;
        if (!string.IsNullOrWhiteSpace(cacheDirectory))
        {
            // The root is made absolute once, so a later change of the working directory does not
            // move the cache.
            _cacheRoot = Path.GetFullPath(cacheDirectory);
        }
    }

    /// <summary>
    /// The cache key of a detail map: the name, plus an override's own
    /// stamp when there is one.
    /// </summary>
    public static string KeyFor(string name, string? overrideStamp)
        => string.IsNullOrEmpty(overrideStamp) ? name : name + "." + overrideStamp;

    /// <summary>True when a cache directory was given.</summary>
    public bool IsAvailable => _cacheRoot != null;

    /// <summary>
    /// Whether a missing detail map may be derived from the diffuse's
    /// pixels (<see cref="Attach(string, TextureHandle, ReadOnlySpan{Bgra32}, int, int)"/>,
    /// <see cref="AttachDerived"/>).
    /// </summary>
    public bool DeriveMissing { get; set; }

    /// <summary>Detail textures held: valid named maps plus the pack's own.</summary>
    public int Count => _maps.Count(entry => entry.Value.IsValid) + _owned.Count;

    /// <summary>Cached reads no scene object has claimed yet.</summary>
    public int Unclaimed => _read.Count;

    /// <summary>
    /// Reads the cached detail maps of the given names in the background,
    /// ahead of the attaches that want them. Does nothing without a cache,
    /// when disabled, or on a scheduler that is not concurrent.
    /// </summary>
    public Task Prewarm(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Returns a completed task, so callers can always await the result.
        if (_disposed || _cacheRoot == null || !Enabled)
        {
            return Task.CompletedTask;
        }
        // Names already answered need no read.
        var wanted = names.Where(name => !_answered.ContainsKey(name)).ToArray();
        if (wanted.Length == 0)
        {
            return Task.CompletedTask;
        }
        // Reading ahead only pays off on a concurrent scheduler.
        if (!_work.IsConcurrent)
        {
            return Task.CompletedTask;
        }
        // Runs the reads on one background task, with a quarter of the processors reading in
        // parallel and at least one (16 processors give 4, 2 give 1), so the prewarm does not take
        // every worker.
        return _work.Run(() => _work.ForEach(wanted, Math.Max(1, Environment.ProcessorCount / 4), name =>
        {
            if (!_disposed && !string.IsNullOrEmpty(name) && !_read.ContainsKey(name))
            {
                // A missing file is stored as a null read, so Load later takes it as a miss
                // without probing the disk again. The name check keeps two overlapping prewarms
                // from reading the same file twice.
                _read[name] = ReadMap.From(FindMapPath(name));
            }
        }, CancellationToken.None));
    }

    /// <summary>
    /// Gives an uploaded diffuse map its cached detail map, if any; never derives.
    /// </summary>
    public void Attach(string name, TextureHandle diffuse)
        => Attach(name, diffuse, default, 0, 0);

    /// <summary>
    /// Gives an uploaded diffuse map its detail map: one already known under
    /// <paramref name="name"/>, else the cache file of that name, else —
    /// when <see cref="DeriveMissing"/> is set and the diffuse's own pixels
    /// are supplied — one derived on a background task and written to the
    /// cache. Attaches of a name whose derivation is still running wait for it.
    /// </summary>
    /// <remarks>
    /// <paramref name="width"/> and <paramref name="height"/> describe
    /// <paramref name="pixels"/>.
    /// </remarks>
    public void Attach(string name, TextureHandle diffuse,
        ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        if (_disposed || !diffuse.IsValid || string.IsNullOrEmpty(name))
        {
            return;
        }
        // A known miss is stored as TextureHandle.None and returns here too, so a name without a
        // map never touches the disk or a derivation again.
        if (_maps.TryGetValue(name, out var map))
        {
            if (map.IsValid)
            {
                _device.SetTextureDetail(diffuse, map);
            }
            return;
        }
        if (!Enabled)
        {
            return;
        }
        // A derivation is already running for this name: queue behind it.
        if (_awaiting.TryGetValue(name, out var queued))
        {
            queued.Add(diffuse);
            return;
        }
        if (_cacheRoot != null)
        {
            map = Load(name);
            if (map.IsValid)
            {
                Remember(name, map);
                _device.SetTextureDetail(diffuse, map);
                return;
            }
        }
        // Deriving needs a cache to write to, a positive size, at least width * height pixels and
        // a name that is safe as a file name. Otherwise the miss is remembered so later attaches
        // return at once.
        if (!DeriveMissing || _cacheRoot == null || width <= 0 || height <= 0
            || pixels.Length < width * height || !IsCacheableName(name))
        {
            Remember(name, TextureHandle.None);
            return;
        }

        // Derive off the render thread; later attaches of this name queue in
        // _awaiting until the result is pumped. The pixels are copied since
        // the caller's span does not outlive the call.
        _awaiting[name] = [diffuse];
        // Only the first width * height pixels are copied, since the span may be longer than the
        // image. A 256 x 256 diffuse copies 65,536 pixels.
        var source = pixels.Slice(0, width * height)
                           .ToArray();
        _running.Add(_work.Run(() => DeriveToCache(name, source, width, height)));
    }

    /// <summary>
    /// Derives a detail map from the diffuse's own pixels and attaches it
    /// (see <see cref="AttachPacked"/>); only when <see cref="DeriveMissing"/>
    /// is set. Nothing is cached by name.
    /// </summary>
    public void AttachDerived(TextureHandle diffuse, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        if (!DeriveMissing || !diffuse.IsValid || width <= 0 || height <= 0 || pixels.Length < width * height)
        {
            return;
        }
        AttachPacked(diffuse, Derive(pixels, width, height), width, height);
    }

    /// <summary>
    /// The packed detail map of a diffuse: the maps of
    /// <see cref="MaterialMapGenerator"/> packed into one pixel array of
    /// the diffuse's size.
    /// </summary>
    public static Bgra32[] Derive(ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        var maps = MaterialMapGenerator.Generate(pixels, width, height);
        // The packed map is the same size as the diffuse, one pixel per diffuse pixel.
        var setter = new Bgra32[width * height];
        MaterialMapGenerator.PackDetail(maps, setter);
        return setter;
    }

    /// <summary>
    /// Uploads packed <see cref="Derive"/> pixels with a linear mip chain as
    /// the pack's own texture and makes it the diffuse's detail map,
    /// replacing one the pack created for it before.
    /// </summary>
    public void AttachPacked(TextureHandle diffuse, ReadOnlySpan<Bgra32> packed, int width, int height)
    {
        if (!diffuse.IsValid || width <= 0 || height <= 0 || packed.Length < width * height)
        {
            return;
        }
        try
        {
            // The new texture is built before Release. If creation throws, the diffuse keeps the
            // detail map the pack made for it earlier.
            var (chain, mipLevels) = LinearMipChain.Build(packed, width, height);
            var owned = _device.CreateTexture(
                new TextureDescription(width, height, mipLevels, TextureFilter.Linear, TextureAddressMode.Repeat) { HoldsData = true },
                chain);
            // Release destroys any texture the pack made for this diffuse before, so replacing a
            // map leaves no orphaned texture behind.
            Release(diffuse);
            _owned[diffuse.Id] = owned;
            _device.SetTextureDetail(diffuse, owned);
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
        {
            // Unsupported format or size: the diffuse map keeps drawing without detail.
            _logger.Warning(LogCategory, $"Could not derive a detail map for {diffuse}: {ex.Message}");
        }
    }

    /// <summary>
    /// Uploads a block-compressed detail map with its own mip chain as the
    /// pack's own texture and makes it the diffuse's detail map. An
    /// unsupported format or size leaves the diffuse without detail.
    /// </summary>
    public void AttachCompressed(
        TextureHandle diffuse, BlockFormat format, int width, int height,
        int mipLevels, ReadOnlySpan<byte> chain)
    {
        if (_disposed || !diffuse.IsValid || !Enabled)
        {
            return;
        }
        try
        {
            var owned = _device.CreateCompressedTexture(
                new TextureDescription(
                    width, height, mipLevels,
                    TextureFilter.Linear, TextureAddressMode.Repeat)
                { HoldsData = true },
                format, chain, default, 0, 0);
            // Same order as in AttachPacked: the old owned map is destroyed only after the new one
            // exists.
            Release(diffuse);
            _owned[diffuse.Id] = owned;
            _device.SetTextureDetail(diffuse, owned);
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException or NotSupportedException)
        {
            _logger.Warning(LogCategory,
                $"Could not attach a compressed detail map to {diffuse}: {ex.Message}");
        }
    }

    /// <summary>
    /// Destroys the detail map the pack created for the diffuse, if any.
    /// </summary>
    public void Release(TextureHandle diffuse)
    {
        // After Dispose, every owned texture is already destroyed, so only the entry is dropped.
        if (_owned.Remove(diffuse.Id, out var owned) && owned.IsValid && !_disposed)
        {
            _device.DestroyTexture(owned);
        }
    }

    /// <summary>
    /// Drops the cached reads nothing claimed, so their pixels do not stay
    /// resident; a next scene reads anew.
    /// </summary>
    public void ReleaseUnclaimed() => _read.Clear();

    /// <summary>
    /// Applies up to <paramref name="budget"/> finished background derivations on the
    /// <b>current</b> thread: each derived map is uploaded, remembered under its name and given
    /// to every diffuse waiting for it; a failed one is remembered as a miss, so its diffuses keep
    /// drawing without detail.
    /// </summary>
    /// <returns>How many derivations were applied.</returns>
    public int PumpDerived(int budget)
    {
        var applied = 0;
        while (applied < budget && !_disposed && _derived.TryDequeue(out var result))
        {
            applied++;
            _awaiting.Remove(result.Name, out var waiting);
            var map = TextureHandle.None;
            if (result.Error != null)
            {
                _logger.Warning(LogCategory, $"Could not derive a detail map for '{result.Name}': {result.Error}");
            }
            else
            {
                try
                {
                    // Same layout as a map loaded from the cache.
                    var (chain, mipLevels) = LinearMipChain.Build(result.Pixels, result.Width, result.Height);
                    map = _device.CreateTexture(
                        new TextureDescription(result.Width, result.Height, mipLevels,
                            TextureFilter.Linear, TextureAddressMode.Repeat) { HoldsData = true },
                        chain);
                }
                catch (GraphicsDeviceException ex)
                {
                    _logger.Warning(LogCategory, $"Derived detail map for '{result.Name}' did not load: {ex.Message}");
                }
            }
            Remember(result.Name, map);
            if (map.IsValid && waiting != null)
            {
                foreach (var diffuse in waiting)
                {
                    _device.SetTextureDetail(diffuse, map);
                }
            }
        }
        // Finished derivations need no more waiting for.
        _running.RemoveAll(task => task.IsCompleted);
        return applied;
    }

    /// <summary>
    /// Waits (bounded) for background derivations, then applies the
    /// completed ones on the <b>current</b> thread.
    /// </summary>
    /// <returns>The result of the final pump.</returns>
    public int WaitForDerivations(TimeSpan timeout)
    {
        if (_disposed)
        {
            return 0;
        }
        // The task list is copied so the wait works on a fixed set.
        var pending = _running.ToArray();
        if (pending.Length > 0)
        {
            // The wait ends after the timeout even if tasks are still running. Only the results
            // queued by then are applied by the pump.
            Task.WaitAll(pending, timeout);
        }
        return PumpDerived(int.MaxValue);
    }

    /// <summary>Destroys the maps the pack holds.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so Prewarm, Attach and the prewarm workers stop adding new work
        // while the teardown runs.
        _disposed = true;
        // Let background derivations finish before the handles are torn down.
        var pending = _running.ToArray();
        if (pending.Length > 0)
        {
            try
            {
                // The wait for derivations is capped at five seconds, so disposing never blocks
                // for long.
                Task.WaitAll(pending, TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // canceled or worker faulted: still tear down handles on caller thread
            }
        }
        _running.Clear();
        _awaiting.Clear();
        _derived.Clear();
        // Both named maps and maps the pack made itself are device textures it owns. None entries
        // for known misses are skipped.
        foreach (var map in _maps.Values.Concat(_owned.Values))
        {
            if (map.IsValid)
            {
                _device.DestroyTexture(map);
            }
        }
        _maps.Clear();
        _owned.Clear();
        _answered.Clear();
        _read.Clear();
    }

    private void Remember(string name, TextureHandle map)
    {
        _maps[name] = map;
        // Only the key matters. _answered works as a concurrent set that Prewarm can read from
        // background threads.
        _answered[name] = 0;
    }
    /// <summary>
    /// The name is limited to 128 characters, with no invalid file-name characters and not "." or
    /// "..". This keeps name + ".png" a single file inside the cache root.
    /// </summary>
    private static bool IsCacheableName(string name)
        => name.Length <= 128 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !name.Equals(".", StringComparison.Ordinal)
           && !name.Equals("..", StringComparison.Ordinal);

    /// <summary>
    /// Derives, writes the result to the cache, and queues it for upload.
    /// Failures are queued as well; the diffuse keeps drawing without detail.
    /// </summary>
    /// <remarks>
    /// <paramref name="pixels"/> is the caller's private copy.
    /// </remarks>
    private void DeriveToCache(string name, Bgra32[] pixels, int width, int height)
    {
        try
        {
            var packed = Derive(pixels, width, height);
            WriteCache(name, packed, width, height);
            // The result is not uploaded here, because this runs on a worker. The frame thread
            // uploads it in PumpDerived.
            _derived.Enqueue(new DerivedMap(name, packed, width, height, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            // A failure is queued with empty pixels and its message, so the waiting diffuses are
            // still answered.
            _derived.Enqueue(new DerivedMap(name, [], width, height, ex.Message));
        }
    }

    /// <summary>
    /// <c>&lt;name&gt;.png</c> via a per-thread temp file and an
    /// atomic move: a concurrent reader sees the old file or the
    /// new one, never a half-written one. Overwrites silently.
    /// </summary>
    private void WriteCache(string name, Bgra32[] packed, int width, int height)
    {
        Directory.CreateDirectory(_cacheRoot!);

        string path = Path.Combine(_cacheRoot!, name + ".png");
        // The thread id keeps two threads that write the same name from sharing one temp file.
        string temp = $"{path}.{Environment.CurrentManagedThreadId}.tmp";
        try
        {
            PngWriter.Write(temp, packed, width, height);
            // The move with overwrite replaces the cache file in one step. A reader never sees a
            // partly written PNG.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone. It exists here only when writing or
            // moving failed.
            if (File.Exists(temp))
            {
                try
                {
                    File.Delete(temp);
                }
                catch (IOException)
                {
                    // A leftover temp file is harmless.
                }
            }
        }
    }

    /// <summary>
    /// Uploads the name's detail map from a prewarmed read or else from its
    /// cache file; <see cref="TextureHandle.None"/> when there is none or it
    /// does not load. A missing map is logged once per name.
    /// </summary>
    private TextureHandle Load(string name)
    {
        // The prewarmed read is removed as it is claimed, so its pixels are not kept after the
        // upload. Without a prewarm, the file is read on this thread.
        if (!_read.TryRemove(name, out var read))
        {
            read = ReadMap.From(FindMapPath(name));
        }
        if (read is null)
        {
            // HashSet.Add returns false for a name already added, so each missing name is logged
            // once.
            if (_missing.Add(name))
            {
                _logger.Debug(LogCategory, $"No detail map for '{name}'.");
            }
            return TextureHandle.None;
        }
        if (read.Error != null)
        {
            // An unreadable file is logged on every attempt, unlike a missing one.
            _logger.Warning(LogCategory, $"Detail map for '{name}' did not load: {read.Error}");
            return TextureHandle.None;
        }
        try
        {
            // Loaded maps get the same linear, repeating, mipmapped layout as derived ones.
            var (chain, mipLevels) = LinearMipChain.Build(read.Pixels, read.Width, read.Height);
            return _device.CreateTexture(
                new TextureDescription(read.Width, read.Height, mipLevels,
                    TextureFilter.Linear, TextureAddressMode.Repeat) { HoldsData = true },
                chain);
        }
        catch (GraphicsDeviceException ex)
        {
            // Backend without the pixel format.
            _logger.Warning(LogCategory, $"Detail map for '{name}' did not load: {ex.Message}");
            return TextureHandle.None;
        }
    }

    /// <summary>
    /// The name's <c>.png</c> under the cache root, or null when there is
    /// no cache or no such file.
    /// </summary>
    private string? FindMapPath(string name)
    {
        if (_cacheRoot == null)
        {
            return null;
        }
        // Only the exact <name>.png is looked for. No other file name is tried.
        string exactMap = Path.Combine(_cacheRoot, name + ".png");
        if (File.Exists(exactMap))
        {
            return exactMap;
        }
        return null;
    }

    private readonly IGraphicsDevice _device;
    private readonly IWorkScheduler _work;
    private readonly IFentaTecLogger _logger;

    /// <summary>
    /// The full path of the cache directory, or null when none was given.
    /// </summary>
    private readonly string? _cacheRoot;
    private bool _disposed;

    /// <summary>
    /// Prewarmed reads not yet claimed by <see cref="Load"/>;
    /// <see cref="ReleaseUnclaimed"/> clears what a scene no longer wanted.
    /// </summary>
    private readonly ConcurrentDictionary<string, ReadMap> _read = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Known detail maps by name (None for a known miss).</summary>
    private readonly Dictionary<string, TextureHandle> _maps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Names whose missing map was already logged.</summary>
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Names already answered (maps and known misses).</summary>
    private readonly ConcurrentDictionary<string, byte> _answered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Detail maps the pack created itself, by diffuse id; destroyed with
    /// the diffuse's <see cref="Release"/> or the pack itself.
    /// </summary>
    private readonly Dictionary<uint, TextureHandle> _owned = [];

    /// <summary>
    /// Diffuse maps waiting for an in-flight derivation by name
    /// (<see cref="Attach(string, TextureHandle, ReadOnlySpan{Bgra32}, int, int)"/> registers them;
    /// <see cref="PumpDerived"/> replays success/failure).
    /// </summary>
    private readonly Dictionary<string, List<TextureHandle>> _awaiting =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Background completions → frame pump (<see cref="PumpDerived"/>).</summary>
    private readonly ConcurrentQueue<DerivedMap> _derived = new();

    /// <summary>
    /// Background derivations; <see cref="WaitForDerivations"/> and
    /// <see cref="Dispose"/> wait for these.
    /// </summary>
    private readonly List<Task> _running = [];
    /// <summary>
    /// This is on by default. Turning it off stops new loads and derivations but still lets already
    /// known maps attach.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>One name's read, cached — thrown away at first use.</summary>
    private sealed record ReadMap(Bgra32[] Pixels, int Width, int Height, string? Error)
    {
        /// <summary>
        /// null for a missing path; a map with <see cref="Error"/> set
        /// for a file that fails to read.
        /// </summary>
        public static ReadMap? From(string? path)
        {
            if (path is null)
            {
                return null;
            }
            try
            {
                var (pixels, width, height) = PngReader.Read(path);
                return new ReadMap(pixels, width, height, null);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                return new ReadMap([], 0, 0, ex.Message);
            }
        }
    };
    /// <summary>
    /// A background derivation's result waiting for <see cref="PumpDerived"/>:
    /// the derived pixels, or the error that stopped it.
    /// </summary>
    private sealed record DerivedMap(string Name, Bgra32[] Pixels, int Width, int Height, string? Error);
}
