/*
 * Builds a native-resolution sun-shaft texture each frame by dispatching four entry points of one
 * shader module as separate compute stages. All four share one linear, edge-clamped sampler and
 * two scratch textures, and each stage has its own per-frame parameter buffer. Record first calls
 * Resize so the textures match the output size, then fills a 20-float block and runs one stage,
 * four times over. The mode value in the block tells the shader which stage it is running. Dispose
 * releases everything, and any later Record throws.
 */
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// Volumetric light shafts: threshold occluded image brightness around the
/// sun anchor, run the radial blur twice with its one-sixteenth step and
/// then its refined 1/256 step, and composite the field with the bloom.
/// Each blur reads one target and writes the other, so no stage reads and
/// writes the same texture, and the composite samples the refined field.
/// </summary>
public sealed class SunShaftPass : IDisposable
{
    private const RhiTextureFormat Format = RhiTextureFormat.Rgba16Float;
    /// <summary>
    /// Twenty floats are uploaded as 80 bytes per frame slot, but Fill writes only indices 0 to 18;
    /// index 19 stays zero from the Clear.
    /// </summary>
    private const int BlockFloats = 20;
    private const float CoreThreshold = 0.8f;
    private const float CoreRadius = 0.35f;
    private const float FirstStep = 0.0625f;
    /// <summary>
    /// This is 0.0625 squared (1/256), so the second blur marches in steps sixteen times finer than
    /// the first.
    /// </summary>
    private const float SecondStep = 0.00390625f;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly ComputePass _mask;
    private readonly ComputePass _first;
    private readonly ComputePass _second;
    private readonly ComputePass _composite;
    private readonly ComputeParameters _maskBlock;
    private readonly ComputeParameters _firstBlock;
    private readonly ComputeParameters _secondBlock;
    private readonly ComputeParameters _compositeBlock;
    private readonly IRhiSampler _sampler;
    /// <summary>
    /// The two ping-pong targets: the threshold writes _a, the first blur reads _a and writes _b,
    /// and the second blur reads _b and writes _a again.
    /// </summary>
    private IRhiTexture? _a;
    private IRhiTexture? _b;
    private IRhiTexture? _result;
    private int _width;
    private int _height;
    private bool _disposed;

    public SunShaftPass(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        _mask = new ComputePass(device, ShaderModuleId.SunShafts, "shafts.mask");
        _first = new ComputePass(device, ShaderModuleId.SunShafts, "shafts.blur1");
        _second = new ComputePass(device, ShaderModuleId.SunShafts, "shafts.blur2");
        _composite = new ComputePass(device, ShaderModuleId.SunShafts, "shafts.composite");
        _maskBlock = Block(framesInFlight, "shafts.mask");
        _firstBlock = Block(framesInFlight, "shafts.blur1");
        _secondBlock = Block(framesInFlight, "shafts.blur2");
        _compositeBlock = Block(framesInFlight, "shafts.composite");
        // Clamp-to-edge on every axis makes blur taps that step past the image border reuse edge
        // texels instead of wrapping to the opposite side.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            1, null, 0f, 1000f, "shafts", 0f));
    }

    /// <summary>The composited native-resolution shaft field; null before the
    /// first record.</summary>
    public IRhiTextureView? Result => _result?.View;

    /// <summary>
    /// Record the whole chain: threshold → first blur → second blur →
    /// composite. The threshold samples the scene and the native depth
    /// buffer; the blurs sample the previous stage's target; the composite
    /// samples the double-blurred field. The depth size and range pair each
    /// UV with its own texel and the depth's own range.
    /// </summary>
    public void Record(
        IRhiComputePassEncoder pass, IRhiTextureView scene, int sceneWidth, int sceneHeight,
        IRhiTextureView depth, int depthWidth, int depthHeight,
        IRhiTextureView bloom, int width, int height,
        (float X, float Y) sunUv, float strength, float visible, float occlusion,
        (float Near, float Far) depthRange, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(depth);
        ArgumentNullException.ThrowIfNull(bloom);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This must come before any `_a!`, `_b!` or `_result!` below, because Resize is what
        // creates those textures on the first call.
        Resize(width, height);

        // One stack buffer is reused for all four stages, and each Fill clears it, so no value
        // from an earlier stage carries over.
        Span<float> block = stackalloc float[BlockFloats];
        Fill(block, width, height, sunUv, 0f, 0f, strength, visible,
            sceneWidth, sceneHeight, depthWidth, depthHeight, occlusion, depthRange);
        // Mode 0 with step 0 is the threshold stage; it writes _a, which both blurs then build on.
        Run(pass, _mask, _maskBlock, frameInFlight, block, scene, depth, bloom, _a!, width, height);
        Fill(block, width, height, sunUv, 1f, FirstStep, strength, visible,
            sceneWidth, sceneHeight, depthWidth, depthHeight, occlusion, depthRange);
        // Throughout the chain, bloom is bound as uShafts, so that slot is filled for every stage.
        Run(pass, _first, _firstBlock, frameInFlight, block, _a!.View, depth, bloom, _b!, width, height);
        Fill(block, width, height, sunUv, 2f, SecondStep, strength, visible,
            sceneWidth, sceneHeight, depthWidth, depthHeight, occlusion, depthRange);
        Run(pass, _second, _secondBlock, frameInFlight, block, _b!.View, depth, bloom, _a!, width, height);
        // Mode 3 samples the refined blur from its own target (_a), never the
        // target it is writing.
        Fill(block, width, height, sunUv, 3f, 0f, strength, visible,
            sceneWidth, sceneHeight, depthWidth, depthHeight, occlusion, depthRange);
        _composite.Bind("uShafts", _a!.View, _sampler);
        // In the composite, bloom goes in as uSource and null is passed for the last texture, so
        // Run leaves the uShafts binding made just above unchanged.
        Run(pass, _composite, _compositeBlock, frameInFlight, block, bloom, depth, null, _result!, width, height);
    }

