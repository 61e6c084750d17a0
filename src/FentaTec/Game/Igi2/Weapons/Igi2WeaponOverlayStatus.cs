/*
 * Three states: no status, without overlay, or with overlay.
 */
namespace FentaTec.Game.Igi2.Weapons;

public enum Igi2WeaponOverlayStatus
{
	None,
	WithoutOverlay,
	WithOverlay
}
