namespace FentaTec.Shaders;

/// <summary>
/// The System.Text.Json metadata for <c>ShaderModules.json</c> and the reflection files: camel-case
/// names, enums as their names. The source generator writes the rest of this class at build time.
/// </summary>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShaderReflection))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShaderManifest))]
public sealed partial class ShaderJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext;
