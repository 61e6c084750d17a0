using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// A library module made into a pipeline as the passes make it: a compute program, or a render
/// pipeline over the layout its reflection declares, drawing into one colour target.
/// </summary>
internal static class LibraryPipeline
{
    public static void Create(IRhiDevice device, ShaderModuleId id, ShaderVariant variant)
    {
        ShaderReflection reflection = ShaderCatalog.GetReflection(id, variant);
        if (reflection.EntryPoints.Any(e => e.Stage == ShaderStage.Compute))
        {
            using var program = new ComputeProgram(device, id, id.ToString(), variant);
            return;
        }

        int groups = reflection.Bindings.Where(b => !ShaderBindingLayout.IsPushBlock(reflection, b))
            .Select(b => b.Group + 1).DefaultIfEmpty(0).Max();
        var layouts = Enumerable.Range(0, groups).Select(group => device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Vertex | RhiShaderStages.Fragment, group)))).ToArray();
        try
        {
            // The meshes drawn lit read their push block per instance, as Mesh3DPipelineCache lays them out.
            bool perInstance = id is ShaderModuleId.GeomLit or ShaderModuleId.GeomLitArena or ShaderModuleId.RigGuidesWgsl or ShaderModuleId.RigGuidesSh;
            using IRhiPipelineLayout layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(layouts,
                reflection.PushBlock?.Size ?? 0, RhiShaderStages.Vertex | RhiShaderStages.Fragment, id.ToString(), perInstance));
            using IRhiShaderModule module = device.CreateShaderModule(new RhiShaderModuleDescriptor(id, variant, id.ToString()));
            using IRhiRenderPipeline pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(layout,
                new RhiShaderStage(module, reflection.EntryPointFor(ShaderStage.Vertex).Name),
                new RhiShaderStage(module, reflection.EntryPointFor(ShaderStage.Fragment).Name),
                [], [new RhiColorTargetState(RhiTextureFormat.Rgba8Unorm)],
                Primitive: new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList), Label: id.ToString()));
        }
        finally
        {
            foreach (var group in layouts)
                group.Dispose();
        }
    }
}