    public void Dispose()
    {
        // Repeat calls return here, so nothing is disposed twice.
        if (_disposed) return;
        _disposed = true;
        // These are disposed directly rather than handed to _retired as Resize does; the null
        // checks cover a pass that was never recorded.
        _a?.Dispose();
        _b?.Dispose();
        _result?.Dispose();
        _mask.Dispose();
        _first.Dispose();
        _second.Dispose();
        _composite.Dispose();
        _maskBlock.Dispose();
        _firstBlock.Dispose();
        _secondBlock.Dispose();
        _compositeBlock.Dispose();
        _sampler.Dispose();
    }

    private static void Fill(
        Span<float> block, int width, int height, (float X, float Y) sunUv,
        float mode, float step, float strength,
        float visible, int sceneWidth, int sceneHeight,
        int depthWidth, int depthHeight, float occlusion, (float Near, float Far) depthRange)
    {
        // Clearing first keeps index 19, and any slot a mode does not use, at zero.
        block.Clear();
        block[0] = width;
        block[1] = height;
        // These are reciprocals of the output size; for example, a width of 1920 gives about
        // 0.000521 per texel.
        block[2] = 1f / width;
        block[3] = 1f / height;
        block[4] = sunUv.X;
        block[5] = sunUv.Y;
        block[6] = mode;
        block[7] = step;
        block[8] = strength;
        block[9] = CoreThreshold;
        block[10] = CoreRadius;
        block[11] = visible;
        block[12] = sceneWidth;
        block[13] = sceneHeight;
        block[14] = depthWidth;
        block[15] = depthHeight;
        block[16] = depthRange.Near;
        block[17] = depthRange.Far;
        block[18] = occlusion;
    }

    /// <summary>
    /// BlockFloats * 4 bytes, i.e. 80, sized for floats, with framesInFlight slots selected later
    /// by the frameInFlight index.
    /// </summary>
    private ComputeParameters Block(int framesInFlight, string label) =>
        new(_device, BlockFloats * 4, framesInFlight, label);

    private void Run(
        IRhiComputePassEncoder pass, ComputePass stage, ComputeParameters parameters,
        int frameInFlight, ReadOnlySpan<float> block, IRhiTextureView source,
        IRhiTextureView depth, IRhiTextureView? shaftsStandIn,
        IRhiTexture target, int width, int height)
    {
        stage.Bind("uSource", source, _sampler);
        stage.Bind("uDepth", depth);
        // Only a non-null view rebinds uShafts; with null, whatever the stage last had bound there
        // stays in place.
        if (shaftsStandIn != null) stage.Bind("uShafts", shaftsStandIn, _sampler);
        stage.Bind("uTarget", target.View);
        // Writing into the slot for frameInFlight keeps this frame's parameters apart from those
        // of other frames in flight.
        stage.Bind("p", parameters.Write(frameInFlight, block));
        stage.Dispatch(pass, width, height);
    }

    private void Resize(int width, int height)
    {
        // The early return needs _result to exist, so the first call always allocates even if the
        // size matches the zero-initialised fields.
        if (_result != null && width == _width && height == _height) return;
        // All three targets are replaced together and the old ones go to _retired instead of being
        // disposed here.
        foreach (var texture in new[] { _a, _b, _result })
            if (texture != null) _retired.Retire(texture);
        _width = width;
        _height = height;
        _a = Create("shafts.a");
        _b = Create("shafts.b");
        _result = Create("shafts.result");
    }

    /// <summary>
    /// Math.Max clamps a zero width or height to 1, so texture creation never receives an empty
    /// extent; Storage lets a stage write the texture and Sampled lets a later stage read it.
    /// </summary>
    private IRhiTexture Create(string label) => _device.CreateTexture(new RhiTextureDescriptor(
        Math.Max(_width, 1), Math.Max(_height, 1), Format,
        RhiTextureUsage.Storage | RhiTextureUsage.Sampled, Label: label));
}
