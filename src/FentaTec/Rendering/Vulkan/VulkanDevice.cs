/*
 * Creates a Vulkan logical device on a selected physical device, then fetches its graphics and
 * present queues and loads the swapchain wrapper, plus the synchronization2 and timeline-semaphore
 * wrappers when the capabilities allow them. The constructor runs in a fixed order: the device is
 * created first, because checkpoint loading, queue lookup, extension loading and the pipeline
 * cache all need its handle. After a device loss, ReportDeviceFault logs the memory budget and
 * checkpoints, then reads fault detail into fixed 256-entry stack buffers. Dispose runs once and
 * releases the cache and extension wrappers before destroying the device.
 */
using System.Collections;
using System.Reflection;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Vulkan.Capabilities;
using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Pipelines;
using FentaTec.Rendering.Vulkan.Queues;
using Debug = System.Diagnostics.Debug;
using Queue = Silk.NET.Vulkan.Queue;

namespace FentaTec.Rendering.Vulkan;

internal sealed unsafe partial class VulkanDevice : IDisposable
{
    // Manual checkpoint markers disclose command-buffer progress
    // at the first TDR and abort.
    public const string DiagnosticCheckpointsExtension =
        "VK_NV_device_diagnostic_checkpoints";

    private readonly Vk _vk;
    private readonly Instance _instance;
    private readonly IFentaTecLogger _logger;
    private readonly VulkanPipelineCache _pipelineCache;
    /// <summary>
    /// Read once in the constructor from the enabled extension list, and it decides whether
    /// ReportDeviceFault queries fault detail at all.
    /// </summary>
    private readonly bool _deviceFaultEnabled;
    /// <summary>
    /// Raw function pointers for the checkpoint entry points, where zero means checkpoints are
    /// unavailable; LoadDiagnosticCheckpoints either sets both or leaves both zero.
    /// </summary>
    private nint _cmdSetCheckpoint;
    private nint _getQueueCheckpointData;
    private bool _disposed;

    public IFentaTecLogger Logger => _logger;

    public Vk Vk => _vk;

    public VulkanDevice(
        VulkanInstance instance,
        PhysicalDeviceSelection selection,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(selection);
        _vk = instance.Vk;
        _instance = instance.Instance;
        _logger = logger;
        // This is an exact string match against the names enabled at selection, so a name missing
        // from that list leaves fault reporting off.
        _deviceFaultEnabled = selection.Capabilities.EnabledExtensions.Contains(
            "VK_EXT_device_fault");
        Selection = selection;
        Capabilities = selection.Capabilities;
        // Memory properties belong to the physical device, so they can be read before the logical
        // device exists.
        _vk.GetPhysicalDeviceMemoryProperties(selection.Device, out var memoryProperties);
        MemoryProperties = memoryProperties;
        SamplerAnisotropy = Capabilities.SamplerAnisotropy;
        SamplerMipLodBias = Capabilities.SamplerMipLodBias;
        // This must come before LoadDiagnosticCheckpoints, QueueAt and the extension lookups,
        // because each of them takes the Device handle.
        Device = CreateDevice(selection);
        LoadDiagnosticCheckpoints();
        var queues = selection.Queues;
        Graphics = QueueAt(queues.Graphics);
        // With a unified family, Present is the same handle as Graphics and needs no second
        // GetDeviceQueue call.
        Present = queues.GraphicsAndPresentUnified ? Graphics : QueueAt(queues.Present);
        // The device was created with an explicit extension list, so the
        // enabled-extension-aware lookup is the consistent, portable one.
        if (!_vk.TryGetDeviceExtension(instance.Instance, Device, out KhrSwapchain swapchain))
        {
            throw new GraphicsDeviceException(
                "VK_KHR_swapchain is not available on the created device.");
        }
        Swapchain = swapchain;
        // The optional wrappers stay null when the capability is off or the lookup fails, so
        // callers must null-check Synchronization2 and TimelineSemaphores.
        if (Capabilities.Synchronization2 &&
            _vk.TryGetDeviceExtension(instance.Instance, Device, out KhrSynchronization2 sync2))
        {
            Synchronization2 = sync2;
        }
        if (Capabilities.TimelineSemaphore &&
            _vk.TryGetDeviceExtension(instance.Instance, Device, out KhrTimelineSemaphore timeline))
        {
            TimelineSemaphores = timeline;
        }
        // The cache is created against the new device, and Dispose releases it before
        // DestroyDevice.
        _pipelineCache = new VulkanPipelineCache(_vk, Device, selection.Properties, logger);
        logger.Information(
            "Vulkan", $"Created logical device on '{selection.Name}'.");
        LogMemoryBudget("at start-up");
    }

