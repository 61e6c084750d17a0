namespace FentaTec.Rendering.OpenGL;

using System;
using System.Collections.Generic;
using System.Linq;

using Rhi;

using Shaders;

/// <summary>How one slot of a layout is to be offered to GL: what kind of unit and which number.</summary>
internal readonly record struct GlUnit(int Binding, GlUnitKind Kind, int Unit);

/// <summary>Where a pipeline offers each slot of a shader's resources in this device's GLSL.</summary>
/// <remarks>
/// What the GLSL compiler chose, rather than what the provider declared: it renumbers
/// every sampler pair but gives buffers and images their own numbering, so only a
/// compilation knows which unit holds what.
/// </remarks>
internal sealed class GlBindingPlan
{
    private GlBindingPlan(GlUnit[][] groups, int[] unsampledUnits, bool writes)
    {
        Groups = groups;
        UnsampledUnits = unsampledUnits;
        Writes = writes;
    }

    /// <summary>Whether any storage image or storage buffer the shader uses is writable.</summary>
    public bool Writes { get; }

    /// <summary>What each group of the layout is offered as, indexed by group.</summary>
    public GlUnit[][] Groups { get; }

    /// <summary>The texture units of the GLSL samplers that pair a texture with no sampler.</summary>
    public int[] UnsampledUnits { get; }

    /// <summary>The plan for a reflection as this device will see it, read back from its GLSL.</summary>
    public static GlBindingPlan For(ShaderReflection reflection, GlPipelineLayout layout)
    {
        var groups = new Dictionary<int, List<GlUnit>>();
        // Collects units per group; groups with no units are filled in as empty arrays below.
        void Add(int group, GlUnit unit)
        {
            if (!groups.TryGetValue(group, out var units))
            {
                groups[group] = units = new List<GlUnit>();
            }

            units.Add(unit);
        }

        var glslSamplers = reflection.GlslSamplers ?? Array.Empty<ShaderGlslSampler>();
        foreach (var binding in reflection.Bindings)
        {
            switch (binding.Kind)
            {
                case ShaderBindingKind.UniformBuffer:
                    // A binding the compiler gave no unit to is left out of the plan.
                    if (binding.GlslUnit is { } uniformUnit)
                    {
                        Add(binding.Group, new GlUnit(binding.Binding, GlUnitKind.UniformBuffer, uniformUnit));
                    }

                    break;

                case ShaderBindingKind.StorageBuffer:
                    if (binding.GlslUnit is { } storageUnit)
                    {
                        Add(binding.Group, new GlUnit(binding.Binding, GlUnitKind.StorageBuffer, storageUnit));
                    }

                    break;

                case ShaderBindingKind.StorageImage:
                    if (binding.GlslUnit is { } imageUnit)
                    {
                        Add(binding.Group, new GlUnit(binding.Binding, GlUnitKind.Image, imageUnit));
                    }

                    break;

                case ShaderBindingKind.Texture:
                    // One texture can appear in several GLSL sampler pairs, each with its own
                    // texture unit, so a single binding may yield several units.
                    foreach (var sampler in glslSamplers.Where(p => p.Texture == binding.Name))
                    {
                        Add(binding.Group, new GlUnit(binding.Binding, GlUnitKind.Texture, sampler.Unit));
                    }

                    break;

                case ShaderBindingKind.Sampler:
                    // A sampler is matched against every pair that names it and gets the unit of
                    // each pair.
                    foreach (var sampler in glslSamplers.Where(p => p.Sampler == binding.Name))
                    {
                        Add(binding.Group, new GlUnit(binding.Binding, GlUnitKind.Sampler, sampler.Unit));
                    }

                    break;
            }
        }

        // A push block, where the layout carries push data, is offered as a storage
        // buffer when that data arrives per instance and as a uniform buffer otherwise.
        if (layout.PushDataBytes > 0 && reflection.PushBlock is { GlslUnit: { } pushUnit } push)
        {
            Add(push.Group, new GlUnit(push.Binding, layout.PushDataPerInstance
                ? GlUnitKind.StorageBuffer
                : GlUnitKind.UniformBuffer, pushUnit));
        }

        // Arrays are sized by the highest group number plus one; groups 0 and 3 give four entries
        // with 1 and 2 empty.
        var count = groups.Count == 0 ? 0 : groups.Keys.Max() + 1;
        var arrays = new GlUnit[count][];
        for (var i = 0; i < count; i++)
        {
            arrays[i] = groups.TryGetValue(i, out var units) ? units.ToArray() : Array.Empty<GlUnit>();
        }

        // A storage binding with no matching layout entry counts as writing, since a null entry
        // never equals ReadOnly or BufferRead.
        var writes = reflection.Bindings.Any(binding => binding.Kind switch
        {
            ShaderBindingKind.StorageImage => EntryFor(layout, binding)?.StorageAccess != RhiStorageAccess.ReadOnly,
            ShaderBindingKind.StorageBuffer => EntryFor(layout, binding)?.Type != RhiBindingType.ReadOnlyStorageBuffer,
            _ => false,
        });
        // Units of textures paired with no sampler are kept apart so they can be given a sampler
        // of their own.
        return new GlBindingPlan(arrays, glslSamplers.Where(p => p.Sampler == null).Select(p => p.Unit).ToArray(), writes);
    }

    private static RhiBindGroupLayoutEntry? EntryFor(GlPipelineLayout layout, ShaderBinding binding)
    {
        // Out-of-range groups or layouts of another type yield no entry.
        if (binding.Group >= 0 && binding.Group < layout.Groups.Count && layout.Groups[binding.Group] is GlBindGroupLayout group)
        {
            foreach (var entry in group.Entries)
            {
                if (entry.Binding == binding.Binding)
                {
                    return entry;
                }
            }
        }

        return null;
    }
}

/// <summary>A vertex buffer slot: the stride between its elements and whether it advances per instance.</summary>
internal readonly record struct GlVertexSlot(int Stride, bool PerInstance);
