using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// One vertex of 2D geometry.
/// </summary>
/// <remarks>
/// <para>
/// Twenty bytes, interleaved, per-vertex colour: position at offset 0, then the UV
/// at offset 8, then the colour at offset 16.
/// </para>
/// </remarks>
public readonly struct Vertex2D
{
	/// <summary>Bytes per vertex.</summary>
	public const int Size = 20;

	/// <summary>
	/// Field order matches the documented layout: X and Y as two floats (8 bytes), U and V as two
	/// more (8), then the colour. Size of 20 assumes Bgra32 is 4 bytes.
	/// </summary>
	public Vertex2D(float x, float y, float u, float v, Bgra32 color)
	{
		X = x;
		Y = y;
		U = u;
		V = v;
		Color = color;
	}

	public float X { get; }

	public float Y { get; }

	public float U { get; }

	public float V { get; }

	public Bgra32 Color { get; }
}
