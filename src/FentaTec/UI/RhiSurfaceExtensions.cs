/*
 * Generates the UI's surfaces, uploading them through a device-backed image factory.
 */
using FentaTec.Rendering;

namespace FentaTec.UI;

public static class RhiSurfaceExtensions
{
	public static UiSurfaces Create(IGraphicsDevice device)
	{
		return UiSurfaces.Generate(new FentaTec.UI.Rhi.RhiImageFactory(device));
	}
}
