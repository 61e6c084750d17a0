using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>One drop of a splash or of a muzzle explosion on a water surface.</summary>
// `GAMEINT.DLL` @ +0x10008220 [retail]
// `IGI2` @ +0x100B612B [retail]
public sealed class Igi2WaterSplashDrop
{
	/// <summary>Path to the texture of an explosion, after the caliber's own splash.</summary>
	// `GAMEINT.DLL` @ +0x10099609 [retail]
	public const string ExplosionTexture = "water_explosion";

	/// <summary>Gets or sets where the drop begins, in world space.</summary>
	public Vector3f Position { get; set; }

	/// <summary>Gets or sets how fast the drop moves sideways, in world units to the second.</summary>
	public float SpeedAcross { get; set; }

	/// <summary>Gets or sets how fast the drop moves up, in world units to the second.</summary>
	public float SpeedUp { get; set; }

	/// <summary>Gets or sets the sideways and upwards position of the drop, in world units.</summary>
	/// <remarks>Both start at zero and move by their speed times the seconds.</remarks>
	public float CurrentAcross { get; set; }

	/// <inheritdoc cref="CurrentAcross"/>
	public float CurrentUp { get; set; }

	/// <summary>Gets or sets the sideways and upwards offset when the drop begins, like <see cref="Across"/>.</summary>
	public float StartAcross { get; set; }

	/// <inheritdoc cref="StartAcross"/>
	public float StartUp { get; set; }

	/// <summary>Path of the texture the drop is drawn with, as stored by the level file.</summary>
	public string Texture { get; set; } = null!;

	/// <summary>Gets or sets a value indicating whether the drop is a muzzle explosion.</summary>
	/// <remarks>Explosions draw against the water, between the deep and the shallow one.</remarks>
	public bool IsSpray { get; set; }

	/// <summary>Gets or sets how far along the splash band the drop is, in the range zero to one.</summary>
	public float Across { get; set; }

	/// <summary>Gets or sets how bright the drop is.</summary>
	public float Brightness { get; set; }

	/// <summary>Gets or sets how big the drop is, at once and at three times the start time.</summary>
	public float Scale { get; set; }

	/// <summary>Gets or sets how transparent the drop is, at once and at three times the start time.</summary>
	public float Alpha { get; set; }

	/// <summary>Gets or sets when the drop appears, in water ticks.</summary>
	public int StartTick { get; set; }
}
