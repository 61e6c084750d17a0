/*
 * Reads a shader module written to disk as a reflection JSON plus per-stage GLSL files, registers
 * it with ShaderCatalog and checks how the catalogs serve it. It also checks that reading fails
 * when the reflection file is absent. Each test works in its own temporary directory and deletes
 * it in a finally block, even when an assertion fails.
 */
using FentaTec.Shaders;
using FentaTec.Shaders.Glsl;

namespace FentaTec.Tests.Shaders;

public class ExternalShaderModuleTests
{
    [Fact]
    public void ModuleReadFromDirectoryServesItsFormsThroughTheCatalogs()
    {
        var directory = Directory.CreateTempSubdirectory("fentatec-shaders-");
        try
        {
            // Read(directory, "Blur") finds its files under the prefix Blur.default, with the
            // reflection and per-stage suffixes appended.
            var basePath = Path.Combine(directory.FullName, "Blur.default");
            File.WriteAllText(basePath + ".reflection.json", """
                {
                  "module": "External", "variant": "default",
                  "entryPoints": [ { "name": "main", "stage": "Fragment", "workgroupSize": [] } ],
                  "bindings": [
                    { "name": "source", "group": 0, "binding": 32, "kind": "Texture" },
                    { "name": "target", "group": 0, "binding": 0, "kind": "StorageTexture", "storageFormat": "Rgba16Float" }
                  ],
                  "pushBlock": { "name": "push", "size": 16, "group": 3, "binding": 0 },
                  "specializationConstants": []
                }
                """);
            // Only a fragment stage is written, so the vertex lookup below throws.
            File.WriteAllText(basePath + ".fragment.glsl", "#version 450\nvoid main() {}\n");

            var module = ExternalShaderModule.Read(directory.FullName, "Blur");
            // Registering hands back an id at or above FirstExternalId.
            var id = ShaderCatalog.Register(module);

            Assert.True((int)id >= ShaderCatalog.FirstExternalId);
            // The module serves GLSL 4.50 only. None resolves to its default variant, while SPIR-V
            // and an unlisted variant name such as traced do not compile.
            Assert.True(ShaderCatalog.Compiles(id, ShaderVariant.None, ShaderTarget.OpenGlGlsl450));
            Assert.False(ShaderCatalog.Compiles(id, ShaderVariant.Default, ShaderTarget.Spirv));
            Assert.False(ShaderCatalog.Compiles(id, new ShaderVariant("traced"), ShaderTarget.Glsl));
            Assert.StartsWith("#version 450", GlslCatalog.Get(id, ShaderVariant.Default, ShaderStage.Fragment));
            Assert.Equal("The shader module Blur has no Vertex GLSL.",
                Assert.Throws<InvalidOperationException>(() => GlslCatalog.Get(id, ShaderVariant.Default, ShaderStage.Vertex)).Message);
            Assert.Equal("The shader module Blur was not compiled for Vulkan.",
                Assert.Throws<InvalidOperationException>(() => ShaderCatalog.GetSpirv(id)).Message);

            // The compute and the graphics paths name the same binding kinds differently.
            var reflection = ShaderCatalog.GetReflection(id);
            // The JSON's Texture and StorageTexture kinds come back as SampledTexture and Image,
            // in the order the bindings are listed.
            Assert.Equal(ShaderBindingKind.SampledTexture, reflection.Bindings[0].Kind);
            Assert.Equal(ShaderBindingKind.Image, reflection.Bindings[1].Kind);
            Assert.Equal("main", reflection.EntryPointFor(ShaderStage.Fragment).Name);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public void ModuleWithoutReflectionIsRefused()
    {
        var directory = Directory.CreateTempSubdirectory("fentatec-shaders-");
        try
        {
            // An empty directory holds no Blur.default.reflection.json, so Read throws and names
            // the path it looked at.
            var error = Assert.Throws<InvalidOperationException>(() => ExternalShaderModule.Read(directory.FullName, "Blur"));
            Assert.StartsWith("The shader module Blur has no reflection at ", error.Message);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
