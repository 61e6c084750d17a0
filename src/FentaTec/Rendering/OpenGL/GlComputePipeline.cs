/*
 * Builds a compute pipeline. The constructor derives a binding plan from the module's reflection
 * and the layout, then links one compute-stage program on the device thread, with the stage's
 * constants, and labels it. Release runs on the device thread, and drops the program from the
 * state cache before deleting it.
 */
using Silk.NET.OpenGL;
using FentaTec.Shaders;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A compute pipeline &#x2014; one linked program.
/// </summary>
/// <remarks>
/// <para>Compute has no vertex array and no raster state.</para>
/// </remarks>
internal sealed class GlComputePipeline : GlObject, IRhiComputePipeline
{
    public IRhiPipelineLayout Layout { get; }
    public GlBindingPlan Plan { get; }
    public GlProgram.Linked Program { get; private set; }

    public GlComputePipeline(GlRhiDevice device, RhiComputePipelineDescriptor descriptor) : base(device, descriptor.Label)
    {
        var module = (GlShaderModule)descriptor.Compute.Module;
        var layout = (GlPipelineLayout)descriptor.Layout;
        Layout = layout;
        Plan = GlBindingPlan.For(module.Reflection, layout);
        device.Thread.Run(() =>
        {
            Program = GlProgram.Build(
                device.Gl,
                module,
                [(ShaderStage.Compute, descriptor.Compute.Constants)],
                Label);
            device.Label(GLEnum.Program, Program.Name, Label);
        });
    }

    protected override void Release(GL gl)
    {
        // The cache is detached first so that a later object given this deleted name is not taken
        // as already bound.
        Device.State.ForgetProgram(Program.Name);
        gl.DeleteProgram(Program.Name);
    }
}
