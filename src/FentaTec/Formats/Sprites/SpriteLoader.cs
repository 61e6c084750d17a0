/*
 * Turns the bytes of a sprite or font file into a SpriteAsset holding decoded textures, per-frame
 * geometry and, where the file has them, a palette, a character map or a tile grid. Load tests for
 * an ILFF container first and passes form FONT to LoadFont. LoadFont needs FNTH and ANMF chunks,
 * decodes each TEXH/BODY pair and builds a 256-entry character map from TRAN or TRN2. Otherwise
 * the 'LOOP' version picks the reader: 12 goes to PackPicture, 1 to a single-image reader, and 7
 * and 9 to one shared multi-frame reader. Failed bounds and format checks throw
 * TextureFormatException with the asset name.
 */
using System.Buffers.Binary;
using FentaTec.Core;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Textures;

namespace FentaTec.Formats.Sprites;

// SPRITE.*, FONT.* and any other *.ILF content is one of two containers.
//   * An ILFF container with form FONT: FNTH, ANMF, TEXH/BODY pairs and
//     TRAN or TRN2.
//   * A 'LOOP' asset whose version selects the layout: 1, 7 and 9 are read
//     here, 10 is an unpacked font and 12 a packed picture.
public static class SpriteLoader
{
    /// <summary>
    /// Size of every palette and of the character map: one entry per byte value, so a byte-sized
    /// code indexes them directly.
    /// </summary>
    const int PaletteEntryCount = 256;

    public static SpriteAsset Load(ReadOnlyMemory<byte> data, string name = "")
    {
        ReadOnlySpan<byte> span = data.Span;
        // The ILFF test runs first, so a buffer that also begins like a 'LOOP' asset is read as
        // ILFF.
        if (IlffContainer.IsIlff(span))
        {
            IlffContainer container = IlffContainer.Read(data);
            // The ILFF branch reads fonts only; any other form is refused.
            return container.FormType == IlffTags.Font
                ? LoadFont(container, name)
                : throw new TextureFormatException($"Invalid sprite file '{name}': ILFF form '{container.FormType}' is not a font.");
        }

        if (!TexFile.IsLoopAsset(span))
            throw new TextureFormatException($"Invalid sprite file '{name}': not an ILFF container and not a 'LOOP' asset.");

        uint version = TexFile.ReadVersion(span);
        // Version 12 goes to the packed-picture reader, which takes the memory rather than the
        // span.
        if (version == 12)
        {
            return LoadPack(data, name);
        }

        // Version 5 is listed only to give a clearer refusal; it and any unlisted version throw.
        return version switch
        {
            1 => LoadLoop1(span, name),
            7 => LoadLoop7(span, name),
            9 => LoadLoop9(span, name),
            10 => UnpackedFontLoader.Load(span, name),
            5 => throw new TextureFormatException(
                $"Sprite '{name}' is a version {version} container, which the original refuses with " +
                "\"The font '%s' must be packed.\" — this version is not supported."),
            _ => throw new TextureFormatException($"Invalid sprite file '{name}': unknown 'LOOP' version {version}.")
        };
    }

    static SpriteAsset LoadPack(ReadOnlyMemory<byte> data, string name)
    {
        PackPicture.Content pack = PackPicture.Read(data);
        TextureImage[] textures = new TextureImage[pack.Frames.Count];
        SpriteFrame[] frames = new SpriteFrame[pack.Frames.Count];
        // Each packed frame yields one texture and one frame that points at it by index i, so the
        // two arrays stay parallel.
        for (int i = 0; i < pack.Frames.Count; i++)
        {
            PackPicture.Frame frame = pack.Frames[i];
            // A frame's compressed form is decoded when present; otherwise its stored image is
            // used as is.
            textures[i] = frame.Compressed?.Decode() ??
                frame.Image;

            frames[i] = new SpriteFrame(
                i, frame.LogicalWidth, frame.LogicalHeight,
                frame.OffsetX, frame.OffsetY, frame.Advance, U1: 1f, V1: 1f);
        }

        // A grid is kept only when both counts are positive; otherwise the asset has no tile
        // layout and SpriteSheet lays its frames out in a grid of its own.
        SpriteTileLayout? layout = pack.GridColumns > 0 && pack.GridRows > 0
            ? new SpriteTileLayout(pack.GridColumns, pack.GridRows, pack.GridCells.ToArray())
            : null;
        // The 65536 marker is set only for a single-frame pack, the same rule LoadMultiFrame uses.
        return new SpriteAsset(name, SpriteKind.Loop9, textures, frames,
            pack.LogicalWidth, pack.LogicalHeight, 0,
            (uint)(frames.Length == 1 ? 65536 : 0), null, null, layout);
    }

