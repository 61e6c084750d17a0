using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>Deduplicates material bind groups by their three logical texture slots
/// (diffuse, lightmap, detail). Entries referencing a released texture are retired
/// rather than destroyed when a <see cref="RetiredResources"/> is supplied, because an
/// in-flight command buffer may still read them; <see cref="Forget"/> finds them
/// through a per-texture index.</summary>
public sealed class MaterialBindGroupCache : IDisposable
{
    private RetiredResources? _retired;
    private readonly IRhiDevice _device;
    private readonly IRhiBindGroupLayout _layout;
    private readonly Dictionary<MaterialKey, IRhiBindGroup> _groups;
    private readonly Dictionary<uint, List<MaterialKey>> _byTexture;
    private bool _disposed;

    public MaterialBindGroupCache(IRhiDevice device, IRhiBindGroupLayout layout, RetiredResources? retired = null)
    {
        _retired = retired;
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _groups = new Dictionary<MaterialKey, IRhiBindGroup>();
        _byTexture = new Dictionary<uint, List<MaterialKey>>();
    }

    /// <summary>Number of live bind groups.</summary>
    public int Count => _groups.Count;

    /// <summary>Bumped by every <see cref="Forget"/>, so callers holding their own
    /// lookups can tell when entries may have been released.</summary>
    public int Generation { get; private set; }

    /// <summary>Returns the bind group for the three bindings, creating it on first use.</summary>
    public IRhiBindGroup Get(in RhiTextureBinding diffuse, in RhiTextureBinding lightmap, in RhiTextureBinding detail)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Keyed by texture ids only, so two bindings with the same id but different views or
        // samplers share the first group created.
        var key = new MaterialKey(diffuse.Id, lightmap.Id, detail.Id);
        if (_groups.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Entries 0–5 pair each slot's view and sampler in diffuse, lightmap, detail order; the
        // layout must match these binding numbers.
        var group = _device.CreateBindGroup(new RhiBindGroupDescriptor(
            _layout,
            [
                RhiBindGroupEntry.Of(0, diffuse.View),
                RhiBindGroupEntry.Of(1, diffuse.Sampler),
                RhiBindGroupEntry.Of(2, lightmap.View),
                RhiBindGroupEntry.Of(3, lightmap.Sampler),
                RhiBindGroupEntry.Of(4, detail.View),
                RhiBindGroupEntry.Of(5, detail.Sampler),
            ],
            $"material-{key.Diffuse}-{key.Lightmap}-{key.Detail}"));
        // The key is indexed under each of its three ids so Forget on any of them finds it.
        _groups[key] = group;
        Index(key.Diffuse, key);
        Index(key.Lightmap, key);
        Index(key.Detail, key);
        return group;
    }

    /// <summary>Releases every bind group that references the texture and returns how many were released.</summary>
    public int Forget(uint textureId)
    {
        // Incremented even when the texture has no entries, so every release invalidates caller
        // lookups such as the pass's recent-material table.
        Generation++;
        // Removing the index entry first means a recycled id starts with an empty key list.
        if (!_byTexture.Remove(textureId, out var keys))
        {
            return 0;
        }

        var released = 0;
        // Keys in this list may already be gone through another texture's Forget; those are
        // skipped and not counted.
        foreach (var key in keys)
        {
            // One group is released once even when several slots share this texture, because the
            // first removal takes it out of the dictionary.
            if (_groups.Remove(key, out var group))
            {
                released++;
                // A retired group stays alive until RetiredResources frees it; without one,
                // disposal is immediate and assumes no command buffer still reads it.
                if (_retired is not null)
                {
                    _retired.Retire(group);
                }
                else
                {
                    group.Dispose();
                }
            }
        }
        return released;
    }

    private void Index(uint textureId, MaterialKey key)
    {
        if (!_byTexture.TryGetValue(textureId, out var keys))
        {
            keys = new List<MaterialKey>();
            _byTexture[textureId] = keys;
        }

        // The same texture in adjacent slots lists the key only once.
        if (keys.Count > 0 && keys[^1] == key)
        {
            return;
        }

        // Before the list grows, drop keys whose groups were already released through another texture.
        if (keys.Count >= 64 && keys.Count == keys.Capacity)
        {
            keys.RemoveAll(listed => !_groups.ContainsKey(listed));
        }
        keys.Add(key);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose releases directly even with a retire list, so it must run only once no command
        // buffer still uses the groups.
        foreach (var group in _groups.Values)
        {
            group.Dispose();
        }
        _groups.Clear();
        _byTexture.Clear();
    }

