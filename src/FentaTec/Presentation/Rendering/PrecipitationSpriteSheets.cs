using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Authored sprite sheets for the storm particle systems (drop streaks, splashes, the
/// <i>curtain</i> plane).
/// <para>
/// This loads the shipped <c>rain_streaks.png</c> / <c>rain_streaks_defocused.png</c> /
/// <c>rain_splashes.png</c> / <c>rain_droplet.png</c> / <c>rain_curtain.png</c> from
/// <c>Assets/weather</c> when present and otherwise synthises equivalents procedurally.
/// </para>
/// </summary>
internal static class PrecipitationSpriteSheets
{
    private const string LogCategory = "Storm";

    /// <summary>
    /// Builds the drop-streak sheet from the shipped <c>rain_streaks.png</c> (sharp) and
    /// <c>rain_streaks_defocused.png</c> (defocused) pair — no other asset is ever taken for the drop
    /// sheet. Each becomes a coverage mask, stretched to the wider of the two widths, with the
    /// defocused mask stacked below the sharp one. Either missing or unreadable and the whole sheet
    /// is synthesised, avoiding any mixture of loaded and generated halves.
    /// Returns the sharp half's height as the vertical texture fraction.
    /// </summary>
    internal static (Bgra32[] Pixels, int Width, int Height, float CellFraction) BuildDropSheet(
        IFentaTecLogger? logger = null)
    {
        // The second mask is only tried when the first loads, so a missing sharp sheet skips the
        // defocused read and its warning.
        if (TryLoadMask("rain_streaks.png", logger, out Bgra32[] sharp, out int w0, out int h0)
            && TryLoadMask("rain_streaks_defocused.png", logger, out Bgra32[] blurred, out int w1, out int h1))
        {
            // Stretch both masks to a common width and stack the defocused one below the sharp one.
            int outputWidth = Math.Max(w0, w1);
            // Stacked heights: a 64x128 sharp mask over a 32x96 defocused one gives a 64x224 sheet
            // with cell fraction 128/224.
            int height = h0 + h1;
            var sheet = new Bgra32[outputWidth * height];
            Stretch(sharp, w0, h0, sheet, outputWidth, 0);
            Stretch(blurred, w1, h1, sheet, outputWidth, h0);
            // The fraction is the V boundary between the halves, so the sampler picks the sharp or
            // defocused streak by V alone.
            return (sheet, outputWidth, height, h0 / (float)height);
        }

        // A fully generated sheet instead of a half-loaded one keeps the two halves matched in
        // cell layout.
        return BuildFallbackSheet();
    }

    /// <summary>
    /// Loads an authored sprite as a white coverage mask. The sprite's colour is discarded; its
    /// blue channel becomes the mask's alpha.
    /// </summary>
    private static bool TryLoadMask(string asset, IFentaTecLogger? logger, out Bgra32[] pixels, out int width, out int height)
    {
        pixels = Array.Empty<Bgra32>();
        width = 0;
        height = 0;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "weather", asset);
        try
        {
            var (read, w, h) = PngReader.Read(path);
            // A decoded buffer shorter than width x height would index past its end during the
            // stretch, so it is refused as unreadable.
            if (w <= 0 || h <= 0 || read.Length < w * h)
            {
                return false;
            }

            for (int i = 0; i < read.Length; i++)
            {
                // Colour is forced to white so the vertex tint alone sets the streak colour; the
                // blue channel carries the coverage.
                read[i] = new Bgra32(255, 255, 255, read[i].B);
            }

            pixels = read;
            width = w;
            height = h;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, format and permission failures are caught; any other exception propagates
            // to the caller.
            logger?.Warning(LogCategory, string.Create(
                CultureInfo.InvariantCulture, $"Storm sheet '{asset}' could not be read ({ex.Message}); drawing generated streaks."));
            return false;
        }
    }

    /// <summary>
    /// Nearest-neighbour horizontal stretch of each mask row to the destination width, written
    /// from row <paramref name="destinationTop"/> down.
    /// </summary>
    private static void Stretch(
        ReadOnlySpan<Bgra32> source, int sourceWidth, int sourceHeight,
        Span<Bgra32> destination, int destinationWidth, int destinationTop)
    {
        for (int row = 0; row < sourceHeight; row++)
        {
            int sourceRow = row * sourceWidth;
            int destinationRow = (destinationTop + row) * destinationWidth;
            for (int column = 0; column < destinationWidth; column++)
            {
                // Integer scaling maps the last destination column to the last source column; the
                // clamp guards against rounding past it. With source 32 and destination 64, column
                // 63 reads source 31.
                int sourceColumn = Math.Min(column * sourceWidth / destinationWidth, sourceWidth - 1);
                destination[destinationRow + column] = source[sourceRow + sourceColumn];
            }
        }
    }

    /// <summary>
    /// The procedural drop sheet (10 columns of 32x256 cells, two rows, cell fraction 1/2),
    /// used when either shipped mask is unavailable.
    /// </summary>
    private static (Bgra32[] Pixels, int Width, int Height, float CellFraction) BuildFallbackSheet()
    {
        const int columns = 10;
        const int rows = 2;
        const int columnWidth = 32;
        const int cellHeight = 256;
        int width = columns * columnWidth;
        int height = rows * cellHeight;
        var sheet = new Bgra32[width * height];
        for (int column = 0; column < columns; column++)
        {
            // t runs 0..1 across the ten columns so each column gets a different core width, from
            // 0.30 to 0.44.
            float t = column / (float)Math.Max(columns - 1, 1);
            float latitude = 0.3f + 0.14f * t;
            // The multiply-by-7 and multiply-by-3 modulo 10 scatter the core offset and peak
            // across columns without a visible ramp; column 1 gives offsets 0.62 + 0.126 and peak
            // 0.75 + 0.075.
            float offsetCore = 0.62f + 0.18f * (column * 7 % 10) / 10f;
            float peakCore = 0.75f + 0.25f * (column * 3 % 10) / 10f;

            for (int row = 0; row < rows; row++)
            {
                // Row 0: sharp streaks; row 1: the same streaks with a wide defocus ring.
                bool defocused = row == 1;
                for (int v = 0; v < cellHeight; v++)
                {
                    // along spans -1..1 over the cell height, sampled at pixel centres.
                    float along = ((v + 0.5f) / cellHeight) * 2f - 1f;
                    // The fourth-power falloff keeps the streak nearly full until the ends, then
                    // drops sharply to zero at along = ±1.
                    float cylinder = MathF.Sqrt(Math.Clamp(1f - along * along * along * along, 0f, 1f));
                    // The sharp streak fades from full at the top (along -1) to 0.35 at the
                    // bottom; the defocused one stays even.
                    float fade = defocused ? 1f : 0.35f + 0.65f * MathF.Pow(1f - (along + 1f) * 0.5f, 0.7f);

                    // A narrow Gaussian bump near the top of the cell, centred at along -0.82,
                    // adds a bright head to sharp streaks only.
                    float ringCenter = (along + 0.82f) / 0.07f;
                    float ring = defocused ? 0 : 0.55f * MathF.Exp(-0.5f * ringCenter * ringCenter);

                    for (int u = 0; u < columnWidth; u++)
                    {
                        float across = MathF.Abs(((u + 0.5f) / columnWidth) * 2f - 1f);
                        float coreWidth = defocused ? 0.95f : latitude;
                        // Dividing by the core width lets every profile test against a unit radius
                        // regardless of column.
                        float normalized = across / coreWidth;

                        float profile;
                        if (defocused)
                        {
                            float ringRadius = (normalized - 0.78f) / 0.16f;
                            // Beyond 1.15 core widths the defocused cell is transparent, leaving a
                            // gap between neighbouring columns.
                            profile = normalized > 1.15f
                                ? 0f
                                : 0.30f * MathF.Exp(-0.5f * ringRadius * ringRadius)
                                + 0.04f * (1f - Math.Min(normalized, 1f));
                        }
                        else
                        {
                            float coreRadius = (normalized - offsetCore) / 0.14f;
                            float core = peakCore * MathF.Exp(-0.5f * coreRadius * coreRadius);
                            float halo = normalized < 1f ? 0.14f * (1f - normalized * normalized) : 0f;
                            // The cut at 1.2 core widths keeps sharp streaks inside their 32-pixel
                            // cell.
                            profile = normalized > 1.2f ? 0f : core + halo;
                            profile += ring * MathF.Exp(-2.5f * normalized * normalized);
                        }

                        float intensity = profile * cylinder * fade;
                        // Intensity is clamped before scaling because core, halo and ring can sum
                        // above 1.
                        byte alpha = (byte)(Math.Clamp(intensity, 0f, 1f) * 255f);
                        sheet[(row * cellHeight + v) * width + column * columnWidth + u] = new Bgra32(255, 255, 255, alpha);
                    }
                }
            }
        }

        return (sheet, width, height, 0.5f);
    }

    /// <summary>
    /// Creates the sheet as a linear, clamped texture. Mip levels are added while the halved cell
    /// width stays at least 8 pixels and the chain has levels left; with a single level the pixels
    /// are uploaded directly.
    /// </summary>
    internal static TextureHandle UploadSheet(IGraphicsDevice device, Bgra32[] pixels, int width, int height, int cellWidth)
    {
        int mipCount = 1;
        // Mips stop once the halved cell width would drop below 8, so a 32-wide cell allows at
        // most three levels (32, 16, 8) and columns never bleed into each other at small sizes.
        while ((cellWidth >> 1) >= 8 && mipCount < LinearMipChain.LevelCount(width, height))
        {
            mipCount++;
            cellWidth >>= 1;
        }

        if (mipCount == 1)
        {
            return device.CreateTexture(SheetTexture(width, height), pixels);
        }

        var levels = LinearMipChain.Build(pixels, width, height).Levels;
        int total = 0;
        for (int level = 0; level < mipCount; level++)
        {
            // The level sizes are summed so only the first mipCount levels of the full chain are
            // uploaded; each dimension halves but never below 1.
            total += Math.Max(1, width >> level) * Math.Max(1, height >> level);
        }

        var description = SheetTexture(width, height);
        description = description with { MipLevels = mipCount };
        return device.CreateTexture(description, levels.AsSpan(0, total));
    }

    internal static TextureDescription SheetTexture(int width, int height) =>
        new(width, height, 1, TextureFilter.Linear, TextureAddressMode.Clamp);

    /// <returns>
    /// The U span of splash-sheet column <paramref name="column"/> (0..3), with the ends swapped
    /// when <paramref name="flip"/> is set.
    /// </returns>
    internal static (float FromU, float ToU) SplashColumnUv(int column, bool flip)
    {
        float left = column / 4f;
        float right = (column + 1) / 4f;
        return flip ? (right, left) : (left, right);
    }

    /// <summary>
    /// The splash sheet: a shipped <c>rain_splashes.png</c> whose width is a multiple of 4 and
    /// whose height is even is copied three times as coverage masks, taken from its red, green and
    /// blue channels in turn and stacked top to bottom, followed by a blob strip half the source
    /// height tall (<see cref="FillBlobStrip"/>). Otherwise a procedural sheet of four 128-pixel
    /// columns by seven rows is built: ring cells in rows 0..5 and square blobs in row 6.
    /// </summary>
    internal static (Bgra32[] Pixels, int Width, int Height) BuildSplashSheet(
        IFentaTecLogger? logger = null)
    {
        if (TryLoadSheetPixels("rain_splashes.png", logger, out Bgra32[] source, out int width, out int height)
            && width % 4 == 0 && height % 2 == 0)
        {
            // rows is half the source height; the six band rows take the source height three times
            // and the blob strip adds one more rows, so the sheet is 7 x rows tall.
            int rows = height / 2;
            int cell = width;
            int sheetHeight = rows * 7;
            var sheet = new Bgra32[cell * sheetHeight];
            for (int band = 0; band < 3; band++)
            {
                // Each band starts two rows-units below the previous one, so bands sit at 0,
                // height and 2 x height.
                int target = band * 2 * rows;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = source[y * width + x];
                        byte mask = band switch { 0 => pixel.R, 1 => pixel.G, _ => pixel.B };
                        sheet[(target + y) * cell + x] = new Bgra32(255, 255, 255, mask);
                    }
                }
            }
            FillBlobStrip(sheet, cell, rows, logger);
            return (sheet, cell, sheetHeight);
        }
        // An empty asset name makes LoadSheet skip loading and go straight to the procedural
        // 512x896 sheet.
        return LoadSheet(string.Empty, logger, 128, 4, 7, (u, v, column, row) =>
        {
            if (row >= 6)
            {
                float square = MathF.Max(MathF.Abs(u), MathF.Abs(v));
                return Math.Clamp(1f - square, 0f, 1f) * Math.Clamp(1f - square, 0f, 1f);
            }
            // Each pair of rows gives eight ring roles; roleCenter grows 1/16..15/16, so later
            // cells have larger, fainter rings.
            float roleCenter = (((row % 2) * 4) + column + 0.5f) / 8f;
            float r = MathF.Sqrt(u * u + (v + 1f) * (v + 1f));
            float ring = Math.Clamp(1f - MathF.Abs(r - (0.30f + roleCenter * 1.10f)) / 0.22f, 0f, 1f);
            // Only the upper half (v below 0) is kept, so each ring is drawn as an arc rising from
            // the cell bottom.
            return ring * ring * (1f - roleCenter) * Math.Clamp(-v, 0f, 1f);
        });
    }

    /// <summary>
    /// Fills the strip below the six band rows with the droplet sprite (<c>rain_droplet.png</c>),
    /// scaled into each <paramref name="cell"/>-wide cell, or with a procedural round blob when the
    /// sprite cannot be loaded.
    /// </summary>
    private static void FillBlobStrip(Bgra32[] sheet, int width, int cell, IFentaTecLogger? logger)
    {
        // The strip begins after the six band rows, each cell pixels tall, matching the band
        // layout built above.
        int stripTop = 6 * cell;
        if (!TryLoadMask("rain_droplet.png", logger, out Bgra32[] blob, out int blobWidth, out int blobHeight)
            || blobWidth <= 0 || blobHeight <= 0)
        {
            for (int v = 0; v < cell; v++)
            {
                for (int x = 0; x < width; x++)
                {
                    // x modulo cell repeats the blob in every cell across the strip.
                    float u = ((x % cell + 0.5f) / cell) * 2f - 1f;
                    float along = ((v + 0.5f) / cell) * 2f - 1f;
                    float profile = Math.Clamp(1f - MathF.Sqrt(u * u + along * along), 0f, 1f);
                    sheet[(stripTop + v) * width + x] = new Bgra32(255, 255, 255, (byte)(profile * profile * 255f));
                }
            }
            return;
        }
        for (int row = 0; row < cell; row++)
        {
            int sourceY = Math.Min(blobHeight - 1, row * blobHeight / cell);
            for (int column = 0; column < width; column++)
            {
                // The source column repeats per cell, so each cell holds its own scaled copy of
                // the droplet.
                int sourceX = Math.Min(blobWidth - 1, column % cell * blobWidth / cell);
                sheet[(stripTop + row) * width + column] = blob[sourceY * blobWidth + sourceX];
            }
        }
    }

    /// <summary>
    /// Loads any strip as raw authored pixels — unlike <see cref="TryLoadMask"/> the colours stay,
    /// because the splash bands carry them.
    /// </summary>
    private static bool TryLoadSheetPixels(string asset, IFentaTecLogger? logger, out Bgra32[] pixels, out int width, out int height)
    {
        pixels = Array.Empty<Bgra32>();
        width = 0;
        height = 0;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "weather", asset);
        try
        {
            var (read, w, h) = PngReader.Read(path);
            if (w <= 0 || h <= 0 || read.Length < w * h)
            {
                return false;
            }

            pixels = read;
            width = w;
            height = h;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            logger?.Warning(LogCategory, string.Create(
                CultureInfo.InvariantCulture, $"Storm sheet '{asset}' could not be read ({ex.Message}); drawing generated splashes."));
            return false;
        }
    }

    /// <summary>
    /// The curtain plane (<c>rain_curtain.png</c>), or, when it is missing, a synthesised 256x256
    /// radial fade with a sinusoidal ripple.
    /// </summary>
    internal static (Bgra32[] Pixels, int Width, int Height) BuildCurtainSheet(IFentaTecLogger logger)
    {
        return LoadSheet("rain_curtain.png", logger, 256, 1, 1, (u, v, _, _) =>
        {
            float radius = MathF.Sqrt(u * u + v * v);
            float fade = Math.Clamp(1f - radius, 0f, 1f);
            return fade * fade * fade * (0.75f + 0.25f * MathF.Sin(u * 19f + v * 3f));
        });
    }

    /// <summary>
    /// Reads an authored strip as a coverage-only mask, or synthesises it. <paramref name="shape"/>
    /// gives the fallback intensity at cell-local (u, v) in -1..1.
    /// </summary>
    private static (Bgra32[] Pixels, int Width, int Height) LoadSheet(
        string asset, IFentaTecLogger? logger, int cell, int columns, int rows,
        Func<float, float, int, int, float> shape)
    {
        // A loaded strip is returned at its own size; callers must not assume it has the cell x
        // columns by cell x rows fallback dimensions.
        if (asset.Length > 0 && TryLoadMask(asset, logger, out Bgra32[] loaded, out int width, out int height))
        {
            return (loaded, width, height);
        }
        int sheetWidth = cell * columns;
        int sheetHeight = cell * rows;
        var sheet = new Bgra32[sheetWidth * sheetHeight];
        for (int y = 0; y < sheetHeight; y++)
        {
            int cellRow = y / cell;
            // v is cell-local, -1..1 at pixel centres; with a 128 cell, row 0 gives v = -0.992.
            float v = ((y - (cellRow * cell) + 0.5f) / cell) * 2f - 1f;
            for (int x = 0; x < sheetWidth; x++)
            {
                int cellColumn = x / cell;
                float u = ((x - (cellColumn * cell) + 0.5f) / cell) * 2f - 1f;
                float intensity = Math.Clamp(shape(u, v, cellColumn, cellRow), 0f, 1f);
                sheet[y * sheetWidth + x] = new Bgra32(255, 255, 255, (byte)(intensity * 255f));
            }
        }
        return (sheet, sheetWidth, sheetHeight);
    }
}
