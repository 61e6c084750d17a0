/*
 * Wraps a sprite batch as a UI painter; with a null backdrop, backdrop panes draw only their tint.
 */
using FentaTec.Rendering;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

namespace FentaTec.UI;

public static class RhiPainterExtensions
{
	public static UiPainter Create(this SpriteBatch batch, LayoutContext context, RhiBackdrop backdrop = null)
	{
		IUiRenderer renderer = new RhiUiRenderer(batch) { Backdrop = backdrop };
		return new UiPainter(renderer, context);
	}
}
