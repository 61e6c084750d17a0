using System;
using System.Text;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12;

/// <summary>Building the context: the factories, the adapter and its device, the message callback.</summary>
internal sealed unsafe partial class D3D12Context
{
    /// <summary>The Agility SDK version the runtime is asked for.</summary>
    private const uint AgilitySdkVersion = 614;

    /// <summary>Where the Agility SDK's runtime sits, beside the program.</summary>
    private const string AgilitySdkPath = ".\\D3D12\\";

    /// <summary>DXGI_CREATE_FACTORY_DEBUG.</summary>
    private const uint CreateFactoryDebug = 0x1;

    /// <summary>DXGI_ADAPTER_FLAG_SOFTWARE: the software rasteriser, which no frame is drawn on.</summary>
    private const uint AdapterFlagSoftware = 0x2;

    /// <summary>DXGI_ERROR_NOT_FOUND: the adapter enumeration has ended.</summary>
    private const int NotFound = unchecked((int)0x887A0002);

    /// <summary>
    /// Creates the device factory of the Agility SDK, with the debug layer and DRED configured on
    /// it, and the DXGI factory adapters are enumerated from.
    /// </summary>
    /// <exception cref="D3D12UnavailableException">Direct3D 12 or DXGI cannot be loaded.</exception>
    private void CreateFactory(D3D12Validation validation)
    {
        Silk.NET.Direct3D12.D3D12 d3d12 = Silk.NET.Direct3D12.D3D12.GetApi();
        ID3D12SDKConfiguration1* configuration = null;
        Guid clsid = D3D12Classes.SdkConfiguration;
        Guid iid = ID3D12SDKConfiguration1.Guid;
        int result = d3d12.GetInterface(&clsid, &iid, (void**)&configuration);
        if (result < 0 || configuration == null)
        {
            throw new D3D12UnavailableException($"Direct3D 12 cannot be loaded (D3D12GetInterface: 0x{result:X8}).");
        }

        try
        {
            ID3D12DeviceFactory* factory = null;
            iid = ID3D12DeviceFactory.Guid;
            byte[] path = Encoding.ASCII.GetBytes(AgilitySdkPath + "\0");
            fixed (byte* sdkPath = path)
            {
                result = configuration->CreateDeviceFactory(AgilitySdkVersion, sdkPath, &iid, (void**)&factory);
            }
            if (result < 0 || factory == null)
            {
                throw new D3D12UnavailableException(
                    $"The Direct3D 12 Agility SDK {AgilitySdkVersion} cannot be loaded from {AgilitySdkPath} (0x{result:X8}).");
            }
            this._factory = factory;
            SdkVersion = AgilitySdkVersion;
        }
        finally
        {
            D3D12Check.Release(ref configuration);
        }

        // The debug layer has to be on before the device exists.
        if (validation != D3D12Validation.None)
        {
            ID3D12Debug1* debug = null;
            clsid = D3D12Classes.Debug;
            iid = ID3D12Debug1.Guid;
            if (this._factory->GetConfigurationInterface(&clsid, &iid, (void**)&debug) >= 0 && debug != null)
            {
                debug->EnableDebugLayer();
                debug->SetEnableGPUBasedValidation(validation == D3D12Validation.GpuBased);
                D3D12Check.Release(ref debug);
            }
            else
            {
                this._logger.Warning(LogCategory, "The Direct3D 12 debug layer is not installed; running without validation.");
            }
        }

        // Breadcrumbs and page-fault records, so a lost device can say where it was.
        ID3D12DeviceRemovedExtendedDataSettings1* dred = null;
        clsid = D3D12Classes.DeviceRemovedExtendedData;
        iid = ID3D12DeviceRemovedExtendedDataSettings1.Guid;
        if (this._factory->GetConfigurationInterface(&clsid, &iid, (void**)&dred) >= 0 && dred != null)
        {
            dred->SetAutoBreadcrumbsEnablement(DredEnablement.ForcedOn);
            dred->SetPageFaultEnablement(DredEnablement.ForcedOn);
            D3D12Check.Release(ref dred);
        }

        IDXGIFactory6* dxgi = null;
        iid = IDXGIFactory6.Guid;
        result = DXGI.GetApi().CreateDXGIFactory2(validation != D3D12Validation.None ? CreateFactoryDebug : 0, &iid, (void**)&dxgi);
        if (result < 0 || dxgi == null)
        {
            throw new D3D12UnavailableException($"DXGI cannot be loaded (CreateDXGIFactory2: 0x{result:X8}).");
        }
        this._dxgi = dxgi;
    }

