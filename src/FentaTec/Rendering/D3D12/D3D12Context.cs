using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12;

/// <summary>
/// The Direct3D 12 context: a DXGI factory, an adapter, an <see cref="ID3D12Device10"/>,
/// a direct queue, and a fence with its event. Everything the backend holds lives here.
/// </summary>
/// <remarks>
/// Message callbacks run on the validation layer's threads, therefore a static logger.
/// </remarks>
internal sealed unsafe partial class D3D12Context : IDisposable
{
    /// <summary>The category the validation layer's messages travel under.</summary>
    private const string LogCategory = "D3D12";

    /// <summary>The Direct3D 12 SDK version in use.</summary>
    public static uint SdkVersion { get; private set; }

    /// <summary>The adapter's description.</summary>
    public string AdapterName { get; private set; } = string.Empty;

    /// <summary>Initialises a new instance of the <see cref="D3D12Context"/> class.</summary>
    /// <param name="logger">The renderer's logger, handed down from construction.</param>
    /// <param name="validation">The validation layer's level.</param>
    public D3D12Context(IFentaTecLogger logger, D3D12Validation validation)
    {
        System.ArgumentNullException.ThrowIfNull(logger);
        this._logger = logger;
        if (!System.OperatingSystem.IsWindows())
        {
            throw new D3D12UnavailableException("Direct3D 12 runs on Windows only.");
        }
        // From here Dispose runs for any failure; every release nulls, so it never double-frees.
        try
        {
            this.CreateFactory(validation);
            this.CreateAdapterAndDevice(validation);
            this.CreateQueue();
            // Reports a lost device's reason to the log.
            D3D12Check.DeviceLost = () =>
            {
                // Dispose nulls the device, so a late call after teardown does nothing.
                if (this._device != null)
                {
                    D3D12DeviceRemoved.Report(this._device, this._logger, this._device->GetDeviceRemovedReason());
                }
            };
            if (validation != D3D12Validation.None)
            {
                this.AttachInfoQueue();
            }
        }
        catch
        {
            // Releases whatever was built before the failure, then rethrows the original
            // exception.
            this.Dispose();
            throw;
        }
    }

    /// <summary>The device.</summary>
    public ID3D12Device10* Device => this._device;

    /// <summary>The direct queue singletons submit to.</summary>
    public ID3D12CommandQueue* Queue => this._queue;

    /// <summary>The DXGI factory.</summary>
    public IDXGIFactory6* Dxgi => this._dxgi;

    /// <summary>The adapter's locally unique identifier, the one key GPU timing accepts.</summary>
    public Luid AdapterLuid { get; private set; }

    /// <summary>What the device can do.</summary>
    public D3D12Capabilities Capabilities { get; private set; }

    /// <summary>
    /// Returns null when the device meets every minimum, otherwise the reason. Capabilities stay
    /// default unless it returns null.
    /// </summary>
    private static string? Shortfall(ID3D12Device10* device, out D3D12Capabilities capabilities)
    {
        capabilities = default;
        // The query takes the highest model the caller knows in HighestShaderModel and the runtime
        // lowers it to what the device supports. 0x67 packs 6.7 as (6 << 4) | 7.
        FeatureDataShaderModel shaderModel = new() { HighestShaderModel = (D3DShaderModel)0x67 };   // 6.7
        if (device->CheckFeatureSupport(Feature.ShaderModel, &shaderModel, (uint)sizeof(FeatureDataShaderModel)) < 0)
        {
            shaderModel.HighestShaderModel = (D3DShaderModel)0x51;   // a runtime that rejects the query: 5.1
        }
        FeatureDataD3D12Options options;
        // Zeroed first, so fields the query does not fill read as unsupported and fail the checks
        // below.
        options = default;
        device->CheckFeatureSupport(Feature.D3D12Options, &options, (uint)sizeof(FeatureDataD3D12Options));
        FeatureDataD3D12Options5 options5;
        options5 = default;
        device->CheckFeatureSupport(Feature.D3D12Options5, &options5, (uint)sizeof(FeatureDataD3D12Options5));
        FeatureDataD3D12Options12 options12;
        options12 = default;
        device->CheckFeatureSupport(Feature.D3D12Options12, &options12, (uint)sizeof(FeatureDataD3D12Options12));
        FeatureDataD3D12Options16 options16;
        options16 = default;
        device->CheckFeatureSupport(Feature.D3D12Options16, &options16, (uint)sizeof(FeatureDataD3D12Options16));
        int shaderModel2 = (int)shaderModel.HighestShaderModel;
        // The first unmet minimum is returned. A device reporting 0x65 yields "shader model 6.5,
        // and 6.6 is needed".
        if (shaderModel2 < 0x66)
        {
            return $"shader model {(shaderModel2 >> 4)}.{shaderModel2 & 0xF}, and 6.6 is needed";
        }
        if ((int)options.ResourceBindingTier < 3)
        {
            return "resource binding below tier 3";
        }
        if (!options12.EnhancedBarriersSupported)
        {
            return "no enhanced barriers";
        }
        if (!options.TypedUAVLoadAdditionalFormats)
        {
            return "no typed UAV loads of the additional formats";
        }
        // TimestampFrequency stays 0 here; CreateQueue fills it from the queue.
        capabilities = new D3D12Capabilities(shaderModel2, (int)options5.RaytracingTier, options16.GPUUploadHeapSupported, 0);
        return null;
    }

