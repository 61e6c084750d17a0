namespace FentaTec.Rendering.Streamline;

/// <summary>
/// Runtime requirements reported by Streamline after native SDK initialization.
/// </summary>
/// <param name="Flags">Feature requirement and capability flags reported by Streamline.</param>
/// <param name="InstanceExtensions">Required Vulkan instance extension names.</param>
/// <param name="DeviceExtensions">Required Vulkan device extension names.</param>
/// <param name="Features12">Vulkan 1.2 feature structure names required by Streamline.</param>
/// <param name="Features13">Vulkan 1.3 feature structure names required by Streamline.</param>
/// <param name="ComputeQueues">Number of additional Vulkan compute queues required.</param>
/// <param name="GraphicsQueues">Number of additional Vulkan graphics queues required.</param>
/// <param name="OpticalFlowQueues">Number of Vulkan optical-flow queues required.</param>
/// <param name="DriverDetected">Detected display driver version.</param>
/// <param name="DriverRequired">Minimum display driver version required by Streamline.</param>
internal sealed record class StreamlineFeatureRequirements(
    SlFeatureRequirementFlags Flags,
    IReadOnlyList<string> InstanceExtensions,
    IReadOnlyList<string> DeviceExtensions,
    IReadOnlyList<string> Features12,
    IReadOnlyList<string> Features13,
    uint ComputeQueues,
    uint GraphicsQueues,
    uint OpticalFlowQueues,
    SlVersion DriverDetected,
    SlVersion DriverRequired)
{
    /// <summary>
    /// Reports what the flags contain and does not check the driver version; see DriverIsNewEnough.
    /// </summary>
    public bool SupportsVulkan
        => Flags.HasFlag(SlFeatureRequirementFlags.VulkanSupported);

    public bool DriverIsNewEnough
        => Compare(DriverDetected, DriverRequired) >= 0;

    /// <summary>
    /// Compares major, then minor, then build, numerically, so 10.2.0 is newer than 9.15.99, unlike
    /// a string comparison.
    /// </summary>
    private static int Compare(SlVersion left, SlVersion right)
    {
        var comparison = left.Major.CompareTo(right.Major);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Minor.CompareTo(right.Minor);
        return comparison != 0 ? comparison : left.Build.CompareTo(right.Build);
    }

    /// <summary>
    /// Strings are copied out when this runs, so the native arrays only have to stay valid during
    /// the call.
    /// </summary>
    public static unsafe StreamlineFeatureRequirements From(in SlFeatureRequirements native)
        => new(
            native.Flags,
            ReadStrings(native.VkInstanceExtensions, native.VkNumInstanceExtensions),
            ReadStrings(native.VkDeviceExtensions, native.VkNumDeviceExtensions),
            ReadStrings(native.VkFeatures12, native.VkNumFeatures12),
            ReadStrings(native.VkFeatures13, native.VkNumFeatures13),
            native.VkNumComputeQueuesRequired,
            native.VkNumGraphicsQueuesRequired,
            native.VkNumOpticalFlowQueuesRequired,
            native.DriverVersionDetected,
            native.DriverVersionRequired);

    private static unsafe string[] ReadStrings(nint array, uint count)
    {
        // A null array or a zero count both give an empty list rather than an error.
        if (array == 0 || count == 0)
        {
            return [];
        }

        // Reads the array as count UTF-8 C-string pointers; a count larger than the real array
        // would read past its end.
        var values = (byte**)array;
        var result = new List<string>((int)count);
        for (uint index = 0; index < count; index++)
        {
            var value = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)values[index]);
            // Null or empty entries are dropped, so the result can be shorter than count.
            if (!string.IsNullOrEmpty(value))
            {
                result.Add(value);
            }
        }

        return [.. result];
    }
}
