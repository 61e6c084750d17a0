using Silk.NET.OpenGL;
using FentaTec.Shaders;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;

namespace FentaTec.Rendering.OpenGL;

/// <summary>The graphics half of an OpenGL pipeline &#x2014; one linked program and its vertex array.</summary>
/// <remarks>
/// <para>
/// A vertex array's layout fields are not mutable state: they are fixed at creation with <c>VertexAttribFormat</c>.
/// What is mutable is which buffer <i>feeds</i> each binding, <c>VertexAttribBinding</c> &#x2014; and that is the kind of
/// change that belongs between pipeline switches rather than before a layout. So a pipeline's array is built once and
/// owned with the pipeline, and binding it is a single <c>glBindVertexArray</c>.
/// </para>
/// <para>
/// A pipeline also carries its own push ring when its layout pushes data per instance; the ring is taken from the device
/// for the layout's push size.
/// </para>
/// </remarks>
internal sealed class GlRenderPipeline : GlObject, IRhiRenderPipeline
{
    public IRhiPipelineLayout Layout { get; }
    public GlBindingPlan Plan { get; }
    public GlVertexSlot[] Slots { get; }
    public GlRasterState State { get; }
    public GlProgram.Linked Program { get; private set; }
    public uint VertexArray { get; private set; }

    /// <summary>
    /// Resolved on every read rather than stored, so the ring comes from the device for the
    /// layout's push size each time; layouts that do not push per instance have none.
    /// </summary>
    public RhiInstancePushRing? InstanceRing
        => ((GlPipelineLayout)Layout).PushDataPerInstance
            ? Device.InstancePushRing(((GlPipelineLayout)Layout).PushDataBytes)
            : null;

    public GlRenderPipeline(GlRhiDevice device, RhiRenderPipelineDescriptor descriptor) : base(device, descriptor.Label)
    {
        var module = (GlShaderModule)descriptor.Vertex.Module;
        Layout = descriptor.Layout;
        Plan = GlBindingPlan.For(module.Reflection, (GlPipelineLayout)descriptor.Layout);
        // One slot per vertex buffer, in descriptor order, so slot i here is binding index i in
        // the vertex array below.
        Slots = [.. descriptor.VertexBuffers.Select(b => new GlVertexSlot(b.Stride, b.StepMode == RhiVertexStepMode.Instance))];
        State = new GlRasterState(
            GlTranslation.Topology(descriptor.Primitive.Topology),
            descriptor.Primitive.CullMode,
            descriptor.Primitive.FrontFace,
            descriptor.Primitive.StripIndexFormat != null,
            descriptor.DepthStencil != null,
            descriptor.DepthStencil is var depth && depth != null && depth.Value.DepthWrite,
            depth?.DepthCompare is { } compare ? GlTranslation.Compare(compare) : GLEnum.Less,
            depth?.DepthBiasConstant ?? 0,
            depth?.DepthBiasSlopeScale ?? 0,
            [.. (descriptor.ColorTargets ?? [])],
            descriptor.SampleCount);

        // The vertex stage is always built; a fragment stage is added only when the descriptor has
        // one, and both get the constants given for their own stage.
        var stages = new List<(ShaderStage, IReadOnlyDictionary<int, RhiConstant>?)>
        {
            new(ShaderStage.Vertex, descriptor.Vertex.Constants),
        };
        if (descriptor.Fragment is { } fragment)
        {
            stages.Add(new(ShaderStage.Fragment, fragment.Constants));
        }

        // Program and vertex array are created on the device thread, so Program and VertexArray
        // are only set once this run has finished.
        device.Thread.Run(() =>
        {
            Program = GlProgram.Build(device.Gl, module, stages, descriptor.Label);
            device.Label(GLEnum.Program, Program.Name, descriptor.Label);

            VertexArray = device.Gl.GenVertexArray();
            device.Gl.BindVertexArray(VertexArray);
            for (var slot = 0; slot < descriptor.VertexBuffers.Count; slot++)
            {
                RhiVertexBufferLayout layout = descriptor.VertexBuffers[slot];
                foreach (RhiVertexElement element in layout.Attributes)
                {
                    GlVertexFormat format = GlTranslation.Vertex(element.Format);
                    uint index = (uint)element.Location;
                    // The attribute index is the element's shader location, not its position in
                    // the list, so two elements sharing a location would overwrite each other.
                    device.Gl.EnableVertexAttribArray(index);
                    if (format.Integer)
                    {
                        device.Gl.VertexAttribIFormat(index, format.Components, format.Type, (uint)element.Offset);
                    }
                    else
                    {
                        device.Gl.VertexAttribFormat(index, format.Components, format.Type, format.Normalized, (uint)element.Offset);
                    }
                    device.Gl.VertexAttribBinding(index, (uint)slot);
                }
                // A divisor of 1 advances instance-stepped buffers once per instance; 0 advances
                // per vertex.
                device.Gl.VertexBindingDivisor((uint)slot, layout.StepMode == RhiVertexStepMode.Instance ? 1u : 0);
            }
            // Unbinding leaves no array current, so later attribute calls elsewhere cannot change
            // this pipeline's layout.
            device.Gl.BindVertexArray(0);
            // Leave array binding for each command buffer to establish.
            device.State.ForgetVertexArray();
        });
    }

    protected override void Release(GL gl)
    {
        // The cache forgets the names before they are deleted, so a recycled name is never treated
        // as already bound.
        Device.State.ForgetProgram(Program.Name);
        Device.State.ForgetVertexArray();
        gl.DeleteProgram(Program.Name);
        gl.DeleteVertexArray(VertexArray);
    }
}
