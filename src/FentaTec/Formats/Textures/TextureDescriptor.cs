using System.Buffers.Binary;

namespace FentaTec.Formats.Textures;

/// <summary>
/// What a texture asset declares about its own pixels: the gathered words of the retail
/// texture creator, which fill this same shape whether they read the body of a in-file chunk
/// or the parameters of a bare <c>.tex</c> asset.
/// </summary>
/// <remarks>
/// Every retail runtime here stores a <c>LOOP</c> chunk with its 8-byte chunk header removed, so
/// the in-file body fields below start at body offset 0 (games/igi/texture-bank.md §6.1).
/// </remarks>
public readonly struct TextureDescriptor
{
    /// <summary>The size of the in-file texture header: twelve little-endian words.</summary>
    public const int TexhSize = 24;

    /// <summary>The size of a bare asset's version 2 header: eight header bytes, then the parameter block.</summary>
    public const int TexVersion2HeaderSize = 24;

    /// <summary>The size of a bare asset's version 11 header: eight header bytes, then the parameter block.</summary>
    public const int TexVersion11HeaderSize = 32;

    /// <summary>
    /// Bit 6 of the format word: the payload then holds every mip level, level 0 first, each
    /// half the size of the one before (<c>TextureGetNumLevels</c>, games/igi/surfaces.md §4.4).
    /// </summary>
    public const uint MipChainFlag = 1 << 6;

    private TextureDescriptor(
        uint formatAndFlags,
        uint formatParameter,
        ushort secondaryFormat,
        int width,
        int height,
        int pitch)
    {
        FormatAndFlags = formatAndFlags;
        FormatParameter = formatParameter;
        SecondaryFormat = secondaryFormat;
        Width = width;
        Height = height;
        Pitch = pitch;
    }

    /// <summary>The format word: the format code with the mip-chain flag at bit 6.</summary>
    public uint FormatAndFlags { get; }

    /// <summary>The format parameter the header carries beside the format word.</summary>
    public uint FormatParameter { get; }

    /// <summary>The secondary format word the header carries.</summary>
    public ushort SecondaryFormat { get; }

    /// <summary>The picture width in pixels.</summary>
    public int Width { get; }

    /// <summary>The picture height in pixels.</summary>
    public int Height { get; }

    /// <summary>The level-0 row pitch in bytes, halved for each lower level.</summary>
    public int Pitch { get; }

    /// <summary>The format code: the format word with the mip-chain flag masked off.</summary>
    public TextureFormatCode Format => (TextureFormatCode)(int)(FormatAndFlags & 0xFFFFFFBFu);

    /// <summary>Tests the bit 6 flag: the payload carries level-0 plus its half, quarter, ... levels.</summary>
    public bool HasMipChain => (FormatAndFlags & MipChainFlag) != 0;

    /// <summary>
    /// The number of levels the payload carries: one without the flag, otherwise one more for
    /// every halving of both dimensions until either would reach zero.
    /// </summary>
    public int MipLevels
    {
        get
        {
            if (!HasMipChain)
            {
                return 1;
            }

            var levels = 1;
            int width = Width;
            int height = Height;
            // Stops when either dimension would reach zero, so a 256x64 chain has 7 levels (64 to
            // 1), not 9.
            while ((width >> 1) > 0 && (height >> 1) > 0)
            {
                width >>= 1;
                height >>= 1;
                levels++;
            }

            return levels;
        }
    }

    /// <summary>The byte span the payload occupies: every level at the source pitch, halved per level.</summary>
    public int PayloadSize
    {
        get
        {
            // Worked in int, so a large pitch and height can overflow here; the decoder repeats
            // the sizing in long.
            var total = 0;
            int levelPitch = Pitch;
            for (var level = 0; level < MipLevels; level++)
            {
                // Each level is pitch times height, with the pitch halved per level: pitch 512,
                // height 128 with three levels gives 65536 + 16384 + 4096 bytes.
                int levelHeight = Height >> level;
                total += levelPitch * levelHeight;
                levelPitch >>= 1;
            }

            return total;
        }
    }

    /// <summary>Reads the in-file <c>TEXH</c> chunk's 24-byte body.</summary>
    public static TextureDescriptor ReadTexh(ReadOnlySpan<byte> data)
    {
        Require(data, TexhSize, "TEXH chunk");

        ushort secondaryFormat = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
        ushort bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(data[22..]);
        // A zero or non-byte-aligned depth is refused because the pitch below is the secondary
        // word times depth over eight.
        if (bitsPerPixel == 0 || (bitsPerPixel % 8) != 0)
        {
            throw new TextureFormatException($"TEXH bit depth {bitsPerPixel} is not a whole number of bytes.");
        }

        return Validate(new(
            BinaryPrimitives.ReadUInt32LittleEndian(data),
            BinaryPrimitives.ReadUInt32LittleEndian(data[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[12..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[14..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[16..]),
            // The pitch is stored bit depth over eight, kept as an int (games/igi/surfaces.md §4.1).
            secondaryFormat * bitsPerPixel / 8));
    }

    /// <summary>
    /// Reads a version 2 (<c>0x34</c>) bare asset's parameter block (the bytes after its
    /// 8-byte asset header).
    /// </summary>
    public static TextureDescriptor ReadTexVersion2(ReadOnlySpan<byte> data)
    {
        Require(data, TexVersion2HeaderSize, ".tex version 2 header");

        // The pitch, width and height are 16-bit words at offsets 16, 18 and 20; the format word
        // follows at 22.
        ushort pitch = BinaryPrimitives.ReadUInt16LittleEndian(data[16..]);
        ushort width = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
        ushort height = BinaryPrimitives.ReadUInt16LittleEndian(data[20..]);

        // The format word is 16 bits here, so only the low half of the format-and-flags word can
        // be set for version 2.
        return Validate(new(
            BinaryPrimitives.ReadUInt16LittleEndian(data[22..]),
            0,
            BinaryPrimitives.ReadUInt16LittleEndian(data[8..]),
            width,
            height,
            pitch));
    }

    /// <summary>
    /// Reads a version 11 (<c>0x3c</c>) bare asset's parameter block (the bytes after its
    /// 8-byte asset header).
    /// </summary>
    public static TextureDescriptor ReadTexVersion11(ReadOnlySpan<byte> data)
    {
        Require(data, TexVersion11HeaderSize, ".tex version 11 header");

        // The word at 26 is used only as a multiplier for the pitch below; the format itself comes
        // from the word at byte 8.
        ushort formatCode = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]);
        ushort bytesPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(data[30..]);
        // Zero is refused here so the failure names the field rather than surfacing as a zero
        // pitch in Validate.
        if (bytesPerPixel == 0)
        {
            throw new TextureFormatException(".tex version 11 declares zero bytes per pixel.");
        }

        // The size block is at body words 4-7: format parameter, width, height, then bit depth
        // over eight, which the embedded TEXH path instead reads as a pitch.
        return Validate(new(
            BinaryPrimitives.ReadUInt32LittleEndian(data[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[12..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[20..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[22..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[24..]),
            formatCode * bytesPerPixel));
    }

    /// <summary>
    /// Builds a descriptor from its parts, validated as a descriptor read from a header is.
    /// </summary>
    public static TextureDescriptor Create(
        uint format, int width, int height, int pitch, ushort secondaryFormat = 0, uint formatParameter = 0)
    {
        return Validate(new(format, formatParameter, secondaryFormat, width, height, pitch));
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{Width}x{Height} {Format} pitch={Pitch}{(HasMipChain ? $" mips={MipLevels}" : string.Empty)}";
    }

    /// <summary>Refuses a slice the struct read would have walked off the end of.</summary>
    private static void Require(ReadOnlySpan<byte> data, int size, string what)
    {
        if (data.Length < size)
        {
            throw new TextureFormatException($"A {what} needs {size} bytes, got {data.Length}.");
        }
    }

    /// <summary>Rejects the dimension and pitch readings the decoder cannot be given.</summary>
    /// <remarks>
    /// A synthetic asset that declares zero in its block would decode nothing and is refused
    /// outright.
    /// </remarks>
    private static TextureDescriptor Validate(TextureDescriptor descriptor)
    {
        // Every constructor path passes through here, so a descriptor's width, height and pitch
        // are always positive.
        if (descriptor.Width <= 0 || descriptor.Height <= 0)
        {
            throw new TextureFormatException(
                $"Texture dimensions {descriptor.Width}x{descriptor.Height} are not positive.");
        }

        if (descriptor.Pitch <= 0)
        {
            throw new TextureFormatException($"Texture stride {descriptor.Pitch} is not positive.");
        }

        return descriptor;
    }
}
