using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Rhi;

/// <summary>
/// Renders UI geometry through the rendering contract's <see cref="SpriteBatch"/> of immediate draw calls.
/// </summary>
public sealed class RhiUiRenderer : IUiRenderer
{
	private readonly SpriteBatch _batch;

	public RhiUiRenderer(SpriteBatch batch)
	{
		ArgumentNullException.ThrowIfNull(batch);
		_batch = batch;
	}

	/// <summary>The backdrop to blur <see cref="DrawBackdrop"/> out of, or null when there is none.</summary>
	public RhiBackdrop Backdrop { get; set; }

	public void DrawQuad(UiImage image, in UiVertex topLeft, in UiVertex topRight, in UiVertex bottomRight, in UiVertex bottomLeft, UiBlend blend)
	{
		_batch.DrawQuad(image.ToTextureHandle(), ToVertex(in topLeft), ToVertex(in topRight), ToVertex(in bottomRight), ToVertex(in bottomLeft), blend.ToBlendMode());
	}

	public void DrawGlyph(UiFont font, in UiGlyph glyph, Bgra32 color, in UiTextEffects? effects, UiBlend blend)
	{
		ArgumentNullException.ThrowIfNull(font);
		var texture = font.Texture.ToTextureHandle();
		// A font without an uploaded texture draws nothing rather than drawing with no texture.
		if (!texture.IsValid)
		{
			return;
		}

		var destination = glyph.Destination.ToRectF();
		var source = glyph.Source.ToRectF();
		// Explicit effects take priority and are used even for atlases that are not SDF.
		if (effects is { } e)
		{
			_batch.DrawText(texture, in destination, in source, color, e.ToSdfTextParams(font.Atlas.SdfPadding), blend.ToBlendMode());
		}
		else if (font.Kind == FontAtlasKind.Sdf)
		{
			// An SDF glyph needs the sampler even with no effect, or it draws as a blocky silhouette.
			_batch.DrawText(texture, in destination, in source, color, SdfTextParams.Plain(font.Atlas.SdfPadding), blend.ToBlendMode());
		}
		else
		{
			_batch.Draw(texture, in destination, in source, color, blend.ToBlendMode());
		}
	}

	public void DrawBackdrop(ReadOnlySpan<UiVec2> polygon, float sigmaPx, Bgra32 tint, float opacity, float zoom)
	{
		// Fewer than three points enclose no area, so not even the tint is drawn.
		if (polygon.Length < 3)
		{
			return;
		}

		var backdrop = Backdrop;
		if (backdrop is not null && backdrop.TryPick(sigmaPx, out var lower, out var upper, out var blend))
		{
			// What the ladder offers below its sharpest rung is not blur at all, so fade it rather than showing
			// a fully focused disc where the material asked for "barely blurred".
			var focus = lower.SigmaPx <= 0f ? 1f : Math.Clamp(sigmaPx / lower.SigmaPx, 0f, 1f);
			var alpha = (byte)(Math.Clamp(opacity * focus, 0f, 1f) * 255);
			if (alpha > 0)
			{
				Fan(polygon, lower.Texture, backdrop, zoom, Bgra32.White.WithAlpha(alpha), BlendMode.AlphaBlend);
				// The upper rung goes over the lower one, weighted by how far the requested radius lies towards it.
				if (blend > 0.004f && upper.Texture != lower.Texture)
				{
					// The upper alpha scales the already faded alpha, so at blend 1 the upper rung
					// covers the lower at full weight.
					Fan(polygon, upper.Texture, backdrop, zoom, Bgra32.White.WithAlpha((byte)(blend * alpha)), BlendMode.AlphaBlend);
				}
			}
		}

		// The tint goes in after the blur, so its own colour keeps reading true behind the pane.
		if (tint.A > 0)
		{
			// No texture and no backdrop mapping, so the tint is a flat colour over the blur.
			Fan(polygon, TextureHandle.None, null, 1f, tint, BlendMode.AlphaBlend);
		}
	}

	/// <summary>
	/// The clipped region triangulated as a fan from its first vertex, with each vertex carrying where it
	/// sits on the backdrop.
	/// </summary>
	private void Fan(ReadOnlySpan<UiVec2> polygon, TextureHandle texture, RhiBackdrop screen, float zoom, Bgra32 color, BlendMode blend)
	{
		var v0 = polygon[0];
		var count = polygon.Length;

		// Quads, not triangles: two neighbouring fan triangles pair up into 0, i, i+1, i+2, the last one
		// folding into a triangle when no vertex follows.
		for (var i = 1; i < count - 1; i += 2)
		{
			var b = polygon[i + 1];
			var c = i + 2 < count ? polygon[i + 2] : b;
			_batch.DrawQuad(texture,
				ScreenVertex(v0, screen, zoom, color), ScreenVertex(polygon[i], screen, zoom, color),
				ScreenVertex(b, screen, zoom, color), ScreenVertex(c, screen, zoom, color), blend);
		}
	}

	/// <summary>
	/// A vertex at <paramref name="p"/>, its texture coordinates mapped onto the backdrop about its centre and
	/// scaled by the inverse of <paramref name="zoom"/>; without a backdrop they are zero.
	/// </summary>
	private static Vertex2D ScreenVertex(UiVec2 p, RhiBackdrop screen, float zoom, Bgra32 color)
	{
		if (screen is null)
		{
			return new Vertex2D(p.X, p.Y, 0f, 0f, color);
		}

		return new Vertex2D(p.X, p.Y,
			0.5f + (p.X / screen.Width - 0.5f) / zoom,
			0.5f + (p.Y / screen.Height - 0.5f) / zoom,
			color);
	}

	private static Vertex2D ToVertex(in UiVertex v) => new(v.X, v.Y, v.U, v.V, v.Color);

	/// <summary>
	/// The explicit interface members simply forward to the public ones, so both paths behave the
	/// same.
	/// </summary>
	void IUiRenderer.DrawQuad(UiImage image, in UiVertex topLeft, in UiVertex topRight, in UiVertex bottomRight, in UiVertex bottomLeft, UiBlend blend) => DrawQuad(image, in topLeft, in topRight, in bottomRight, in bottomLeft, blend);

	void IUiRenderer.DrawGlyph(UiFont font, in UiGlyph glyph, Bgra32 color, in UiTextEffects? effects, UiBlend blend) => DrawGlyph(font, in glyph, color, in effects, blend);
}