    public PipelineCache PipelineCache => _pipelineCache.Handle;

    public PhysicalDeviceSelection Selection { get; }

    public VulkanDeviceCapabilities Capabilities { get; }

    public PhysicalDevice PhysicalDevice => Selection.Device;

    public Device Device { get; }

    public Queue Graphics { get; }

    /// <summary>
    /// The present queue; same as <see cref="Graphics"/> unless a
    /// present-only queue family was selected.
    /// </summary>
    public Queue Present { get; }

    public KhrSwapchain Swapchain { get; }

    /// <summary>VK_KHR_synchronization2, present when the device exposes it
    /// (always on a 1.3 device).</summary>
    public KhrSynchronization2? Synchronization2 { get; }

    /// <summary>VK_KHR_timeline_semaphore, present when the device exposes
    /// it (always on a 1.3 device).</summary>
    public KhrTimelineSemaphore? TimelineSemaphores { get; }

    public PhysicalDeviceMemoryProperties MemoryProperties { get; }

    public bool SamplerAnisotropy { get; }

    public bool SamplerMipLodBias { get; }

    void LoadDiagnosticCheckpoints()
    {
        if (!Capabilities.EnabledExtensions.Contains(DiagnosticCheckpointsExtension))
        {
            return;
        }
        // GetDeviceProcAddr yields a null pointer for an entry point the driver does not provide,
        // which shows up here as zero.
        _cmdSetCheckpoint = (nint)_vk.GetDeviceProcAddr(Device, "vkCmdSetCheckpointNV").Handle;
        _getQueueCheckpointData = (nint)_vk.GetDeviceProcAddr(
            Device, "vkGetQueueCheckpointDataNV").Handle;
        // If only one pointer resolved, both are cleared so that checkpoint use is all-or-nothing.
        if (_cmdSetCheckpoint == 0 || _getQueueCheckpointData == 0)
        {
            _cmdSetCheckpoint = 0;
            _getQueueCheckpointData = 0;
        }
    }

    /// <summary>
    /// Reports what is known after a device loss: the memory state, the
    /// checkpoints, then the VK_EXT_device_fault report (description,
    /// fault addresses and vendor codes) when that extension is enabled.
    /// </summary>
    public void ReportDeviceFault()
    {
        LogMemoryBudget("when the device was lost");
        ReportCheckpoints();
        // The memory budget and checkpoints are logged above even when the fault extension is off,
        // and only the extension-specific detail is skipped.
        if (!_deviceFaultEnabled)
        {
            _logger.Warning(
                "Vulkan", "Device lost; VK_EXT_device_fault is not enabled, so no fault detail is available.");
            return;
        }
        if (!_vk.TryGetDeviceExtension(_instance, Device, out ExtDeviceFault faultApi))
        {
            return;
        }
        // The counts go in as the buffer capacities (256 each), and the driver overwrites them
        // with the number of records it wrote.
        var addressInfos = stackalloc DeviceFaultAddressInfoEXT[256];
        var vendorInfos = stackalloc DeviceFaultVendorInfoEXT[256];
        var counts = new DeviceFaultCountsEXT
        {
            SType = StructureType.DeviceFaultCountsExt,
            AddressInfoCount = 256,
            VendorInfoCount = 256,
        };
        var info = new DeviceFaultInfoEXT
        {
            SType = StructureType.DeviceFaultInfoExt,
            PAddressInfos = addressInfos,
            PVendorInfos = vendorInfos,
        };
        var result = faultApi.GetDeviceFaultInfo(Device, &counts, &info);
        switch (result)
        {
            case Result.Success:
            // Incomplete still delivers valid records up to the capacity, so it is logged the same
            // way as Success.
            case Result.Incomplete:
                // Description is a fixed, null-terminated char array inside the struct, so it is
                // read in place as an sbyte pointer.
                var description = new string((sbyte*)info.Description);
                _logger.Error(
                    "Vulkan", $"DEVICE FAULT: '{description}' " +
                         $"({counts.AddressInfoCount} address(es), {counts.VendorInfoCount} vendor code(s)).");
                // The count is clamped to the buffer size so the loop cannot read past the stack
                // array; for example, a returned count of 3 logs indices 0 to 2.
                var addressShown = Math.Min(counts.AddressInfoCount, 256u);
                for (var i = 0; i < addressShown; i++)
                {
                    var address = addressInfos[i];
                    _logger.Error(
                        "Vulkan", $"  fault address[{i}]: type={address.AddressType} at " +
                             $"0x{address.ReportedAddress:X} (precision mask " +
                             $"0x{address.AddressPrecision:X}).");
                }
                var vendorShown = Math.Min(counts.VendorInfoCount, 256u);
                for (var i = 0; i < vendorShown; i++)
                {
                    var vendor = vendorInfos[i];
                    _logger.Error(
                        "Vulkan", $"  vendor fault[{i}]: code=0x{vendor.VendorFaultCode:X} " +
                             $"data=0x{vendor.VendorFaultData:X}.");
                }
                break;
            default:
                _logger.Warning(
                    "Vulkan", $"vkGetDeviceFaultInfoEXT returned {result}.");
                break;
        }
    }