    static SpriteAsset LoadFont(IlffContainer container, string name)
    {
        IlffChunk header = RequireChunk(container, "FNTH", name);
        IlffChunk glyphs = RequireChunk(container, "ANMF", name);
        ReadOnlySpan<byte> fnth = header.Payload.Span;
        // Six little-endian dwords are expected at 0 to 20; the dword at 8 is not read.
        if (fnth.Length < 24)
            throw new TextureFormatException($"Font '{name}' has a {fnth.Length}-byte FNTH chunk; six dwords are required.");

        // Integer type 0 marks the font with 65536; any other type leaves 0.
        uint integerType = BinaryPrimitives.ReadUInt32LittleEndian(fnth);
        // A count with its top bit set becomes negative here, and ReadGlyphRecords refuses it.
        int glyphCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(fnth[4..]);
        int defaultAdvance = (int)BinaryPrimitives.ReadUInt32LittleEndian(fnth[12..]);
        int defaultWidth = (int)BinaryPrimitives.ReadUInt32LittleEndian(fnth[16..]);
        int defaultHeight = (int)BinaryPrimitives.ReadUInt32LittleEndian(fnth[20..]);
        uint defaultAdvanceFixed = integerType != 0 ? 0u : 65536u;

        // Textures are added in TEXH chunk order, so a glyph's texture index, read from byte 20 of
        // its record, counts TEXH chunks from zero.
        TextureImage[] textures = LoadTexturesFromChunks(container, name);
        SpriteFrame[] frames = ReadGlyphRecords(glyphs.Payload.Span, glyphCount, name);
        // The map is read after ReadGlyphRecords has already refused a negative glyph count.
        byte[] characterMap = ReadCharacterMap(container, glyphCount, name);
        return new SpriteAsset(name, SpriteKind.Font, textures, frames, defaultWidth, defaultHeight, defaultAdvance, defaultAdvanceFixed, null, characterMap, null);
    }

