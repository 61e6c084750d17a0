using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Diagnostic readbacks of the surface cache's lighting work, such as the screen gather's
/// indirect answer.
/// </summary>
internal static class SurfaceCacheDebugDumps
{
    private const int ScreenWorkGroup = 8;

    private const float NearPlaneMetres = 0.1f;

    /// <summary>
    /// Writes the gathered screen indirect as a PNG and reports how much of the frame
    /// carried any.
    /// </summary>
    public static void ScreenGather(IGraphicsDevice device, SurfaceCacheLighting cards,
        GlobalDistanceField field, Camera3D eye, Matrix4f projection, float farPlane,
        int width, int height, string into, IFentaTecLogger logger)
    {
        try
        {
            // Rounds up to whole 8-pixel work groups, e.g. a width of 1921 gives 241 probes.
            int w = (width + ScreenWorkGroup - 1) / ScreenWorkGroup;
            int h = (height + ScreenWorkGroup - 1) / ScreenWorkGroup;
            TextureHandle indirect = device.CreateStorageTexture(w, h, VolumeFormat.Rgba8,
                "cards.screen.indirect");
            // Taken relative to the cache origin in doubles before narrowing to float, so
            // precision is kept far from the origin.
            Vector3f eyeInCache = new Vector3f(
                (float)(eye.Position.X - cards.Origin.X),
                (float)(eye.Position.Y - cards.Origin.Y),
                (float)(eye.Position.Z - cards.Origin.Z));

            cards.GatherScreen(field, device.SceneDepth, device.SceneNormal,
                DepthUnprojection.From(projection, NearPlaneMetres, farPlane),
                eye.Orientation.Transposed(), eyeInCache, width, height,
                ScreenWorkGroup, indirect);

            Bgra32[] pixels = new Bgra32[w * h];
            device.ReadStorageTexture(indirect, pixels);

            // A pixel counts when any colour channel is non-zero; alpha is ignored.
            long nonBlack = 0;
            foreach (Bgra32 pixel in pixels)
            {
                if (pixel.R > 0 || pixel.G > 0 || pixel.B > 0)
                {
                    nonBlack++;
                }
            }

            Directory.CreateDirectory(into);
            string path = Path.Combine(into, "screen-indirect.png");
            PngWriter.Write(path, pixels, w, h);
            logger.Information("SurfaceCache",
                $"Wrote {path}: {w}x{h} probe(s), {nonBlack} carry indirect.");
            // Only reached on success; if an earlier step throws, this texture is not destroyed.
            device.DestroyTexture(indirect);
        }
        catch (GraphicsDeviceException exception)
        {
            logger.Warning("SurfaceCache",
                $"The screen gather dump failed: {exception.Message}");
        }
    }

    /// <summary>The card atlas attachments a capture writes, in the order the device reads them.</summary>
    private static readonly string[] CardAttachments = ["albedo", "normal", "material", "depth"];

    /// <summary>
    /// Writes the pages' direct light as a PNG. With a probe chosen the pages hold that
    /// diagnostic instead of light, and the file says which.
    /// </summary>
    public static void CardLighting(IGraphicsDevice device, SurfaceCacheLighting? lighting, string into,
        IFentaTecLogger logger, int probe = 0, string fileName = "cards-direct.png")
    {
        if (lighting is null)
        {
            return;
        }

        try
        {
            Bgra32[] pixels = new Bgra32[lighting.Width * lighting.Height];
            device.ReadStorageTexture(lighting.DirectLighting, pixels);
            string name = probe == 0
                ? fileName
                : $"{Path.GetFileNameWithoutExtension(fileName)}-probe{probe}{Path.GetExtension(fileName)}";
            Directory.CreateDirectory(into);
            string path = Path.Combine(into, name);
            PngWriter.Write(path, pixels, lighting.Width, lighting.Height);
            logger.Information("SurfaceCache", $"Wrote {path}: {lighting.Width}x{lighting.Height}.");
        }
        catch (GraphicsDeviceException exception)
        {
            logger.Warning("SurfaceCache", $"The card lighting dump failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Writes each attachment of a capture's card atlas as a PNG, on a device that captures cards
    /// off screen; other devices have no atlas to read.
    /// </summary>
    public static void CardAtlas(IGraphicsDevice device, SurfaceCacheCapture.Result captured, string into, IFentaTecLogger logger)
    {
        if (device is not ICardCaptureDevice cards)
        {
            return;
        }

        try
        {
            int width = captured.Layout.Width;
            int height = captured.Layout.Height;
            Bgra32[] pixels = new Bgra32[width * height];
            Directory.CreateDirectory(into);
            for (int attachment = 0; attachment < CardAttachments.Length; attachment++)
            {
                cards.ReadCardAtlas(attachment, pixels);
                PngWriter.Write(Path.Combine(into, $"cards-{CardAttachments[attachment]}.png"), pixels, width, height);
            }

            logger.Information("SurfaceCache", $"Wrote the {width}x{height} card atlas, {captured.Cards.Length} card(s), to {into}.");
        }
        catch (GraphicsDeviceException exception)
        {
            logger.Warning("SurfaceCache", $"The card atlas dump failed: {exception.Message}");
        }
    }
}
