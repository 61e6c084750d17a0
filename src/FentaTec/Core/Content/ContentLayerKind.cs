/*
 * Content layer kinds, named "pack", "local" and "directory" when written to JSON as strings.
 */
using System.Text.Json.Serialization;

namespace FentaTec.Core.Content;

public enum ContentLayerKind
{
    [JsonStringEnumMemberName("pack")]
    Pack,

    [JsonStringEnumMemberName("local")]
    Local,

    [JsonStringEnumMemberName("directory")]
    Directory,
}
