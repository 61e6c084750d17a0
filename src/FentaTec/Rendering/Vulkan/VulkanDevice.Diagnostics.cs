using System.Globalization;
using System.Text;
using Silk.NET.Vulkan;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Vulkan.Capabilities;
using FentaTec.Rendering.Vulkan.Interop;

namespace FentaTec.Rendering.Vulkan;

internal sealed unsafe partial class VulkanDevice
{
    /// <summary>The registry value of <c>VK_STRUCTURE_TYPE_CHECKPOINT_DATA_NV</c>.</summary>
    private const int CheckpointDataStructureType = 1000206000;

    /// <summary>
    /// Records <paramref name="marker"/> into <paramref name="commandBuffer"/>, so a device loss
    /// can name the last work the GPU reached. Does nothing without diagnostic checkpoints.
    /// </summary>
    public void Checkpoint(CommandBuffer commandBuffer, nint marker)
    {
        if (_cmdSetCheckpoint == 0)
        {
            return;
        }

        ((delegate* unmanaged<CommandBuffer, void*, void>)_cmdSetCheckpoint)(commandBuffer, (void*)marker);
    }

    /// <summary>
    /// The device's memory heaps, one line each: with VK_EXT_memory_budget, what this process
    /// uses of each heap's budget; without it, each heap's size.
    /// </summary>
    public string DescribeMemoryBudget()
    {
        var budgetEnabled = Capabilities.EnabledExtensions.Contains(VulkanExtensionNames.MemoryBudget);
        var budget = new PhysicalDeviceMemoryBudgetPropertiesEXT
        {
            SType = StructureType.PhysicalDeviceMemoryBudgetPropertiesExt,
        };
        var properties = new PhysicalDeviceMemoryProperties2
        {
            SType = StructureType.PhysicalDeviceMemoryProperties2,
            PNext = budgetEnabled ? &budget : null,
        };
        _vk.GetPhysicalDeviceMemoryProperties2(PhysicalDevice, &properties);

        var memory = properties.MemoryProperties;
        var text = new StringBuilder();
        for (var i = 0; i < memory.MemoryHeapCount; i++)
        {
            var heap = memory.MemoryHeaps[i];
            var kind = heap.Flags.HasFlag(MemoryHeapFlags.DeviceLocalBit) ? "device-local" : "host";
            if (text.Length > 0)
            {
                text.Append('\n');
            }

            text.Append(budgetEnabled
                ? string.Create(CultureInfo.InvariantCulture,
                    $"  heap {i} ({kind}): {Mib(budget.HeapUsage[i])} used of a {Mib(budget.HeapBudget[i])} budget, {Mib(heap.Size)} in all")
                : string.Create(CultureInfo.InvariantCulture,
                    $"  heap {i} ({kind}): {Mib(heap.Size)}, no budget reported"));
        }

        return text.ToString();
    }

    /// <summary>Logs the heaps and their budget, <paramref name="when"/> naming the moment.</summary>
    void LogMemoryBudget(string when)
    {
        _logger.Information("Vulkan", $"Device memory {when}:\n{DescribeMemoryBudget()}");
    }

    /// <summary>
    /// Logs the last checkpoints the graphics queue reached before a device loss, oldest first.
    /// </summary>
    void ReportCheckpoints()
    {
        if (_getQueueCheckpointData == 0)
        {
            return;
        }

        var getData = (delegate* unmanaged<Queue, uint*, VkCheckpointDataNV*, void>)_getQueueCheckpointData;
        uint count = 0;
        getData(Graphics, &count, null);
        if (count == 0)
        {
            _logger.Warning("Vulkan", "No checkpoints were reached on the graphics queue before the device was lost.");
            return;
        }

        var checkpoints = new VkCheckpointDataNV[count];
        for (var i = 0; i < checkpoints.Length; i++)
        {
            checkpoints[i].SType = (StructureType)CheckpointDataStructureType;
        }

        fixed (VkCheckpointDataNV* data = checkpoints)
        {
            getData(Graphics, &count, data);
        }

        for (var i = 0; i < count; i++)
        {
            var checkpoint = checkpoints[i];
            _logger.Error("Vulkan", $"  checkpoint[{i}]: {VulkanCheckpointMarkers.Describe((nint)checkpoint.PCheckpointMarker)} " +
                $"reached stage {checkpoint.Stage}.");
        }
    }

    /// <summary>
    /// Logs what the device is being created with: its extensions, the core features asked for,
    /// and the extension feature structures chained behind them.
    /// </summary>
    void LogDeviceCreation(PhysicalDeviceSelection selection, VulkanStructChain chain, in PhysicalDeviceFeatures features)
    {
        if (!_logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        // Every node starts with its sType, and its pNext follows at pointer size.
        var chained = new List<string>();
        for (var node = chain.Head; node is not null; node = *(void**)((byte*)node + sizeof(void*)))
        {
            chained.Add((*(StructureType*)node).ToString());
        }

        _logger.Debug("Vulkan", $"Creating the device on '{selection.Name}' with extensions: " +
            $"{string.Join(", ", selection.DeviceExtensions)}. Core features: {RequestedFlags(in features)}. " +
            $"Feature structures: {(chained.Count == 0 ? "none" : string.Join(", ", chained))}.");
    }

    static string Mib(ulong bytes) => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.0} MiB");
}