    static SpriteFrame[] ReadGlyphRecords(ReadOnlySpan<byte> anmf, int glyphCount, string name)
    {
        // The product is taken in long so that a huge count cannot wrap past the check; for
        // example, 100 glyphs need 4000 bytes.
        if (glyphCount < 0 || glyphCount * 40L > anmf.Length)
            throw new TextureFormatException($"Font '{name}' declares {glyphCount} glyphs but its ANMF chunk holds {anmf.Length / 40}.");

        SpriteFrame[] glyphs = new SpriteFrame[glyphCount];
        for (int i = 0; i < glyphCount; i++)
        {
            // Each glyph has a fixed 40-byte record at i*40. The texture index is at 20, width at
            // 22, height at 24, advance at 26 and the signed offsets at 34 and 36. The dword at 0
            // and the floats at 4, 8, 12 and 16 fill the remaining slots.
            ReadOnlySpan<byte> record = anmf.Slice(i * 40, 40);
            glyphs[i] = new SpriteFrame(
                BinaryPrimitives.ReadInt16LittleEndian(record[20..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[22..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[24..]),
                BinaryPrimitives.ReadInt16LittleEndian(record[34..]),
                BinaryPrimitives.ReadInt16LittleEndian(record[36..]),
                BinaryPrimitives.ReadUInt16LittleEndian(record[26..]),
                BinaryPrimitives.ReadUInt32LittleEndian(record),
                BinaryPrimitives.ReadSingleLittleEndian(record[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[8..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[12..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[16..]));
        }
        return glyphs;
    }

    // The tile grid a multi-frame asset points at: a 'LOOP' header with the column and row counts at 16 and 20,
    // then one 16-byte record per cell whose byte 12 names its frame.
    static SpriteTileLayout ReadTileLayout(ReadOnlySpan<byte> data, int offset, int frameCount, string name)
    {
        // The 24-byte grid header must fit before any field is read.
        if (offset < 0 || offset + 24 > data.Length)
            throw new TextureFormatException($"Sprite '{name}' points at a tile grid at offset {offset}, outside its {data.Length} bytes.");

        ReadOnlySpan<byte> tileSection = data[offset..];
        if (!TexFile.IsLoopAsset(tileSection))
            throw new TextureFormatException($"Sprite '{name}' has a tile grid without the 'LOOP' magic.");

        // The counts are read as uint and cast, so a value above int.MaxValue turns negative and
        // fails the next check.
        int columns = (int)BinaryPrimitives.ReadUInt32LittleEndian(tileSection[16..]);
        int rows = (int)BinaryPrimitives.ReadUInt32LittleEndian(tileSection[20..]);
        if (columns <= 0 || rows <= 0)
            throw new TextureFormatException($"Sprite '{name}' has a {columns}x{rows} tile grid.");

        int cellCount = columns * rows;
        // For example, a 4x3 grid needs 24 + 12*16 = 216 bytes from the grid's offset.
        if (24L + cellCount * 16L > tileSection.Length)
            throw new TextureFormatException($"Sprite '{name}' declares a {columns}x{rows} tile grid that does not fit in its remaining {tileSection.Length} bytes.");

        byte[] cells = new byte[cellCount];
        for (int cell = 0; cell < cellCount; cell++)
        {
            ReadOnlySpan<byte> record = tileSection.Slice(24 + cell * 16, 16);
            // Only byte 12 of each 16-byte cell record is used.
            byte frame = record[12];
            // A cell naming a frame past the frame list is a broken container.
            if (frame > frameCount)
                throw new TextureFormatException($"Sprite '{name}' tile {cell} names frame {frame}, past its {frameCount} frames.");
            // Cells are stored in record order, one frame number per cell.
            cells[cell] = frame;
        }

        return new SpriteTileLayout(columns, rows, cells);
    }

    // TRAN: 512 bytes, two per character code; the first byte of each pair is
    // the code's 1-based glyph number, 0 for none.
    static byte[] ReadCharacterMap(IlffContainer container, int glyphCount, string name)
    {
        // When both chunks are present, TRAN is used and TRN2 is ignored.
        if (container.TryFindChunk(FourCc.FromString("TRAN"), out IlffChunk tran))
            return ReadCharacterMap(tran.Payload.Span, name);

        // TRN2 instead lists a 16-bit character code per glyph.
        if (container.TryFindChunk(FourCc.FromString("TRN2"), out IlffChunk sequence))
            return ReadGlyphCodes(sequence.Payload.Span, glyphCount, name);

        throw new TextureFormatException($"ILF file corrupt: font '{name}' has neither a 'TRAN' nor a 'TRN2' chunk.");
    }

    static byte[] ReadGlyphCodes(ReadOnlySpan<byte> trn2, int glyphCount, string name)
    {
        // Dividing the length, instead of multiplying the count, keeps this check free of
        // overflow.
        if (trn2.Length / 2 < glyphCount)
            throw new TextureFormatException($"Font '{name}' has a {trn2.Length}-byte TRN2 chunk for {glyphCount} glyphs; {glyphCount * 2} are required.");

        // The map is the inverse of TRN2: indexed by character code, holding the 1-based glyph
        // number, the same shape ReadCharacterMap builds from TRAN.
        byte[] map = new byte[PaletteEntryCount];
        // The loader has at most 255 valid glyph IDs and then stops the loop.
        int loaded = Math.Min(glyphCount, 255);
        for (int code = 0; code < loaded; code++)
        {
            // Here code is the glyph index and the value read is the character. If glyph 0's entry
            // is 65, map[65] becomes 1. Values of 256 or more do not fit the map and are dropped.
            // When two glyphs name the same character, the later glyph wins. With at most 255
            // glyphs, code+1 peaks at 255 and still fits in a byte.
            ushort table = BinaryPrimitives.ReadUInt16LittleEndian(trn2[(code * 2)..]);
            if (table < PaletteEntryCount)
                map[table] = (byte)(code + 1);
        }

        return map;
    }

    static byte[] ReadCharacterMap(ReadOnlySpan<byte> tran, string name)
    {
        // TRAN carries two bytes for each of the 256 codes, so 512 bytes are needed.
        if (tran.Length < 512)
            throw new TextureFormatException($"Font '{name}' has a {tran.Length}-byte TRAN chunk; 512 are required.");

        byte[] map = new byte[PaletteEntryCount];
        for (int i = 0; i < PaletteEntryCount; i++)
            map[i] = tran[i * 2];
        return map;
    }

    static TextureImage[] LoadTexturesFromChunks(IlffContainer container, string name)
    {
        FourCc textureHeader = FourCc.FromString("TEXH");
        List<TextureImage> textures = [];
        IReadOnlyList<IlffChunk> chunks = container.Chunks;
        // Every TEXH in the chunk list is decoded with the BODY chunk right after it; a BODY chunk
        // anywhere else is not read.
        for (int i = 0; i < chunks.Count; i++)
        {
            if (chunks[i].Id != textureHeader)
                continue;
            if (i + 1 >= chunks.Count || chunks[i + 1].Id != IlffTags.Body)
                throw new TextureFormatException($"Sprite '{name}' has a TEXH chunk that is not followed by a BODY chunk.");
            TextureDescriptor descriptor = TextureDescriptor.ReadTexh(chunks[i].Payload.Span);
            textures.Add(TextureDecoder.Decode(in descriptor, chunks[i + 1].Payload.Span, default));
        }

        // A font without a single TEXH is refused rather than returned with no images.
        return textures.Count > 0 ? [.. textures] : throw new TextureFormatException($"Sprite '{name}' holds no textures.");
    }

    static SpriteAsset LoadLoop1(ReadOnlySpan<byte> data, string name)
    {
        // The header is 28 bytes; the pixel data starts right after it, at 28.
        Require(data, 28, name);
        int paletteOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[12..]);
        Bgra32[]? palette = null;
        uint paletteFlags;
        // With a palette, the format dword from the palette's header sets the descriptor flags;
        // without one, the flags are 2.
        if (paletteOffset != 0)
        {
            (palette, paletteFlags) = ReadPalette(data, paletteOffset, name);
        }
        else
            paletteFlags = 2;

        int textureDepth = BinaryPrimitives.ReadUInt16LittleEndian(data[22..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data[24..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]);

        // One texture and one frame cover the whole image, using the 16-bit depth, width and
        // height at 22, 24 and 26.
        TextureDescriptor descriptor = TextureDescriptor.Create(paletteFlags, width, height, textureDepth, 0, 0u);
        TextureImage texture = TextureDecoder.Decode(in descriptor, data[28..], palette);
        SpriteFrame[] frames = [new SpriteFrame(0, width, height, 0, 0, 0, U1: 1f, V1: 1f)];
        // A version 1 asset is always a single image, so the 65536 marker is always set.
        return new SpriteAsset(name, SpriteKind.Loop1, [texture], frames, width, height, 0, 65536, palette, null, null);
    }

    /// <summary>
    /// Version 7: frames described by 40-byte records.
    /// </summary>
    static SpriteAsset LoadLoop7(ReadOnlySpan<byte> data, string name)
        => LoadMultiFrame(data, name, SpriteKind.Loop7, 40);

    /// <summary>
    /// Version 9: frames described by 32-byte records.
    /// </summary>
    static SpriteAsset LoadLoop9(ReadOnlySpan<byte> data, string name)
        => LoadMultiFrame(data, name, SpriteKind.Loop9, 32);

    static SpriteAsset LoadMultiFrame(ReadOnlySpan<byte> data, string name, SpriteKind kind, int recordSize)
    {
        // The 52-byte header holds texture flags at 18, the palette offset at 24, the grid offset
        // at 28, the frame count at 32, the default size at 40 and 44, and fallback format flags
        // at 48. Frame records start at 52.
        Require(data, 52, name);
        int paletteOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[24..]); // 0 when there is none
        int frameCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[32..]);
        int defaultWidth = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[40..]);
        int defaultHeight = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[44..]);
        ushort textureFlags = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);

        Bgra32[]? palette = null;
        uint paletteFlags;
        // A palette, when present, supplies the format flags; otherwise the header's dword at 48
        // does.
        if (paletteOffset != 0)
        {
            (palette, paletteFlags) = ReadPalette(data, paletteOffset, name);
        }
        else
            paletteFlags = BinaryPrimitives.ReadUInt32LittleEndian(data[48..]);

        // For example, 3 version-9 frames need 52 + 3*32 = 148 bytes; the sum is computed in long
        // so a large count cannot wrap.
        if (frameCount < 0 || 52L + (long)frameCount * recordSize > data.Length)
            throw new TextureFormatException($"Sprite '{name}' declares {frameCount} frames, which do not fit in {data.Length} bytes.");

        // The 65536 marker is set only when there is exactly one frame.
        uint fixedAdvance = frameCount == 1 ? 65536u : 0;
        TextureImage[] textures = new TextureImage[frameCount];
        SpriteFrame[] frames = new SpriteFrame[frameCount];
        for (int i = 0; i < frameCount; i++)
        {
            ReadOnlySpan<byte> record = data.Slice(52 + i * recordSize, recordSize);
            int imageOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(record);
            uint frameFlags;
            int textureDepth, width, height, advance, offsetX, offsetY;
            uint frameProgram;
            // Version 9 packs 16-bit fields and carries per-frame format flags and a frame
            // program. Version 7 uses dwords, shares the palette or header flags, and has no frame
            // program.
            if (kind == SpriteKind.Loop9)
            {
                frameFlags = BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
                textureDepth = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]);
                width = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
                height = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
                advance = BinaryPrimitives.ReadUInt16LittleEndian(record[14..]);
                offsetX = BinaryPrimitives.ReadInt16LittleEndian(record[22..]);
                offsetY = BinaryPrimitives.ReadInt16LittleEndian(record[24..]);
                frameProgram = BinaryPrimitives.ReadUInt32LittleEndian(record[28..]);
            }
            else
            {
                frameFlags = paletteFlags;
                textureDepth = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
                width = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[8..]);
                height = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
                advance = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
                // The offsets are read as uint and cast, so a stored negative value comes through
                // as a negative int.
                offsetX = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[32..]);
                offsetY = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[36..]);
                frameProgram = 0;
            }

            // Only the start offset is checked; the decoder receives everything from there to the
            // end of the buffer.
            if (imageOffset < 0 || imageOffset > data.Length)
                throw new TextureFormatException($"Sprite '{name}' frame {i} points at offset {imageOffset}, outside its {data.Length} bytes.");

            // The header's texture flags from byte 18 apply to every frame, alongside each frame's
            // own format flags.
            TextureDescriptor descriptor = TextureDescriptor.Create(frameFlags, width, height, textureDepth, textureFlags, frameProgram);
            textures[i] = TextureDecoder.Decode(in descriptor, data[imageOffset..], palette);
            frames[i] = new SpriteFrame(i, width, height, offsetX, offsetY, advance, frameProgram, U1: 1f, V1: 1f);
        }

        // A zero grid offset means there is no tile grid. Otherwise the cells' frame numbers are
        // checked against frameCount.
        int gridStart = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[28..]);
        SpriteTileLayout? layout = gridStart != 0 ? ReadTileLayout(data, gridStart, frameCount, name) : null;

        return new SpriteAsset(name, kind, textures, frames, defaultWidth, defaultHeight, 0, fixedAdvance, palette, null, layout);
    }

    // A 16-byte palette header whose last dword is the texture format, then 256 BGRA texels.
    static (Bgra32[] Palette, uint Meta) ReadPalette(ReadOnlySpan<byte> data, int offset, string name)
    {
        // The header and the table together take 16 + 256*4 = 1040 bytes, and all of them must fit
        // from the offset.
        const int PaletteHeaderSize = 16 + PaletteEntryCount * 4;
        int end = offset + PaletteHeaderSize;
        if (offset < 0 || end > data.Length)
            throw new TextureFormatException($"Sprite '{name}' has a palette at offset {offset} that does not fit in {data.Length} bytes.");

        uint meta = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 12)..]);
        ReadOnlySpan<byte> texels = data.Slice(offset + 16, PaletteEntryCount * 4);
        Bgra32[] palette = new Bgra32[PaletteEntryCount];
        for (int i = 0; i < PaletteEntryCount; i++)
        {
            ReadOnlySpan<byte> texel = texels.Slice(i * 4, 4);
            // The first three bytes of each entry give its colour, and the fourth is ignored.
            // Entry 0 gets alpha 0 and every other entry 255, so index 0 decodes as the
            // transparent colour.
            palette[i] = new Bgra32(texel[0], texel[1], texel[2], i == 0 ? (byte)0 : (byte)0xFF);
        }

        return (palette, meta);
    }

    /// <summary>
    /// Only LoadFont calls this, so its error message names a font.
    /// </summary>
    static IlffChunk RequireChunk(IlffContainer container, string tag, string name) =>
        container.TryFindChunk(FourCc.FromString(tag), out IlffChunk chunk)
            ? chunk
            : throw new TextureFormatException($"ILF file corrupt: font '{name}' has no '{tag}' chunk.");

    /// <summary>
    /// Checks only the fixed header length; reads past the header are bounded by their own checks.
    /// </summary>
    static void Require(ReadOnlySpan<byte> data, int size, string name)
    {
        if (data.Length < size)
            throw new TextureFormatException($"Sprite '{name}' is {data.Length} bytes; its header needs {size}.");
    }
}
