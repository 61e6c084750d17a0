using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core;

namespace FentaTec.Formats.World;

/// <summary>A pack read out as the parts a front-end needs.</summary>
/// <remarks>
/// An instance's material indices are positions in the material table, and a material reaches the
/// texture table only through the <see cref="PackId.Index" /> field it carries.
/// </remarks>
public sealed class MtpPack
{
    /// <summary>
    /// An array copy of the materials, so the lookup in TryGetMaterial indexes directly.
    /// </summary>
    private readonly MtpMaterial[] _materials;

    private MtpPack(
        MtpFile file,
        IReadOnlyList<string> animationSetNames,
        IReadOnlyList<string> soundNames,
        IReadOnlyList<string> volumeNames,
        IReadOnlyList<string> modelNames,
        IReadOnlyList<string> textureNames,
        IReadOnlyList<string> paletteNames,
        IReadOnlyList<MtpMaterial> materials,
        IReadOnlyList<MtpInstance> instances)
    {
        File = file;
        AnimationSetNames = animationSetNames;
        SoundNames = soundNames;
        VolumeNames = volumeNames;
        ModelNames = modelNames;
        TextureNames = textureNames;
        PaletteNames = paletteNames;
        Materials = materials;
        Instances = instances;
        _materials = [.. materials];
    }

    /// <summary>Gets the parsed file.</summary>
    public MtpFile File { get; }

    /// <summary>Gets the animation set names, empty when the pack has none.</summary>
    public IReadOnlyList<string> AnimationSetNames { get; }

    /// <summary>Gets the sound names, empty when the pack has none.</summary>
    public IReadOnlyList<string> SoundNames { get; }

    /// <summary>Gets the volume names, empty when the pack has none.</summary>
    public IReadOnlyList<string> VolumeNames { get; }

    /// <summary>Gets the model names.</summary>
    public IReadOnlyList<string> ModelNames { get; }

    /// <summary>Gets the texture names in table order.</summary>
    public IReadOnlyList<string> TextureNames { get; }

    /// <summary>Gets the palette names, empty when the pack has none.</summary>
    public IReadOnlyList<string> PaletteNames { get; }

    /// <summary>Gets the materials in their own table order, which an instance indexes.</summary>
    public IReadOnlyList<MtpMaterial> Materials { get; }

    /// <summary>Gets the instances in INST record order.</summary>
    public IReadOnlyList<MtpInstance> Instances { get; }

    /// <summary>Parses a whole pack.</summary>
    /// <param name="data">The whole file, trailing zero-padding allowed.</param>
    /// <exception cref="PackFormatException">
    /// The buffer is not an MTP pack, a chunk is missing or overruns, or a count or index points
    /// past the data.
    /// </exception>
    public static MtpPack Read(ReadOnlyMemory<byte> data) => FromFile(MtpFile.Read(data));

    /// <summary>Builds the view over an already parsed file.</summary>
    /// <exception cref="PackFormatException">The file lacks a required chunk or a count is invalid.</exception>
    public static MtpPack FromFile(MtpFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Instance names come first because the INST walk is driven by their count.
        ReadOnlyCollection<string> instanceNames = ReadInstanceNames(file);
        ReadOnlyCollection<MtpMaterial> materials = ReadMaterials(file);
        ReadOnlyCollection<string> modelNames = ReadNames(file, MtpTags.ModelNames, required: true);
        ReadOnlyCollection<string> textureNames = ReadNames(file, MtpTags.TextureNames, required: true);

        return new MtpPack(
            file,
            ReadNames(file, MtpTags.AnimationSetNames, required: false),
            ReadNames(file, MtpTags.SoundNames, required: false),
            ReadNames(file, MtpTags.VolumeNames, required: false),
            modelNames,
            textureNames,
            ReadNames(file, MtpTags.PaletteNames, required: false),
            materials,
            ReadInstances(file, instanceNames, materials.Count));
    }

