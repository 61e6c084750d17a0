// Stand-in for the Silk.NET.Direct3D12 package (Direct3D 12), which NuGet does not serve here. It
// holds only what the Direct3D 12 backend (FentaTec.Rendering.D3D12) calls. Direct3D 12 is a Windows device: the entry
// points fail (DXGI_ERROR_UNSUPPORTED), so no device or object is ever handed out and the backend
// reports itself unavailable.

using System;
using Silk.NET.Core.Native;

namespace Silk.NET.Direct3D12;

/// <summary>The Direct3D 12 entry points.</summary>
public sealed unsafe class D3D12
{
    /// <summary>DXGI_ERROR_UNSUPPORTED: what every entry point answers here.</summary>
    public const int ErrorUnsupported = unchecked((int)0x887A0004);

    private D3D12()
    {
    }

    /// <summary>The entry points.</summary>
    public static D3D12 GetApi() => new();

    /// <summary>D3D12GetInterface: fails, there being no Direct3D 12 here.</summary>
    public int GetInterface(Guid* rclsid, Guid* riid, void** ppvDebug)
    {
        if (ppvDebug != null)
        {
            *ppvDebug = null;
        }

        return ErrorUnsupported;
    }

    /// <summary>D3D12SerializeVersionedRootSignature: fails, there being no Direct3D 12 here.</summary>
    public int SerializeVersionedRootSignature(VersionedRootSignatureDesc* pRootSignature, ID3D10Blob** ppBlob,
        ID3D10Blob** ppErrorBlob)
    {
        if (ppBlob != null)
        {
            *ppBlob = null;
        }

        if (ppErrorBlob != null)
        {
            *ppErrorBlob = null;
        }

        return ErrorUnsupported;
    }
}

/// <summary>Thrown by the members of an interface no instance of which can exist here.</summary>
internal static class Unavailable
{
    public static PlatformNotSupportedException Interface(string name)
        => new($"{name}: Direct3D 12 is not available on this machine.");
}
