using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI;

/// <summary>
/// Immediate-mode drawing built from tessellated primitives. Every shape is clipped on the
/// device, so a shape may extend past the current clip rectangle.
/// </summary>
public sealed partial class UiPainter
{
	/// <summary>Target length of one arc chord along the outer radius.</summary>
	private const float ArcStepPixels = 5f;
	/// <summary>
	/// Rect dimensions below this many device pixels are snapped to whole pixels by SnapHairline.
	/// </summary>
	private const float HairlinePixels = 2f;
	/// <summary>Span from which an arc counts as a closed ring.</summary>
	private const float FullCircleSpan = 6.2821856f;

	/// <summary>
	/// Fills from/to radians, measured clockwise from the negative-Y North axis. The chord count
	/// is capped at 512.
	/// </summary>
	public void FillArc(UiVec2 centre, float inner, float outer, float from, float to, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
		=> FillArc(centre, inner, outer, from, to, color, color, blend);

	/// <summary>
	/// Fills a voided arc with a per-vertex gradient from the inner to the outer radius.
	/// </summary>
	public void FillArc(UiVec2 centre, float inner, float outer, float from, float to, Bgra32 innerColor, Bgra32 outerColor, UiBlend blend = UiBlend.AlphaBlend)
	{
		// An empty or reversed angle span, or an outer radius that is not above both the inner
		// radius and zero, draws nothing. A negative inner radius is then treated as zero, which
		// gives a solid disc or sector.
		if (to <= from || outer <= inner || outer <= 0f) return;
		inner = MathF.Max(0f, inner);

		var fromInner = Fade(innerColor);
		var fromOuter = Fade(outerColor);

		// subdivide so no single chord spans much more than ArcStepPixels along the outer radius
		var spans = Math.Clamp((int)MathF.Ceiling((to - from) * outer / ArcStepPixels), 1, 512);
		// A span that counts as a full circle also respects MinimumCircleSteps, so small rings
		// still get enough chords to look round.
		if (to - from >= FullCircleSpan)
			spans = Math.Clamp(spans, MinimumCircleSteps, 512);

		// One four-vertex buffer is reused for the body and both fringes of every chord. Each
		// polygon is emitted before the buffer is overwritten.
		Span<UiVertex> chord = stackalloc UiVertex[4];
		// The fringe is one logical unit wide and fades from the shape's colour to zero alpha.
		var featherPixels = 1f;

		for (var i = 0; i < spans; i++)
		{
			var a0 = from + (to - from) * i / spans;
			var a1 = from + (to - from) * (i + 1) / spans;

			chord[0] = Vertex(Around(centre, inner, a0), fromInner);
			chord[1] = Vertex(Around(centre, outer, a0), fromOuter);
			chord[2] = Vertex(Around(centre, outer, a1), fromOuter);
			chord[3] = Vertex(Around(centre, inner, a1), fromInner);

			EmitPolygon(chord, UiImage.None, blend);

			// Outer fringe, then an inner one when the hole is wide enough to hold it.
			chord[0] = Vertex(Around(centre, outer, a0), fromOuter);
			chord[1] = Vertex(Around(centre, outer + featherPixels, a0), fromOuter.WithAlpha(0));
			chord[2] = Vertex(Around(centre, outer + featherPixels, a1), fromOuter.WithAlpha(0));
			chord[3] = Vertex(Around(centre, outer, a1), fromOuter);
			EmitPolygon(chord, UiImage.None, blend);
			// The inner fringe only runs when inner - featherPixels stays positive. Otherwise its
			// radius would pass through the centre and fold over the filled body.
			if (inner > featherPixels)
			{
				chord[0] = Vertex(Around(centre, inner - featherPixels, a0), fromInner.WithAlpha(0));
				chord[1] = Vertex(Around(centre, inner, a0), fromInner);
				chord[2] = Vertex(Around(centre, inner, a1), fromInner);
				chord[3] = Vertex(Around(centre, inner - featherPixels, a1), fromInner.WithAlpha(0));
				EmitPolygon(chord, UiImage.None, blend);
			}
		}

		// The chord fringes only follow the radial direction; the two open ends of the arc get a
		// tangential feather of their own.
		if (to - from < FullCircleSpan)
		{
			// The start end feathers backwards (outward -1) and the finish end feathers forwards
			// (+1), so both fringes point away from the arc.
			FeatherEnd(centre, inner, outer, from, -1, fromInner, fromOuter, blend);
			FeatherEnd(centre, inner, outer, to, 1, fromInner, fromOuter, blend);
		}
	}

	/// <summary>Feathers one open end of an arc by one unit along its direction of travel.</summary>
	private void FeatherEnd(UiVec2 centre, float inner, float outer, float angle, float outward, Bgra32 inside, Bgra32 outside, UiBlend blend)
	{
		var rim0 = Around(centre, inner, angle);
		var rim1 = Around(centre, outer, angle);
		// (cos, sin) is the derivative of Around with respect to angle, so this is the unit
		// direction of increasing angle (clockwise) at that point.
		var tangent = new UiVec2(MathF.Cos(angle) * outward, MathF.Sin(angle) * outward);

		Span<UiVertex> strip = stackalloc UiVertex[4];
		strip[0] = Vertex(rim0, inside);
		strip[1] = Vertex(rim1, outside);
		strip[2] = Vertex(new UiVec2(rim1.X + tangent.X, rim1.Y + tangent.Y), outside.WithAlpha(0));
		strip[3] = Vertex(new UiVec2(rim0.X + tangent.X, rim0.Y + tangent.Y), inside.WithAlpha(0));

		EmitPolygon(strip, UiImage.None, blend);
	}

	/// <summary>A point at an angle clockwise from North, at a radius — the arc parameterisation.</summary>
	private static UiVec2 Around(UiVec2 centre, float radius, float angle)
		=> new(centre.X + MathF.Sin(angle) * radius, centre.Y - MathF.Cos(angle) * radius);

	private UiVertex Vertex(UiVec2 point, Bgra32 color)
		=> Vertex(point.X, point.Y, color);

	/// <summary>Minimum number of chords for a full-circle arc.</summary>
	public int MinimumCircleSteps { get; set; } = 1;

	private readonly Stack<UiRect> _clips = new();
	private readonly Stack<float> _opacityStack = new();
	private readonly Stack<UiTransform> _transforms = new();
	private float _opacity = 1f;
	private UiTransform _transform = UiTransform.Identity;

	public UiPainter(IUiRenderer renderer, LayoutContext context)
	{
		ArgumentNullException.ThrowIfNull(renderer);
		ArgumentNullException.ThrowIfNull(context);
		Renderer = renderer;
		Context = context;
	}

	public IUiRenderer Renderer { get; }
	public LayoutContext Context { get; }
	public UiRect Clip
		=> _clips.Count > 0 ? _clips.Peek() : new UiRect(0, 0, Context.Viewport.X, Context.Viewport.Y);

	/// <summary>Current accumulated opacity — the product of every active <see cref="PushOpacity" />.</summary>
	public float Opacity => _opacity;

	/// <summary>Current accumulated transform — every active push composed, innermost last.</summary>
	public UiTransform Transform => _transform;

	/// <summary>
	/// Pushes an opacity multiplier. Every subsequent draw has its colour alpha multiplied by
	/// the accumulated value, clamped to [0, 1] — so pushes nest multiplicatively and an inner
	/// fade composes with an outer one rather than replacing it.
	/// </summary>
	public void PushOpacity(float opacity)
	{
		_opacityStack.Push(_opacity);
		// Nested pushes multiply. For example, 0.5 inside 0.5 gives 0.25. The clamp keeps a
		// multiplier above 1 from raising alpha past opaque.
		_opacity = Math.Clamp(_opacity * opacity, 0f, 1f);
	}

	/// <summary>Pops the most recently pushed opacity, restoring the parent's value.</summary>
	public void PopOpacity()
	{
		if (_opacityStack.Count == 0)
			throw new InvalidOperationException($"{nameof(PopOpacity)} was called without a matching {nameof(PushOpacity)}.");
		_opacity = _opacityStack.Pop();
	}

	/// <summary>
	/// Pushes a transform. Every subsequent draw — boundaries, primitives and glyphs alike —
	/// passes through it. Clips already pushed are not transformed again, so push a clip first
	/// when content must be clipped in its own, pre-transform, coordinates.
	/// </summary>
	public void PushTransform(UiTransform transform)
	{
		_transforms.Push(_transform);
		// The new transform is composed after the current one, so Transform always reflects every
		// active push.
		_transform = _transform.Then(transform);
	}

	/// <summary>Pops the most recently pushed transform, restoring the parent's value.</summary>
	public void PopTransform()
	{
		if (_transforms.Count == 0)
			throw new InvalidOperationException($"{nameof(PopTransform)} was called without a matching {nameof(PushTransform)}.");
		_transform = _transforms.Pop();
	}

	/// <summary>Fades a colour by the current accumulated opacity without touching its hue.</summary>
	private Bgra32 Fade(Bgra32 color)
		=> _opacity >= 1f
			? color
			: color.WithAlpha((byte)(color.A * _opacity));

	public void PushClip(UiRect rect)
	{
		// Clips are kept in device space, each intersected with the one enclosing it.
		var device = _transform.Apply(rect);
		// The rect is transformed using the transform in force at push time. Later transform
		// pushes do not move it.
		_clips.Push(_clips.Count > 0 ? _clips.Peek().Intersect(device) : device);
	}

	public void PopClip()
	{
		if (_clips.Count == 0)
			throw new InvalidOperationException($"{nameof(PopClip)} was called without a matching {nameof(PushClip)}.");
		_clips.Pop();
	}

	public void FillRect(UiRect rect, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
	{
		var device = _transform.Apply(rect);
		// Snapping only applies when both sides are positive and at least one is thinner than
		// HairlinePixels. Larger rects keep their fractional device position.
		if (device.Width > 0f && device.Height > 0f && (device.Width < HairlinePixels || device.Height < HairlinePixels))
		{
			// The snap runs after _transform.Apply, so it lands on whole device pixels.
			DrawDeviceSprite(UiImage.None, SnapHairline(device), UiRect.Unit, color, blend);
			return;
		}
		DrawDeviceSprite(UiImage.None, device, UiRect.Unit, color, blend);
	}

	/// <summary>
	/// Rounds each dimension of a device-space rect narrower than two pixels to at least one
	/// whole pixel, so hairlines stay crisp and never collapse to nothing. Dimensions of two
	/// pixels or more keep their exact fractional position.
	/// </summary>
	private static UiRect SnapHairline(UiRect device)
	{
		var x = device.X;
		var y = device.Y;
		var width = device.Width;
		var height = device.Height;
		if (width < HairlinePixels)
		{
			// Example: x 10.3 with width 0.4 becomes x 10 with width 1, so a hairline always
			// covers at least one whole pixel.
			x = MathF.Round(x);
			width = MathF.Max(1f, MathF.Round(width));
		}
		if (height < HairlinePixels)
		{
			y = MathF.Round(y);
			height = MathF.Max(1f, MathF.Round(height));
		}
		return new UiRect(x, y, width, height);
	}

	public void StrokeRect(UiRect rect, float thickness, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
	{
		if (thickness <= 0f)
			return;
		// The top and bottom bars span the full width and the side bars the full height, so each
		// corner square is covered twice.
		FillRect(new UiRect(rect.X, rect.Y, rect.Width, thickness), color, blend);
		FillRect(new UiRect(rect.X, rect.Bottom - thickness, rect.Width, thickness), color, blend);
		FillRect(new UiRect(rect.X, rect.Y, thickness, rect.Height), color, blend);
		FillRect(new UiRect(rect.Right - thickness, rect.Y, thickness, rect.Height), color, blend);
	}

	public void FillCutRect(UiRect rect, float cut, UiCorners corners, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
	{
		if (cut <= 0f || corners == UiCorners.None)
		{
			FillRect(rect, color, blend);
			return;
		}

		// Eight points is enough because each of the four corners can be replaced by at most two
		// points.
		Span<UiVec2> path = stackalloc UiVec2[8];
		var count = UiPath.CutCornerRect(rect, cut, corners, path);
		FillPolygon(path[..count], color, blend);
	}

	public void StrokeCutRect(UiRect rect, float cut, UiCorners corners, float thickness, Bgra32 color)
	{
		if (cut <= 0f || corners == UiCorners.None)
		{
			StrokeRect(rect, thickness, color);
			return;
		}

		Span<UiVec2> path = stackalloc UiVec2[8];
		var count = UiPath.CutCornerRect(rect, cut, corners, path);
		StrokePolygon(path[..count], thickness, color);
	}

	public void FillDiamond(UiVec2 center, float size, Bgra32 color)
	{
		Span<UiVec2> path = stackalloc UiVec2[4];
		UiPath.Diamond(center, size, path);
		FillPolygon(path, color);
	}

	public void StrokeLine(UiVec2 from, UiVec2 to, float thickness, Bgra32 color)
	{
		var dx = to.X - from.X;
		var dy = to.Y - from.Y;
		var length = MathF.Sqrt(dx * dx + dy * dy);
		if (length <= 0.0001f || thickness <= 0f)
			return;

		// The perpendicular is scaled to half the thickness and applied on both sides. A thickness
		// of 4 offsets each edge 2 units from the centre line.
		var nx = -dy / length * thickness * 0.5f;
		var ny = dx / length * thickness * 0.5f;

		Span<UiVec2> quad = [
			new(from.X + nx, from.Y + ny),
			new(to.X + nx, to.Y + ny),
			new(to.X - nx, to.Y - ny),
			new(from.X - nx, from.Y - ny)
		];
		FillPolygon(quad, color);
	}

	public void DrawChevron(UiVec2 center, float size, UiDirection direction, float thickness, Bgra32 color)
	{
		var half = size * 0.5f;
		// The chevron's point and arms sit 0.28 of the size either side of the centre, and the
		// arms span the full size across.
		var inset = size * 0.28f;
		var (base_, tipVertex, apex) = direction switch
		{
			UiDirection.Left => (new UiVec2(center.X - inset, center.Y), new UiVec2(center.X + inset, center.Y - half), new UiVec2(center.X + inset, center.Y + half)),
			UiDirection.Up => (new UiVec2(center.X, center.Y - inset), new UiVec2(center.X - half, center.Y + inset), new UiVec2(center.X + half, center.Y + inset)),
			UiDirection.Down => (new UiVec2(center.X, center.Y + inset), new UiVec2(center.X - half, center.Y - inset), new UiVec2(center.X + half, center.Y - inset)),
			_ => (new UiVec2(center.X + inset, center.Y), new UiVec2(center.X - inset, center.Y - half), new UiVec2(center.X - inset, center.Y + half))
		};

		StrokeLine(tipVertex, base_, thickness, color);
		StrokeLine(base_, apex, thickness, color);
	}

	public UiVec2 DrawLabel(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, float letterSpacing)
		=> DrawTextTracked(font, text, topLeft, sizePx, color, sizePx * letterSpacing);

	public static float MeasureLabel(UiFont font, ReadOnlySpan<char> text, float sizePx, float letterSpacing)
	{
		ArgumentNullException.ThrowIfNull(font);
		var tracking = sizePx * letterSpacing;
		var glyphWidth = font.MeasureWidth(text, sizePx);
		// Tracking is counted between characters only, so n characters add n - 1 gaps, and empty
		// text adds none.
		return glyphWidth + tracking * Math.Max(0, text.Length - 1);
	}

	public void DrawBackdrop(UiRect rect, float blurSigma, Bgra32 tint, float zoom = 1f)
	{
		Span<UiVec2> path = stackalloc UiVec2[4];
		path[0] = new(rect.X, rect.Y);
		path[1] = new(rect.Right, rect.Y);
		path[2] = new(rect.Right, rect.Bottom);
		path[3] = new(rect.X, rect.Bottom);
		DrawBackdrop(path, blurSigma, tint, zoom);
	}

	public void FillRoundedRect(UiRect rect, in NineSlice slice, Bgra32 color, float radius, UiBlend blend = UiBlend.AlphaBlend)
	{
		// A zero rounding has no silhouette to cut -- paint it flat rather than through a slice.
		if (!slice.IsValid || radius <= 0.5f || rect.IsEmpty)
		{
			FillRect(rect, color, blend);
			return;
		}

		Span<NineSlicePiece> pieces = stackalloc NineSlicePiece[9];
		var count = slice.GetPieces(rect, radius, pieces);
		// When the slice yields no pieces for this rect and radius, a flat fill is used so
		// something is still drawn.
		if (count == 0)
		{
			FillRect(rect, color, blend);
			return;
		}

		for (var i = 0; i < count; i++)
			DrawSprite(slice.Texture, pieces[i].Destination, pieces[i].Source, color, blend);
	}

	public void DrawShadow(UiRect rect, in NineSlice slice, Bgra32 color, float spread, UiVec2 offset = default)
	{
		if (!slice.IsValid || spread <= 0f || rect.IsEmpty)
			return;
		// The shadow grows by spread on every side, is shifted by offset, and uses spread as its
		// corner radius. Example: a 100x40 rect with spread 8 becomes 116x56.
		var shadow = new UiRect(rect.X - spread + offset.X, rect.Y - spread + offset.Y, rect.Width + (2f * spread), rect.Height + (2f * spread));
		FillRoundedRect(shadow, slice, color, spread);
	}

	public UiVec2 DrawTextTracked(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, float tracking, UiBlend blend = UiBlend.AlphaBlend)
		=> DrawTextTrackedCore(font, text, topLeft, sizePx, color, tracking, null, blend);

	public UiVec2 DrawTextTracked(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, float tracking, in UiTextEffects effects, UiBlend blend = UiBlend.AlphaBlend)
		=> DrawTextTrackedCore(font, text, topLeft, sizePx, color, tracking, effects, blend);

	private UiVec2 DrawTextTrackedCore(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, float tracking, UiTextEffects? effects, UiBlend blend)
	{
		ArgumentNullException.ThrowIfNull(font);
		// With no tracking, the whole string goes through one glyph run.
		if (tracking == 0f)
			return DrawTextCore(font, text, topLeft, sizePx, color, blend, effects);

		var pen = topLeft;
		Span<char> glyph = stackalloc char[1];
		var lineHeight = font.LineHeight(sizePx);
		foreach (var character in text)
		{
			if (character == '\n')
			{
				// A newline returns the pen to the starting X and moves it down one line height.
				// Tracking is not applied to the newline itself.
				pen = new UiVec2(topLeft.X, pen.Y + lineHeight);
				continue;
			}
			glyph[0] = character;
			DrawTextCore(font, glyph, pen, sizePx, color, blend, effects);
			// The advance is in logical units (the glyph advance times the font scale for sizePx),
			// because DrawTextCore applies the transform to each glyph itself.
			pen = new UiVec2(pen.X + font.GetGlyph(character).Advance * font.ScaleFor(sizePx) + tracking, pen.Y);
		}
		return pen;
	}

	public static float MeasureTracked(UiFont font, ReadOnlySpan<char> text, float sizePx, float tracking)
	{
		ArgumentNullException.ThrowIfNull(font);
		// Here tracking is added once per character, which matches how far DrawTextTracked moves
		// the pen, including the step after the last glyph.
		return font.MeasureWidth(text, sizePx) + (tracking * text.Length);
	}

	public void FillTriangle(UiVec2 a, UiVec2 b, UiVec2 c, Bgra32 color)
	{
		var faded = Fade(color);
		Span<UiVertex> triangle = [Vertex(a.X, a.Y, faded), Vertex(b.X, b.Y, faded), Vertex(c.X, c.Y, faded), Vertex(c.X, c.Y, faded)];
		EmitPolygon(triangle, UiImage.None, UiBlend.AlphaBlend);
	}

	/// <summary>
	/// Fills a quadrilateral, corners given in order around it.
	/// </summary>
	public void FillQuad(UiVec2 a, UiVec2 b, UiVec2 c, UiVec2 d, Bgra32 color)
	{
		var faded = Fade(color);
		Span<UiVertex> quad = [Vertex(a.X, a.Y, 0, 0, faded), Vertex(b.X, b.Y, 1, 0, faded), Vertex(c.X, c.Y, 1, 1, faded), Vertex(d.X, d.Y, 0, 1, faded)];
		EmitPolygon(quad, UiImage.None, UiBlend.AlphaBlend);
	}

	/// <summary>
	/// Draws one textured quad — typically a nine-slice piece, or a whole image when
	/// <paramref name="source" /> is <see cref="UiRect.Unit" />. The destination may extend
	/// past the clip; it is trimmed to it.
	/// </summary>
	public void DrawSprite(UiImage texture, UiRect destination, UiRect source, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
		=> DrawDeviceSprite(texture, _transform.Apply(destination), source, color, blend);

	/// <summary>
	/// Emits an already device-space quad, trimmed to the clip together with its texture
	/// coordinates. Separate from <see cref="DrawSprite" /> so callers that computed device
	/// geometry themselves do not run the transform a second time.
	/// </summary>
	private void DrawDeviceSprite(UiImage texture, UiRect dest, UiRect source, Bgra32 color, UiBlend blend)
	{
		var clipped = source;
		// The destination and texture coordinates are trimmed together so the sampled image is not
		// stretched. A quad fully outside the clip emits nothing.
		if (!UiGeometryEmitter.TryClip(Clip, ref dest, ref clipped))
			return;

		var faded = Fade(color);
		Renderer.DrawQuad(texture, new UiVertex(dest.X, dest.Y, clipped.X, clipped.Y, faded), new UiVertex(dest.Right, dest.Y, clipped.Right, clipped.Y, faded), new UiVertex(dest.Right, dest.Bottom, clipped.Right, clipped.Bottom, faded), new UiVertex(dest.X, dest.Bottom, clipped.X, clipped.Bottom, faded), blend);
	}

	/// <summary>Draws text with its pen origin at the top-left, returning the pen's final position.</summary>
	public UiVec2 DrawText(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
	{
		ArgumentNullException.ThrowIfNull(font);
		return DrawTextCore(font, text, topLeft, sizePx, color, blend, null);
	}

	/// <summary>Draws text with the requested text effects.</summary>
	public UiVec2 DrawText(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, in UiTextEffects effects, UiBlend blend = UiBlend.AlphaBlend)
	{
		ArgumentNullException.ThrowIfNull(font);
		return DrawTextCore(font, text, topLeft, sizePx, color, blend, effects);
	}

	private UiVec2 DrawTextCore(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, UiBlend blend, in UiTextEffects? effects)
	{
		// A face with no atlas exists only to measure; there is nothing to sample.
		if (!font.Texture.IsValid && font.FontData is null)
			throw new InvalidOperationException("This font was built for measurement only and cannot draw.");

		var clip = Clip;
		var transform = _transform;
		var scale = transform.Scale;
		var placed = transform.Apply(topLeft);
		// measurement stays in logical units; only the rasterisation happens in device units, so a
		// zoomed UI keeps crisp text instead of blowing up a small bitmap
		var pixelSize = sizePx * scale;
		var faded = Fade(color);

		var bitmapPixelSize = font.PixelHeightFor(pixelSize);
		font = font.ForDrawSize(bitmapPixelSize);

		var glyphs = new GlyphRun(font, text, pixelSize, placed);

		while (glyphs.MoveNext())
		{
			var placement = glyphs.Current;
			var destination = placement.Destination;
			var source = placement.Source;
			if (!UiGeometryEmitter.TryClip(clip, ref destination, ref source))
				continue;

			// A glyph trimmed by the clip is flagged as such on its way to the renderer.
			var clipped = destination != placement.Destination;
			var glyph = new UiGlyph(destination, source, placement.Character, placement.PenX, placement.BaselineY, bitmapPixelSize, clip, clipped);
			Renderer.DrawGlyph(font, glyph, faded, effects, blend);
		}

		var nextPosition = glyphs.Pen;
		if (scale != 0f)
			return new UiVec2((nextPosition.X - transform.Offset.X) / scale, (nextPosition.Y - transform.Offset.Y) / scale);
		return topLeft;
	}

	public void DrawTextShadowed(UiFont font, ReadOnlySpan<char> text, UiVec2 topLeft, float sizePx, Bgra32 color, Bgra32 shadow, UiVec2 offset)
	{
		// The shadow goes first so the text lands on top of it.
		DrawText(font, text, topLeft + offset, sizePx, shadow, UiBlend.AlphaBlend);
		DrawText(font, text, topLeft, sizePx, color, UiBlend.AlphaBlend);
	}

	private UiVertex Vertex(float x, float y, Bgra32 color)
		=> Vertex(x, y, 0f, 0f, color);

	/// <summary>Builds one vertex, carrying the point through the current transform into device space.</summary>
	private UiVertex Vertex(float x, float y, float u, float v, Bgra32 color)
	{
		var device = _transform.Apply(new UiVec2(x, y));
		return new UiVertex(device.X, device.Y, u, v, color);
	}

	/// <summary>Emits one convex polygon (see <see cref="UiGeometryEmitter.EmitPolygon" />).</summary>
	private void EmitPolygon(ReadOnlySpan<UiVertex> polygon, UiImage image, UiBlend blend)
		=> UiGeometryEmitter.EmitPolygon(Renderer, Clip, polygon, image, blend);

	private void FeatherEdges(ReadOnlySpan<UiVertex> polygon, Bgra32 color, UiBlend blend)
		=> UiGeometryEmitter.FeatherEdges(Renderer, Clip, polygon, color, blend);

	/// <summary>
	/// Everything outside the ellipse, inside <paramref name="rect" />.
	/// Screen-aligned bands around the ellipse's bounding box and wedges between the ellipse and
	/// that box are used instead of drawing over the visible centre, which preserves the centre
	/// pixels exactly.
	/// </summary>
	private void FillOutsideEllipse(UiRect rect, UiVec2 center, UiVec2 radius, Bgra32 color, UiBlend blend)
	{
		var box = UiRect.FromEdges(center.X - radius.X, center.Y - radius.Y, center.X + radius.X, center.Y + radius.Y);
		// The top and bottom bands span the full width of rect. The left and right bands only
		// cover the rows between them, so no area is painted twice.
		FillBand(UiRect.FromEdges(rect.X, rect.Y, rect.Right, MathF.Min(rect.Bottom, box.Y)));
		FillBand(UiRect.FromEdges(rect.X, MathF.Max(rect.Y, box.Bottom), rect.Right, rect.Bottom));
		var top = MathF.Max(rect.Y, box.Y);
		var bottom = MathF.Min(rect.Bottom, box.Bottom);
		FillBand(UiRect.FromEdges(rect.X, top, MathF.Min(rect.Right, box.X), bottom));
		FillBand(UiRect.FromEdges(MathF.Max(rect.X, box.Right), top, rect.Right, bottom));

		// 48 wedges fill the corners between the ellipse rim and its bounding box. Each wedge runs
		// from two rim points out to where the same angles meet the box.
		const int wedges = 48;
		var faded = Fade(color);
		Span<UiVertex> wedge = stackalloc UiVertex[4];
		for (var i = 0; i < wedges; i++)
		{
			var a0 = i * MathF.Tau / wedges;
			var a1 = (i + 1) * MathF.Tau / wedges;
			var rim0 = new UiVec2(center.X + MathF.Cos(a0) * radius.X, center.Y + MathF.Sin(a0) * radius.Y);
			var rim1 = new UiVec2(center.X + MathF.Cos(a1) * radius.X, center.Y + MathF.Sin(a1) * radius.Y);
			var edge0 = ToBox(a0);
			var edge1 = ToBox(a1);
			wedge[0] = Vertex(rim0.X, rim0.Y, faded);
			wedge[1] = Vertex(edge0.X, edge0.Y, faded);
			wedge[2] = Vertex(edge1.X, edge1.Y, faded);
			wedge[3] = Vertex(rim1.X, rim1.Y, faded);
			EmitPolygon(wedge, UiImage.None, blend);
		}

		void FillBand(UiRect band)
		{
			if (!band.IsEmpty)
				FillRect(band, color, blend);
		}

		// Where a ray from the centre through the rim point at this angle leaves the ellipse's bounding box.
		UiVec2 ToBox(float angle)
		{
			var cos = MathF.Cos(angle);
			var sin = MathF.Sin(angle);
			// Near an axis, one of cos or sin is close to zero. That side is given an unbounded
			// reach so the other side decides and there is no division by zero.
			var reachX = MathF.Abs(cos) < 1e-6f ? float.MaxValue : 1f / MathF.Abs(cos);
			var reachY = MathF.Abs(sin) < 1e-6f ? float.MaxValue : 1f / MathF.Abs(sin);
			var reach = MathF.Min(reachX, reachY);
			return new UiVec2(center.X + cos * radius.X * reach, center.Y + sin * radius.Y * reach);
		}
	}

	/// <summary>Draws a soft-edged line between two points.</summary>
	public void StrokeSoft(UiVec2 from, UiVec2 to, float width, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
	{
		var direction = new UiVec2(to.X - from.X, to.Y - from.Y);
		var length = MathF.Sqrt(
			(direction.X * direction.X) + (direction.Y * direction.Y));
		if (length <= 0.0001f || width <= 0f)
			return;

		// The half-width is reduced by half a unit to leave room for the feather, with a floor of
		// 0.05. Example: width 4 gives a 1.5 half-width core.
		var feather = MathF.Max(0.05f, (width * 0.5f) - 0.5f);
		var normal = new UiVec2(-direction.Y / length * feather, direction.X / length * feather);
		// Each end is pulled in half a unit along the line so the end feathers stay within the
		// segment's length.
		var along = new UiVec2(direction.X / length * 0.5f, direction.Y / length * 0.5f);

		var opaque = Fade(color);
		Span<UiVertex> vertices = stackalloc UiVertex[4];
		vertices[0] = Vertex(from.X + along.X + normal.X, from.Y + along.Y + normal.Y, opaque);
		vertices[1] = Vertex(to.X - along.X + normal.X, to.Y - along.Y + normal.Y, opaque);
		vertices[2] = Vertex(to.X - along.X - normal.X, to.Y - along.Y - normal.Y, opaque);
		vertices[3] = Vertex(from.X + along.X - normal.X, from.Y + along.Y - normal.Y, opaque);
		EmitPolygon(vertices, UiImage.None, blend);
		// closedLoop feathers all four edges, ends included, not just the two long sides.
		UiGeometryEmitter.FeatherEdges(Renderer, Clip, vertices, opaque, blend, closedLoop: true);
	}

	/// <summary>
	/// Unit normal of the segment <paramref name="from" />→<paramref name="to" />.
	/// Falls back to straight up for a degenerate zero-length segment.
	/// </summary>
	private static UiVec2 SegmentNormal(UiVec2 from, UiVec2 to)
	{
		var dx = to.X - from.X;
		var dy = to.Y - from.Y;
		var length = MathF.Sqrt(dx * dx + dy * dy);
		// For a zero-length segment the normal points up, toward negative Y.
		return length < 0.0001f
			? new UiVec2(0f, -1f)
			: new UiVec2(-dy / length, dx / length);
	}

	/// <summary>Fills a circle.</summary>
	public void FillDot(UiVec2 centre, float radius, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend)
		=> FillArc(centre, 0f, radius, 0f, MathF.Tau, color, blend);
}