    /// <summary>Resolves an instance's material slot to its material and texture.</summary>
    /// <param name="instance">The instance whose material table to read.</param>
    /// <param name="materialSlot">The model slot, in model order.</param>
    /// <param name="material">The material when resolvable.</param>
    public bool TryGetMaterial(MtpInstance instance, int materialSlot, out MtpMaterial material)
    {
        // The unsigned compare rejects negative slots and slots past the end in one test.
        if ((uint)materialSlot >= (uint)instance.SlotCount)
        {
            material = default;
            return false;
        }

        int index = instance.MaterialIndices.Span[materialSlot];
        // Indices were range-checked when read, but an instance built elsewhere may carry any
        // value.
        if ((uint)index >= (uint)_materials.Length)
        {
            material = default;
            return false;
        }

        material = _materials[index];
        // A material that names a texture past the table is as unusable as one that names none.
        return !material.Texture.IsNone
            && (material.Texture.IsCommon || material.Texture.Index < TextureNames.Count);
    }

    /// <summary>Resolves an instance's material slot to the name of the texture drawn there.</summary>
    /// <param name="instance">The instance whose material table to read.</param>
    /// <param name="materialSlot">The model slot, in model order.</param>
    /// <param name="textureName">The texture's logical name when resolvable.</param>
    /// <remarks>
    /// A common engine texture has no name in the pack and is not resolved.
    /// </remarks>
    public bool TryGetTextureName(MtpInstance instance, int materialSlot, [NotNullWhen(true)] out string? textureName)
    {
        textureName = null;
        // A common engine texture has no entry in TextureNames, so its index must not be used as
        // one.
        if (!TryGetMaterial(instance, materialSlot, out MtpMaterial material) || material.Texture.IsCommon)
        {
            return false;
        }

        textureName = TextureNames[material.Texture.Index];
        return true;
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"MTP pack: {ModelNames.Count} models, {TextureNames.Count} textures, {Instances.Count} instances";

    /// <summary>
    /// An absent optional chunk yields an empty list, while an absent required one throws.
    /// </summary>
    private static ReadOnlyCollection<string> ReadNames(MtpFile file, FourCc tag, bool required)
    {
        if (!file.TryFindChunk(tag, out MtpChunk chunk))
        {
            if (!required)
            {
                return ReadOnlyCollection<string>.Empty;
            }

            throw new PackFormatException($"The pack has no '{tag}' chunk.");
        }

        ReadOnlySpan<byte> payload = chunk.Payload.Span;
        int count = ReadCount(payload, tag);
        // The count word takes the first four bytes, and the string pool starts right after it.
        return ReadPool(payload[4..], count, tag, 0);
    }

    /// <summary>
    /// VNAM holds a count, then one four-byte offset per name, then the string pool.
    /// </summary>
    private static ReadOnlyCollection<string> ReadInstanceNames(MtpFile file)
    {
        MtpChunk chunk = file.GetChunk(MtpTags.InstanceNames);
        ReadOnlySpan<byte> payload = chunk.Payload.Span;
        int count = ReadCount(payload, MtpTags.InstanceNames);

        // Each name has a four-byte offset entry; the string data directly follows the table,
        // so the offsets are skipped and the pool read in order.
        long pool = 4L + 4L * count;
        if (pool > payload.Length)
        {
            throw new PackFormatException(
                $"The 'VNAM' chunk declares {count} names but is only {payload.Length} bytes, too small for its offset table.");
        }

        // The offset is passed only so error messages report positions within the chunk.
        return ReadPool(payload[(int)pool..], count, MtpTags.InstanceNames, (int)pool);
    }

    private static ReadOnlyCollection<MtpMaterial> ReadMaterials(MtpFile file)
    {
        MtpChunk chunk = file.GetChunk(MtpTags.MaterialTable);
        ReadOnlySpan<byte> payload = chunk.Payload.Span;
        int count = ReadCount(payload, MtpTags.MaterialTable);

        // Each material takes eight bytes after the count word, so ten materials need 84 bytes.
        long needed = 4L + (long)count * MtpMaterial.Size;
        if (needed > payload.Length)
        {
            throw new PackFormatException(
                $"The 'GTT ' chunk declares {count} materials, which needs {needed} bytes, but it is {payload.Length}.");
        }

        var materials = new MtpMaterial[count];
        for (int i = 0; i < count; i++)
        {
            // The fields are a texture id then a palette id, both little-endian.
            ReadOnlySpan<byte> record = payload.Slice(4 + i * MtpMaterial.Size, MtpMaterial.Size);
            materials[i] = new MtpMaterial(
                new PackId(BinaryPrimitives.ReadUInt32LittleEndian(record)),
                new PackId(BinaryPrimitives.ReadUInt32LittleEndian(record[4..])));
        }

        return Array.AsReadOnly(materials);
    }

    private static ReadOnlyCollection<MtpInstance> ReadInstances(
        MtpFile file, ReadOnlyCollection<string> names, int materialCount)
    {
        MtpChunk chunk = file.GetChunk(MtpTags.Instances);
        ReadOnlyMemory<byte> payloadMemory = chunk.Payload;
        ReadOnlySpan<byte> payload = payloadMemory.Span;
        // The array is sized by the names, so an INST chunk holding more records fails the final
        // length check.
        var instances = new MtpInstance[names.Count];

        // The walk is name-driven, one record per instance name, and must consume the chunk exactly.
        int position = 0;
        for (int i = 0; i < names.Count; i++)
        {
            // Each record opens with an eight-byte header holding the model id then the slot
            // count.
            if (position + 8 > payload.Length)
            {
                throw new PackFormatException(
                    $"The 'INST' chunk ran out after {i} of {names.Count} records ({payload.Length} bytes).");
            }

            uint model = BinaryPrimitives.ReadUInt32LittleEndian(payload[position..]);
            uint slotCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[(position + 4)..]);
            position += 8;

            // Capping the slot count below two to the 29th keeps four times it within uint and the
            // cast to int.
            if (slotCount >= 1u << 29 || position + (long)(4 * slotCount) > payload.Length)
            {
                throw new PackFormatException(
                    $"Instance '{names[i]}' declares {slotCount} material slots, which do not fit the 'INST' chunk.");
            }

            var indices = new int[(int)slotCount];
            for (int slot = 0; slot < indices.Length; slot++)
            {
                uint index = BinaryPrimitives.ReadUInt32LittleEndian(payload[(position + 4 * slot)..]);
                // An index at or past the material count would point outside the table, so the
                // pack is rejected.
                if (index >= materialCount)
                {
                    throw new PackFormatException(
                        $"Instance '{names[i]}' slot {slot} references material {index}, but the pack has {materialCount}.");
                }

                indices[slot] = (int)index;
            }

            position += 4 * indices.Length;
            instances[i] = new MtpInstance(names[i], new PackId(model), indices);
        }

        // Leftover or missing bytes mean the names and records disagree, so both cases are
        // rejected.
        if (position != payload.Length)
        {
            throw new PackFormatException(
                $"The 'INST' walk consumed {position} of {payload.Length} bytes after {names.Count} records.");
        }

        return Array.AsReadOnly(instances);
    }

