namespace FentaTec.Game.Weapons;

/// <summary>
/// The flashbang's blast effects (<c>EntityExplosionFlashbang</c>): an explosion within
/// <see cref="VisibleRangeUnits"/> flares its target, and one within the blast's radius
/// flares it at the close strength.
/// </summary>
public static class Flashbang
{
	/// <summary>The distance within which the detonation flares its target, in units.</summary>
	public const float VisibleRangeUnits = 100000f;

	/// <summary>The flashbang's light-flare strength within the visible range.</summary>
	public const float VisibleStrength = 1f;

	/// <summary>The flashbang's light-flare strength within the blast radius.</summary>
	public const float CloseStrength = 2f;

	/// <summary>True when <paramref name="distanceInUnits"/> falls within the 100000-unit visible range.</summary>
	public static bool IsVisible(float distanceInUnits) => distanceInUnits < VisibleRangeUnits;

	/// <summary>True when <paramref name="distanceInUnits"/> falls within <paramref name="radiusInUnits"/>.</summary>
	public static bool IsClose(float distanceInUnits, float radiusInUnits) => distanceInUnits - radiusInUnits < 0f;

	/// <summary>
	/// The flare strengths (visible, close) the detonation applies, each 0 where its condition
	/// fails.
	/// </summary>
	public static (float Visible, float Close) Effect(float distanceInUnits, float radiusInUnits) =>
		(IsVisible(distanceInUnits) ? VisibleStrength : 0f,
			IsClose(distanceInUnits, radiusInUnits) ? CloseStrength : 0f);
}
