using System.Buffers.Binary;
using FentaTec.Core;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// A retail <c>.tex</c> asset: a 'LOOP' file that holds one bare texture. The runtime reads one
/// of two parameter layouts off the version—24 bytes for version 2, 32 for version 11—and no
/// version above 11 is accepted (games/igi/texture-bank.md).
/// </summary>
/// <remarks>
/// This is an exploration-layer reader (aggregates-and-formats.md §7): it reports what the runtime
/// would and reads outside the gates SECURITY.md §D1 prescribes. The declared dimensions feed the
/// payload size check exactly as the parameter block feeds the function in the game.
/// </remarks>
public static class TexFile
{
    /// <summary>Every retail texture asset opens with this chunk tag.</summary>
    public static FourCc Magic { get; } = FourCc.FromString("LOOP");

    /// <summary>The asset header then the picture header, both fixed words, so eight bytes.</summary>
    public const int PrefixSize = 8;

    /// <summary>The version whose parameter block is 24 bytes.</summary>
    public const uint Version2 = 2;

    /// <summary>The version whose parameter block is 32 bytes, and the newest version accepted.</summary>
    public const uint Version11 = 11;

    /// <summary>Tests whether the data starts with the 'LOOP' magic, whatever the version after it.</summary>
    public static bool IsLoopAsset(ReadOnlySpan<byte> data)
    {
        // The length test comes first so a short span never reaches the four-byte tag read; eight
        // bytes also covers the version word that callers read next.
        return data.Length >= PrefixSize && FourCc.FromBytes(data) == Magic;
    }

    /// <summary>Reads the version word that follows the magic.</summary>
    public static uint ReadVersion(ReadOnlySpan<byte> data)
    {
        if (!IsLoopAsset(data))
        {
            throw new TextureFormatException("Not a 'LOOP' asset: the magic does not match.");
        }

        // Little-endian, like every other header word in these files; the magic check above
        // guarantees the four bytes exist.
        return BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
    }

    /// <summary>Tests whether the asset's version is one of the two the original reads, or a pack picture.</summary>
    public static bool IsTexture(ReadOnlySpan<byte> data)
    {
        if (!IsLoopAsset(data))
        {
            return false;
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        // A pack picture is still a texture asset even though its version is neither 2 nor 11, so
        // the pack test runs after the version test fails.
        return version is Version2 or Version11 || PackPicture.Is(data);
    }

    /// <summary>
    /// Reads the asset header and the parameter block for version 2 or version 11.
    /// </summary>
    /// <remarks>
    /// Truncation inside this block is refused where the original shipped it: its decoder reads
    /// this block unchecked.
    /// </remarks>
    public static TextureDescriptor ReadHeader(ReadOnlySpan<byte> data, out int payloadOffset)
    {
        uint version = ReadVersion(data);
        // Each case sets payloadOffset before returning, so the out value is only meaningful when
        // no exception is thrown.
        switch (version)
        {
            case Version2:
                // The payload starts right after the parameter block: 24 bytes for version 2, 32
                // for version 11, both counting the 8-byte asset header.
                payloadOffset = TextureDescriptor.TexVersion2HeaderSize;
                return TextureDescriptor.ReadTexVersion2(data);
            case Version11:
                payloadOffset = TextureDescriptor.TexVersion11HeaderSize;
                return TextureDescriptor.ReadTexVersion11(data);
            // Version 12 is named on its own so the caller is sent to the pack reader rather than
            // told the version is unknown.
            case 12:
                // A version 12 pack has no retail header to read: its frames carry the
                // descriptors, so ask the pack reader rather than this method.
                throw new TextureFormatException(
                    $"Texture version {version} is a pack picture, which has no retail header to read; " +
                    "decode it with Load or PackPicture.Read.");
            default:
                throw new TextureFormatException(
                    $"Texture version {version} is not one the original loads; it accepts only {Version2} and {Version11}.");
        }
    }

    /// <summary>Decodes a whole asset to its picture.</summary>
    /// <remarks>
    /// The retail loader creates the surface with the full mip chain and the texture
    /// manager draws the asset on its own (games/igi/surfaces.md §6), so the picture a consumer
    /// sees is level 0; <see cref="TextureImage.MipLevels"/> still reports whether the file carries
    /// the rest of the chain.
    /// </remarks>
    public static TextureImage Load(ReadOnlySpan<byte> data, ReadOnlySpan<Bgra32> palette = default)
    {
        // A version 12 pack carries its own descriptors, so there is no header to read here: hand
        // the whole asset to the pack reader and keep its first frame.
        if (PackPicture.Is(data))
        {
            // The pack test must come before ReadHeader, which throws on version 12.
            PackPicture.Frame frame = PackPicture.ReadFirstFrame(data, buildMips: true);
            // A block-compressed frame is decoded to colour here, so Load always hands back plain
            // pixels.
            if (frame.Compressed is { } blockFrame)
            {
                return blockFrame.Decode();
            }

            return frame.Image;
        }

        TextureDescriptor descriptor = ReadHeader(data, out int payloadOffset);
        // The payload slice runs to the end of the data; the decoder checks it holds every mip
        // level the descriptor declares.
        return TextureDecoder.Decode(descriptor, data[payloadOffset..], palette);
    }

    /// <summary>Decodes a whole asset, reading a pack's first frame without its mip chain.</summary>
    /// <remarks>
    /// A version 2 or version 11 asset decodes exactly as <see cref="Load"/> decodes it; a pack's
    /// first frame is read at level 0 only, and a caller that wants a chain rebuilds it with
    /// <see cref="TextureImage.WithMipChain"/>.
    /// </remarks>
    public static TextureImage LoadLevelZero(ReadOnlySpan<byte> data, ReadOnlySpan<Bgra32> palette = default)
    {
        // Any asset that is not a pack takes the ordinary path, so mip levels shipped in a version
        // 2 or 11 payload are still decoded.
        if (!PackPicture.Is(data))
        {
            return Load(data, palette);
        }

        // A pack carries a chain per frame, so this caller asks for no chain at all: a consumer
        // that wants one rebuilds it with TextureImage.WithMipChain before the mip filter
        // (games/igi/mip-chain.md §3.3).
        return PackPicture.ReadFirstFrame(data, buildMips: false).Image;
    }
}
