using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

/// <summary>One slot of a bind group layout.</summary>
/// <param name="Binding">Matches the binding number the shader declares.</param>
/// <param name="Type">The kind of resource the slot expects.</param>
/// <param name="Visibility">The stages that read the slot.</param>
/// <param name="StorageAccess">Access to a storage texture; storage textures only.</param>
/// <param name="StorageFormat">Format of a storage texture; Undefined for other slots.</param>
/// <param name="ViewDimension">Shape of the view a texture slot takes.</param>
/// <param name="MultisampledTexture">Whether a sampled texture slot takes a multisampled view.</param>
/// <param name="DepthTexture">Whether a sampled texture slot takes a depth texture.</param>
/// <param name="SampleType">Kind of value a shader reads from a sampled texture.</param>
/// <param name="MinBindingSize">Smallest buffer range the slot accepts, in bytes; 0 for any.</param>
/// <param name="HasDynamicOffset">
/// Whether a buffer slot's offset is supplied at bind time, in binding order, through the dynamic
/// offsets of <see cref="IRhiPassEncoder.SetBindGroup"/>.
/// </param>
public sealed record RhiBindGroupLayoutEntry(
    int Binding,
    RhiBindingType Type,
    RhiShaderStages Visibility,
    RhiStorageAccess StorageAccess = RhiStorageAccess.WriteOnly,
    RhiTextureFormat StorageFormat = RhiTextureFormat.Undefined,
    RhiTextureViewDimension ViewDimension = RhiTextureViewDimension.Texture2D,
    bool MultisampledTexture = false,
    bool DepthTexture = false,
    RhiTextureSampleType SampleType = RhiTextureSampleType.Float,
    int MinBindingSize = 0,
    bool HasDynamicOffset = false);

/// <summary>Specification for <see cref="IRhiDevice.CreateBindGroupLayout"/>.</summary>
/// <param name="Entries">The slots, one per binding number.</param>
/// <param name="Label">Optional debug label.</param>
public sealed record RhiBindGroupLayoutDescriptor(
    IReadOnlyList<RhiBindGroupLayoutEntry> Entries,
    string Label = "");
