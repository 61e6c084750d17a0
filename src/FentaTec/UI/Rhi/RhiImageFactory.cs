/*
 * Implements the UI image factory over a graphics device. Images become textures built from BGRA
 * pixel spans, and the texture's id serves as the image. Updates and destruction act on that same
 * texture through the handle recovered from the image.
 */
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Rhi;

/// <summary>
/// Uploads UI images as textures through an RHI graphics device.
/// </summary>
public sealed class RhiImageFactory : IUiImageFactory
{
	private readonly IGraphicsDevice _device;

	public RhiImageFactory(IGraphicsDevice device)
	{
		ArgumentNullException.ThrowIfNull(device);
		_device = device;
	}

	public UiImage CreateImage(int width, int height, ReadOnlySpan<Bgra32> pixels)
	{
		var description = new TextureDescription(width, height);
		return _device.CreateTexture(in description, pixels).ToUiImage();
	}

	public void UpdateImage(UiImage image, ReadOnlySpan<Bgra32> pixels)
	{
		// An invalid image is ignored here rather than passed to the device.
		if (image.IsValid)
		{
			_device.UpdateTexture(image.ToTextureHandle(), 0, pixels);
		}
	}

	public void DestroyImage(UiImage image)
	{
		// As with updates, an invalid image is skipped without error.
		if (image.IsValid)
		{
			_device.DestroyTexture(image.ToTextureHandle());
		}
	}
}