    private static int ReadCount(ReadOnlySpan<byte> payload, FourCc tag)
    {
        if (payload.Length < 4)
        {
            throw new PackFormatException($"The '{tag}' chunk is {payload.Length} bytes, too small for its count.");
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        // Counts above int.MaxValue are refused so the cast below stays non-negative.
        if (count > int.MaxValue)
        {
            throw new PackFormatException($"The '{tag}' chunk declares {count} entries, too many to address.");
        }

        return (int)count;
    }

    private static ReadOnlyCollection<string> ReadPool(ReadOnlySpan<byte> pool, int count, FourCc tag, int poolStart)
    {
        // An empty count returns at once without looking at the pool, which may then be empty.
        if (count == 0)
        {
            return ReadOnlyCollection<string>.Empty;
        }

        // Every name takes at least its terminator byte.
        if (count > pool.Length)
        {
            throw new PackFormatException(
                $"The '{tag}' name pool declares {count} names but is only {pool.Length} bytes (pool offset {poolStart}).");
        }

        var names = new string[count];
        int position = 0;
        for (int i = 0; i < count; i++)
        {
            // Names end at a zero byte; each is decoded as Latin-1, so every byte maps to one
            // character.
            int length = pool[position..].IndexOf((byte)0);
            if (length < 0)
            {
                throw new PackFormatException(
                    $"The '{tag}' name pool ended without a terminator at name {i} of {count} (pool offset {poolStart + position}).");
            }

            names[i] = System.Text.Encoding.Latin1.GetString(pool.Slice(position, length));
            position += length + 1;
        }

        return Array.AsReadOnly(names);
    }
}