    private readonly record struct MaterialKey(uint Diffuse, uint Lightmap, uint Detail);
}

/// <summary>The constants common to every Mesh3D shader, so the slot numbers are
/// stated once for the mesh, overlay and display passes.</summary>
public static class Mesh3DConstants
{
    public const int AlphaReference = 0;
    public const int Reflective = 1;
    public const int FogColourRed = 2;
    public const int FogColourGreen = 3;
    public const int FogColourBlue = 4;
    public const int FogDensity = 5;
    public const int SunAmbientRed = 6;
    public const int SunAmbientGreen = 7;
    public const int SunAmbientBlue = 8;
    public const int SunColourRed = 9;
    public const int SunColourGreen = 10;
    public const int SunColourBlue = 11;
    public const int LinearScene = 12;

    /// <summary>
    /// Slots 64–66 sit apart from the 0–12 mesh values so target and display constants can merge
    /// with them without clashing.
    /// </summary>
    public const int ClipYDown = 64;
    public const int SamplerDecodes = 66;
    public const int TargetEncodes = 65;

    /// <summary>Default alpha reference on the 0–255 scale.</summary>
    public const byte DefaultAlphaReference = 128;

    /// <summary>Constants for the display composite: the sampler decodes, and the
    /// target encodes when it is an sRGB format.</summary>
    public static IReadOnlyDictionary<int, RhiConstant> DisplayComposite(RhiTextureFormat target) => new Dictionary<int, RhiConstant>
    {
        [SamplerDecodes] = RhiConstant.Of(1),
        [TargetEncodes] = RhiConstant.Of(target.IsSrgb() ? 1 : 0),
    };

    public static IReadOnlyDictionary<int, RhiConstant> TargetConstants { get; } =
        new Dictionary<int, RhiConstant>
        {
            [ClipYDown] = RhiConstant.Of(0),
        };

    /// <summary>Builds the full constant set for a mesh draw.</summary>
    public static IReadOnlyDictionary<int, RhiConstant> Describe(
        byte alphaReference, bool reflective, Vector3f fogColour, float fogDensity,
        Vector3f sunAmbient, Vector3f sunColour, bool targetEncodes, bool linearScene = false) =>
        new Dictionary<int, RhiConstant>
        {
            [Mesh3DConstants.LinearScene] = RhiConstant.Of(linearScene ? 1 : 0),
            [Mesh3DConstants.ClipYDown] = RhiConstant.Of(0),
            [Mesh3DConstants.SamplerDecodes] = RhiConstant.Of(targetEncodes ? 0 : 1),
            [Mesh3DConstants.AlphaReference] = RhiConstant.Of(alphaReference / 255f),
            [Mesh3DConstants.Reflective] = RhiConstant.Of(reflective ? 1 : 0),
            [Mesh3DConstants.FogColourRed] = RhiConstant.Of(fogColour.X),
            [Mesh3DConstants.FogColourGreen] = RhiConstant.Of(fogColour.Y),
            [Mesh3DConstants.FogColourBlue] = RhiConstant.Of(fogColour.Z),
            [Mesh3DConstants.FogDensity] = RhiConstant.Of(fogDensity),
            [Mesh3DConstants.SunAmbientRed] = RhiConstant.Of(sunAmbient.X),
            [Mesh3DConstants.SunAmbientGreen] = RhiConstant.Of(sunAmbient.Y),
            [Mesh3DConstants.SunAmbientBlue] = RhiConstant.Of(sunAmbient.Z),
            [Mesh3DConstants.SunColourRed] = RhiConstant.Of(sunColour.X),
            [Mesh3DConstants.SunColourGreen] = RhiConstant.Of(sunColour.Y),
            [Mesh3DConstants.SunColourBlue] = RhiConstant.Of(sunColour.Z),
        };

    /// <summary>The raw IEEE-754 bit pattern of a float.</summary>
    public static uint Bits(float value) => BitConverter.SingleToUInt32Bits(value);
}
