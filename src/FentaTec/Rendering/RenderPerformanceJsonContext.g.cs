namespace FentaTec.Rendering
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FentaTec.Rendering.RenderPerformanceSnapshot))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
    public sealed partial class RenderPerformanceJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
