using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Tests.WebGpu;

public class WebGpuBackendTests
{
    /// <summary>
    /// No package source here serves wgpu-native: creating the device finds no library to load and
    /// says so, and the host moves on to another renderer.
    /// </summary>
    [Fact]
    public void Without_wgpu_native_the_device_reports_itself_unavailable()
    {
        Assert.Throws<DllNotFoundException>(() => WebGpuRhiDevice.Create());
        // A host that brings its own instance goes through the library's lookup for both the
        // bindings and the backend's direct calls, which share one assembly, and fails the same way.
        Assert.Throws<DllNotFoundException>(() => WebGpuContext.CreateOn(new WGPUInstance(1)));
    }

    [Fact]
    public void Strings_cross_as_utf8_views_of_their_exact_length()
    {
        using var text = new WebGpuString("héllo");
        using var empty = new WebGpuString("");

        Assert.Equal(6, text.ByteCount);
        Assert.Equal("héllo", WebGpuString.Read(text.View));
        Assert.Equal(string.Empty, WebGpuString.Read(empty.View));
    }

    [Fact]
    public void Widening_an_unsigned_integer_texel_keeps_its_value()
    {
        var widened = WebGpuTexelWidening.Widen(BitConverter.GetBytes(7u), RhiTextureFormat.R32Uint,
            RhiTextureFormat.Rg32Float, new RhiExtent3D(1, 1), 4, out _);

        Assert.Equal(7.0f, BitConverter.ToSingle(widened, 0));
    }
}
