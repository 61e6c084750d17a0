using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>One ripple travelling over a water surface.</summary>
// `GAMEINT.DLL` @ +0x1000465D [retail]
public sealed class Igi2WaterRipple
{
	/// <summary>Gets or sets where the ripple was made, world space.</summary>
	public Vector3d Position { get; set; }

	/// <summary>Gets or sets where the ripple was made, in body space.</summary>
	public Vector3f Local { get; set; }

	/// <summary>Gets or sets when the ripple dies, in seconds.</summary>
	public float Dead { get; set; }

	/// <summary>Gets or sets the height of the surface at once, without the wave in it.</summary>
	public float StartHeight { get; set; }

	/// <summary>Gets or sets how high the wave is at the start.</summary>
	public float Reach { get; set; }

	/// <summary>Gets or sets how high the wave is at the moment.</summary>
	public float Height { get; set; }

	/// <summary>Gets or sets the size of the wave outside its circle.</summary>
	public float Outer { get; set; }

	/// <summary>Gets or sets the size of the wave inside its circle.</summary>
	public float Inner { get; set; }

	/// <summary>Gets or sets half the width of its band.</summary>
	public float HalfWidth { get; set; }

	/// <summary>Gets or sets the water tick the ripple was made on.</summary>
	public int StartTick { get; set; }

	/// <summary>Gets or sets how many water ticks the ripple lasts.</summary>
	public int Duration { get; set; }
}
