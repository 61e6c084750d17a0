using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// Caches one bind group per texture asset, keyed by the loader's declaration-index id, so the
/// per-frame draw list never allocates a native group for a texture the renderer has already seen.
/// </summary>
/// <remarks>
/// Retired groups flow into the shared <see cref="RetiredResources"/>
/// ledger exactly as the textured 3D path's do — with none wired they dispose inline.
/// </remarks>
public sealed class TextureBindGroupCache : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly IRhiBindGroupLayout _layout;
    private readonly Dictionary<uint, IRhiBindGroup> _groups;
    private RetiredResources? _retired;
    private bool _disposed;

    public TextureBindGroupCache(IRhiDevice device, IRhiBindGroupLayout layout, RetiredResources? retired = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(layout);
        _device = device;
        _layout = layout;
        _retired = retired;
        _groups = new Dictionary<uint, IRhiBindGroup>();
    }

    /// <summary>How many texture bind groups are currently cached.</summary>
    public int Count => _groups.Count;

    /// <summary>Returns the cached group for the texture, creating it on first request.</summary>
    public IRhiBindGroup Get(uint textureId, IRhiTextureView view, IRhiSampler sampler)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(sampler);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A hit returns the first group built for this id, even when the view or sampler passed
        // now differs; Forget the id to rebuild it.
        if (_groups.TryGetValue(textureId, out IRhiBindGroup? existing))
        {
            return existing;
        }

        // Binding 0 is the texture view and binding 1 the sampler, matching the layout from
        // CreateLayout.
        IRhiBindGroup group = _device.CreateBindGroup(new RhiBindGroupDescriptor(
            _layout,
            new RhiBindGroupEntry[] { RhiBindGroupEntry.Of(0, view), RhiBindGroupEntry.Of(1, sampler) },
            $"texture-{textureId}"));
        // The group is stored before it is returned, so later calls for the same id share one
        // native group until Forget or Dispose.
        _groups[textureId] = group;
        return group;
    }

    /// <summary>Drops one texture's cached bind group.</summary>
    public void Forget(uint textureId)
    {
        // Forgetting an id that was never cached, or was already forgotten, does nothing.
        if (_groups.Remove(textureId, out IRhiBindGroup? group))
        {
            Release(group);
        }
    }

    private void Release(IRhiBindGroup group)
    {
        // Copied to a local so the null check and the call use the same reference.
        RetiredResources? retired = _retired;
        if (retired is not null)
        {
            // With a retirement ledger, the group is handed over rather than disposed here, so
            // draws already recorded can still use it.
            retired.Retire(group);
        }
        else
        {
            group.Dispose();
        }
    }

    /// <summary>
    /// Creates the standard (texture, sampler) bind group layout the 2D pipelines share.
    /// </summary>
    public static IRhiBindGroupLayout CreateLayout(IRhiDevice device, string label = "texture")
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            new[]
            {
                new RhiBindGroupLayoutEntry(0, RhiBindingType.SampledTexture, RhiShaderStages.Fragment),
                new RhiBindGroupLayoutEntry(1, RhiBindingType.Sampler, RhiShaderStages.Fragment),
            },
            label));
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose releases every cached group inline and skips the retirement ledger.
        foreach (IRhiBindGroup group in _groups.Values)
        {
            group.Dispose();
        }

        _groups.Clear();
    }
}
