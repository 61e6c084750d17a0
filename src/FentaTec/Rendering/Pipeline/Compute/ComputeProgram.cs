using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Compute;

/// <summary>
/// A compiled compute kernel: its module, one bind group layout per group its reflection declares,
/// the pipeline layout over them and the pipeline. Owns all of them.
/// </summary>
public sealed class ComputeProgram : IDisposable
{
    private static readonly IReadOnlyDictionary<int, RhiConstant> NoConstants = new Dictionary<int, RhiConstant>();

    private readonly IRhiBindGroupLayout[] _groupLayouts;
    private bool _disposed;

    public ComputeProgram(IRhiDevice device, ShaderModuleId module, string label,
        ShaderVariant variant = default, IReadOnlyDictionary<int, RhiConstant>? constants = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        Reflection = ShaderCatalog.GetReflection(module, variant);
        var entryPoint = Reflection.EntryPointFor(ShaderStage.Compute);
        // A kernel that reports no workgroup size is taken as one invocation per group.
        WorkgroupSize = (Axis(entryPoint.WorkgroupSize, 0), Axis(entryPoint.WorkgroupSize, 1),
            Axis(entryPoint.WorkgroupSize, 2));

        // Every group up to the highest one declared gets a layout, so the pipeline layout's
        // indices are the shader's group numbers; the push block is the renderer's and is left out.
        var groups = 0;
        foreach (var binding in Reflection.Bindings)
            if (!ShaderBindingLayout.IsPushBlock(Reflection, binding))
                groups = Math.Max(groups, binding.Group + 1);
        _groupLayouts = new IRhiBindGroupLayout[groups];
        for (var group = 0; group < groups; group++)
            _groupLayouts[group] = device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
                ShaderBindingLayout.EntriesFor(Reflection, RhiShaderStages.Compute, group), $"{label}-{group}"));

        Module = device.CreateShaderModule(new RhiShaderModuleDescriptor(module, variant, label));
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            _groupLayouts, Reflection.PushBlock?.Size ?? 0, RhiShaderStages.Compute, label));
        Pipeline = device.CreateComputePipeline(new RhiComputePipelineDescriptor(
            Layout,
            new RhiShaderStage(Module, entryPoint.Name, ShaderConstants.Declared(Reflection, constants ?? NoConstants)),
            label));
    }

    public ShaderReflection Reflection { get; }

    /// <summary>Invocations per workgroup along each axis, as the kernel declares them.</summary>
    public (int X, int Y, int Z) WorkgroupSize { get; }

    /// <summary>The bind group layouts, indexed by the shader's group number.</summary>
    public IReadOnlyList<IRhiBindGroupLayout> GroupLayouts => _groupLayouts;

    public IRhiShaderModule Module { get; }

    public IRhiPipelineLayout Layout { get; }

    public IRhiComputePipeline Pipeline { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Released in reverse order of creation: the pipeline depends on the layouts and module.
        Pipeline.Dispose();
        Layout.Dispose();
        Module.Dispose();
        foreach (var layout in _groupLayouts)
            layout.Dispose();
    }

    private static int Axis(IReadOnlyList<int>? size, int axis) =>
        size is not null && axis < size.Count && size[axis] > 0 ? size[axis] : 1;
}
