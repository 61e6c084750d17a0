using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>Polygons, gradients and blurred backdrops.</summary>
public sealed partial class UiPainter
{
	/// <summary>
	/// Fills a convex polygon, its points in order around it. <paramref name="filtered"/> feathers
	/// its edges by one unit so slanted sides do not stair-step; without it the edges stay hard.
	/// </summary>
	public void FillPolygon(ReadOnlySpan<UiVec2> points, Bgra32 color, UiBlend blend = UiBlend.AlphaBlend, bool filtered = true)
	{
		if (points.Length < 3)
			return;

		var faded = Fade(color);
		Span<UiVertex> polygon = points.Length <= UiGeometry.MaxClippedVertices
			? stackalloc UiVertex[points.Length]
			: new UiVertex[points.Length];
		for (var i = 0; i < points.Length; i++)
			polygon[i] = Vertex(points[i], faded);

		EmitPolygon(polygon, UiImage.None, blend);
		if (filtered)
			UiGeometryEmitter.FeatherEdges(Renderer, Clip, polygon, faded, blend, closedLoop: true);
	}

	/// <summary>
	/// Strokes the closed outline through <paramref name="points"/>, last point back to the first.
	/// Each side runs half the thickness past its ends, so the corners meet without a notch.
	/// </summary>
	public void StrokePolygon(ReadOnlySpan<UiVec2> points, float thickness, Bgra32 color)
	{
		if (points.Length < 2 || thickness <= 0f)
			return;

		var sides = points.Length == 2 ? 1 : points.Length;
		for (var i = 0; i < sides; i++)
		{
			var from = points[i];
			var to = points[(i + 1) % points.Length];
			var dx = to.X - from.X;
			var dy = to.Y - from.Y;
			var length = MathF.Sqrt(dx * dx + dy * dy);
			if (length <= 0.0001f)
				continue;
			var cap = new UiVec2(dx / length * thickness * 0.5f, dy / length * thickness * 0.5f);
			StrokeLine(from - cap, to + cap, thickness, color);
		}
	}

	/// <summary>
	/// Fills <paramref name="rect"/> with a linear gradient through <paramref name="stops"/>, given in
	/// ascending offset. Before the first stop and after the last the end colours continue.
	/// </summary>
	public void FillGradient(UiRect rect, ReadOnlySpan<UiGradientStop> stops, UiGradientDirection direction = UiGradientDirection.Vertical, UiBlend blend = UiBlend.AlphaBlend)
	{
		if (stops.Length == 0 || rect.IsEmpty)
			return;
		if (stops.Length == 1)
		{
			FillRect(rect, stops[0].Color, blend);
			return;
		}

		var horizontal = direction == UiGradientDirection.Horizontal;
		var length = horizontal ? rect.Width : rect.Height;
		// The bands run from the rect's leading edge through each stop to its trailing edge; a band
		// ahead of the first stop or past the last is flat in that stop's colour.
		var previousAt = 0f;
		var previousColor = stops[0].Color;
		Span<UiVertex> band = stackalloc UiVertex[4];
		for (var i = 0; i <= stops.Length; i++)
		{
			var at = i < stops.Length ? Math.Clamp(stops[i].Offset, 0f, 1f) : 1f;
			var color = i < stops.Length ? stops[i].Color : stops[^1].Color;
			if (at > previousAt)
			{
				var from = Fade(previousColor);
				var to = Fade(color);
				var start = previousAt * length;
				var end = at * length;
				if (horizontal)
				{
					band[0] = Vertex(rect.X + start, rect.Y, from);
					band[1] = Vertex(rect.X + end, rect.Y, to);
					band[2] = Vertex(rect.X + end, rect.Bottom, to);
					band[3] = Vertex(rect.X + start, rect.Bottom, from);
				}
				else
				{
					band[0] = Vertex(rect.X, rect.Y + start, from);
					band[1] = Vertex(rect.Right, rect.Y + start, from);
					band[2] = Vertex(rect.Right, rect.Y + end, to);
					band[3] = Vertex(rect.X, rect.Y + end, to);
				}
				EmitPolygon(band, UiImage.None, blend);
			}
			previousAt = MathF.Max(previousAt, at);
			previousColor = color;
		}
	}