    /// <summary>
    /// Blocks until every queue on the device has finished its submitted work.
    /// </summary>
    public void WaitIdle() => _vk.DeviceWaitIdle(Device);

    public void Dispose()
    {
        // The flag makes a repeated Dispose a no-op, so the device is never destroyed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The cache and wrappers go first because the cache handle belongs to the device destroyed
        // last.
        _pipelineCache.Dispose();
        TimelineSemaphores?.Dispose();
        Synchronization2?.Dispose();
        Swapchain.Dispose();
        _vk.DestroyDevice(Device, null);
    }

    Queue QueueAt(VulkanQueueSlot slot)
    {
        // Family and Index must name a queue that was requested in CreateDevice, since
        // GetDeviceQueue only returns queues created with the device.
        _vk.GetDeviceQueue(Device, slot.Family, slot.Index, out var queue);
        return queue;
    }

    Device CreateDevice(PhysicalDeviceSelection selection)
    {
        // The queue counts are pairs of family index and queue count, with one
        // DeviceQueueCreateInfo built per pair.
        var queueCounts = selection.Queues.QueueCounts;
        // Every family points at this one stack array, so all queues get priority 1.0; it
        // must outlive vkCreateDevice, which it does within this method.
        var maxCount = 1;
        foreach (var (_, familyCount) in queueCounts)
        {
            maxCount = Math.Max(maxCount, (int)familyCount);
        }
        var priorities = stackalloc float[maxCount];
        new Span<float>(priorities, maxCount).Fill(1.0f);
        var queueInfos = new DeviceQueueCreateInfo[queueCounts.Count];
        var queueInfoCount = 0;
        foreach (var (family, count) in queueCounts)
        {
            queueInfos[queueInfoCount++] = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = family,
                QueueCount = count,
                PQueuePriorities = priorities,
            };
        }

        // The chain holds the feature structs that PNext points to, and `using` keeps them alive
        // until vkCreateDevice has returned.
        using var chain = new VulkanStructChain();
        var features = VulkanCapabilityProbe.BuildEnabledFeatures(
            selection.Capabilities, chain, selection.ApiVersion);

        LogDeviceCreation(selection, chain, features);
        // Builds an unmanaged array of UTF-8 name pointers, which the finally block frees even if
        // device creation throws.
        var extensions = SilkMarshal.StringArrayToPtr(selection.DeviceExtensions);
        try
        {
            // Pinning keeps the managed array fixed while createInfo holds a raw pointer to it.
            fixed (DeviceQueueCreateInfo* queueInfosPtr = queueInfos)
            {
                var createInfo = new DeviceCreateInfo
                {
                    SType = StructureType.DeviceCreateInfo,
                    PNext = chain.Head,
                    QueueCreateInfoCount = (uint)queueInfos.Length,
                    PQueueCreateInfos = queueInfosPtr,
                    PEnabledFeatures = &features,
                    EnabledExtensionCount = (uint)selection.DeviceExtensions.Count,
                    PpEnabledExtensionNames = (byte**)extensions,
                };
                VkCheck.Ok(
                    _vk.CreateDevice(selection.Device, &createInfo, null, out var device),
                    "vkCreateDevice");
                return device;
            }
        }
        finally
        {
            SilkMarshal.Free(extensions);
        }
    }

    /// <summary>
    /// Lists the names of the public instance fields of type Bool32 that are set, or "none" if no
    /// field is set; for a struct with A=true and B=false the result is "A". The value is boxed
    /// once because FieldInfo.GetValue takes an object.
    /// </summary>
    static string RequestedFlags<T>(in T value) where T : unmanaged
    {
        object boxed = value;
        var enabled = new List<string>();
        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.FieldType == typeof(Bool32) && (Bool32)field.GetValue(boxed)!)
            {
                enabled.Add(field.Name);
            }
        }
        return enabled.Count == 0 ? "none" : string.Join(", ", enabled);
    }
}
