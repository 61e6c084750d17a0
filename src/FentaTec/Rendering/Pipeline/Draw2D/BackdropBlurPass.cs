/*
 * Builds a blurred backdrop pyramid from a rendered frame using compute dispatches. Record first
 * makes sure the chain and scratch textures match the frame size, then downsamples level by level:
 * level 0 reads the frame and each later level reads the one before it. After that it blurs every
 * level horizontally into its scratch texture and vertically back into the chain. A size change
 * recreates both texture arrays, raising Resized first and handing the old textures to the
 * retired-resources list, while passes, parameter blocks and the sampler live for the object's
 * whole lifetime.
 */
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// The frosted-glass backdrop's <b>off-screen</b> half: a five-level downsample pyramid of the frame, each level then
/// blurred horizontally and vertically.
/// </summary>
/// <remarks>
/// Every level is rewritten each frame, so the chain is reused across frames without clearing.
/// </remarks>
public sealed class BackdropBlurPass : IDisposable
{
    public const int Levels = 5;
    private const RhiTextureFormat Format = RhiTextureFormat.Rgba16Float;
    /// <summary>
    /// Each parameter block is 8 floats: elements 0–1 hold the level size, 2–3 its reciprocals, and
    /// Record sets 4 and 5 to (0,0) for downsampling, (1,0) for the horizontal blur and (0,1) for
    /// the vertical blur.
    /// </summary>
    private const int BlockFloats = 8;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    /// <summary>
    /// Each level has its own passes and parameter blocks because every level binds different
    /// textures and sizes within the same recording.
    /// </summary>
    private readonly ComputePass[] _downsample;
    private readonly ComputePass[] _horizontal;
    private readonly ComputePass[] _vertical;
    private readonly ComputeParameters[] _downsampleBlocks;
    private readonly ComputeParameters[] _horizontalBlocks;
    private readonly ComputeParameters[] _verticalBlocks;
    private readonly IRhiSampler _sampler;

    // Level n is the frame halved n + 1 times; each level is the source of the next.
    private IRhiTexture[] _chain = [];
    /// <summary>
    /// Receives the horizontal blur of each level, which the vertical blur then reads back into the
    /// matching chain texture.
    /// </summary>
    private IRhiTexture[] _scratch = [];
    /// <summary>
    /// Full frame size, not level 0's size; LevelSize halves it once more for every level.
    /// </summary>
    private int _width;
    private int _height;
    private bool _disposed;

    /// <summary>
    /// Textures are not created here: _chain starts empty, so the first Record always goes through
    /// Resize and allocates them.
    /// </summary>
    public BackdropBlurPass(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;

        _downsample = new ComputePass[Levels];
        _horizontal = new ComputePass[Levels];
        _vertical = new ComputePass[Levels];
        _downsampleBlocks = new ComputeParameters[Levels];
        _horizontalBlocks = new ComputeParameters[Levels];
        _verticalBlocks = new ComputeParameters[Levels];

        for (int level = 0; level < Levels; level++)
        {
            _downsample[level] = new ComputePass(device, ShaderModuleId.BackdropDownsample, $"backdrop.down{level}");
            _horizontal[level] = new ComputePass(device, ShaderModuleId.BackdropBlur, $"backdrop.blur{level}.h");
            _vertical[level] = new ComputePass(device, ShaderModuleId.BackdropBlur, $"backdrop.blur{level}.v");
            // 8 floats × 4 bytes = 32 bytes per block, written in the slot for the current frame
            // in flight.
            _downsampleBlocks[level] = new ComputeParameters(device, BlockFloats * sizeof(float), framesInFlight, $"backdrop.down{level}");
            _horizontalBlocks[level] = new ComputeParameters(device, BlockFloats * sizeof(float), framesInFlight, $"backdrop.blur{level}.h");
            _verticalBlocks[level] = new ComputeParameters(device, BlockFloats * sizeof(float), framesInFlight, $"backdrop.blur{level}.v");
        }

        // Linear filtering with clamp-to-edge addressing on every axis, so samples taken past a
        // level's border repeat the edge texel instead of wrapping.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: "backdrop"));
    }

    /// <summary>
    /// Fires immediately before the pyramid is replaced by <see cref="Resize"/>, while the outgoing textures are still
    /// alive, so a consumer holding views of <see cref="Chain"/> can rebind them.
    /// </summary>
    public event Action? Resized;

    /// <summary>The blurred pyramid, one texture per level.</summary>
    public IReadOnlyList<IRhiTexture> Chain => _chain;

    /// <summary>The blur's standard deviation at <paramref name="level"/>.</summary>
    public static float SigmaOf(int level) => MathF.Pow(2, level + 2);

