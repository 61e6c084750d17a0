using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Kit;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Text;

/// <summary>
/// Loads the UI typefaces: one directory of assets, one rasterization cache
/// per user directory, and one interface vocabulary per device.
/// </summary>
public static class UiFontLibrary
{
    /// <summary>Neutral UI reading face (body and legends).</summary>
    public const string Body = "Barlow-Regular.ttf";

    /// <summary>Heading face.</summary>
    public const string Heading = "BarlowCondensed-Bold.ttf";

    /// <summary>Condensed emphasis face.</summary>
    public const string Emphasis = "BarlowCondensed-SemiBold.ttf";

    /// <summary>Diagnostic monospace face.</summary>
    public const string Mono = "JetBrainsMono-Regular.ttf";

    /// <summary>Diagnostic value face.</summary>
    public const string MonoMedium = "JetBrainsMono-Medium.ttf";

    /// <summary>Diagnostic emphasis face.</summary>
    public const string MonoBold = "JetBrainsMono-Bold.ttf";

    /// <summary>Full-resolution size for the monospace faces.</summary>
    public const float MonoPixelHeight = 32f;

    /// <summary>Smallest pixel height a halved reduction is still built at.</summary>
    public const float SmallestReduction = 12f;

    /// <summary>Directory holding the shipped font files.</summary>
    public static string FontsDirectory
        => Path.Combine(AppContext.BaseDirectory, "Assets", "fonts");

    /// <summary>Per user directory the rasterizations are written to.</summary>
    public static string CacheDirectory
        => Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "fonts");

    /// <summary>Whether a shipped face by this name exists.</summary>
    public static bool Exists(string fileName)
        => File.Exists(Path.Combine(FontsDirectory, fileName));

    /// <summary>
    /// Whether every face the vocabulary names is shipped. A checkout without
    /// the font tree and a deployment that dropped them must fall back
    /// together, not per element.
    /// </summary>
    public static bool TypographyAvailable
        => IgiTypography.Requests.All(request => Exists(request.FileName));

    /// <summary>
    /// One rasterized vocabulary per device. Held weakly under it so it is
    /// retired with the device that owns the cache entry.
    /// </summary>
    private static readonly ConditionalWeakTable<IGraphicsDevice, IgiTypography> SharedTypography = new();

    /// <summary>
    /// The interface vocabulary resident on <paramref name="device"/>,
    /// rasterized on first use and reused by every screen after that.
    /// </summary>
    public static IgiTypography Typography(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // GetValue runs the factory at most once per device, so every later screen on that device
        // reuses the same rasterized vocabulary.
        return SharedTypography.GetValue(
            device,
            static owner => IgiTypography.Load(request => Load(
                owner,
                request.FileName,
                request.PixelHeight,
                request.Kind,
                null)));
    }

    /// <summary>
    /// Loads one face at one height, through the rasterization cache, and
    /// uploads it. Subsequent runs load the cached atlas instead of
    /// rasterizing again.
    /// </summary>
    /// <param name="codepoints">Optional restricted range; null is the full shipped Unicode table.</param>
    public static UiFont Load(
        IGraphicsDevice device,
        string fileName,
        float pixelHeight,
        FontAtlasKind kind = FontAtlasKind.Rectangle,
        IReadOnlyList<int>? codepoints = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Throws FileNotFoundException through ResolveFile before any cache work when the face is
        // not shipped.
        byte[] fontBytes = File.ReadAllBytes(ResolveFile(fileName));

        // The atlas is read from the per user cache when present, so only the first run pays for
        // rasterizing.
        FontAtlasData data = FontAtlasCache.LoadOrBuild(
            CacheDirectory, fontBytes, pixelHeight, kind,
            codepoints ?? FontAtlasBuilder.Extended, 512, 4, 128);

        UiFont font = RhiFontExtensions.Upload(device, data);
        // Only rectangle atlases get the smaller copies; other kinds come back with the full-size
        // face alone.
        if (kind == FontAtlasKind.Rectangle)
        {
            // Each pass halves the height while it stays at or above 12: a 72 px face gains 36 and
            // 18, since 9 falls below; a 20 px face gains none.
            for (float size = pixelHeight * 0.5f; size >= SmallestReduction; size *= 0.5f)
            {
                FontAtlasData reduced = FontAtlasCache.LoadOrBuild(
                    CacheDirectory, fontBytes, size, kind,
                    codepoints ?? FontAtlasBuilder.Extended, 512, 4, 128);
                // Reductions are attached in order from largest to smallest.
                font.AddReduction(RhiFontExtensions.Upload(device, reduced));
            }
        }
        return font;
    }

    private static string ResolveFile(string fileName)
    {
        string path = Path.Combine(FontsDirectory, fileName);
        // The path is checked here so the error names the fonts directory rather than failing
        // inside the file read.
        return File.Exists(path)
            ? path
            : throw new FileNotFoundException($"Font '{fileName}' was not found in {FontsDirectory}.", path);
    }
}
