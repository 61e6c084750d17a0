/*
 * Checks how the texture loader turns a resource name into a device texture: a registered TGA is
 * decoded, uploaded once and shared by names that differ only in case, while a missing name or
 * bytes that decode to no image give TextureHandle.None and create nothing. Each test builds its
 * own loader over a fresh registry and recording device.
 */
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Presentation.Igi2.World;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.PresentationIgi2;

/// <summary>The title's texture loader, as the sky, terrain, forest and weather resolve their textures.</summary>
public sealed class Igi2TextureLoaderTests
{
    /// <summary>An uncompressed 32-bit TGA, two pixels wide and one high.</summary>
    private static byte[] Tga()
    {
        // An 18-byte TGA header followed by two 4-byte pixels; in that header, offset 2 is the
        // image type, 12 and 14 are the width and height, and 16 is the bits per pixel.
        var data = new byte[18 + 2 * 4];
        data[2] = 2;
        data[12] = 2;
        data[14] = 1;
        data[16] = 32;
        return data;
    }

    /// <summary>A game folder that is not on disk, so only what is registered can be read.</summary>
    private static readonly string EmptyGame = Path.Combine(Path.GetTempPath(), "fentatec-no-game-" + Guid.NewGuid().ToString("N"));

    private static (Igi2TextureLoader Loader, RecordingGraphicsDevice Device) Loader()
    {
        var files = new VirtualFileSystem();
        files.RegisterDevice(new LocalFileDevice(EmptyGame));
        var resources = new ResourceRegistry(files);
        resources.Register("LOCAL:common/textures/drop.tga", Tga());
        // Three bytes are too short for any image header, so this name exists in the registry but
        // cannot decode.
        resources.Register("LOCAL:common/textures/noise.tga", new byte[] { 1, 2, 3 });
        var device = new RecordingGraphicsDevice();
        return (new Igi2TextureLoader(device, resources), device);
    }

    [Fact]
    public void ATextureIsReadDecodedAndPutOnTheDeviceOnce()
    {
        var (loader, device) = Loader();

        var first = loader.Resolve("LOCAL:common/textures/drop.tga");
        // The same name in upper case; the loader must treat it as the first name, so the device
        // still holds one texture.
        var again = loader.Resolve("LOCAL:COMMON/TEXTURES/DROP.TGA");

        Assert.True(first.IsValid);
        Assert.Equal(first, again);
        var texture = Assert.Single(device.Textures);
        Assert.Equal((2, 1), (texture.Width, texture.Height));
        Assert.Equal(TextureAddressMode.Repeat, texture.AddressMode);
    }

    [Theory]
    [InlineData("LOCAL:common/textures/missing.tga")]
    [InlineData("LOCAL:common/textures/noise.tga")]
    public void ATextureMissingOrNoImageGivesNoHandle(string name)
    {
        var (loader, device) = Loader();

        Assert.Equal(TextureHandle.None, loader.Resolve(name));
        Assert.Equal(TextureHandle.None, loader.Resolve(name));
        Assert.Empty(device.Textures);
    }
}