    private void CreateQueue()
    {
        CommandQueueDesc queueDesc = new()
        {
            Type = CommandListType.Direct,
            Priority = (int)CommandQueuePriority.High,
        };
        ID3D12CommandQueue* queue;
        queue = null;
        Guid guid = ID3D12CommandQueue.Guid;
        D3D12Check.Ok(this._device->CreateCommandQueue(&queueDesc, &guid, (void**)(&queue)), "ID3D12Device::CreateCommandQueue");
        this._queue = queue;
        ulong frequency = 0;
        D3D12Check.Ok(this._queue->GetTimestampFrequency(&frequency), "ID3D12CommandQueue::GetTimestampFrequency");
        // `with` copies the struct and keeps every other field as it stands.
        D3D12Capabilities capabilities = this.Capabilities with { TimestampFrequency = frequency };
        this.Capabilities = capabilities;
        ID3D12Fence* fence;
        fence = null;
        guid = ID3D12Fence.Guid;
        D3D12Check.Ok(this._device->CreateFence(0ul, FenceFlags.None, &guid, (void**)(&fence)), "ID3D12Device::CreateFence");
        this._fence = fence;
        // The arguments give an unnamed, auto-reset, initially unsignalled event, so each
        // completion wakes one wait.
        this._fenceEvent = Kernel32.CreateEventW(0, 0, 0, 0);
    }

    /// <summary>The fence the GPU signals as it completes each submission; frame N may proceed when this reaches N − depth.</summary>
    public ID3D12Fence* Fence => this._fence;

    /// <summary>Increments the value the next submission will signal and signals it on the queue.</summary>
    /// <returns>The value this queue's signalling carries.</returns>
    public ulong Signal()
    {
        // Incremented before signalling, so the first value is 1, above the fence's starting 0. A
        // wait for 0 therefore returns at once.
        this._signalled++;
        D3D12Check.Ok(this._queue->Signal(this._fence, this._signalled), "ID3D12CommandQueue::Signal");
        return this._signalled;
    }

    /// <summary>The most recently requested value.</summary>
    public ulong Signalled => this._signalled;

    private ulong _signalled;

    /// <summary>The value the GPU has completed.</summary>
    public ulong Completed => this._fence->GetCompletedValue();

    /// <summary>Blocks until the GPU reaches <paramref name="value"/>, or until <paramref name="timeout"/> passes.</summary>
    /// <param name="value">The fence value to wait for.</param>
    /// <param name="timeout">How long to wait; infinite to wait indefinitely and report a hang.</param>
    /// <returns><see langword="true"/> when the value was reached.</returns>
    public bool WaitFor(ulong value, System.TimeSpan timeout)
    {
        // An infinite timeout gives long.MaxValue, so left never reaches zero. Negative timeouts
        // clamp to zero. A 2.5 s timeout gives a deadline 2500 ms from now.
        long deadline = timeout == System.Threading.Timeout.InfiniteTimeSpan
            ? long.MaxValue
            : System.Environment.TickCount64 + (long)System.Math.Max(0, timeout.TotalMilliseconds);
        long waitingSince = System.Environment.TickCount64;
        bool warnedOnce = false;
        // GetCompletedValue polled alongside the event: no single driver wake-up is guaranteed.
        while (this._fence->GetCompletedValue() < value)
        {
            long left = deadline - System.Environment.TickCount64;
            if (left <= 0)
            {
                // A removed device throws here instead of passing as a plain timeout.
                this.CheckRemoved();
                return false;
            }
            // Waits at most five seconds at a time, then checks the device and keeps waiting.
            D3D12Check.Ok(this._fence->SetEventOnCompletion(value, (void*)this._fenceEvent), "ID3D12Fence::SetEventOnCompletion");
            // Always between 1 and 5000 ms, so the cast cannot wrap. With 12 s left the slices run
            // 5000, 5000 and then 2000.
            Kernel32.WaitForSingleObject(this._fenceEvent, (uint)System.Math.Min(left, 5000));
            this.CheckRemoved();
            // Warns only on infinite waits and at most once. With five-second slices the earliest
            // warning comes after the second slice.
            if (!warnedOnce && timeout == System.Threading.Timeout.InfiniteTimeSpan
                && System.Environment.TickCount64 - waitingSince >= 10000)
            {
                warnedOnce = true;
                this._logger.Warning(LogCategory, $"The GPU has not reached fence value {value} in {(System.Environment.TickCount64 - waitingSince) / 1000} s "
                    + $"(it is at {this._fence->GetCompletedValue()}); it may be hung.");
            }
        }
        return true;
    }

