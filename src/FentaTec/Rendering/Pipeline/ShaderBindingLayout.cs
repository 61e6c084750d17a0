/*
 * Builds bind group layout entries from a shader program's reflected bindings, so the layout
 * matches what the shader declares. EntriesFor walks the reflection's bindings for one group,
 * skips the renderer-owned push block that IsPushBlock recognises, and hands each remaining
 * binding to EntryFor. EntryFor picks an entry shape by binding kind and uses the private helpers
 * to translate sample type, storage access, view dimension and storage format into their RHI
 * counterparts. A binding kind or storage format with no mapping throws NotSupportedException
 * instead of producing an entry.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

/// <summary>
/// Turns what a program declares into the layout it is bound through.
///
/// A pass that binds a texture by giving the GPU a number is making two claims -
/// that the shader's binding 5 is a texture, and that it is a texture of the kind
/// it will be sampled as - and neither is recorded anywhere but in that number.
/// Change the shader, or add a texture ahead of it, and the same number names
/// something else, or names nothing the WGSL accepts. The device's validation
/// reports the mismatch against a bind group layout and an entry, not against the
/// thing that declared them.
///
/// Here the layout is not written. Each entry is read from what the program
/// declares - its name, its binding, the view a texture is seen as, the binding a
/// sampler is compatible with - so it cannot disagree with it, and a pass binds by
/// the same names the shader uses rather than by numbers it also has to remember.
/// </summary>
public static class ShaderBindingLayout
{
    /// <summary>
    /// The entry for one declared binding, visible to <paramref name="stages"/>.
    /// </summary>
    public static RhiBindGroupLayoutEntry EntryFor(ShaderBinding binding, RhiShaderStages stages)
    {
        ArgumentNullException.ThrowIfNull(binding);

        switch (binding.Kind)
        {
            // Sampled textures are always described as neither multisampled nor depth, whatever
            // the reflection holds; only the view dimension and sample type come from the binding.
            case ShaderBindingKind.SampledTexture:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding, RhiBindingType.SampledTexture, stages,
                    StorageAccess: default, StorageFormat: default,
                    ViewDimension: Dimension(binding), MultisampledTexture: false,
                    DepthTexture: false, SampleType: SampleType(binding));

            // The binding's comparison flag alone decides between the two sampler types; every
            // other entry field is left at its default.
            case ShaderBindingKind.Sampler:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding,
                    binding.Comparison ? RhiBindingType.ComparisonSampler : RhiBindingType.Sampler,
                    stages);

            // Access, format and dimension are passed positionally in that order; StorageFormat
            // throws for any format it has no mapping for, so an unmapped storage texture never
            // yields an entry.
            case ShaderBindingKind.StorageTexture:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding, RhiBindingType.StorageTexture, stages,
                    Access(binding), StorageFormat(binding), Dimension(binding));

            case ShaderBindingKind.UniformBuffer:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding, RhiBindingType.UniformBuffer, stages);

            // Only an exact ReadOnly access gives a read-only buffer; ReadWrite, Unknown or
            // anything else gives a writable StorageBuffer. MinBindingSize takes the HLSL stride
            // when HLSL data exists, so a stride of 16 gives 16, and 0 when it does not.
            case ShaderBindingKind.StorageBuffer:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding,
                    binding.StorageAccess == ShaderStorageAccess.ReadOnly
                        ? RhiBindingType.ReadOnlyStorageBuffer : RhiBindingType.StorageBuffer,
                    stages,
                    MinBindingSize: binding.Hlsl?.Stride ?? 0);

            case ShaderBindingKind.AccelerationStructure:
                return new RhiBindGroupLayoutEntry(
                    binding.Binding, RhiBindingType.AccelerationStructure, stages);

            // Any kind not listed above ends here, and the message names the binding so the
            // failure points at the shader declaration.
            default:
                throw new NotSupportedException($"A pass cannot bind '{binding.Name}', which is a {binding.Kind}.");
        }
    }

    /// <summary>
    /// The entries for everything a program declares in one group.
    /// </summary>
    /// <remarks>
    /// Every binding in the group, in the order reflection reports them, and under
    /// each one's own binding.
    /// </remarks>
    public static List<RhiBindGroupLayoutEntry> EntriesFor(ShaderReflection reflection, RhiShaderStages stages, int group = 0)
    {
        ArgumentNullException.ThrowIfNull(reflection);

        List<RhiBindGroupLayoutEntry> entries = new();
        // Entries keep reflection order, and nothing is deduplicated: two reflected bindings
        // sharing a number both produce entries.
        foreach (ShaderBinding binding in reflection.Bindings)
        {
            // The group defaults to 0, so callers that pass no group only get group-0 bindings.
            if (binding.Group != group) continue;

            // These are the renderer's to bind, not the pass's: folding them into
            // the pass's own group would appear to bind a second set.
            if (IsPushBlock(reflection, binding)) continue;

            entries.Add(EntryFor(binding, stages));
        }

        return entries;
    }

    /// <summary>
    /// True for the binding the renderer owns rather than one a pass binds itself.
    /// </summary>
    public static bool IsPushBlock(ShaderReflection reflection, ShaderBinding binding)
    {
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(binding);

        // Both group and binding must match the push block; with no push block this is always
        // false. For example, a push block at group 0, binding 3 excludes (0, 3) but not (1, 3).
        return reflection.PushBlock is { } block
            && binding.Group == block.Group && binding.Binding == block.Binding;
    }

    /// <summary>
    /// Float is also the fallback, so an unrecognised or unknown sample type is laid out as a float
    /// texture.
    /// </summary>
    private static RhiTextureSampleType SampleType(ShaderBinding binding) => binding.SampleType switch
    {
        ShaderSampleType.Float => RhiTextureSampleType.Float,
        ShaderSampleType.UnsignedInt => RhiTextureSampleType.Uint,
        ShaderSampleType.SignedInt => RhiTextureSampleType.Sint,
        _ => RhiTextureSampleType.Float
    };

    /// <summary>
    /// For example, a WGSL access of ReadOnly with a declared access of ReadWrite gives ReadOnly.
    /// When both are Unknown, the switch below falls through to WriteOnly.
    /// </summary>
    private static RhiStorageAccess Access(ShaderBinding binding)
	{
		// The WGSL access wins where it is known; otherwise the declared one is used.
		ShaderStorageAccess access = binding.WgslStorageAccess == ShaderStorageAccess.Unknown
			? binding.StorageAccess
			: binding.WgslStorageAccess;

		return access switch
		{
			ShaderStorageAccess.ReadWrite => RhiStorageAccess.ReadWrite,
			ShaderStorageAccess.ReadOnly => RhiStorageAccess.ReadOnly,
			_ => RhiStorageAccess.WriteOnly
		};
	}

    /// <summary>
    /// Two arrayed dimensions give a 2D array view, and three dimensions give 3D whether arrayed or
    /// not. Any other count, including 1, falls back to a plain 2D view.
    /// </summary>
    private static RhiTextureViewDimension Dimension(ShaderBinding binding) => (binding.Dimensions, binding.Arrayed) switch
    {
        (2, true) => RhiTextureViewDimension.Texture2DArray,
        (2, _) => RhiTextureViewDimension.Texture2D,
        (3, _) => RhiTextureViewDimension.Texture3D,
        _ => RhiTextureViewDimension.Texture2D
    };

    /// <summary>
    /// Each format maps to the RHI format of the same layout; the only rename is R11G11B10Float,
    /// which becomes Rg11B10Ufloat.
    /// </summary>
    private static RhiTextureFormat StorageFormat(ShaderBinding binding) => binding.StorageFormat switch
    {
        ShaderStorageFormat.Rgba8Unorm => RhiTextureFormat.Rgba8Unorm,
        ShaderStorageFormat.Rgba32Float => RhiTextureFormat.Rgba32Float,
        ShaderStorageFormat.R16Float => RhiTextureFormat.R16Float,
        ShaderStorageFormat.R32Float => RhiTextureFormat.R32Float,
        ShaderStorageFormat.R11G11B10Float => RhiTextureFormat.Rg11B10Ufloat,
        ShaderStorageFormat.R8Unorm => RhiTextureFormat.R8Unorm,
        ShaderStorageFormat.Rgba16Float => RhiTextureFormat.Rgba16Float,
        ShaderStorageFormat.Rgba8Snorm => RhiTextureFormat.Rgba8Snorm,
        _ => throw new NotSupportedException(
            $"The storage binding '{binding.Name}' declares the format {binding.StorageFormat}, which has " +
            "no counterpart here. A storage format is what a bind group layout is validated against, so a guess would bind nothing.")
    };
}
