using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The resolve that turns the scene-linear frame into the displayed one: exposure, tone mapping,
/// bloom, the colour grade and the film effects, drawn as one fullscreen triangle into a target
/// of the format it was built for. The push block is <see cref="ResolvePushBlock"/>'s.
/// </summary>
public sealed class DeferredResolve : IDisposable
{
    private readonly IRhiBindGroupLayout _layout;
    private readonly FullscreenPipeline _pipeline;
    private readonly ShaderBindings _bindings;
    private readonly StandInTextures _standIns;
    private readonly IRhiSampler _sampler;
    private readonly ShaderReflection _reflection;
    private bool _disposed;

    public DeferredResolve(IRhiDevice device, RhiTextureFormat targetFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        TargetFormat = targetFormat;
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.DeferredResolve);
        _layout = device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(_reflection, RhiShaderStages.Fragment), "resolve"));
        // The target's own encoding is applied by the pipeline; an sRGB target encodes on write,
        // so the shader leaves its output linear there.
        _pipeline = new FullscreenPipeline(device, ShaderModuleId.DeferredResolve, _layout, targetFormat,
            fragmentConstants: new Dictionary<int, RhiConstant> { [65] = RhiConstant.Of(targetFormat.IsSrgb() ? 1 : 0) });
        _bindings = new ShaderBindings(device, _reflection, [_layout], RhiShaderStages.Fragment, "resolve");
        _standIns = new StandInTextures(device, "resolve.standin");
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: "resolve"));
    }

    /// <summary>The format of the targets this resolve draws into.</summary>
    public RhiTextureFormat TargetFormat { get; }

    /// <summary>Binds the colour grade's lookup volume, or a stand-in when there is none.</summary>
    public void BindGrade(IRhiTextureView? lut) => BindOrStandIn("uGrade", lut);

    /// <summary>Binds the frame to resolve and its bloom, a stand-in standing for no bloom.</summary>
    public void BindFrame(IRhiTextureView colour, IRhiTextureView? bloom)
    {
        ArgumentNullException.ThrowIfNull(colour);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _bindings.Bind("uScene", colour, _sampler);
        BindOrStandIn("uBloom", bloom);
    }

    /// <summary>Draws the resolve into the open pass with the frame's push block.</summary>
    public void Draw(IRhiRenderPassEncoder pass, ReadOnlySpan<byte> push)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A grade or bloom slot never bound this frame still needs a resource.
        _bindings.BindRemainingTextures(_standIns.For);
        _bindings.BindRemainingSamplers(_sampler);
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
        _sampler.Dispose();
    }

    private void BindOrStandIn(string name, IRhiTextureView? view)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_bindings.Declares(name)) return;
        var binding = _reflection.Bindings.First(b => string.Equals(b.Name, name, StringComparison.Ordinal));
        _bindings.Bind(name, view ?? _standIns.For(binding), _sampler);
    }
}
