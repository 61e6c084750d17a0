using System;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.D3D12.Interop;

/// <summary>Direct3D 12 class ids.</summary>
internal static class D3D12Classes
{
    /// <summary>CLSID_D3D12Debug.</summary>
    public static readonly Guid Debug = new(0xf2352aeb, 0xdd84, 0x49fe, 0xb9, 0x7b,
        0xa9, 0xdc, 0xfd, 0xcc, 0x1b, 0x4f);

    /// <summary>CLSID_D3D12DeviceRemovedExtendedDataSettings1.</summary>
    public static readonly Guid DeviceRemovedExtendedData = new(0x4a75bbc4, 0x9ff4, 0x4ad8,
        0x9f, 0x18, 0xab, 0xae, 0x84, 0xdc, 0x5f, 0xf2);

    /// <summary>CLSID_D3D12SDKConfiguration.</summary>
    public static readonly Guid SdkConfiguration = new(0x7cda6aca, 0xa03e, 0x49c8, 0x94, 0x58,
        0x03, 0x34, 0xd2, 0x0e, 0x07, 0xce);
}

/// <summary>Result checks, so a failed call names the call rather than its HRESULT.</summary>
internal static class D3D12Check
{
    /// <summary>
    /// DXGI_ERROR_DEVICE_REMOVED and DXGI_ERROR_DEVICE_RESET: the adapter was reset —
    /// most commonly by TDR under a long frame — so every resource created on it is
    /// gone and resource creation will keep failing until the device is rebuilt.
    /// </summary>
    public const int DeviceRemoved = unchecked((int)0x887A0005);

    public const int DeviceReset = unchecked((int)0x887A0007);

    /// <summary>
    /// Invoked once when a call reports the device lost; it is cleared before it runs.
    /// The failure is still thrown afterwards.
    /// </summary>
    public static Action? DeviceLost { get; set; }

    public static void Ok(int result, string call)
    {
        if (result >= 0)
        {
            return;
        }

        // The callback is cleared before it runs, so a failure raised from inside it, or on
        // another call, cannot trigger it a second time.
        if (result is DeviceRemoved or DeviceReset && DeviceLost is { } lost)
        {
            DeviceLost = null;
            lost();
        }

        // Every negative result throws, including after the lost-device callback has run.
        throw new GraphicsDeviceException(result is DeviceRemoved or DeviceReset
            ? $"{call} failed: the Direct3D 12 device was removed (0x{result:X8})."
            : $"{call} failed: 0x{result:X8}.");
    }

    /// <summary>Releases a COM reference and nulls the pointer; a null pointer is left as it is.</summary>
    public static unsafe void Release<T>(ref T* pointer) where T : unmanaged
    {
        if (pointer == null)
        {
            return;
        }

        ((Silk.NET.Core.Native.IUnknown*)pointer)->Release();
        pointer = null;
    }
}
