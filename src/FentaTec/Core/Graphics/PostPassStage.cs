using System.Text.Json.Serialization;

namespace FentaTec.Core.Graphics;

/// <summary>
/// Where a post-processing pass sits in the renderer's frame.
/// </summary>
public enum PostPassStage
{
    /// <summary>
    /// JSON names are lower-case.
    /// </summary>
    [JsonStringEnumMemberName("scene")]
    Scene,

    [JsonStringEnumMemberName("display")]
    Display,
}