    /// <summary>
    /// Takes the first hardware adapter, in order of performance, whose device meets every minimum.
    /// </summary>
    /// <exception cref="D3D12UnavailableException">No adapter's device meets the minimums.</exception>
    private void CreateAdapterAndDevice(D3D12Validation validation)
    {
        StringBuilder refused = new();
        for (uint index = 0; ; index++)
        {
            IDXGIAdapter1* adapter = null;
            Guid iid = IDXGIAdapter1.Guid;
            int result = this._dxgi->EnumAdapterByGpuPreference(index, GpuPreference.HighPerformance, &iid, (void**)&adapter);
            if (result == NotFound)
            {
                break;
            }
            D3D12Check.Ok(result, "IDXGIFactory6::EnumAdapterByGpuPreference");

            AdapterDesc1 desc;
            D3D12Check.Ok(adapter->GetDesc1(&desc), "IDXGIAdapter1::GetDesc1");
            string name = new string(desc.Description);
            if ((desc.Flags & AdapterFlagSoftware) != 0)
            {
                D3D12Check.Release(ref adapter);
                continue;
            }

            ID3D12Device10* device = null;
            iid = ID3D12Device10.Guid;
            result = this._factory->CreateDevice((IUnknown*)adapter, D3DFeatureLevel.Level120, &iid, (void**)&device);
            D3D12Capabilities capabilities = default;
            string? shortfall = result < 0 || device == null
                ? $"no Direct3D 12 device (0x{result:X8})"
                : Shortfall(device, out capabilities);
            if (shortfall is not null)
            {
                refused.Append(refused.Length == 0 ? string.Empty : "; ").Append(name).Append(": ").Append(shortfall);
                D3D12Check.Release(ref device);
                D3D12Check.Release(ref adapter);
                continue;
            }

            this._adapter = adapter;
            this._device = device;
            this.AdapterName = name;
            this.AdapterLuid = desc.AdapterLuid;
            this.Capabilities = capabilities;
            this._logger.Information(LogCategory,
                $"Direct3D 12 on {name}: shader model {capabilities.ShaderModel >> 4}.{capabilities.ShaderModel & 0xF}, "
                + $"raytracing tier {capabilities.RaytracingTier}, validation {validation}.");
            return;
        }

        throw new D3D12UnavailableException(refused.Length == 0
            ? "No hardware adapter offers Direct3D 12."
            : $"No adapter meets the Direct3D 12 minimums ({refused}).");
    }

    /// <summary>
    /// Routes the validation layer's messages to the log through <see cref="OnMessage"/>.
    /// A runtime without message callbacks leaves the messages to the debugger.
    /// </summary>
    private void AttachInfoQueue()
    {
        ID3D12InfoQueue1* infoQueue = null;
        Guid iid = ID3D12InfoQueue1.Guid;
        if (this._device->QueryInterface(&iid, (void**)&infoQueue) < 0 || infoQueue == null)
        {
            this._logger.Debug(LogCategory, "The validation layer offers no message callback; its messages go to the debugger.");
            return;
        }

        this._infoQueue = infoQueue;
        _messageSink = this._logger;
        uint cookie = 0;
        if (infoQueue->RegisterMessageCallback(&OnMessage, MessageCallbackFlags.None, null, &cookie) < 0)
        {
            _messageSink = null;
            return;
        }
        this._callbackCookie = cookie;
    }

    /// <summary>The adapter's local memory budget and what the process uses of it, in bytes; zeros
    /// when the adapter does not say.</summary>
    public (ulong Budget, ulong Used) LocalMemory()
    {
        IDXGIAdapter3* adapter = null;
        Guid iid = IDXGIAdapter3.Guid;
        if (this._adapter == null || this._adapter->QueryInterface(&iid, (void**)&adapter) < 0 || adapter == null)
        {
            return (0, 0);
        }

        try
        {
            QueryVideoMemoryInfo info;
            return adapter->QueryVideoMemoryInfo(0, MemorySegmentGroup.Local, &info) < 0
                ? (0, 0)
                : (info.Budget, info.CurrentUsage);
        }
        finally
        {
            D3D12Check.Release(ref adapter);
        }
    }
}
