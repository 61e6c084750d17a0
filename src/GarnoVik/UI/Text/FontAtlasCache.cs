/*
 * Keeps built atlases on disk, keyed by a 64-bit FNV-1a hash of the font bytes and every build
 * parameter. LoadOrBuild turns the key into a file name and tries TryLoad; on a miss it builds the
 * atlas and passes it to TrySave. The file holds, in order, the magic number, the version byte,
 * the atlas scalars, the glyph count, one fixed-size record per glyph and then the raw pixels.
 * TryLoad must read exactly the fields, types and order that TrySave writes. Both turn I/O
 * failures into a false return, so a bad or unwritable cache only means rebuilding.
 */
namespace GarnoVik.UI.Text;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// On-disk cache for built <see cref="FontAtlasData"/>, so a previously built atlas is reused
/// instead of rasterised again.
/// </summary>
public static class FontAtlasCache
{
    private const uint Magic = 0x4947_4641; // "AFGI" little-endian
    /// <summary>
    /// TryLoad treats any file whose version byte differs from this value as a miss, so files in
    /// another layout get rebuilt.
    /// </summary>
    private const byte FormatVersion = 1;

    /// <summary>
    /// Returns the cached atlas for this font + parameter combination, building and storing
    /// it first on a miss. The key folds in the font bytes themselves, so editing a font file
    /// in place invalidates automatically.
    /// </summary>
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
        // Resolved before hashing, so a null list and an explicit AsciiPrintable produce the same
        // key and file.
        codepoints ??= FontAtlasBuilder.AsciiPrintable;

        string key = ComputeKey(fontData, pixelHeight, kind, codepoints, atlasWidth, sdfPadding, sdfOnEdge);
        string path = Path.Combine(cacheDirectory, "font-" + key + ".atlas");

        // A true return always sets cached, hence the null-forgiving operator.
        if (TryLoad(path, out FontAtlasData? cached))
            return cached!;

        FontAtlasData built = FontAtlasBuilder.Build(
            fontData, pixelHeight, kind, codepoints, atlasWidth, sdfPadding, sdfOnEdge);
        // The save result is ignored: the built atlas is returned whether or not it reached disk.
        TrySave(path, built);
        return built;
    }

    /// <summary>FNV-1a hash of the font bytes and every parameter that changes the bake.</summary>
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

        // 64-bit FNV-1a offset basis. Mix XORs each byte in and then multiplies by the 64-bit FNV
        // prime.
        ulong hash = 14695981039346656037UL;
        static void Mix(ReadOnlySpan<byte> bytes, ref ulong h)
        {
            foreach (byte b in bytes)
            {
                h ^= b;
                h *= 1099511628211UL;
            }
        }

        Mix(fontData, ref hash);

        // One 8-byte scratch buffer is reused; each write fills its first 4 bytes, and only those
        // are mixed. Fixed little-endian encoding keeps the key the same on any host byte order.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteSingleLittleEndian(scratch, pixelHeight);
        Mix(scratch[..4], ref hash);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, (int)kind);
        Mix(scratch[..4], ref hash);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, atlasWidth);
        Mix(scratch[..4], ref hash);
        BinaryPrimitives.WriteInt32LittleEndian(scratch, sdfPadding);
        Mix(scratch[..4], ref hash);
        // sdfOnEdge is one byte, so only one byte is mixed.
        scratch[0] = sdfOnEdge;
        Mix(scratch[..1], ref hash);
        // Codepoints are hashed in order, so the same set listed differently gives a different
        // key, matching the different glyph order Build would produce.
        foreach (int codepoint in codepoints)
        {
            BinaryPrimitives.WriteInt32LittleEndian(scratch, codepoint);
            Mix(scratch[..4], ref hash);
        }

        // x16 zero-pads to 16 hex digits, so every cache file name has the same length.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    public static bool TryLoad(string path, out FontAtlasData? atlas)
    {
        atlas = null;
        if (!File.Exists(path))
            return false;

        try
        {
            using var stream = File.OpenRead(path);
            // leaveOpen leaves disposal of the stream to its own using.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // Short-circuit: the version byte is read only when the magic matches.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion)
                return false;

            var kind = (FontAtlasKind)reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            float basePixelHeight = reader.ReadSingle();
            float ascent = reader.ReadSingle();
            float descent = reader.ReadSingle();
            float lineGap = reader.ReadSingle();
            int sdfPadding = reader.ReadInt32();
            byte sdfOnEdge = reader.ReadByte();
            float sdfPixelDistScale = reader.ReadSingle();

            int glyphCount = reader.ReadInt32();
            // Sizes and count are checked before any array is allocated from them.
            if (width <= 0 || height <= 0 || glyphCount < 0)
                return false;

            var glyphs = new GlyphInfo[glyphCount];
            // A file cut short makes these Read calls throw EndOfStreamException, an IOException,
            // which the filter below turns into a miss.
            for (int i = 0; i < glyphCount; i++)
            {
                glyphs[i] = new GlyphInfo(
                    Codepoint: reader.ReadInt32(),
                    AtlasX: reader.ReadInt32(),
                    AtlasY: reader.ReadInt32(),
                    Width: reader.ReadInt32(),
                    Height: reader.ReadInt32(),
                    OffsetX: reader.ReadSingle(),
                    OffsetY: reader.ReadSingle(),
                    Advance: reader.ReadSingle());
            }

            // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the
            // explicit length comparison.
            var pixels = reader.ReadBytes(width * height);
            if (pixels.Length != width * height)
                return false;

            // The constructor repeats the pixel-length check and throws ArgumentException, which
            // the filter also catches.
            atlas = new FontAtlasData(kind, width, height, pixels, basePixelHeight,
                ascent, descent, lineGap, glyphs, sdfPadding, sdfOnEdge, sdfPixelDistScale);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A truncated or stale cache entry is just a miss; the caller rebakes.
            return false;
        }
    }

    public static bool TrySave(string path, FontAtlasData atlas)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(atlas);

        try
        {
            // A bare file name has no directory part, so nothing is created; CreateDirectory does
            // nothing for an existing directory.
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // File.Create truncates an existing file, so a rewrite leaves no old trailing bytes.
            using var stream = File.Create(path);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write((int)atlas.Kind);
            writer.Write(atlas.Width);
            writer.Write(atlas.Height);
            writer.Write(atlas.BasePixelHeight);
            writer.Write(atlas.Ascent);
            writer.Write(atlas.Descent);
            writer.Write(atlas.LineGap);
            writer.Write(atlas.SdfPadding);
            // Written as one byte to pair with ReadByte in TryLoad. The float OffsetX, OffsetY and
            // Advance below likewise pair with ReadSingle.
            writer.Write(atlas.SdfOnEdge);
            writer.Write(atlas.SdfPixelDistScale);

            writer.Write(atlas.Glyphs.Count);
            foreach (GlyphInfo glyph in atlas.Glyphs)
            {
                writer.Write(glyph.Codepoint);
                writer.Write(glyph.AtlasX);
                writer.Write(glyph.AtlasY);
                writer.Write(glyph.Width);
                writer.Write(glyph.Height);
                writer.Write(glyph.OffsetX);
                writer.Write(glyph.OffsetY);
                writer.Write(glyph.Advance);
            }

            // Write(byte[]) emits the raw bytes with no length prefix; TryLoad recovers the length
            // from width * height.
            writer.Write(atlas.Pixels);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unwritable cache directory degrades to "no cache", never a load failure.
            return false;
        }
    }
}
