using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// Uploads sprites with bilinear filtering for HUD designs that request it.
///
/// <para>
/// <see cref="SpriteResource"/> owns its GPU texture and disposes it when
/// asked, and the sprites are shared. Rather than guess which sprites a given
/// design smooths, the copy is taken on first use, so the cost is exactly the
/// sprites the design draws. The copies are kept separate from the shared
/// sprites, which keep their own filtering.
/// </para>
/// </summary>
public sealed class HudSmoothSprites : IDisposable
{
    private readonly IGraphicsDevice _device;
    /// <summary>
    /// Keys compare by reference, so two distinct sprites built from the same asset each get their
    /// own copy, and a source's own equality is never consulted.
    /// </summary>
    private readonly Dictionary<SpriteResource, SpriteResource?> _copies
        = new(ReferenceEqualityComparer.Instance);

    public HudSmoothSprites(IGraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>
    /// A linear-filtered copy of the caller's sprite, made on first use and
    /// cached. <c>null</c> when the device will not make one.
    /// </summary>
    public SpriteResource? Get(SpriteResource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A cached null counts as found, so a device that refused once is not asked again for that
        // sprite.
        if (!_copies.TryGetValue(source, out SpriteResource? copy))
        {
            try
            {
                // The copy is uploaded from the source's asset, not copied from its texture, so
                // the shared sprite's filtering is left as it was.
                copy = SpriteResource.Upload(_device, source.Asset, TextureFilter.Linear);
            }
            catch (GraphicsDeviceException)
            {
                copy = null;                   // cached, so the upload is not retried
            }
            _copies[source] = copy;
        }
        return copy;
    }

    public void Dispose()
    {
        // Only the copies made here are disposed; the source sprites used as keys stay with their
        // owners.
        foreach (SpriteResource? copy in _copies.Values)
        {
            copy?.Dispose();
        }
        _copies.Clear();
    }
}
