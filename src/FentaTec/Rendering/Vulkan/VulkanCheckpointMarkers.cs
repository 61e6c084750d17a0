using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Vulkan;

/// <summary>
/// Stable <c> pMarker </c> identities for checkpoint data on the queue submissions this renderer creates.
/// </summary>
internal static class VulkanCheckpointMarkers
{
    /// <summary>Marker on one-off command buffers such as uploads, captures and acceleration-structure builds.</summary>
    public const nint OneOffBatch = 1;

    /// <summary>
    /// Label markers start at 1001 so they never collide with OneOffBatch. The first label gets
    /// 1001 and the third gets 1003.
    /// </summary>
    private const int LabelBase = 1001;

    private static readonly Dictionary<string, int> LabelIndices = new(StringComparer.Ordinal);
    private static readonly List<string> Labels = [];
    private static readonly Lock LabelsLock = new();

    /// <summary>Returns a distinct marker for a frame graph pass or resource label, allocated once per process.</summary>
    public static nint Label(string label)
    {
        // Null and empty labels share a single marker.
        string safe = string.IsNullOrEmpty(label) ? "(unlabelled)" : label;

        using Lock.Scope _ = LabelsLock.EnterScope();

        // A repeated label returns its existing marker. Entries are never removed, so a marker
        // stays describable for the life of the process.
        if (!LabelIndices.TryGetValue(safe, out int index))
        {
            index = Labels.Count;
            Labels.Add(safe);
            LabelIndices[safe] = index;
        }

        return LabelBase + index;
    }

    /// <summary>Maps a checkpoint marker back to a readable label for diagnostics.</summary>
    public static string Describe(nint marker)
    {
        int value = (int)marker;

        if (value == (int)OneOffBatch)
        {
            return "one-off batch (upload, capture or build)";
        }

        if (value >= LabelBase)
        {
            using Lock.Scope _ = LabelsLock.EnterScope();

            int index = value - LabelBase;

            return index < Labels.Count ? $"pass '{Labels[index]}'" : $"unknown pass marker {value}";
        }

        // Values from 2 to 1000 and negative values land here.
        return $"unknown marker {value}";
    }
}
