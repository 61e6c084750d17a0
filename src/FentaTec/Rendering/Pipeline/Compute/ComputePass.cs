using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Compute;

/// <summary>
/// One compute stage: its compiled <see cref="ComputeProgram"/> and the resources bound to it by
/// the names the shader declares. Bind, then dispatch inside an open compute pass.
/// </summary>
public sealed class ComputePass : IDisposable
{
    private readonly ShaderBindings _bindings;
    private bool _disposed;

    public ComputePass(IRhiDevice device, ShaderModuleId module, string label,
        ShaderVariant variant = default, IReadOnlyDictionary<int, RhiConstant>? constants = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        Label = label;
        Program = new ComputeProgram(device, module, label, variant, constants);
        _bindings = new ShaderBindings(device, Program.Reflection, Program.GroupLayouts, RhiShaderStages.Compute, label);
    }

    public string Label { get; }

    public ComputeProgram Program { get; }

    /// <summary>True when the kernel declares a binding called <paramref name="name"/>.</summary>
    public bool Declares(string name) => _bindings.Declares(name);

    public void Bind(string name, IRhiTextureView view) => _bindings.Bind(name, view);

    /// <summary>Binds a texture and, where the kernel declares one, its companion sampler.</summary>
    public void Bind(string name, IRhiTextureView view, IRhiSampler sampler) => _bindings.Bind(name, view, sampler);

    public void Bind(string name, IRhiSampler sampler) => _bindings.Bind(name, sampler);

    public void Bind(string name, IRhiBuffer buffer, ulong offset = 0, ulong size = 0) =>
        _bindings.Bind(name, buffer, offset, size);

    public void Bind(string name, IRhiAccelerationStructure structure) => _bindings.Bind(name, structure);

    /// <summary>Fills every declared sampler slot still empty with <paramref name="sampler"/>.</summary>
    public int BindRemainingSamplers(IRhiSampler sampler) => _bindings.BindRemainingSamplers(sampler);

    /// <summary>
    /// Runs the kernel over <paramref name="width"/> by <paramref name="height"/> by
    /// <paramref name="depth"/> invocations, rounded up to whole workgroups.
    /// </summary>
    public void Dispatch(IRhiComputePassEncoder pass, int width, int height, int depth = 1)
    {
        var (x, y, z) = Program.WorkgroupSize;
        int groupsX = Groups(width, x), groupsY = Groups(height, y), groupsZ = Groups(depth, z);
        // An empty extent has no invocations, so nothing is recorded for it.
        if (groupsX == 0 || groupsY == 0 || groupsZ == 0) return;
        DispatchGroups(pass, groupsX, groupsY, groupsZ);
    }

    /// <summary>Runs the kernel over the given number of workgroups.</summary>
    public void DispatchGroups(IRhiComputePassEncoder pass, int groupsX, int groupsY = 1, int groupsZ = 1)
    {
        Prepare(pass);
        pass.Dispatch(groupsX, groupsY, groupsZ);
    }

    /// <summary>Runs the kernel over the workgroup count stored in <paramref name="arguments"/>.</summary>
    public void DispatchIndirect(IRhiComputePassEncoder pass, IRhiBuffer arguments, ulong offset)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        Prepare(pass);
        pass.DispatchIndirect(arguments, offset);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _bindings.Dispose();
        Program.Dispose();
    }

    private void Prepare(IRhiComputePassEncoder pass)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        pass.SetPipeline(Program.Pipeline);
        // Groups are built from what is bound now, so every declared slot must have been bound.
        for (var group = 0; group < _bindings.GroupCount; group++)
            pass.SetBindGroup(group, _bindings.GroupFor(group));
    }

    // The last group is partly filled; the kernels guard their own bounds.
    private static int Groups(int invocations, int perGroup) => Math.Max(0, (invocations + perGroup - 1) / perGroup);
}
