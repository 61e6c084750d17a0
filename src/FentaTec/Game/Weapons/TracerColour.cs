namespace FentaTec.Game.Weapons;

/// <summary>
/// One entry of the <c>TRACERCOLOUR</c> palette: the colour a tracer round renders in along
/// its length.
/// </summary>
public readonly record struct TracerColour(int Red, int Green, int Blue)
{
	/// <summary>The 0..255→0..1 scale of one colour component.</summary>
	public const float ComponentScale = 1 / 255f;

	/// <summary><see cref="Red"/>, scaled to 0..1.</summary>
	public float RedFraction => Red * ComponentScale;

	/// <summary><see cref="Green"/>, scaled to 0..1.</summary>
	public float GreenFraction => Green * ComponentScale;

	/// <summary><see cref="Blue"/>, scaled to 0..1.</summary>
	public float BlueFraction => Blue * ComponentScale;
}
