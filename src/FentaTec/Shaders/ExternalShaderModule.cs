using System.Text;
using System.Text.Json;

namespace FentaTec.Shaders;

/// <summary>
/// A compute shader compiled outside the embedded catalog and loaded from a resource directory, together with its reflected binding interface.
/// </summary>
/// <param name="Name">The name of the shader.</param>
/// <param name="Reflection">The reflected binding interface of the shader.</param>
/// <param name="Spirv">The SPIR–V code of the compute shader, null if it was not compiled for Vulkan.</param>
/// <param name="Wgsl">The WGSL source of the compute shader, null if it was not compiled for WebGPU.</param>
/// <param name="Dxil">The DXIL bytecode of the compute shader, keyed by stage; empty if it was not compiled for Direct3D 12.</param>
/// <param name="Glsl">The GLSL source of the compute shader, keyed by stage; null or empty if it was not compiled for OpenGL/OpenGL ES.</param>
public sealed record class ExternalShaderModule(
    string Name,
    ShaderReflection Reflection,
    byte[]? Spirv,
    string? Wgsl,
    IReadOnlyDictionary<ShaderStage, byte[]>? Dxil,
    IReadOnlyDictionary<ShaderStage, string>? Glsl = null)
{
    /// <summary>
    /// Reads a previously compiled compute shader from a resource directory and determines its binding interface.
    /// </summary>
    public static ExternalShaderModule Read(string directory, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(name);

        // Every file shares the "<name>.default" prefix. An external module has only the default
        // variant, and ShaderCatalog.Compiles requires that variant for external ids.
        var basePath = Path.Combine(directory, name + ".default");
        var reflectionPath = basePath + ".reflection.json";

        // Only the reflection is required. A missing target file just leaves that form null or
        // empty.
        if (!File.Exists(reflectionPath))
        {
            throw new InvalidOperationException($"The shader module {name} has no reflection at {reflectionPath}.");
        }

        ShaderReflection reflection;
        try
        {
            // A JSON literal null deserializes to null. It is reported as an empty reflection
            // instead of being stored.
            reflection = JsonSerializer.Deserialize(File.ReadAllBytes(reflectionPath), ShaderJsonContext.Default.ShaderReflection)
                ?? throw new InvalidOperationException($"The reflection of the shader module {name} is empty.");
        }
        catch (JsonException exception)
        {
            // Malformed JSON is rethrown as the same exception type as a missing reflection, with
            // the JsonException kept as the inner exception.
            throw new InvalidOperationException($"The reflection of the shader module {name} cannot be read: " + exception.Message, exception);
        }

        // Both dictionaries are always passed, possibly empty, so Compiles decides DXIL and GLSL
        // by count rather than by null.
        var dxil = new Dictionary<ShaderStage, byte[]>();
        var glsl = new Dictionary<ShaderStage, string>();
        // StageName throws for any stage other than vertex, fragment and compute, so a new enum
        // member needs a StageName case too.
        foreach (var stage in Enum.GetValues<ShaderStage>())
        {
            var dxilPath = basePath + "." + ShaderCatalog.StageName(stage) + ".dxil";
            if (File.Exists(dxilPath))
            {
                dxil[stage] = File.ReadAllBytes(dxilPath);
            }

            var glslPath = basePath + "." + ShaderCatalog.StageName(stage) + ".glsl";
            if (File.Exists(glslPath))
            {
                glsl[stage] = Encoding.UTF8.GetString(File.ReadAllBytes(glslPath));
            }
        }

        // SPIR-V and WGSL are single files without a stage suffix. Each is null when its file is
        // absent.
        return new ExternalShaderModule(
            name,
            reflection,
            File.Exists(basePath + ".spv") ? File.ReadAllBytes(basePath + ".spv") : null,
            File.Exists(basePath + ".wgsl") ? Encoding.UTF8.GetString(File.ReadAllBytes(basePath + ".wgsl")) : null,
            dxil,
            glsl);
    }

    /// <summary>
    /// A value indicating whether the module has been compiled for the given target form.
    /// </summary>
    public bool Compiles(ShaderTarget target) => target switch
    {
        ShaderTarget.Spirv => Spirv != null,
        ShaderTarget.Wgsl => Wgsl != null,
        ShaderTarget.Dxil => Dxil?.Count > 0,
        ShaderTarget.Glsl => Glsl?.Count > 0,
        _ => false,
    };
}
