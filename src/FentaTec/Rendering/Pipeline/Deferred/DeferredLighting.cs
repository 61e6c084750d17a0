using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The deferred shading pass: one fullscreen triangle that reads the G-buffer and every light
/// source the frame recorded — sun, shadows, sky, fog, lamps, indirect light — and writes the
/// lit target.
/// </summary>
/// <remarks>
/// Each input is bound by the name the lighting shader declares it under; an input the frame has
/// nothing for is bound to a one-texel stand-in, and the uniform blocks tell the shader which
/// inputs are live. The variant that traces lamp visibility is chosen at construction, when the
/// device knows whether a traced world exists.
/// </remarks>
public sealed class DeferredLighting : IDisposable
{
    /// <summary>The variant that traces rays against the world for lamp visibility.</summary>
    public static ShaderVariant TracedVariant { get; } = new("traced");

    private readonly ShaderReflection _reflection;
    private readonly IRhiBindGroupLayout _layout;
    private readonly FullscreenPipeline _pipeline;
    private readonly ShaderBindings _bindings;
    private readonly StandInTextures _standIns;
    private readonly ComputeParameters _lighting;
    private readonly ComputeParameters _lamps;
    private readonly IRhiSampler _linear;
    private readonly IRhiSampler _point;
    private readonly IRhiSampler _shadow;
    private bool _disposed;

