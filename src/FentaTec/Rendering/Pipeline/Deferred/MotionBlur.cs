/*
 * Runs the four motion-blur compute passes inside one compute pass. Each pass writes a texture the
 * next one reads: flattened velocity, the half-size copy, the dilated tiles, and finally the
 * output. Record resizes those textures to the frame first, fills each pass's parameter block for
 * the current frame-in-flight slot, binds and dispatches in that order, and returns the output
 * view. Old textures go to the retired queue on resize; everything else is freed by Dispose.
 */
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// Screen-space motion blur in four steps: the frame's motion is flattened into capped screen
/// speeds, reduced to half size, dilated over 16-pixel tiles so a fast edge reaches its
/// neighbours, and the colour is then gathered along it. The blocks are
/// <see cref="MotionBlurParameters"/>'s.
/// </summary>
public sealed class MotionBlur : IDisposable
{
    /// <summary>
    /// Every intermediate texture and the output share this format.
    /// </summary>
    private const RhiTextureFormat Format = RhiTextureFormat.Rgba16Float;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly ComputePass _flatten;
    private readonly ComputePass _half;
    private readonly ComputePass _dilate;
    private readonly ComputePass _apply;
    private readonly ComputeParameters _flattenBlock;
    private readonly ComputeParameters _halfBlock;
    private readonly ComputeParameters _dilateBlock;
    private readonly ComputeParameters _applyBlock;
    private readonly IRhiSampler _linear;
    private readonly IRhiSampler _point;
    /// <summary>
    /// Null until the first Record, which creates them all through Resize.
    /// </summary>
    private IRhiTexture? _flat;
    private IRhiTexture? _halved;
    private IRhiTexture? _tiles;
    private IRhiTexture? _output;
    private int _width;
    private int _height;
    private bool _disposed;

