using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using FentaTec.Core;

namespace FentaTec.Formats.World;

/// <summary>A parsed object lightmap, the lit images an instance is drawn with.</summary>
/// <remarks>
/// An entry is a fixed prefix carrying a float and the image count, then one descriptor per image
/// and the image data itself with no separator between the images. The descriptor stride comes
/// from <see cref="FentaTec.Core.AssetFormatProfile.ObjectLightmapDescriptorStride" />, and height
/// and width end every descriptor.
/// </remarks>
public sealed class ObjectLightmap
{
    /// <summary>The size in bytes of the prefix carried ahead of the descriptors.</summary>
    public const int PrefixSize = 60;

    /// <summary>The size in bytes of the entry's own descriptor, which the image count follows.</summary>
    public const int DescriptorSize = 44;

    /// <summary>The extension a lightmap file carries, <c>.olm</c>.</summary>
    public const string Extension = ".olm";

    /// <summary>Gets the float at the start of the entry.</summary>
    public float Version { get; }

    /// <summary>Gets the images the entry carries, in file order.</summary>
    public IReadOnlyList<ObjectLightmapImage> Images { get; }

    private ObjectLightmap(float version, IReadOnlyList<ObjectLightmapImage> images)
    {
        Version = version;
        Images = images;
    }

    /// <summary>Parses one object lightmap entry.</summary>
    /// <param name="data">The entry, padding excluded.</param>
    /// <param name="profile">The format profile giving the descriptor stride.</param>
    /// <exception cref="PackFormatException">
    /// An image count is implausible or an image runs past the entry's end.
    /// </exception>
    public static ObjectLightmap Read(ReadOnlyMemory<byte> data, AssetFormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        int stride = profile.ObjectLightmapDescriptorStride;
        ReadOnlySpan<byte> span = data.Span;
        // The smallest valid entry holds the prefix and one descriptor.
        if (span.Length < PrefixSize + stride)
        {
            throw new PackFormatException(
                $"An object lightmap needs at least {PrefixSize + stride} bytes, got {span.Length}.");
        }

        float version = BinaryPrimitives.ReadSingleLittleEndian(span);
        // The image count sits at offset 44, directly after the entry's own descriptor.
        uint rawCount = BinaryPrimitives.ReadUInt32LittleEndian(span[DescriptorSize..]);

        // A count of none or far past the sane range is a misparse.
        if (rawCount > 64 || rawCount == 0)
        {
            throw new PackFormatException($"An object lightmap declares {rawCount} images, which is not plausible.");
        }

        var count = (int)rawCount;
        // Descriptors follow the prefix back to back, and pixel data begins right after the last
        // one.
        int descriptors = PrefixSize + count * stride;
        if (descriptors > span.Length)
        {
            throw new PackFormatException(
                $"An object lightmap declares {count} images, whose descriptors need {descriptors} bytes,"
                + $" but the entry is {span.Length}.");
        }

        var images = new ObjectLightmapImage[count];
        int pixelStart = descriptors;
        for (int i = 0; i < count; i++)
        {
            // The width and height close every descriptor, so they are read from its last four bytes.
            int at = PrefixSize + i * stride + stride - 4;
            int width = BinaryPrimitives.ReadUInt16LittleEndian(span[at..]);
            int height = BinaryPrimitives.ReadUInt16LittleEndian(span[(at + 2)..]);
            // Four bytes per pixel, computed in long; a 65535 by 65535 image needs about 17 GB,
            // which the check below rejects.
            long bytes = 4L * width * height;
            if (bytes > span.Length - pixelStart)
            {
                throw new PackFormatException(
                    $"Object lightmap image {i} is {width}x{height}, needing {bytes} bytes,"
                    + $" but only {span.Length - pixelStart} remain.");
            }

            images[i] = new ObjectLightmapImage(width, height, data.Slice(pixelStart, (int)bytes));
            pixelStart += (int)bytes;
        }

        // The images must fill the entry exactly, so leftover bytes also count as malformed.
        if (pixelStart != span.Length)
        {
            throw new PackFormatException(
                $"An object lightmap's {count} images account for {pixelStart} of {span.Length} bytes.");
        }

        return new ObjectLightmap(version, Array.AsReadOnly(images));
    }

