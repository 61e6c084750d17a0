using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using FentaTec.Shaders;
using FentaTec.Shaders.Glsl;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// The embedded shader library as the backends read it: the manifest, and for each module's
/// variants the reflection, the SPIR-V module and the OpenGL source of every stage.
/// </summary>
public class ShaderLibraryTests
{
    public static TheoryData<ShaderModuleId> Modules()
    {
        var modules = new TheoryData<ShaderModuleId>();
        foreach (var id in Enum.GetValues<ShaderModuleId>())
            if (id != ShaderModuleId.External)
                modules.Add(id);
        return modules;
    }

    [Theory]
    [MemberData(nameof(Modules))]
    public void Every_module_is_in_the_library_for_Vulkan_and_OpenGL(ShaderModuleId id)
    {
        var entry = ShaderCatalog.Manifest.Module(id);
        foreach (var variantEntry in entry.Variants)
        {
            var variant = new ShaderVariant(variantEntry.Name);
            // Every variant is built for Vulkan; all but the ray-query ones for OpenGL too.
            Assert.True(ShaderCatalog.Compiles(id, variant, ShaderTarget.Spirv));

            var reflection = ShaderCatalog.GetReflection(id, variant);
            Assert.Equal(id, reflection.Module);
            Assert.Equal(variantEntry.Name, reflection.Variant);
            Assert.NotEmpty(reflection.EntryPoints);

            // A SPIR-V module starts with its magic number, and holds every stage's entry point.
            var spirv = ShaderCatalog.GetSpirv(id, variant).Span;
            Assert.Equal(0x07230203u, BitConverter.ToUInt32(spirv[..4]));
            if (!variantEntry.Compiles(ShaderTarget.OpenGlGlsl450))
                continue;
            foreach (var entryPoint in reflection.EntryPoints)
            {
                Assert.StartsWith("#version 450", GlslCatalog.Get(id, variant, entryPoint.Stage));
            }
        }
    }

    [Fact]
    public void Every_push_block_sits_where_one_pipeline_layout_serves_them_all()
    {
        // The devices bind push data at one place for every module; a module that put its block
        // elsewhere would make this throw.
        var vulkan = RhiPushBlocks.For(ShaderTarget.Spirv);
        var openGl = RhiPushBlocks.For(ShaderTarget.OpenGlGlsl450);
        Assert.Equal((3, 0), (openGl.Group, openGl.Binding));
        Assert.Equal(vulkan.LargestBlock, openGl.LargestBlock);
    }

    [Fact]
    public void OpenGL_binds_a_texture_read_without_a_sampler_at_the_unit_of_its_binding()
    {
        var reflection = ShaderCatalog.GetReflection(ShaderModuleId.Compose);
        var display = Assert.Single(reflection.Bindings, b => b.Name == "uDisplay");
        Assert.Equal(ShaderBindingKind.SampledTexture, display.Kind);
        var unit = Assert.Single(reflection.GlslSamplers!, s => s.Texture == "uDisplay");
        Assert.Null(unit.Sampler);
        Assert.Equal(display.Binding, unit.Unit);
        Assert.Contains("SPIRV_CROSS_CONSTANT_ID_65", GlslCatalog.Get(ShaderModuleId.Compose, ShaderVariant.Default, ShaderStage.Fragment));
    }

    [Fact]
    public void The_fog_integration_binds_the_scattering_volume_it_only_reads_as_read_only()
    {
        var scattering = Assert.Single(ShaderCatalog.GetReflection(ShaderModuleId.FogIntegrate).Bindings, b => b.Name == "uScattering");
        Assert.Equal(RhiStorageAccess.ReadOnly, ShaderBindingLayout.EntryFor(scattering, RhiShaderStages.Compute).StorageAccess);
    }
}
