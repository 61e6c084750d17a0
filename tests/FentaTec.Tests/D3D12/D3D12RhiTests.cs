using FentaTec.Rendering.D3D12;
using FentaTec.Rendering.D3D12.Rhi;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Tests.D3D12;

public class D3D12RhiTests
{
    [Fact]
    public void Offscreen_device_reports_Direct3D12_unavailable_here()
    {
        // The program starts a Direct3D 12 device this way and falls back when it is refused.
        var refused = Assert.Throws<D3D12UnavailableException>(
            () => D3D12Rhi.CreateOffscreen(64, 64, RhiTextureFormat.Bgra8Unorm));

        Assert.Contains("Windows", refused.Message);
    }
}
