/*
 * Turns WebGPU's callback-style adapter and device requests into blocking calls, and summarises an
 * adapter for the RHI. Request and RequestDevice each create an Answer and pass it to the native
 * request through a GCHandle in userdata1. Pump then calls wgpuInstanceProcessEvents until
 * OnAdapter or OnDevice fills the Answer in, or until RequestTimeout runs out. Describe gathers
 * the name, backend, features and limits into a WebGpuAdapterReport, using WebGpuCapabilities for
 * the translation. FeaturesToRequest narrows a fixed wish list down to what the adapter has, as an
 * array in the form RequestDevice takes.
 */
using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>The physical RHI view of a WebGPU adapter.</summary>
public readonly record struct WebGpuAdapterReport(
    string Name,
    WGPUBackendType Backend,
    RhiFeatures Features,
    RhiLimits Limits,
    bool ExtendedStorageFormats);

/// <summary>
/// Keeps WebGPU's callback-based adapter and device requests out of the RHI: a request is completed by
/// pumping the instance until its callback has answered, with a time limit.
/// </summary>
public static class WebGpuAdapter
{
    /// <summary>
    /// Pump adds this to Environment.TickCount64 as milliseconds, so 30 seconds gives a deadline
    /// 30000 ms after the pump starts.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Asks the instance for an adapter, the battery-saving one when <paramref name="lowPower"/>
    /// is set, able to present into <paramref name="surface"/> when one is given.
    /// </summary>
    public static unsafe WGPUAdapter Request(WGPUInstance instance, WGPUSurface surface, bool lowPower)
    {
        var answer = new Answer();
        // The handle keeps the Answer reachable while native code holds only its pointer-sized
        // token, and the callback turns that token back into the object through Unbox.
        var handle = GCHandle.Alloc(answer);
        try
        {
            var options = new WGPURequestAdapterOptions
            {
                powerPreference = lowPower ? WGPUPowerPreference.LowPower : WGPUPowerPreference.HighPerformance,
                compatibleSurface = surface,
            };
            var callback = new WGPURequestAdapterCallbackInfo
            {
                mode = WGPUCallbackMode.AllowProcessEvents,
                callback = &OnAdapter,
                userdata1 = (void*)GCHandle.ToIntPtr(handle),
            };
            // The request may answer inside this call or only during a later ProcessEvents, and
            // Pump covers both cases.
            Native.WebGpu.wgpuInstanceRequestAdapter(instance, &options, callback);
            Pump(instance, answer, "adapter");
        }
        finally
        {
            // An answer that never came may still arrive later, and its callback would then look
            // the handle up, so only an answered request lets go of it.
            if (answer.Completed)
            {
                handle.Free();
            }
        }

        // A success status with a zero handle is also refused. When Message is empty, TrimEnd
        // drops the trailing space, so the text ends at the closing parenthesis.
        if (answer.Status != (int)WGPURequestAdapterStatus.Success || answer.Handle == 0)
        {
            throw new InvalidOperationException(
                $"No WebGPU adapter is available ({(WGPURequestAdapterStatus)answer.Status}). {answer.Message}".TrimEnd());
        }

        return new WGPUAdapter(answer.Handle);
    }

    /// <summary>
    /// Asks the adapter for a device with <paramref name="features"/>, under the default limits.
    /// </summary>
    public static unsafe WGPUDevice RequestDevice(WGPUInstance instance, WGPUAdapter adapter,
        WGPUFeatureName[] features, string label)
    {
        ArgumentNullException.ThrowIfNull(features);
        // The label view is disposed when the method returns, which is after Pump, so it outlives
        // the whole request.
        using var labelView = new WebGpuString(label);
        var answer = new Answer();
        var handle = GCHandle.Alloc(answer);
        try
        {
            // The array is pinned only for the native call. For an empty array, fixed yields a
            // null pointer, which matches the count of zero.
            fixed (WGPUFeatureName* pFeatures = features)
            {
                var descriptor = new WGPUDeviceDescriptor
                {
                    label = labelView.View,
                    requiredFeatureCount = (nuint)features.Length,
                    requiredFeatures = pFeatures,
                };
                var callback = new WGPURequestDeviceCallbackInfo
                {
                    mode = WGPUCallbackMode.AllowProcessEvents,
                    callback = &OnDevice,
                    userdata1 = (void*)GCHandle.ToIntPtr(handle),
                };
                Native.WebGpu.wgpuAdapterRequestDevice(adapter, &descriptor, callback);
            }

            // Pumping happens outside the fixed block, so the feature array is no longer pinned
            // while the instance processes events.
            Pump(instance, answer, "device");
        }
        finally
        {
            if (answer.Completed)
            {
                handle.Free();
            }
        }

        if (answer.Status != (int)WGPURequestDeviceStatus.Success || answer.Handle == 0)
        {
            throw new InvalidOperationException(
                $"The WebGPU adapter gave no device ({(WGPURequestDeviceStatus)answer.Status}). {answer.Message}".TrimEnd());
        }

        return new WGPUDevice(answer.Handle);
    }

