/*
 * Names the weapon animations that can be requested. There is a first-person set and a
 * third-person set, and the third-person set adds crouch variants and Flat variants for activation
 * and reload.
 */
namespace FentaTec.Game.Igi2.Weapons;

public enum Igi2WeaponAnimRequest
{
	FirstStand,
	FirstMove,
	FirstActivate,
	FirstDeactivate,
	FirstFire,
	FirstFireHold,
	FirstFireRelease,
	FirstReloadStart,
	FirstReloadLoop,
	FirstReloadEnd,
	ThirdStand,
	ThirdWalk,
	ThirdRun,
	ThirdCrouchStand,
	ThirdCrouchWalk,
	ThirdActivate,
	ThirdDeactivate,
	ThirdFire,
	ThirdFireHold,
	ThirdFireRelease,
	ThirdReloadStart,
	ThirdReloadLoop,
	ThirdReloadEnd,
	ThirdReloadStartFlat,
	ThirdReloadLoopFlat,
	ThirdReloadEndFlat,
	ThirdActivateFlat,
	ThirdDeactivateFlat
}
