using System.Text.Json.Serialization;

namespace FentaTec.Core.Content
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FentaTec.Core.Content.ContentProfile))]
    public sealed partial class ContentProfileJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