    public MotionBlur(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        _flatten = new ComputePass(device, ShaderModuleId.MotionBlurFlatten, "motionblur.flatten");
        _half = new ComputePass(device, ShaderModuleId.MotionBlurHalf, "motionblur.half");
        _dilate = new ComputePass(device, ShaderModuleId.MotionBlurDilate, "motionblur.dilate");
        _apply = new ComputePass(device, ShaderModuleId.MotionBlurApply, "motionblur.apply");
        // Each block has one slot per frame in flight, so a frame's parameters are not overwritten
        // while an earlier frame still reads them.
        _flattenBlock = new ComputeParameters(device, MotionBlurParameters.FlattenFloats * sizeof(float), framesInFlight, "motionblur.flatten");
        _halfBlock = new ComputeParameters(device, MotionBlurParameters.SmallFloats * sizeof(float), framesInFlight, "motionblur.half");
        _dilateBlock = new ComputeParameters(device, MotionBlurParameters.SmallFloats * sizeof(float), framesInFlight, "motionblur.dilate");
        _applyBlock = new ComputeParameters(device, MotionBlurParameters.SmallFloats * sizeof(float), framesInFlight, "motionblur.apply");
        _linear = device.CreateSampler(new RhiSamplerDescriptor(Label: "motionblur.linear"));
        _point = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Nearest, RhiFilter.Nearest, RhiFilter.Nearest, Label: "motionblur.point"));
    }

    /// <summary>
    /// Records the blur of <paramref name="colour"/>, <paramref name="width"/> by
    /// <paramref name="height"/>, and returns the blurred frame.
    /// </summary>
    public IRhiTextureView Record(IRhiComputePassEncoder pass, int frameInFlight, IRhiTextureView colour,
        IRhiTextureView velocity, IRhiTextureView depth, int width, int height,
        in PostProcessSettings post, in DepthUnprojection unprojection)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(colour);
        ArgumentNullException.ThrowIfNull(velocity);
        ArgumentNullException.ThrowIfNull(depth);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Sizes are clamped to 1, so a zero-sized frame still gets valid textures and dispatches.
        Resize(Math.Max(1, width), Math.Max(1, height));
        // Tile counts come from the tile texture Resize made, so the dilate and apply passes agree
        // with it.
        int tilesX = _tiles!.Width, tilesY = _tiles.Height;

        Span<float> flatten = stackalloc float[MotionBlurParameters.FlattenFloats];
        MotionBlurParameters.WriteFlatten(flatten, _width, _height, unprojection.Near, unprojection.Far,
            post.MotionBlur, MotionBlurParameters.SmearCapPercent, post.FrameDeltaSeconds);
        _flatten.Bind("uVelocity", velocity, _point);
        _flatten.Bind("uDepth", depth, _point);
        _flatten.Bind("uTarget", _flat!.View);
        // The block is written to this frame's slot and bound as "p".
        _flatten.Bind("p", _flattenBlock.Write<float>(frameInFlight, flatten));
        _flatten.Dispatch(pass, _width, _height);

        // One small span is filled again before each of the last three passes; each fill is
        // written to its own block before the next fill.
        Span<float> small = stackalloc float[MotionBlurParameters.SmallFloats];
        MotionBlurParameters.WriteHalf(small, _halved!.Width, _halved.Height);
        _half.Bind("uSource", _flat.View, _point);
        _half.Bind("uTarget", _halved.View);
        _half.Bind("p", _halfBlock.Write<float>(frameInFlight, small));
        _half.Dispatch(pass, _halved.Width, _halved.Height);

        MotionBlurParameters.WriteDilate(small, tilesX, tilesY);
        _dilate.Bind("uSource", _halved.View, _point);
        _dilate.Bind("uTarget", _tiles.View);
        _dilate.Bind("p", _dilateBlock.Write<float>(frameInFlight, small));
        _dilate.Dispatch(pass, tilesX, tilesY);

        MotionBlurParameters.WriteApply(small, _width, _height, tilesX, tilesY);
        _apply.Bind("uColour", colour, _linear);
        // The apply pass reads the flattened velocity, not the raw velocity, together with the
        // dilated tiles.
        _apply.Bind("uVelocity", _flat.View, _point);
        _apply.Bind("uTiles", _tiles.View, _point);
        _apply.Bind("uTarget", _output!.View);
        _apply.Bind("p", _applyBlock.Write<float>(frameInFlight, small));
        _apply.Dispatch(pass, _width, _height);
        // The returned view belongs to this object and is replaced when the size changes.
        return _output.View;
    }

    public void Dispose()
    {
        // A second call returns at once; Record throws after disposal.
        if (_disposed) return;
        _disposed = true;
        _flat?.Dispose();
        _halved?.Dispose();
        _tiles?.Dispose();
        _output?.Dispose();
        _flatten.Dispose();
        _half.Dispose();
        _dilate.Dispose();
        _apply.Dispose();
        _flattenBlock.Dispose();
        _halfBlock.Dispose();
        _dilateBlock.Dispose();
        _applyBlock.Dispose();
        _linear.Dispose();
        _point.Dispose();
    }

    private void Resize(int width, int height)
    {
        // Returns early only once textures exist and the size is unchanged.
        if (_output is not null && width == _width && height == _height) return;
        // Old textures are retired rather than disposed, since frames still in flight may read
        // them.
        foreach (var texture in new[] { _flat, _halved, _tiles, _output })
            if (texture is not null) _retired.Retire(texture);
        _width = width;
        _height = height;
        _flat = Create(width, height, "motionblur.flat");
        // The half size rounds up: a 1921-pixel width gives (1921 + 1) / 2 = 961.
        _halved = Create(Math.Max(1, (width + 1) / 2), Math.Max(1, (height + 1) / 2), "motionblur.half");
        _tiles = Create(MotionBlurParameters.TilesFor(width), MotionBlurParameters.TilesFor(height), "motionblur.tiles");
        _output = Create(width, height, "motionblur.output");
    }

    private IRhiTexture Create(int width, int height, string label) =>
        _device.CreateTexture(new RhiTextureDescriptor(width, height, Format,
            RhiTextureUsage.Storage | RhiTextureUsage.Sampled, Label: label));
}
