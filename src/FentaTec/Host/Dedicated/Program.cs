using System.Text.Json.Serialization;

namespace FentaTec.Host.Dedicated;

/// <summary>Source-generated JSON context for the dedicated server's heartbeat, shutdown and ban payloads.</summary>
[JsonSerializable(typeof(ShutdownBody))]
[JsonSerializable(typeof(HeartbeatBody))]
[JsonSerializable(typeof(Ban[]))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class DedicatedJsonContext : JsonSerializerContext
{
}
