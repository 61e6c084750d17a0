/*
 * Pins down how ShaderCatalog names embedded resources and how a deserialised manifest answers
 * variant and target questions. Names join the Generated namespace, module id, variant and form
 * suffix, and null, empty and None variants all map to default. Reading a resource that is not
 * embedded throws InvalidOperationException naming it. The manifest test feeds inline JSON through
 * the source-generated ShaderJsonContext and checks target filtering, variant lookup and the
 * External entry for an unknown module id.
 */
using System.Text.Json;
using FentaTec.Shaders;
using FentaTec.Shaders.Dxil;
using FentaTec.Shaders.Glsl;

namespace FentaTec.Tests.Shaders;

public class ShaderCatalogTests
{
    /// <summary>
    /// Covers a named variant and every spelling of the default one.
    /// </summary>
    [Theory]
    [InlineData("rayquery", "FentaTec.Shaders.Generated.SurfaceCacheScreen.rayquery.spv")]
    [InlineData("default", "FentaTec.Shaders.Generated.SurfaceCacheScreen.default.spv")]
    [InlineData("", "FentaTec.Shaders.Generated.SurfaceCacheScreen.default.spv")]
    [InlineData(null, "FentaTec.Shaders.Generated.SurfaceCacheScreen.default.spv")]
    public void ResourceNameCarriesModuleVariantAndForm(string? variant, string expected)
    {
        // A null name is the zero value a descriptor gets when it leaves the variant out.
        Assert.Equal(expected, ShaderCatalog.ResourceName(ShaderModuleId.SurfaceCacheScreen, new ShaderVariant(variant!), "spv"));
    }

    [Fact]
    public void NoneAndDefaultVariantsNameTheSameResource()
    {
        Assert.Equal(
            ShaderCatalog.ResourceName(ShaderModuleId.Card, ShaderVariant.Default, "reflection.json"),
            ShaderCatalog.ResourceName(ShaderModuleId.Card, ShaderVariant.None, "reflection.json"));
    }

    /// <summary>
    /// Each action reads a resource the assembly lacks, through the SPIR-V, WGSL, GLSL and DXIL
    /// catalogs. The GLSL and DXIL names put the stage between variant and form, as in
    /// Fullscreen.default.compute.glsl.
    /// </summary>
    public static TheoryData<Action, string> MissingResources => new()
    {
        { () => ShaderCatalog.GetSpirv(ShaderModuleId.Water, new ShaderVariant("pixel")), "The shader resource FentaTec.Shaders.Generated.Water.pixel.spv is not in the assembly" },
        { () => ShaderCatalog.GetWgsl(ShaderModuleId.SkyView, new ShaderVariant("traced")), "The shader resource FentaTec.Shaders.Generated.SkyView.traced.wgsl is not in the assembly" },
        { () => GlslCatalog.Get(ShaderModuleId.Fullscreen, ShaderVariant.None, ShaderStage.Compute), "The GLSL resource FentaTec.Shaders.Generated.Fullscreen.default.compute.glsl is not embedded" },
        { () => DxilCatalog.Get(ShaderModuleId.GBuffer, ShaderVariant.Default, ShaderStage.Vertex), "The DXIL resource FentaTec.Shaders.Generated.GBuffer.default.vertex.dxil is not embedded" },
    };

    [Theory]
    [MemberData(nameof(MissingResources))]
    public void MissingResourceIsReportedByName(Action read, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(read);
        // StartsWith rather than Equal, so the message may carry more text after the resource
        // name.
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void ManifestVariantsCompileForTheirTargets()
    {
        const string json = """
            {
              "slangVersion": "13.2-e97f2cb36d",
              "modules": [
                { "id": "UpscaleReject", "source": "upscale/reject.slang",
                  "variants": [ { "name": "default" }, { "name": "lds", "targets": [ "Spirv", "Dxil" ] } ] },
                { "id": "NoSuchModule", "source": "mods/blur.slang", "variants": [] }
              ]
            }
            """;
        // An id string with no matching module still deserialises, as the NoSuchModule entry shows
        // below.
        var manifest = JsonSerializer.Deserialize(json, ShaderJsonContext.Default.ShaderManifest)!;

        var reject = manifest.Module(ShaderModuleId.UpscaleReject);
        // The lds variant lists Spirv and Dxil, so those targets compile and WGSL and GLSL 4.50
        // are refused.
        var lds = reject.Variant(new ShaderVariant("lds"))!;
        Assert.True(lds.Compiles(ShaderTarget.Dxil));
        Assert.False(lds.Compiles(ShaderTarget.Wgsl));
        Assert.False(lds.Compiles(ShaderTarget.OpenGlGlsl450));

        // A variant listing no targets is built for every form, under the names the devices use too.
        var all = reject.Variant(default)!;
        // Variant(default) finds the entry named default, which lists no targets.
        Assert.All([ShaderTarget.Spirv, ShaderTarget.WebGPU, ShaderTarget.Dxil, ShaderTarget.OpenGlGlsl450], t => Assert.True(all.Compiles(t)));
        // An unlisted variant name yields null rather than throwing.
        Assert.Null(reject.Variant(new ShaderVariant("pixel")));

        // A name this build has no module for is an external entry, with the default variant only.
        var unknown = Assert.Single(manifest.Modules, m => m.Id == ShaderModuleId.External);
        // The external entry holds a single default variant even though its JSON listed none.
        Assert.Equal("default", Assert.Single(unknown.Variants).Name);
    }
}
