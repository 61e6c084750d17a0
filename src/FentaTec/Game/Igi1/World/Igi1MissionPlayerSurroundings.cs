/*
 * Adapts a mission world, human sound player, mission audio and a harm host to the player
 * surroundings interface, so player code reads its tick, random sources and logger and triggers
 * sounds, body death or revival and the death camera through one object. Each member forwards to
 * one constructor argument. The mission's presenter, soldiers and solids may be null, and calls
 * that need them then do nothing.
 */
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.World;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.World;

/// <summary>Mission-resident player surroundings seam.</summary>
public sealed class Igi1MissionPlayerSurroundings(MissionWorld mission, Igi1HumanSounds sounds,
    Igi1MissionAudio audio, IPlayerHarmHost host) : IIgi1PlayerSurroundings
{
    public int Tick => host.Game.Clock.TickCount;
    public IgiRandom SoundRandom => mission.SoundRandom;
    /// <summary>
    /// Shot randomness comes from a mission source separate from sound randomness.
    /// </summary>
    public Random ShotRandom => mission.ShotRandom;
    public IFentaTecLogger Logger => host.Logger;

    public void PlayHit(string prefix, int variants)
        => sounds.PlayHit(prefix, variants, null);
    public void PlayDeath(string prefix, int variants)
        => sounds.PlayDeath(prefix, variants, null);
    public void PlayDefinition(string name, int priority)
        => host.PlayDefinition(name, priority: priority);
    public void PlayBulletImpact(Vector3d position)
        => sounds.PlayBulletImpact(position, true, 0);
    public void PlayLanding((string Definition, Vector3d Position) landing)
        => audio.PlayLandingSound(landing);
    public void SilenceForDeath()
    {
        // Stops the binocular, ladder-slide and timed-action sounds and resets weapon sounds.
        audio.StopBinocularTransitionSound();
        audio.StopLadderSlideSound();
        audio.StopTimedActionSound();
        audio.ResetWeaponSounds();
    }
    public void KillBody(int fall, Vector3d feet, float facing, int bone, Vector3d travel, WeaponCategory category, Vector3d velocity)
        => mission.SoldierPresenter?.KillPlayerBody(fall, feet, facing, bone, travel, category, velocity);
    public void BeginDeathCamera(Vector3d feet, float facing)
    {
        // The host camera needs a caster built from the mission solids, so without solids it is
        // never started, while EndDeathCamera still always reaches the host.
        if (mission.Solids != null) host.BeginDeathCamera(feet, facing, mission.Solids.Caster());
    }
    public void HearLanding(Vector3d feet, double radiusUnits)
        => mission.Soldiers?.NotifyGroundImpact(feet, feet, radiusUnits);
    public void ReviveBody() => mission.SoldierPresenter?.RevivePlayerBody();
    public void EndDeathCamera() => host.EndDeathCamera();
}
