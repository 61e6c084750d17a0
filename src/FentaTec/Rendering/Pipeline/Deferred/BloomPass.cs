using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The bloom pyramid: the light above the threshold is taken down to half size, halved again
/// level by level, then carried back up, each level added to the one above it. The result is the
/// glow at half the frame's size, already scaled by the intensity, for the resolve to add.
/// </summary>
/// <remarks>
/// Every stage reads one texture and writes another, so no dispatch reads what it writes, and
/// every dispatch has its own parameter block, so the blocks written in one frame never overwrite
/// each other.
/// </remarks>
public sealed class BloomPass : IDisposable
{
    private const RhiTextureFormat Format = RhiTextureFormat.Rgba16Float;
    private const int BlockFloats = 12;
    private const int MaxLevels = 6;
    /// <summary>A level is halved again only while both its sides stay at least this long.</summary>
    private const int SmallestEdge = 8;
    /// <summary>How far below the threshold light starts to bloom, as a share of the threshold.</summary>
    private const float Knee = 0.5f;

    private const float Prefilter = 0f;
    private const float Downsample = 1f;
    private const float Upsample = 2f;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly int _framesInFlight;
    private readonly ComputePass _prefilter;
    private readonly ComputePass _downsample;
    private readonly ComputePass _upsample;
    private readonly IRhiSampler _sampler;
    private readonly List<ComputeParameters> _blocks = [];
    /// <summary>The pyramid going down: level 0 is half the frame's size.</summary>
    private IRhiTexture[] _down = [];
    /// <summary>The pyramid coming back up; level 0 is the result.</summary>
    private IRhiTexture[] _up = [];
    private int _width;
    private int _height;
    private bool _disposed;

    public BloomPass(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        _framesInFlight = framesInFlight;
        _prefilter = new ComputePass(device, ShaderModuleId.Bloom, "bloom.prefilter");
        _downsample = new ComputePass(device, ShaderModuleId.Bloom, "bloom.down");
        _upsample = new ComputePass(device, ShaderModuleId.Bloom, "bloom.up");
        // Clamp-to-edge keeps the wide upper levels from pulling light in from the opposite edge.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: "bloom"));
    }

    /// <summary>The glow at half the frame's size; null before the first record.</summary>
    public IRhiTextureView? Result => _up.Length > 0 ? _up[0].View : null;

    /// <summary>
    /// Records the whole pyramid over <paramref name="colour"/>, which is
    /// <paramref name="width"/> by <paramref name="height"/>.
    /// </summary>
    public void Record(IRhiComputePassEncoder pass, IRhiTextureView colour, int width, int height,
        float intensity, float threshold, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(colour);
        ObjectDisposedException.ThrowIf(_disposed, this);
        Resize(Math.Max(1, width), Math.Max(1, height));

        var block = 0;
        Span<float> data = stackalloc float[BlockFloats];
        // Threshold and first halving in one step: the frame into level 0.
        Run(pass, _prefilter, block++, frameInFlight, data, Prefilter, colour, null, _down[0],
            threshold, 1f, _width, _height);
        for (var level = 1; level < _down.Length; level++)
        {
            var source = _down[level - 1];
            Run(pass, _downsample, block++, frameInFlight, data, Downsample, source.View, null, _down[level],
                threshold, 1f, source.Width, source.Height);
        }

        // Back up: each level adds the blurred level below it; the bottom level is its own start.
        for (var level = _up.Length - 1; level >= 0; level--)
        {
            var below = level + 1 < _up.Length ? _up[level + 1] : _down[level + 1];
            Run(pass, _upsample, block++, frameInFlight, data, Upsample, below.View, _down[level].View, _up[level],
                threshold, level == 0 ? MathF.Max(intensity, 0f) : 1f, below.Width, below.Height);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var texture in _down.Concat(_up))
            texture.Dispose();
        foreach (var parameters in _blocks)
            parameters.Dispose();
        _prefilter.Dispose();
        _downsample.Dispose();
        _upsample.Dispose();
        _sampler.Dispose();
    }

    private void Run(IRhiComputePassEncoder pass, ComputePass stage, int block, int frameInFlight, Span<float> data,
        float mode, IRhiTextureView source, IRhiTextureView? baseLevel, IRhiTexture target,
        float threshold, float intensity, int sourceWidth, int sourceHeight)
    {
        data.Clear();
        data[0] = target.Width;
        data[1] = target.Height;
        data[2] = 1f / target.Width;
        data[3] = 1f / target.Height;
        data[4] = mode;
        data[5] = MathF.Max(threshold, 0f);
        data[6] = MathF.Max(threshold, 0f) * Knee;
        data[7] = intensity;
        data[8] = sourceWidth;
        data[9] = sourceHeight;
        stage.Bind("uSource", source, _sampler);
        // The kernel declares uBase for every mode, so the steps that add no level below bind their
        // source there; only the upsample reads it.
        stage.Bind("uBase", baseLevel ?? source, _sampler);
        stage.Bind("uTarget", target.View);
        stage.Bind("p", Block(block).Write<float>(frameInFlight, data));
        stage.Dispatch(pass, target.Width, target.Height);
    }

    private ComputeParameters Block(int index)
    {
        while (_blocks.Count <= index)
            _blocks.Add(new ComputeParameters(_device, BlockFloats * sizeof(float), _framesInFlight, $"bloom.p{_blocks.Count}"));
        return _blocks[index];
    }

    private void Resize(int width, int height)
    {
        if (_up.Length > 0 && width == _width && height == _height) return;
        foreach (var texture in _down.Concat(_up))
            _retired.Retire(texture);
        _width = width;
        _height = height;

        // Level 0 is half the frame; at least two levels, so the way up has one step.
        var sizes = new List<(int Width, int Height)> { (Half(width), Half(height)) };
        while (sizes.Count < MaxLevels
               && (sizes.Count < 2 || Math.Min(sizes[^1].Width, sizes[^1].Height) >= SmallestEdge * 2))
            sizes.Add((Half(sizes[^1].Width), Half(sizes[^1].Height)));
        _down = [.. sizes.Select((size, level) => Create(size, $"bloom.down{level}"))];
        _up = [.. sizes.Take(sizes.Count - 1).Select((size, level) => Create(size, $"bloom.up{level}"))];
    }

    private static int Half(int size) => Math.Max(1, (size + 1) / 2);

    private IRhiTexture Create((int Width, int Height) size, string label) =>
        _device.CreateTexture(new RhiTextureDescriptor(size.Width, size.Height, Format,
            RhiTextureUsage.Storage | RhiTextureUsage.Sampled, Label: label));
}
