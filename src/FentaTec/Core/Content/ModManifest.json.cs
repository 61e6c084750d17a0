namespace FentaTec.Core.Content
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FentaTec.Core.Content.ModManifest))]
    internal sealed partial class ModManifestJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
