using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FentaTec.UI.Text;

/// <summary>
/// On-disk cache for built font atlases. The cache key is a SHA-256
/// of the inputs that deterministically determine an atlas:
/// font bytes, pixel height, glyph kind, codepoint set (in order),
/// atlas width, SDF pad, and SDF on-edge value. Same key ⇒ same
/// atlas — bit-for-bit — so a cached file is exactly what would be
/// rebuilt.
/// </summary>
/// <remarks>
/// <para>
/// This class owns the disk I/O for font atlases —
/// <see cref="FontAtlasBuilder"/> stays pure, and the caller can
/// share a single cache directory across processes / engine
/// instances.
/// </para>
/// <para>
/// File format: a fixed binary header followed by the glyph table
/// and the pixel buffer. Versioned via a <c>byte</c> in the header
/// (<see cref="FormatVersion"/>); a file with a different version is
/// treated as a cache miss and rebuilt.
/// </para>
/// </remarks>
public static class FontAtlasCache
{
    /// <summary>
    /// This value is read back with ReadUInt32 and compared, so changing it turns every existing
    /// cache file into a miss.
    /// </summary>
    private const uint Magic = 0x49474641; // "AFGI" as little-endian bytes
    /// <summary>
    /// Bump this whenever the header or glyph layout changes, so older files are rejected rather
    /// than misread.
    /// </summary>
    private const byte FormatVersion = 2;

    /// <summary>
    /// Loads an atlas from <paramref name="cacheDirectory"/> keyed by the
    /// inputs of <c>FontAtlasBuilder.Build(fontData, pixelHeight,
    /// kind, codepoints, atlasWidth, sdfPadding, sdfOnEdge)</c>.
    /// If no cached atlas exists, the atlas is freshly built and
    /// then written through to the cache.
    /// </summary>
    /// <param name="cacheDirectory">
    /// Absolute or working-directory-relative path. The directory is
    /// created if it does not exist when the atlas has to be written.
    /// </param>
    /// <param name="fontData">
    /// Raw TrueType/OpenType bytes. The caller is responsible for any
    /// IO needed to read these — this class never reads the font file.
    /// </param>
    /// <param name="pixelHeight">
    /// Glyph rasterization height, forwarded to the builder.
    /// </param>
    /// <param name="kind">
    /// Rasterization mode, forwarded to the builder.
    /// </param>
    /// <param name="codepoints">
    /// Glyph set. Order is part of the key — passing the same list in
    /// a different order produces a different atlas, so it is a
    /// different cache entry.
    /// </param>
    /// <param name="atlasWidth">
    /// Atlas width, forwarded to the builder.
    /// </param>
    /// <param name="sdfPadding">
    /// SDF pad pixels, forwarded to the builder. Ignored for
    /// <see cref="FontAtlasKind.Coverage"/> but still folded into the
    /// key so a Coverage atlas cache entry is never used for SDF.
    /// </param>
    /// <param name="sdfOnEdge">
    /// SDF on-edge threshold, forwarded to the builder.
    /// </param>
    /// <returns>
    /// The cached or freshly built <see cref="FontAtlasData"/>.
    /// </returns>
    public static FontAtlasData LoadOrBuild(
        string cacheDirectory,
        byte[] fontData,
        float pixelHeight,
        FontAtlasKind kind = FontAtlasKind.Coverage,
        IReadOnlyList<int>? codepoints = null,
        int atlasWidth = 512,
        int sdfPadding = 4,
        byte sdfOnEdge = 128)
    {
        ArgumentNullException.ThrowIfNull(cacheDirectory);
        ArgumentNullException.ThrowIfNull(fontData);
        // The default is applied before hashing, so a null list and an explicit AsciiPrintable
        // share one key.
        codepoints ??= FontAtlasBuilder.AsciiPrintable;

        var key = ComputeKey(fontData, pixelHeight, kind, codepoints, atlasWidth, sdfPadding, sdfOnEdge);
        var path = Path.Combine(cacheDirectory, "font-" + key + ".atlas");

        // On success TryLoad always sets the out value, which makes the null-forgiving operator
        // hold here.
        if (TryLoad(path, out var cached))
            return cached!;

        var atlas = FontAtlasBuilder.Build(
            fontData: fontData,
            pixelHeight: pixelHeight,
            kind: kind,
            codepoints: codepoints,
            atlasWidth: atlasWidth,
            sdfPadding: sdfPadding,
            sdfOnEdge: sdfOnEdge);
        // A failed save is ignored; the freshly built atlas is returned either way.
        TrySave(path, atlas);
        return atlas;
    }

    /// <summary>
    /// Computes the cache key as a lowercase hex string of a SHA-256
    /// digest over the build inputs. Public so callers and tests can
    /// assert a known key for a known set of inputs.
    /// </summary>
    public static string ComputeKey(
        byte[] fontData,
        float pixelHeight,
        FontAtlasKind kind,
        IReadOnlyList<int> codepoints,
        int atlasWidth,
        int sdfPadding,
        byte sdfOnEdge)
    {
        ArgumentNullException.ThrowIfNull(fontData);
        ArgumentNullException.ThrowIfNull(codepoints);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The scratch span is reused for each field, and every append slices only the bytes that
        // were just written.
        Span<byte> scratch = stackalloc byte[sizeof(float) + sizeof(int) * 5];

        // Every input that changes the atlas must be hashed here; leaving one out would let
        // different builds share a file.
        hasher.AppendData(fontData);
        BinaryPrimitives.WriteSingleLittleEndian(scratch, pixelHeight);
        hasher.AppendData(scratch[..sizeof(float)]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, (int)kind);
        hasher.AppendData(scratch[..sizeof(int)]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, atlasWidth);
        hasher.AppendData(scratch[..sizeof(int)]);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, sdfPadding);
        hasher.AppendData(scratch[..sizeof(int)]);
        // onEdge is hashed as a single byte, so 128 contributes one byte rather than four.
        scratch[0] = sdfOnEdge;
        hasher.AppendData(scratch[..1]);
        // Codepoints are hashed one by one in order, so reordering the list changes the key.
        foreach (var cp in codepoints)
        {
            BinaryPrimitives.WriteInt32LittleEndian(scratch, cp);
            hasher.AppendData(scratch[..4]);
        }

