namespace FentaTec.Game.Igi1.Player;

using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;

/// <summary>The player's two outgoing noises, wired into the soldiers that hear them.</summary>
public static class Igi1PlayerHearing
{
	/// <summary>A landing and a noise carry the same hearing radius.</summary>
	public static void Attach(PlayerCamera player, SoldierSimulation soldiers)
	{
		ArgumentNullException.ThrowIfNull(player);
		ArgumentNullException.ThrowIfNull(soldiers);
		player.GroundImpact = impact =>
			soldiers.NotifyGroundImpact(impact, player.Body.Position, 20480d, new(
				(float)(impact.X - player.Body.Eye.X), (float)(impact.Y - player.Body.Eye.Y), (float)(impact.Z - player.Body.Eye.Z)));
		player.AiNoise = noise => soldiers.NotifyHumanNoise(noise, player.Body.Position, player.Body.Position, 20480d);
	}

	/// <summary>Posts this tick's shots, straight onto hearing. A failed shot is not a gun going off.</summary>
	public static void Gunshot(PlayerCamera player, SoldierSimulation soldiers)
	{
		ArgumentNullException.ThrowIfNull(player);
		// A null soldier list is ignored here, while a null player still throws.
		if (soldiers is null || !player.FiredThisTick || player.HeldWeaponType is not { } weapon) return;
		var orientation = player.Camera.Orientation;
		// EffectiveRange is in metres; scaling it by 4096 turns it into units to match the eye
		// position.
		var range = weapon.EffectiveRange * (float)Igi1HumanCamera.UnitsPerMetre;
		soldiers.NotifyGunshot(player.Body.Eye, weapon.AiDetectionRange, (SoldierView)null,
			new(orientation.M31 * range, orientation.M32 * range, orientation.M33 * range));
	}

	/// <summary>Notifies hearing that the human has stepped on this tick.</summary>
	/// <remarks>A crouched step is silent.</remarks>
	public static void Step(PlayerCamera player, in Footstep step, SoldierSimulation soldiers)
	{
		ArgumentNullException.ThrowIfNull(player);
		// A null soldier list is skipped quietly, the same way Gunshot skips it.
		if (soldiers is not null && !player.IsCrouched) soldiers.NotifyWalk(step.PositionInUnits, player.Body.Position, step.HearingRadiusInUnits);
	}
}
