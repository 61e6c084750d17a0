/*
 * Translates between the UI toolkit's types and the rendering contract's types. Images and
 * textures share one id, rectangles are copied field by field, and blend modes and SDF text
 * parameters map in both directions. The painter wrappers below check the painter for null,
 * translate their arguments, and delegate to the painter's own methods.
 */
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI;

/// <summary>
/// Conversions between the UI's toolkit types and the rendering contract, and ergonomic wrappers for the RHI backend.
/// </summary>
public static class RhiUiExtensions
{
	// --- type conversions ------------------------------------------------------------

	public static TextureHandle ToTextureHandle(this UiImage image) => new(image.Id);

	/// <summary>
	/// The id passes through unchanged, so converting back with ToTextureHandle yields an equal id.
	/// </summary>
	public static UiImage ToUiImage(this TextureHandle texture) => new(texture.Id);

	public static RectF ToRectF(this UiRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

	public static UiRect ToUiRect(this RectF rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

	/// <summary>
	/// Only Additive and Multiply have their own counterparts; every other UiBlend value, Normal
	/// included, falls back to alpha blending.
	/// </summary>
	public static BlendMode ToBlendMode(this UiBlend blend) => blend switch
	{
		UiBlend.Additive => BlendMode.Additive,
		UiBlend.Multiply => BlendMode.Modulate,
		_ => BlendMode.AlphaBlend
	};

	/// <summary>
	/// Any mode other than Additive or Modulate reads back as Normal, so a round trip loses modes
	/// the UI has no name for.
	/// </summary>
	public static UiBlend ToUiBlend(this BlendMode blend) => blend switch
	{
		BlendMode.Additive => UiBlend.Additive,
		BlendMode.Modulate => UiBlend.Multiply,
		_ => UiBlend.Normal
	};

	/// <summary>
	/// The pixel range is not part of the UI effects, so the caller supplies it; the renderer
	/// passes the font atlas's SDF padding.
	/// </summary>
	public static SdfTextParams ToSdfTextParams(this UiTextEffects effects, float pxRange) => new(
		pxRange,
		effects.OutlineColor,
		effects.OutlineWidth,
		effects.GlowColor,
		effects.GlowWidth,
		effects.GlowIntensity,
		effects.Dissolve,
		effects.DissolveSeed);

	/// <summary>
	/// The pixel range is dropped, since the UI effects hold no field for it; it is supplied again
	/// from the font when a glyph is drawn.
	/// </summary>
	public static UiTextEffects ToUiTextEffects(this SdfTextParams parameters) => new(
		parameters.OutlineColor,
		parameters.OutlineWidth,
		parameters.GlowColor,
		parameters.GlowWidth,
		parameters.GlowIntensity,
		parameters.Dissolve,
		parameters.DissolveSeed);

	// --- painter convenience ---------------------------------------------------------
	//
	// The widget-facing methods take the rendering contract's types (Bgra32, BlendMode, SdfTextParams).
	// Each is a one-line translation to the UI's own vocabulary.

	public static void FillRect(this UiPainter painter, UiRect rect, Bgra32 color, BlendMode blend)
	{
		// The null check fails before any translation; only the blend mode changes vocabulary
		// here.
		ArgumentNullException.ThrowIfNull(painter);
		painter.FillRect(rect, color, blend.ToUiBlend());
	}

	public static void StrokeRect(this UiPainter painter, UiRect rect, float thickness, Bgra32 color, BlendMode blend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		painter.StrokeRect(rect, thickness, color, blend.ToUiBlend());
	}

	public static void FillRoundedRect(
		this UiPainter painter,
		UiRect rect,
		in NineSlice slice,
		Bgra32 color,
		float radius,
		BlendMode blend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		painter.FillRoundedRect(rect, slice, color, radius, blend.ToUiBlend());
	}

	public static void DrawSprite(
		this UiPainter painter,
		TextureHandle texture,
		UiRect destination,
		RectF source,
		Bgra32 color,
		BlendMode blend = BlendMode.AlphaBlend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		// The texture and source rectangle are translated to the UI's types along with the blend.
		painter.DrawSprite(texture.ToUiImage(), destination, source.ToUiRect(), color, blend.ToUiBlend());
	}

	public static UiVec2 DrawText(
		this UiPainter painter,
		UiFont font,
		ReadOnlySpan<char> text,
		UiVec2 topLeft,
		float sizePx,
		Bgra32 color,
		BlendMode blend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		return painter.DrawText(font, text, topLeft, sizePx, color, blend.ToUiBlend());
	}

	public static UiVec2 DrawText(
		this UiPainter painter,
		UiFont font,
		ReadOnlySpan<char> text,
		UiVec2 topLeft,
		float sizePx,
		Bgra32 color,
		in SdfTextParams effects,
		BlendMode blend = BlendMode.AlphaBlend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		// These effects become SDF parameters again in the renderer, with the font's padding as
		// pixel range.
		var converted = effects.ToUiTextEffects();
		return painter.DrawText(font, text, topLeft, sizePx, color, in converted, blend.ToUiBlend());
	}

	public static UiVec2 DrawTextTracked(
		this UiPainter painter,
		UiFont font,
		ReadOnlySpan<char> text,
		UiVec2 topLeft,
		float sizePx,
		Bgra32 color,
		float tracking,
		BlendMode blend)
	{
		ArgumentNullException.ThrowIfNull(painter);
		return painter.DrawTextTracked(font, text, topLeft, sizePx, color, tracking, blend.ToUiBlend());
	}
}