    public DeferredLighting(IRhiDevice device, int framesInFlight, RhiTextureFormat targetFormat, bool traced)
    {
        ArgumentNullException.ThrowIfNull(device);
        Variant = traced ? TracedVariant : ShaderVariant.Default;
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.DeferredLighting, Variant);
        _layout = device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(_reflection, RhiShaderStages.Fragment), "lighting"));
        _pipeline = new FullscreenPipeline(device, ShaderModuleId.DeferredLighting, _layout, targetFormat,
            variant: Variant);
        _bindings = new ShaderBindings(device, _reflection, [_layout], RhiShaderStages.Fragment, "lighting");
        _standIns = new StandInTextures(device, "lighting.standin");
        _lighting = new ComputeParameters(device, DeferredLightingParameters.GiFloats * sizeof(float),
            framesInFlight, "lighting.parameters");
        _lamps = new ComputeParameters(device, DeferredLampBlock.Floats * sizeof(float), framesInFlight,
            "lighting.lamps");
        _linear = device.CreateSampler(new RhiSamplerDescriptor(Label: "lighting.linear"));
        _point = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Nearest, RhiFilter.Nearest, RhiFilter.Nearest, Label: "lighting.point"));
        // Shadow maps compare in hardware; the depth is reversed, so nearer is greater.
        _shadow = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Nearest, Compare: RhiCompare.GreaterEqual,
            Label: "lighting.shadow"));
    }

    /// <summary>The variant the pass was built as: traced, or the default.</summary>
    public ShaderVariant Variant { get; }

    /// <summary>Binds the sun's cascaded shadow map array.</summary>
    public void BindShadowMap(IRhiTextureView? shadows) => BindTexture("uShadowMap", shadows, _shadow);

    /// <summary>Binds the atmosphere's tables the sky and ambient light are read from.</summary>
    public void BindSky(IRhiTextureView skyView, IRhiTextureView transmittance, IRhiTextureView irradiance,
        IRhiSampler sampler)
    {
        ArgumentNullException.ThrowIfNull(sampler);
        BindTexture("uSkyView", skyView, sampler);
        BindTexture("uTransmittance", transmittance, sampler);
        BindTexture("uSkyIrradiance", irradiance, sampler);
    }

    /// <summary>
    /// Binds this frame's G-buffer and writes its two uniform blocks: the combine block of
    /// <see cref="DeferredLightingParameters.GiFloats"/> and the lamp block of
    /// <see cref="DeferredLampBlock.Floats"/>, into the frame slot's own buffers.
    /// </summary>
    public void BindFrame(SceneTargetSet scene, int frameInFlight, ReadOnlySpan<float> lighting, ReadOnlySpan<float> lamps)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ObjectDisposedException.ThrowIf(_disposed, this);
        BindTexture("uBaseColour", scene.View(SceneTargetId.BaseColour), _point);
        BindTexture("uNormal", scene.View(SceneTargetId.Normal), _point);
        BindTexture("uMaterial", scene.View(SceneTargetId.Material), _point);
        BindTexture("uBaked", scene.View(SceneTargetId.Baked), _point);
        BindTexture("uDepth", scene.View(SceneTargetId.Depth), _point);
        BindTexture("uOcclusion", scene.View(SceneTargetId.Occlusion), _linear);
        BindBuffer("p", _lighting.Write(frameInFlight, lighting));
        BindBuffer("uLamps", _lamps.Write(frameInFlight, lamps));
    }

    /// <summary>Binds the screen tiles' lamp lists the frame built, or its empty table.</summary>
    public void BindLampGrid(IRhiBuffer grid) => BindBuffer("uLampGrid", grid);

    /// <summary>
    /// Binds the traced lamp visibility and, for the traced variant, the scene the shader traces
    /// against; null leaves the lamps unshadowed.
    /// </summary>
    public void BindLampVisibility(IRhiTextureView? visibility, IRhiAccelerationStructure? scene)
    {
        BindTexture("uLampVisibility", visibility, _linear);
        if (scene is not null && _bindings.Declares("uScene"))
            _bindings.Bind("uScene", scene);
    }

    /// <summary>Binds the integrated volumetric fog, or none.</summary>
    public void BindFog(IRhiTextureView? integrated) => BindTexture("uFog", integrated, _linear);

    /// <summary>Binds the traced sun shadow mask, or none.</summary>
    public void BindSunShadow(IRhiTextureView? mask) => BindTexture("uSunShadow", mask, _linear);

    /// <summary>Binds the traced flashlight shadow mask, or none.</summary>
    public void BindFlashlightShadow(IRhiTextureView? mask) => BindTexture("uFlashlightShadow", mask, _linear);

    /// <summary>Binds the map of where rain cannot reach, or none.</summary>
    public void BindShelterMap(IRhiTextureView? shelter) => BindTexture("uShelterMap", shelter, _linear);

    /// <summary>
    /// Binds the indirect light: the screen-space gather and the probe field's three colour bands
    /// and its distances. Each may be null.
    /// </summary>
    public void BindIndirect(IRhiTextureView? screen, IRhiTextureView? red, IRhiTextureView? green,
        IRhiTextureView? blue, IRhiTextureView? distance)
    {
        BindTexture("uScreenIndirect", screen, _linear);
        BindTexture("uProbeRed", red, _linear);
        BindTexture("uProbeGreen", green, _linear);
        BindTexture("uProbeBlue", blue, _linear);
        BindTexture("uProbeDistance", distance, _linear);
    }

    /// <summary>Shades the open pass with the per-light push block.</summary>
    public void Draw(IRhiRenderPassEncoder pass, ReadOnlySpan<byte> push)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _bindings.BindRemainingTextures(_standIns.For);
        _bindings.BindRemainingSamplers(_linear);
        _pipeline.Draw(pass, _bindings.GroupFor(0), push);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _bindings.Dispose();
        _pipeline.Dispose();
        _layout.Dispose();
        _standIns.Dispose();
        _lighting.Dispose();
        _lamps.Dispose();
        _linear.Dispose();
        _point.Dispose();
        _shadow.Dispose();
    }

    /// <summary>Binds a texture the shader declares, or its stand-in for null.</summary>
    private void BindTexture(string name, IRhiTextureView? view, IRhiSampler sampler)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_bindings.Declares(name)) return;
        _bindings.Bind(name, view ?? _standIns.For(Binding(name)), sampler);
    }

    private void BindBuffer(string name, IRhiBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_bindings.Declares(name)) _bindings.Bind(name, buffer);
    }

    private ShaderBinding Binding(string name) =>
        _reflection.Bindings.First(binding => string.Equals(binding.Name, name, StringComparison.Ordinal));
}