	/// <summary>
	/// Fills <paramref name="rect"/> with an elliptical gradient through <paramref name="stops"/>, given
	/// in ascending offset from <paramref name="center"/> (0) out to <paramref name="radius"/> (1).
	/// Inside the first stop and beyond the last the end colours continue to the rect's edges.
	/// </summary>
	public void FillRadialGradient(UiRect rect, UiVec2 center, UiVec2 radius, ReadOnlySpan<UiGradientStop> stops, UiBlend blend = UiBlend.AlphaBlend)
	{
		if (stops.Length == 0 || rect.IsEmpty)
			return;
		if (stops.Length == 1 || radius.X <= 0f || radius.Y <= 0f)
		{
			FillRect(rect, stops[^1].Color, blend);
			return;
		}

		// The rings use the same 48 segments as the fill outside the ellipse, so the last ring's
		// rim meets the outside fill edge to edge.
		const int segments = 48;
		PushClip(rect);
		var previousAt = 0f;
		var previousColor = stops[0].Color;
		Span<UiVertex> piece = stackalloc UiVertex[4];
		for (var i = 0; i <= stops.Length; i++)
		{
			var at = i < stops.Length ? Math.Clamp(stops[i].Offset, 0f, 1f) : 1f;
			var color = i < stops.Length ? stops[i].Color : stops[^1].Color;
			if (at > previousAt)
			{
				var inner = Fade(previousColor);
				var outer = Fade(color);
				for (var s = 0; s < segments; s++)
				{
					var a0 = s * MathF.Tau / segments;
					var a1 = (s + 1) * MathF.Tau / segments;
					piece[0] = Vertex(OnEllipse(a0, previousAt), inner);
					piece[1] = Vertex(OnEllipse(a0, at), outer);
					piece[2] = Vertex(OnEllipse(a1, at), outer);
					piece[3] = Vertex(OnEllipse(a1, previousAt), inner);
					EmitPolygon(piece, UiImage.None, blend);
				}
			}
			previousAt = MathF.Max(previousAt, at);
			previousColor = color;
		}
		FillOutsideEllipse(rect, center, radius, stops[^1].Color, blend);
		PopClip();

		UiVec2 OnEllipse(float angle, float at)
			=> new(center.X + MathF.Cos(angle) * radius.X * at, center.Y + MathF.Sin(angle) * radius.Y * at);
	}

	/// <summary>
	/// Shows what is behind the convex <paramref name="path"/> blurred by <paramref name="blurSigma"/>
	/// and zoomed by <paramref name="zoom"/>, with <paramref name="tint"/> over it — a frosted pane.
	/// The pane is trimmed to the clip and fades with the current opacity.
	/// </summary>
	public void DrawBackdrop(ReadOnlySpan<UiVec2> path, float blurSigma, Bgra32 tint, float zoom = 1f)
	{
		if (path.Length < 3)
			return;

		// The clip works on vertices, so the path goes through it as one and comes back as points.
		Span<UiVertex> device = stackalloc UiVertex[Math.Min(path.Length, UiGeometry.MaxClippedVertices)];
		for (var i = 0; i < device.Length; i++)
			device[i] = Vertex(path[i], tint);
		Span<UiVertex> clipped = stackalloc UiVertex[UiGeometry.MaxClippedVertices];
		var count = UiGeometry.ClipPolygon(device, Clip, clipped);
		if (count < 3)
			return;

		Span<UiVec2> polygon = stackalloc UiVec2[count];
		for (var i = 0; i < count; i++)
			polygon[i] = new UiVec2(clipped[i].X, clipped[i].Y);
		Renderer.DrawBackdrop(polygon, blurSigma * _transform.Scale, Fade(tint), _opacity, zoom);
	}
}
