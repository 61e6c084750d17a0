// Stand-in for the Silk.NET.DXGI package (DXGI, the Windows graphics infrastructure), which NuGet
// does not serve here. It holds only what the Direct3D 12 backend (FentaTec.Rendering.D3D12) calls. DXGI is a Windows
// device: CreateDXGIFactory2 fails, so no factory, adapter or swapchain is ever handed out and the
// backend reports Direct3D 12 unavailable.

using System;

namespace Silk.NET.DXGI;

/// <summary>The DXGI entry points.</summary>
public sealed unsafe class DXGI
{
    /// <summary>DXGI_ERROR_UNSUPPORTED: what every creation call answers here.</summary>
    public const int ErrorUnsupported = unchecked((int)0x887A0004);

    private DXGI()
    {
    }

    /// <summary>The entry points.</summary>
    public static DXGI GetApi() => new();

    /// <summary>CreateDXGIFactory2: fails with DXGI_ERROR_UNSUPPORTED, there being no DXGI here.</summary>
    public int CreateDXGIFactory2(uint flags, Guid* riid, void** factory)
    {
        if (factory != null)
        {
            *factory = null;
        }

        return ErrorUnsupported;
    }
}

/// <summary>Thrown by the members of an interface no instance of which can exist here.</summary>
internal static class Unavailable
{
    public static PlatformNotSupportedException Interface(string name)
        => new($"{name}: DXGI is not available on this machine.");
}
