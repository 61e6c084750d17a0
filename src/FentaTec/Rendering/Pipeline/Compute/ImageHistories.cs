using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Compute;

/// <summary>
/// The copies a kernel reads an image's previous contents through, where the device cannot let
/// the kernel read the image it writes.
/// </summary>
/// <remarks>
/// A kernel that updates an image in place declares, beside the image, a sampled texture named
/// after it with <see cref="HistorySuffix"/>. Where <see cref="AreRead"/> holds, the image is copied
/// into a history texture of its own size and format before the dispatch, and that texture is
/// bound in the declared slot; replaced and forgotten histories go to the retire queue.
/// </remarks>
public sealed class ImageHistories : IDisposable
{
    /// <summary>What a history texture's name adds to the name of the image it holds.</summary>
    public const string HistorySuffix = "History";

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly Dictionary<IRhiTexture, (IRhiTexture Copy, Dictionary<RhiTextureViewDimension, IRhiTextureView> Views)> _histories =
        new(ReferenceEqualityComparer.Instance);
    private bool _disposed;

    public ImageHistories(IRhiDevice device, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
    }

    /// <summary>
    /// Whether a device reads image histories through copies: WebGPU storage textures are
    /// write-only for most formats, so a kernel there cannot load the image it stores to.
    /// </summary>
    public static bool AreRead(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.ShaderTarget == ShaderTarget.Wgsl;
    }

    /// <summary>
    /// The image whose previous contents a sampled texture binding stands for, or null when the
    /// binding is an ordinary texture.
    /// </summary>
    public static ShaderBinding? ImageOf(ShaderReflection reflection, ShaderBinding binding)
    {
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.Kind != ShaderBindingKind.Texture
            || !binding.Name.EndsWith(HistorySuffix, StringComparison.Ordinal)
            || binding.Name.Length == HistorySuffix.Length)
        {
            return null;
        }

        var image = binding.Name[..^HistorySuffix.Length];
        foreach (var candidate in reflection.Bindings)
            if (candidate.Kind == ShaderBindingKind.Image && string.Equals(candidate.Name, image, StringComparison.Ordinal))
                return candidate;
        return null;
    }

    /// <summary>
    /// Records a copy of <paramref name="image"/> as it stands into its history and returns the
    /// view the kernel samples it through.
    /// </summary>
    public IRhiTextureView Record(IRhiCommandEncoder encoder, IRhiTexture image, RhiTextureViewDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(image);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_histories.TryGetValue(image, out var history) || !Fits(history.Copy, image))
        {
            if (history.Copy is not null)
                Retire(history);
            history = (_device.CreateTexture(new RhiTextureDescriptor(
                image.Width, image.Height, image.Format,
                RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
                image.DepthOrArrayLayers, Dimension: dimension, Label: image.Label + "." + HistorySuffix)),
                new Dictionary<RhiTextureViewDimension, IRhiTextureView>());
            _histories[image] = history;
        }

        encoder.CopyTextureToTexture(new RhiTextureRegion(image), new RhiTextureRegion(history.Copy),
            new RhiExtent3D(image.Width, image.Height, image.DepthOrArrayLayers));
        if (!history.Views.TryGetValue(dimension, out var view))
        {
            view = history.Copy.CreateView(new RhiTextureViewDescriptor(
                Dimension: dimension, Label: image.Label + "." + HistorySuffix));
            history.Views[dimension] = view;
        }

        return view;
    }

    /// <summary>Drops the history of an image that is being released.</summary>
    public void Forget(IRhiTexture image)
    {
        if (_histories.Remove(image, out var history))
            Retire(history);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var (copy, views) in _histories.Values)
        {
            foreach (var view in views.Values)
                view.Dispose();
            copy.Dispose();
        }

        _histories.Clear();
    }

    private static bool Fits(IRhiTexture copy, IRhiTexture image) =>
        copy.Width == image.Width && copy.Height == image.Height
        && copy.DepthOrArrayLayers == image.DepthOrArrayLayers && copy.Format == image.Format;

    private void Retire((IRhiTexture Copy, Dictionary<RhiTextureViewDimension, IRhiTextureView> Views) history)
    {
        foreach (var view in history.Views.Values)
            _retired.Retire(view);
        _retired.Retire(history.Copy);
    }
}
