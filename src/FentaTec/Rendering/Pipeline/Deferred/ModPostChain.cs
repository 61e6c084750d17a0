using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The post passes a title or mod ships as compute modules, run one after another over the
/// frame. Each pass reads the one before through <c>uSource</c> (and the scene depth through
/// <c>uDepth</c> where it declares it), writes <c>uTarget</c>, and reads its parameter block
/// <c>p</c>: the target size and its reciprocal, the depth range, the scene size, then its own
/// values in slot order.
/// </summary>
/// <remarks>
/// A module that cannot be built for this device is logged and left out, so one bad pass never
/// takes the frame down with it. Passes that are replaced go to the retire queue, since frames in
/// flight may still run them.
/// </remarks>
public sealed class ModPostChain : IDisposable
{
    /// <summary>The most values one pass takes.</summary>
    public const int MaxValues = 16;

    private const RhiTextureFormat Format = RhiTextureFormat.Rgba16Float;
    private const int HeaderFloats = 8;
    private const int BlockFloats = HeaderFloats + MaxValues;

    private readonly IRhiDevice _device;
    private readonly int _framesInFlight;
    private readonly RetiredResources _retired;
    private readonly IFentaTecLogger _logger;
    private readonly string _label;
    private readonly List<Entry> _entries = [];
    private readonly IRhiSampler _sampler;
    /// <summary>Two targets the passes alternate between, so none reads what it writes.</summary>
    private readonly IRhiTexture?[] _targets = new IRhiTexture?[2];
    private bool _disposed;

    public ModPostChain(IRhiDevice device, int framesInFlight, RetiredResources retired, IFentaTecLogger logger, string label)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _framesInFlight = framesInFlight;
        _retired = retired;
        _logger = logger;
        _label = label;
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: label));
    }

    /// <summary>Whether no pass would run.</summary>
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>
    /// Replaces the passes with <paramref name="passes"/>, in order. A pass already running under
    /// the same name and module is kept with its values.
    /// </summary>
    public void Set(IReadOnlyList<PostPassModule> passes)
    {
        ArgumentNullException.ThrowIfNull(passes);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var kept = new List<Entry>(passes.Count);
        foreach (var module in passes)
        {
            var existing = _entries.FindIndex(entry => entry.Module == module);
            if (existing >= 0)
            {
                kept.Add(_entries[existing]);
                _entries.RemoveAt(existing);
                continue;
            }

            try
            {
                kept.Add(new Entry(module,
                    new ComputePass(_device, module.Module, $"{_label}.{module.Name}"),
                    new ComputeParameters(_device, BlockFloats * sizeof(float), _framesInFlight, $"{_label}.{module.Name}")));
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException or ArgumentException
                                              or GraphicsDeviceException)
            {
                _logger.Warning("Rendering", $"The post pass '{module.Name}' is left out: {error.Message}");
            }
        }

        foreach (var dropped in _entries)
            Retire(dropped);
        _entries.Clear();
        _entries.AddRange(kept);
    }

    /// <summary>Sets the values of the pass called <paramref name="name"/>; values past the maximum are dropped.</summary>
    public void SetValues(string name, ReadOnlySpan<float> values)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (var entry in _entries)
        {
            if (!string.Equals(entry.Module.Name, name, StringComparison.Ordinal)) continue;
            Array.Clear(entry.Values);
            values[..Math.Min(values.Length, MaxValues)].CopyTo(entry.Values);
        }
    }

    /// <summary>
    /// Runs every pass over <paramref name="colour"/> and returns the last one's output, or null
    /// when no pass ran.
    /// </summary>
    public IRhiTextureView? Record(IRhiComputePassEncoder pass, IRhiTextureView colour, IRhiTextureView depth,
        int width, int height, (float Near, float Far) depthRange, (int Width, int Height) scene, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(colour);
        ArgumentNullException.ThrowIfNull(depth);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_entries.Count == 0) return null;
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        Resize(width, height);

        Span<float> block = stackalloc float[BlockFloats];
        var source = colour;
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            var target = _targets[i % 2]!;
            block.Clear();
            block[0] = width;
            block[1] = height;
            block[2] = 1f / width;
            block[3] = 1f / height;
            block[4] = depthRange.Near;
            block[5] = depthRange.Far;
            block[6] = scene.Width;
            block[7] = scene.Height;
            entry.Values.CopyTo(block[HeaderFloats..]);

            entry.Pass.Bind("uSource", source, _sampler);
            if (entry.Pass.Declares("uDepth")) entry.Pass.Bind("uDepth", depth);
            entry.Pass.Bind("uTarget", target.View);
            if (entry.Pass.Declares("p")) entry.Pass.Bind("p", entry.Block.Write<float>(frameInFlight, block));
            entry.Pass.BindRemainingSamplers(_sampler);
            entry.Pass.Dispatch(pass, width, height);
            source = target.View;
        }

        return source;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var entry in _entries)
        {
            entry.Pass.Dispose();
            entry.Block.Dispose();
        }

        _entries.Clear();
        foreach (var target in _targets)
            target?.Dispose();
        _sampler.Dispose();
    }

    private void Resize(int width, int height)
    {
        if (_targets[0] is { } first && first.Width == width && first.Height == height) return;
        for (var i = 0; i < _targets.Length; i++)
        {
            if (_targets[i] is { } old) _retired.Retire(old);
            _targets[i] = _device.CreateTexture(new RhiTextureDescriptor(width, height, Format,
                RhiTextureUsage.Storage | RhiTextureUsage.Sampled, Label: $"{_label}.{i}"));
        }
    }

    private void Retire(Entry entry)
    {
        _retired.Retire(entry.Pass);
        _retired.Retire(entry.Block);
    }

    private sealed record Entry(PostPassModule Module, ComputePass Pass, ComputeParameters Block)
    {
        public float[] Values { get; } = new float[MaxValues];
    }
}