    public static unsafe WebGpuAdapterReport Describe(WGPUAdapter adapter)
    {
        var info = new WGPUAdapterInfo();
        // "WebGPU" remains the name whenever the info query fails or yields an empty name.
        var name = "WebGPU";
        var backend = WGPUBackendType.Undefined;
        if (Native.WebGpu.wgpuAdapterGetInfo(adapter, &info) == WGPUStatus.Success)
        {
            var device = WebGpuString.Read(info.device);
            var vendor = WebGpuString.Read(info.vendor);
            backend = info.backendType;
            // The vendor is prefixed unless the device string already begins with it. For example,
            // vendor "X" with device "X 500" gives "X 500", and vendor "X" with device "500" gives
            // "X 500".
            name = string.IsNullOrEmpty(vendor) || device.StartsWith(vendor, StringComparison.OrdinalIgnoreCase)
                ? device
                : $"{vendor} {device}".Trim();
            name = string.IsNullOrEmpty(name) ? "WebGPU" : name;
            // This runs only on the success path, since only then does info hold members to
            // release.
            Native.WebGpu.wgpuAdapterInfoFreeMembers(info);
        }

        var supported = new WGPUSupportedFeatures();
        Native.WebGpu.wgpuAdapterGetFeatures(adapter, &supported);
        // The span points into memory owned by the supported-features struct, so the report must
        // be built before that memory is freed below.
        var names = new ReadOnlySpan<WGPUFeatureName>(supported.features, (int)supported.featureCount);
        // Ray query is checked with wgpuAdapterHasFeature rather than by searching the list, and
        // it is passed to Features separately.
        var rayQuery = Native.WebGpu.wgpuAdapterHasFeature(adapter, WGPUFeatureName.StandardizedExtRayQuery) != 0;
        var report = new WebGpuAdapterReport(
            name,
            backend,
            WebGpuCapabilities.Features(names, rayQuery),
            ReadLimits(adapter),
            WebGpuCapabilities.HasExtendedStorageFormats(names));
        Native.WebGpu.wgpuSupportedFeaturesFreeMembers(supported);
        return report;
    }

    /// <summary>
    /// Keeps each wanted feature the adapter reports, in list order, so the result can go straight
    /// to RequestDevice without asking for anything unsupported.
    /// </summary>
    public static WGPUFeatureName[] FeaturesToRequest(WGPUAdapter adapter)
    {
        ReadOnlySpan<WGPUFeatureName> wanted =
        [
            WGPUFeatureName.Float32Filterable,
            WGPUFeatureName.Depth32FloatStencil8,
            WGPUFeatureName.ShaderF16,
            WGPUFeatureName.DualSourceBlending,
            WGPUFeatureName.TextureCompressionBC,
            WGPUFeatureName.Float32BlendableStorage,
            WGPUFeatureName.RG11B10UfloatRenderable,
        ];
        var granted = new List<WGPUFeatureName>();
        foreach (var feature in wanted)
        {
            if (Native.WebGpu.wgpuAdapterHasFeature(adapter, feature) != 0)
            {
                granted.Add(feature);
            }
        }

        return granted.ToArray();
    }

    private static unsafe RhiLimits ReadLimits(WGPUAdapter adapter)
    {
        var limits = new WGPULimits();
        // If the adapter cannot report its limits, the RHI's WebGPU defaults stand in.
        return Native.WebGpu.wgpuAdapterGetLimits(adapter, &limits) == WGPUStatus.Success
            ? WebGpuCapabilities.Limits(limits)
            : RhiLimits.WebGpuDefaults;
    }

    /// <summary>Drives the instance until the answer arrives, because the implementation is free to spread the callback across calls.</summary>
    private static void Pump(WGPUInstance instance, Answer answer, string what)
    {
        var deadline = Environment.TickCount64 + (long)RequestTimeout.TotalMilliseconds;
        while (!answer.Completed)
        {
            Native.WebGpu.wgpuInstanceProcessEvents(instance);
            // Checking right after processing means an answer that arrives on the last pass is
            // accepted even when the deadline has just passed.
            if (answer.Completed)
            {
                return;
            }

            if (Environment.TickCount64 > deadline)
            {
                throw new TimeoutException(
                    $"The WebGPU {what} request did not complete within {RequestTimeout.TotalSeconds:0} seconds.");
            }

            // Sleep(0) gives up the rest of the time slice without a fixed delay, so the loop
            // polls again as soon as it is rescheduled.
            Thread.Sleep(0);
        }
    }

    private static unsafe Answer? Unbox(void* userdata)
        => (nuint)userdata == 0 ? null : GCHandle.FromIntPtr((nint)userdata).Target as Answer;

    /// <summary>
    /// UnmanagedCallersOnly with the cdecl convention is what lets Request take the address of this
    /// method as a native function pointer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnAdapter(WGPURequestAdapterStatus status, WGPUAdapter adapter, WGPUStringView message, void* userdata1, void* userdata2)
    {
        var answer = Unbox(userdata1);
        if (answer is not null)
        {
            answer.Status = (int)status;
            answer.Handle = adapter.Handle;
            answer.Message = WebGpuString.Read(message);
            // Completed is set last, so once Pump sees it, Status, Handle and Message have already
            // been written.
            answer.Completed = true;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnDevice(WGPURequestDeviceStatus status, WGPUDevice device, WGPUStringView message, void* userdata1, void* userdata2)
    {
        var answer = Unbox(userdata1);
        if (answer is not null)
        {
            answer.Status = (int)status;
            answer.Handle = device.Handle;
            answer.Message = WebGpuString.Read(message);
            // As in OnAdapter, the message is read within the callback and the flag is raised only
            // after the other fields are filled.
            answer.Completed = true;
        }
    }

    /// <summary>
    /// Status holds either enum as an int, so one class serves both the adapter request and the
    /// device request.
    /// </summary>
    private sealed class Answer
    {
        public nint Handle { get; set; }
        public int Status { get; set; }
        public bool Completed { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