    /// <summary>The letters a variant entry carries in its name, indexed by variant.</summary>
    /// <remarks>
    /// The first position stands for the base entry, which carries no letter.
    /// </remarks>
    public const string VariantLetters = "!abcdefghijklmnopqrstuvwxyz";

    /// <summary>Reads the task, variant, model, and mipmap level a lightmap's own name carries.</summary>
    /// <param name="name">A <c>.olm</c> file path or bare name.</param>
    /// <param name="taskId">The task number the name begins with.</param>
    /// <param name="variant">The variant, zero for the base entry.</param>
    /// <param name="modelIndex">The model's index.</param>
    /// <param name="lod">The mipmap level.</param>
    /// <returns>False when the name is not a lightmap entry of this scheme.</returns>
    public static bool TryParseIgi2Name(
        string name, out int taskId, out int variant, out int modelIndex, out int lod)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Every output is zeroed first, so a false return leaves none of them holding a partial
        // parse.
        taskId = variant = modelIndex = lod = 0;
        ReadOnlySpan<char> leaf = name.AsSpan();
        int separator = leaf.LastIndexOfAny('/', '\\');
        if (separator >= 0)
        {
            leaf = leaf[(separator + 1)..];
        }

        if (leaf.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            leaf = leaf[..^Extension.Length];
        }

        // A separator at position zero leaves an empty head, which cannot hold a task number.
        int lodSeparator = leaf.LastIndexOf('_');
        if (lodSeparator <= 0)
        {
            return false;
        }

        // The LOD follows the last underscore and the model index the one before it; what remains
        // is the task number, perhaps followed by a variant letter.
        ReadOnlySpan<char> afterFirst = leaf[..lodSeparator];
        int modelSeparator = afterFirst.LastIndexOf('_');
        if (modelSeparator <= 0)
        {
            return false;
        }

        if (!TryParseNumber(leaf[(lodSeparator + 1)..], out lod)
            || !TryParseNumber(afterFirst[(modelSeparator + 1)..], out modelIndex))
        {
            return false;
        }

        ReadOnlySpan<char> head = afterFirst[..modelSeparator];

        // A trailing letter on the task number names the variant.
        if (head.Length > 0 && char.IsAsciiLetter(head[^1]))
        {
            int letter = VariantLetters.IndexOf(char.ToLowerInvariant(head[^1]), StringComparison.Ordinal);
            // Only an index of zero is possible here, since every ASCII letter lowers to a listed
            // letter; that is the placeholder character.
            if (letter <= 0)
            {
                return false;
            }

            variant = letter;
            head = head[..^1];
        }

        // An empty head after dropping the letter fails here, since TryParse rejects empty text.
        return TryParseNumber(head, out taskId);
    }

    /// <summary>
    /// Parses an unsigned decimal with no sign, spaces, or separators.
    /// </summary>
    private static bool TryParseNumber(ReadOnlySpan<char> text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    /// <summary>Reads the instance name and trailing record index out of a lightmap entry's name.</summary>
    /// <param name="name">A <c>.olm</c> file path or bare name.</param>
    /// <remarks>
    /// The record index is the number after the <b>last</b> underscore, everything before it is the
    /// instance name.
    /// </remarks>
    /// <param name="objectName">The instance name, the path prefix and extension stripped.</param>
    /// <param name="recordIndex">The instance's record number.</param>
    /// <returns>False when the name carries no record number at all.</returns>
    public static bool TryParseName(string name, out string objectName, out int recordIndex)
    {
        ArgumentNullException.ThrowIfNull(name);

        ReadOnlySpan<char> leaf = name.AsSpan();
        int separator = leaf.LastIndexOfAny('/', '\\');
        if (separator >= 0)
        {
            leaf = leaf[(separator + 1)..];
        }

        if (leaf.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            leaf = leaf[..^Extension.Length];
        }

        // Only the last underscore splits, so the instance name may itself contain underscores.
        int digits = leaf.LastIndexOf('_');
        if (digits > 0
            && int.TryParse(
                leaf[(digits + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out recordIndex))
        {
            objectName = new string(leaf[..digits]);
            return true;
        }

        // Both outputs are reset on failure, since the parse may have written recordIndex before
        // failing.
        objectName = string.Empty;
        recordIndex = 0;
        return false;
    }

    /// <inheritdoc />
    public override string ToString() => $"object lightmap, {Images.Count} image(s), first {Images[0]}";
}
