using FentaTec.Core.Graphics;
using FentaTec.Core.Threading;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.Rendering;

/// <summary>
/// Checks the detail pack's path for a diffuse that has no detail map: Attach only queues a
/// derivation, PumpDerived runs it on the inline scheduler and attaches the result, and the map is
/// written to the cache folder under the diffuse's name, so a later diffuse of the same name gets
/// it without another derivation.
/// </summary>
public class MaterialDetailPackTests
{
    [Fact]
    public void MissingDetailMapIsDerivedCachedAndAttachedWhenPumped()
    {
        var cache = Directory.CreateTempSubdirectory("fentatec-detail-");
        try
        {
            var device = new RecordingGraphicsDevice();
            using var pack = new MaterialDetailPack(device, InlineWorkScheduler.Instance, cacheDirectory: cache.FullName)
            {
                DeriveMissing = true,
            };
            var crate = new TextureHandle(40);
            // A 16 by 16 image whose channels vary per pixel, with the byte casts wrapping past
            // 255 and the fourth channel fixed at 255.
            var pixels = Enumerable.Range(0, 16 * 16)
                .Select(i => new Bgra32((byte)(i * 7), (byte)(i * 3), (byte)i, 255)).ToArray();

            pack.Attach("crate", crate, pixels, 16, 16);
            Assert.Empty(device.TextureDetails);
            Assert.Equal(1, pack.PumpDerived(8));

            var (diffuse, detail) = Assert.Single(device.TextureDetails);
            Assert.Equal(crate, diffuse);
            Assert.True(detail.IsValid);
            Assert.True(File.Exists(Path.Combine(cache.FullName, "crate.png")));

            // The next diffuse of that name takes the remembered map without another derivation.
            pack.Attach("crate", new TextureHandle(41), pixels, 16, 16);
            Assert.Equal(0, pack.PumpDerived(8));
            Assert.Equal(detail, device.TextureDetails[1].Detail);
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary cache folder is left behind.
            cache.Delete(recursive: true);
        }
    }
}
