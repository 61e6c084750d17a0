/*
 * Checks two world renderers against a headless device that records each draw instead of rendering
 * it, so every assertion reads the device's MeshDraws list. The glow renderer draws nothing until
 * Load succeeds and then puts all glows into a single additive draw, while the bullet mark
 * renderer groups marks by texture name and stops drawing when the BulletMarks setting is
 * overridden off. Each test mounts an empty temporary directory as its game data.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.Igi1Presentation;

/// <summary>Title 1's world glows and bullet marks drawn on the recording device.</summary>
public sealed class StatusLightAndMarkTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own empty temporary directory, and Dispose deletes it with
    /// everything in it.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-igi1p-");

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>A game directory with nothing in it, mounted as the host mounts its data.</summary>
    private VirtualFileSystem EmptyGame()
    {
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName, "LOCAL"));
        return files;
    }

    private static readonly Camera3D Eye = new(new Vector3d(0, 0, 0), Matrix3f.Identity);

    [Fact]
    public void GlowsDrawAsOneAdditiveDrawThatWritesNoDepth()
    {
        var device = new RecordingGraphicsDevice();
        using var lights = new CameraStatusLightRenderer(device, null);
        WorldGlow[] glows =
        [
            new(new Vector3d(4096, 0, 0), 96f, Bgra32.FromRgb(0, 255, 0)),
            new(new Vector3d(0, 4096, 0), 192f, Bgra32.FromRgb(255, 0, 0)),
        ];

        // Before Load has succeeded, DrawGlows records no draw.
        lights.DrawGlows(glows, in Eye, Matrix4f.Identity);
        Assert.Empty(device.MeshDraws);

        // Load succeeds even though the mounted directory is empty.
        Assert.True(lights.Load(EmptyGame()));
        lights.DrawGlows(glows, in Eye, Matrix4f.Identity);

        var draw = Assert.Single(device.MeshDraws);
        // Two glows give 12 indices, which is six per glow: two triangles for each quad.
        Assert.Equal(12, draw.IndexCount);
        Assert.Equal(BlendMode.Additive, draw.Blend);
        Assert.Equal(DepthState.TestOnly, draw.DepthState);
        Assert.True(draw.Diffuse.IsValid);
    }

    [Fact]
    public void MarksDrawOneRunPerTextureAndNoneWhileSwitchedOff()
    {
        var device = new RecordingGraphicsDevice();
        using var renderer = new BulletMarkRenderer(device, new ResourceRegistry(EmptyGame()), null);
        var marks = new BulletMarks();
        marks.AddMark(new Vector3d(100, 0, 0), new Vector3f(0, 0, 1), "hole_a", 40f);
        marks.AddMark(new Vector3d(200, 0, 0), new Vector3f(0, 0, 1), "hole_b", 40f);
        marks.AddMark(new Vector3d(300, 0, 0), new Vector3f(1, 0, 0), "hole_a", 40f);

        renderer.Draw(marks, in Eye, Matrix4f.Identity);

        // The two hole_a marks share one run of 12 indices, six per mark, and come first. The
        // single hole_b mark follows with 6.
        Assert.Equal([12, 6], device.MeshDraws.Select(draw => draw.IndexCount));
        Assert.All(device.MeshDraws, draw =>
        {
            Assert.Equal(BlendMode.AlphaBlend, draw.Blend);
            Assert.Equal(DepthState.TestOnly, draw.DepthState);
        });

        device.MeshDraws.Clear();
        // The override is cleared in finally because the setting is static and shared with other
        // tests, and it must be restored even if Draw throws.
        CombatEffectCVars.BulletMarks.Override(false);
        try
        {
            renderer.Draw(marks, in Eye, Matrix4f.Identity);
        }
        finally
        {
            CombatEffectCVars.BulletMarks.ClearOverride();
        }

        Assert.Empty(device.MeshDraws);
    }
}