    /// <summary>Records the downsample pyramid followed by both blur passes of every level.</summary>
    public void Record(IRhiComputePassEncoder pass, IRhiTextureView frame, int width, int height, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Must run before any binding so that _chain and _scratch hold Levels textures sized for
        // this frame.
        Resize(width, height);

        // A single stack buffer is reused for every dispatch, and Size clears it each time, so
        // flags from an earlier pass never carry over.
        Span<float> block = stackalloc float[BlockFloats];
        for (int level = 0; level < Levels; level++)
        {
            (int levelWidth, int levelHeight) = LevelSize(level);
            Size(block, levelWidth, levelHeight);
            block[4] = 0;
            ComputePass downsample = _downsample[level];
            // All downsamples are recorded before any blur, so each level is reduced from the
            // previous level's unblurred contents.
            downsample.Bind("uSource", level == 0 ? frame : _chain[level - 1].View, _sampler);
            downsample.Bind("uTarget", _chain[level].View);
            downsample.Bind("p", _downsampleBlocks[level].Write(frameInFlight, block), 0, 0);
            downsample.Dispatch(pass, levelWidth, levelHeight);
        }

        for (int level = 0; level < Levels; level++)
        {
            (int levelWidth, int levelHeight) = LevelSize(level);
            Size(block, levelWidth, levelHeight);
            block[4] = 1;
            // Horizontal pass: chain → scratch.
            Blur(pass, _horizontal[level], _chain[level], _scratch[level], _horizontalBlocks[level].Write(frameInFlight, block), levelWidth, levelHeight);
            // Size is called again to clear block[4], so the vertical block carries only block[5]
            // = 1.
            Size(block, levelWidth, levelHeight);
            block[5] = 1;
            // Vertical pass: scratch → chain, which leaves the final blurred result in Chain.
            Blur(pass, _vertical[level], _scratch[level], _chain[level], _verticalBlocks[level].Write(frameInFlight, block), levelWidth, levelHeight);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        // Textures are disposed directly here instead of being retired.
        ReleasePyramid(retire: false);
        for (int i = 0; i < Levels; i++)
        {
            _downsample[i].Dispose();
            _horizontal[i].Dispose();
            _vertical[i].Dispose();
            _downsampleBlocks[i].Dispose();
            _horizontalBlocks[i].Dispose();
            _verticalBlocks[i].Dispose();
        }
        _sampler.Dispose();
    }

    /// <summary>
    /// For example, a 640×360 level gives block = [640, 360, 0.0015625, 0.00277…, 0, 0, 0, 0].
    /// LevelSize never returns 0, so the reciprocals stay finite.
    /// </summary>
    private static void Size(Span<float> block, int width, int height)
    {
        block.Clear();
        block[0] = width;
        block[1] = height;
        block[2] = 1f / width;
        block[3] = 1f / height;
    }

    private void Blur(IRhiComputePassEncoder pass, ComputePass blur, IRhiTexture source, IRhiTexture target, IRhiBuffer parameters, int width, int height)
    {
        blur.Bind("uSource", source.View, _sampler);
        blur.Bind("uTarget", target.View);
        blur.Bind("p", parameters, 0, 0);
        blur.Dispatch(pass, width, height);
    }

    private void Resize(int width, int height)
    {
        // An empty _chain also forces a rebuild, which covers the first call.
        if (_width == width && _height == height && _chain.Length == Levels)
            return;
        // Raised before ReleasePyramid, so subscribers can still reach the outgoing textures.
        Resized?.Invoke();
        ReleasePyramid(retire: true);
        _width = width;
        _height = height;
        _chain = new IRhiTexture[Levels];
        _scratch = new IRhiTexture[Levels];
        for (int level = 0; level < Levels; level++)
        {
            (int levelWidth, int levelHeight) = LevelSize(level);
            _chain[level] = Level(levelWidth, levelHeight, $"backdrop.chain{level}");
            _scratch[level] = Level(levelWidth, levelHeight, $"backdrop.scratch{level}");
        }
    }

    /// <summary>
    /// Storage usage lets a pass write the texture, and sampled usage lets the next level or blur
    /// pass read it.
    /// </summary>
    private IRhiTexture Level(int width, int height, string label) => _device.CreateTexture(new RhiTextureDescriptor(
        width,
        height,
        Format,
        RhiTextureUsage.Storage | RhiTextureUsage.Sampled,
        Label: label));

    private void ReleasePyramid(bool retire)
    {
        // `retire` defers release past frames still in flight; plain disposal is used when the pass itself is disposed.
        foreach (IRhiTexture texture in _chain.Concat(_scratch))
        {
            // Retiring defers disposal instead of destroying textures immediately.
            if (retire)
                _retired.Retire(texture);
            else
                texture.Dispose();
        }
        _chain = [];
        _scratch = [];
    }

    /// <summary>
    /// The frame is halved level + 1 times, and each dimension is clamped at 1. For 1920×1080,
    /// level 0 is 960×540 and level 4 is 60×33 (1080 → 540 → 270 → 135 → 67 → 33).
    /// </summary>
    private (int Width, int Height) LevelSize(int level)
    {
        int width = _width;
        int height = _height;
        for (int i = 0; i <= level; i++)
        {
            width = Math.Max(1, width >> 1);
            height = Math.Max(1, height >> 1);
        }
        return (width, height);
    }
}
