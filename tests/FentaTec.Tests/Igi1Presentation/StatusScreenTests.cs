/*
 * Checks the status screen renderer. IconFor picks the sprite name from a weapon's ammo display
 * type and returns an empty string for Normal and None. Given no status archive, Load fails,
 * IsReady stays false, and neither draw call records anything.
 */
using FentaTec.Engine.Vfs;
using FentaTec.Game.Weapons;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.Igi1Presentation;

/// <summary>Title 1's retail status screen.</summary>
public sealed class StatusScreenTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-igi1p-");

    public void Dispose() => _root.Delete(recursive: true);

    [Theory]
    [InlineData(AmmoDisplayType.Clip, "clip20.spr")]
    [InlineData(AmmoDisplayType.Barrel, "barrel6.spr")]
    [InlineData(AmmoDisplayType.Shell, "shell7.spr")]
    [InlineData(AmmoDisplayType.Grenade, "rocket.spr")]
    [InlineData(AmmoDisplayType.Normal, "")]
    [InlineData(AmmoDisplayType.None, "")]
    public void AWeaponsIconIsTheWindowItsAmmunitionShowsIn(AmmoDisplayType display, string icon)
        => Assert.Equal(icon, StatusScreenRenderer.IconFor(new WeaponType { AmmoDisplay = display }));

    [Fact]
    public void WithoutTheStatusArchiveTheScreenIsNotReadyAndDrawsNothing()
    {
        var device = new RecordingGraphicsDevice();
        using var screen = new StatusScreenRenderer(device, null);
        var batch = new SpriteBatch(device);

        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName, "LOCAL"));
        // The mounted directory is empty, so no status archive can be found and Load returns
        // false.
        Assert.False(screen.Load(files));
        Assert.False(screen.IsReady);

        batch.Begin();
        screen.Draw(batch, new WeaponType { AmmoDisplay = AmmoDisplayType.Clip, RoundsPerClip = 30 }, 15, 60, 0, 0, 640, 480);
        screen.DrawPlayerStatus(batch, 0.5f, 0.5f, 900, 640, 480);
        batch.End();

        // No draw at all was recorded, so both Draw and DrawPlayerStatus draw nothing while the
        // screen is not ready.
        Assert.Empty(device.Draws);
    }
}