    /// <summary>Replaces the DXGI factory with the one <paramref name="upgrade"/> produces from it.</summary>
    /// <param name="upgrade">Produces the upgraded <c>IDXGIFactory6</c> from the old one.</param>
    public void UpgradeDxgi(System.Func<nint, nint> upgrade)
    {
        System.ArgumentNullException.ThrowIfNull(upgrade);
        // The field takes whatever pointer upgrade returns, and Dispose releases that one.
        this._dxgi = (IDXGIFactory6*)upgrade((nint)this._dxgi);
    }

    /// <summary>Waits for everything submitted so far to complete.</summary>
    public void WaitIdle()
    {
        // A fresh signal lands after everything already submitted, so reaching it means the queue
        // is idle.
        this.WaitFor(this.Signal(), System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Throws when the device has been removed, after logging what DRED recorded.
    /// </summary>
    public void CheckRemoved()
    {
        // Non-negative while the device is alive; a negative HRESULT means it was removed.
        int reason = this._device->GetDeviceRemovedReason();
        if (reason >= 0)
        {
            return;
        }
        D3D12Check.DeviceLost = null;
        D3D12DeviceRemoved.Report(this._device, this._logger, reason);
        // X8 prints a negative int as its 32-bit pattern, so -1 shows as FFFFFFFF.
        throw new GraphicsDeviceException($"The Direct3D 12 device was removed (0x{reason:X8}); the log holds what DRED recorded.");
    }

    /// <summary>Idles the GPU and releases every interface, each nulled after release; repeats are no-ops.</summary>
    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }
        // Set before any work, so the constructor's catch or a repeat call never runs the teardown
        // twice.
        this._disposed = true;
        // Only waits when construction got as far as the queue and fence.
        if (this._queue != null && this._fence != null)
        {
            try
            {
                this.WaitIdle();
            }
            catch (GraphicsDeviceException)
            {
                // device already gone; releasing everything below can still proceed
            }
        }
        // Unregistered before the info queue is released, so no callback arrives after it goes. A
        // cookie of 0 means none was registered.
        if (this._infoQueue != null && this._callbackCookie != 0)
        {
            this._infoQueue->UnregisterMessageCallback(this._callbackCookie);
            _messageSink = null;
        }
        // Released in reverse of creation: queue objects first, then the device, then the adapter
        // and factories.
        D3D12Check.Release(ref this._infoQueue);
        D3D12Check.Release(ref this._fence);
        D3D12Check.Release(ref this._queue);
        D3D12Check.Release(ref this._device);
        D3D12Check.Release(ref this._adapter);
        D3D12Check.Release(ref this._dxgi);
        D3D12Check.Release(ref this._factory);
        // 0 means no event was created.
        if (this._fenceEvent != 0)
        {
            Kernel32.CloseHandle(this._fenceEvent);
            this._fenceEvent = 0;
        }
    }

    private ID3D12Fence* _fence;

    private nint _fenceEvent;

    private uint _callbackCookie;

    // the message callback below runs on a D3D12 worker thread, with nothing in scope; it
    // reads the sink through this single static.
    private static IFentaTecLogger? _messageSink;

    private readonly IFentaTecLogger _logger;

    private ID3D12DeviceFactory* _factory;

    private IDXGIFactory6* _dxgi;

    private IDXGIAdapter1* _adapter;

    private ID3D12Device10* _device;

    private ID3D12CommandQueue* _queue;

    private ID3D12InfoQueue1* _infoQueue;

    private bool _disposed;

    /// <summary>Routes the validation layer's messages to the log.</summary>
    /// <param name="category">The message category.</param>
    /// <param name="severity">The message severity.</param>
    /// <param name="id">The message identifier.</param>
    /// <param name="description">The human-readable description.</param>
    /// <param name="context">The registration context (unused).</param>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnMessage(
        MessageCategory category,
        MessageSeverity severity,
        MessageID id,
        byte* description,
        void* context)
    {
        // logging never throws back into native code; the sink may itself have been disposed
        try
        {
            // Read once into a local, so a Dispose that nulls the static mid-call cannot null it
            // between the check and the use.
            IFentaTecLogger? sink = _messageSink;
            // A null description comes back as null and prints as empty.
            string text = $"{severity} {id}: {Marshal.PtrToStringAnsi((nint)description)}";
            switch (severity)
            {
                // Corruption and Error both log as errors. Every other severity falls to debug.
                case MessageSeverity.Corruption or MessageSeverity.Error:
                    sink?.Error(LogCategory, text);
                    break;
                case MessageSeverity.Warning:
                    sink?.Warning(LogCategory, text);
                    break;
                default:
                    sink?.Debug(LogCategory, text);
                    break;
            }
        }
        catch (System.Exception)
        {
        }
    }
}