        return Convert.ToHexStringLower(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Attempts to read a previously cached atlas from
    /// <paramref name="path"/>. Returns <see langword="false"/> on
    /// missing file, magic / version mismatch, or truncated read.
    /// Out parameter is non-null only on success.
    /// </summary>
    public static bool TryLoad(string path, out FontAtlasData? atlas)
    {
        atlas = null;
        if (!File.Exists(path)) return false;

        try
        {
            using var fs = File.OpenRead(path);
            // The reader is created with leaveOpen, so the stream's own using statement does the
            // closing.
            using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

            // Magic and version are checked before anything else is parsed, so a foreign or
            // outdated file costs only five bytes of reading.
            if (br.ReadUInt32() != Magic) return false;
            if (br.ReadByte() != FormatVersion) return false;

            // Field order here must mirror TrySave exactly; the file has no tags to recover from a
            // mismatch.
            var kind = (FontAtlasKind)br.ReadInt32();
            var width = br.ReadInt32();
            var height = br.ReadInt32();
            var basePixelHeight = br.ReadSingle();
            var ascent = br.ReadSingle();
            var descent = br.ReadSingle();
            var lineGap = br.ReadSingle();
            var sdfPadding = br.ReadInt32();
            var sdfOnEdge = br.ReadByte();
            var sdfPixelDistScale = br.ReadSingle();
            var emHeight = br.ReadSingle();

            var glyphCount = br.ReadInt32();
            // Invalid sizes are turned away before they can drive allocation or reach the
            // FontAtlasData constructor, which would throw.
            if (width <= 0 || height <= 0 || glyphCount < 0) return false;

            var glyphs = new GlyphInfo[glyphCount];
            for (var i = 0; i < glyphCount; i++)
            {
                var codepoint = br.ReadInt32();
                var atlasX = br.ReadInt32();
                var atlasY = br.ReadInt32();
                var glyphW = br.ReadInt32();
                var glyphH = br.ReadInt32();
                var offsetX = br.ReadSingle();
                var offsetY = br.ReadSingle();
                var advance = br.ReadSingle();
                glyphs[i] = new GlyphInfo(
                    Codepoint: codepoint,
                    AtlasX: atlasX,
                    AtlasY: atlasY,
                    Width: glyphW,
                    Height: glyphH,
                    OffsetX: offsetX,
                    OffsetY: offsetY,
                    Advance: advance);
            }

            // A short read returns fewer bytes rather than throwing, so the length check below is
            // what catches truncation.
            var pixels = br.ReadBytes(width * height);
            if (pixels.Length != width * height) return false;

            atlas = new FontAtlasData(
                kind, width, height, pixels,
                basePixelHeight, ascent, descent, lineGap,
                glyphs,
                sdfPadding, sdfOnEdge, sdfPixelDistScale, emHeight);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
        {
            // Any read failure (truncation, magic corruption, etc.)
            // is treated as a cache miss; the caller will rebuild
            // and re-save, overwriting the bad file.
            return false;
        }
    }

    /// <summary>
    /// Writes <paramref name="atlas"/> to <paramref name="path"/>,
    /// creating the parent directory if needed. Silent-failure
    /// policy: any I/O exception is swallowed and the call returns
    /// <see langword="false"/> — a cache is an optimization, not a
    /// correctness requirement, so a read-only filesystem must not
    /// break asset loading.
    /// </summary>
    public static bool TrySave(string path, FontAtlasData atlas)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(atlas);

        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // File.Create truncates any existing file, which is how a bad cache entry gets
            // overwritten.
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true);

            // Write order must stay in step with TryLoad and FormatVersion.
            bw.Write(Magic);
            bw.Write(FormatVersion);
            bw.Write((int)atlas.Kind);
            bw.Write(atlas.Width);
            bw.Write(atlas.Height);
            bw.Write(atlas.BasePixelHeight);
            bw.Write(atlas.Ascent);
            bw.Write(atlas.Descent);
            bw.Write(atlas.LineGap);
            bw.Write(atlas.SdfPadding);
            bw.Write(atlas.SdfOnEdge);
            bw.Write(atlas.SdfPixelDistScale);
            bw.Write(atlas.EmHeight);

            bw.Write(atlas.Glyphs.Count);
            foreach (var g in atlas.Glyphs)
            {
                bw.Write(g.Codepoint);
                bw.Write(g.AtlasX);
                bw.Write(g.AtlasY);
                bw.Write(g.Width);
                bw.Write(g.Height);
                bw.Write(g.OffsetX);
                bw.Write(g.OffsetY);
                bw.Write(g.Advance);
            }

            // The pixels go last with no length prefix; the reader derives their size as width ×
            // height.
            bw.Write(atlas.Pixels);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
