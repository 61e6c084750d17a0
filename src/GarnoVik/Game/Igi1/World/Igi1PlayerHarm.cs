using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The harm the player takes from enemy strikes, falls and electric fences,
/// and the death that follows a lethal one.
/// </summary>
public sealed class Igi1PlayerHarm
{
    /// <summary>Hit zone of a blunt strike from the front.</summary>
    private const int PlayerBluntFrontZone = 13;

    /// <summary>Hit zone of a blunt strike from behind.</summary>
    private const int PlayerBluntBackZone = 14;

    /// <summary>How far a hit shakes the view, in world units.</summary>
    private const float PlayerHitShakeUnits = 204.8f;

    /// <summary>How far a hit turns the view, in radians.</summary>
    private const float PlayerHitShakeAngle = 0.01308997f;

    /// <summary>How long a hit's shake lasts, in ticks.</summary>
    private const int PlayerHitShakeDuration = 15;

    /// <summary>The range at which the hit sounds are heard.</summary>
    private const int PunchedSoundRange = 250;

    private readonly MissionWorld _mission;
    private readonly Igi1HumanSounds _sounds;
    private readonly Igi1MissionAudio _audio;
    private readonly IPlayerHarmHost _host;

    /// <summary>Creates the player-harm services for a mission world, host, sounds and audio.</summary>
    /// <param name="mission">The mission state read and changed as the player is struck.</param>
    /// <param name="sounds">Plays the player's hit and death grunts.</param>
    /// <param name="audio">The mission audio stopped on death and used for landings.</param>
    /// <param name="host">The host the hit sounds, logging and death camera go through.</param>
    public Igi1PlayerHarm(MissionWorld mission, Igi1HumanSounds sounds, Igi1MissionAudio audio,
        IPlayerHarmHost host)
    {
        _mission = mission;
        _sounds = sounds;
        _audio = audio;
        _host = host;
    }

    /// <summary>Shakes the view by a random share of the hit's shake.</summary>
    public void InstallPlayerHitShake()
    {
        // The random share is clamped to at least a quarter, so every hit shakes by 0.25 to 1
        // times the full amount.
        var strength = Math.Clamp(_mission.SoundRandom.NextSingle(), 0.25f, 1f);
        _mission.Player.InstallViewShake(PlayerHitShakeUnits * strength,
            PlayerHitShakeAngle * strength, PlayerHitShakeDuration);
    }

    /// <summary>
    /// Plays one of the player's "player_hit_" grunts, unless the quiet spell
    /// of the last one is still running.
    /// </summary>
    public void PlayPlayerGrunt()
    {
        // While the quiet spell runs the grunt is skipped entirely rather than queued.
        if (_host.Game.Clock.TickCount < _mission.PlayerHitQuietUntil)
        {
            return;
        }

        _mission.PlayerHitQuietUntil =
            _host.Game.Clock.TickCount + HumanVariantSound.HitCooldownTicks(_mission.SoundRandom);
        _sounds.PlayHit("player_hit_", 4);
    }

    /// <summary>
    /// Takes a strike that found the player: the blunt zone facing the
    /// attacker takes the damage, the grunt and punch sound play while the
    /// player lives, the view shakes and the screen flashes, and a lethal
    /// strike begins the player's death.
    /// </summary>
    public void StrikePlayer(Vector3d attacker, float damage)
    {
        // A missing player or one already dead takes no further strikes, so death cannot start
        // twice.
        if (_mission.Player == null || _mission.IsPlayerDead)
        {
            return;
        }

        var toAttacker = new Vector3d(
            _mission.Player.Body.Position.X - attacker.X,
            _mission.Player.Body.Position.Y - attacker.Y,
            _mission.Player.Body.Position.Z - attacker.Z);
        var facing = _mission.Player.Body.Yaw;
        // The sign of the offset projected on the facing direction picks the zone: negative is
        // taken as a strike from the front.
        var zone = (toAttacker.X * -Math.Sin(facing) + (toAttacker.Y * Math.Cos(facing)) < 0)
            ? PlayerBluntFrontZone
            : PlayerBluntBackZone;
        _mission.PlayerHealth.Apply(zone, damage, false);
        // Hit sounds play only while the player survives; a lethal strike leaves the sound to the
        // death grunt.
        if (!_mission.PlayerHealth.IsDead)
        {
            PlayPlayerGrunt();
            _host.PlayDefinition(
                (_mission.SoundRandom.NextRaw() & 1) != 0 ? "punched_01" : "punched_02",
                null,
                PunchedSoundRange);
        }

        InstallPlayerHitShake();
        _mission.DamageFlash.HitEveryCorner(
            _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle(),
            _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle());
        if (_mission.PlayerHealth.IsDead)
        {
            // Death starts after the shake and flash so a killing strike still shows them.
            BeginPlayerDeath(attacker, zone, -1, WeaponCategory.Knife);
        }
    }

    /// <summary>
    /// Begins the player's death: the body falls facing away from the blow,
    /// the camera follows it, and the player's death sound plays.
    /// </summary>
    public void BeginPlayerDeath(Vector3d from, int zone, int bone, WeaponCategory category)
    {
        // This guard makes death idempotent; falls and fences may call it after a strike already
        // killed the player.
        if (_mission.Player == null || _mission.IsPlayerDead)
        {
            return;
        }

        // The flag is set first so calls made during the teardown return early.
        _mission.IsPlayerDead = true;
        // The optics, the weapons and the looping sounds stop with the player.
        _mission.Player.ResetOptics();
        _mission.Player.StopWeaponsForDeath();
        _audio.StopBinocularTransitionSound();
        _audio.StopLadderSlideSound();
        _audio.ResetWeaponSounds();

        var deathType = Igi1.Player.HumanPlayerDeath.Choose(
            zone, HumanHitZoneTable.Player, _mission.ShotRandom.Next(2));

        var toBody = new Vector3d(
            _mission.Player.Body.Position.X - from.X,
            _mission.Player.Body.Position.Y - from.Y,
            _mission.Player.Body.Position.Z - from.Z);
        // This is the horizontal distance only; when the blow came straight from above or below it
        // is near zero and the current yaw is kept.
        var height = Math.Sqrt(toBody.X * toBody.X + toBody.Y * toBody.Y);
        var yaw = height > 1e-6
            ? (float)Math.Atan2(toBody.X / height, -(toBody.Y / height))
            : _mission.Player.Body.Yaw;
        var velocity = _mission.Player.Body.Velocity;
        _mission.SoldierPresenter?.KillPlayerBody(
            deathType, _mission.Player.Body.Position, yaw, bone,
            toBody, category,
            new Vector3d(velocity.X, velocity.Y, velocity.Z));

        // Without solids there is no death camera, yet the body and death sound still proceed.
        var solids = _mission.Solids;
        if (solids is not null)
        {
            var blocked = solids.Caster();
            _host.BeginDeathCamera(_mission.Player.Body.Position, yaw, blocked);
        }

        _sounds.PlayDeath("player_death_", 3);
    }

    /// <summary>
    /// Takes the landing the walk resolved and plays what it took: the view
    /// kick, the landing and impact sounds, the noise soldiers may hear, the
    /// damage flash, and the player's death when the fall was lethal.
    /// </summary>
    public void ResolvePlayerFallImpact(Igi1.Player.PlayerCamera player, HumanFallImpact impact)
    {
        // The view is kicked before the landing sound plays, so the sound
        // plays along the new view.
        player.InstallLandingViewKick(impact.ViewKickUnits);
        if (player.TakeLandingSound() is { } landing)
        {
            _audio.PlayLandingSound(landing);
        }

        if (!string.IsNullOrEmpty(impact.SoundName))
        {
            _host.PlayDefinition(impact.SoundName, null, PunchedSoundRange);
        }

        // Soldiers within the impact's hearing radius may notice the landing.
        _mission.Soldiers?.NotifyGroundImpact(player.Body.Position, player.Body.Position,
            impact.HearingRadiusUnits, default);
        // Harmless landings still play their sounds and alert soldiers; only damage adds the flash
        // and log.
        if (impact.Damage <= 0)
        {
            return;
        }

        _mission.DamageFlash.Hit(Vector3f.Zero, _mission.SoundRandom.NextSingle());
        _host.Logger.Information(
            "Player",
            $"Fall impact {impact.SpeedMetresPerSecond:F2} m/s dealt {impact.Damage:F3} " +
            $"({_mission.PlayerHealth.RemainingFraction:P0} left), sound '{impact.SoundName}'.");
        // Health is read after the walk has already applied the fall's damage; this method does
        // not apply it.
        if (_mission.PlayerHealth.IsDead)
        {
            BeginPlayerDeath(player.Body.Position, PlayerBluntFrontZone, -1, WeaponCategory.None);
        }
    }

    /// <summary>
    /// Runs the contact a fence reported: the shock's dose, the view shake,
    /// the damage flash, the spark sound when the player survives, and the
    /// player's death when the shock was lethal.
    /// </summary>
    public void ResolvePlayerElectricFence(Igi1.Player.PlayerCamera player, WorldInteraction fence)
    {
        // A dead player is not logged or shocked again.
        if (_mission.PlayerHealth.IsDead)
        {
            return;
        }

        var healthBefore = _mission.PlayerHealth.RemainingFraction;
        _host.Logger.Information(
            "Player.Fence",
            $"contact task={((GameTask)fence.Task).Id} powered={(fence.IsElectrified ? "true" : "false")} " +
            $"healthBefore={healthBefore:P0} " +
            $"position=({player.Body.Position.X:F0},{player.Body.Position.Y:F0},{player.Body.Position.Z:F0})");
        var shock = Igi1.Player.ElectricFenceContact.Shock(
            _mission.PlayerHealth, _mission.ElectricFenceDose);
        var damage = shock.Damage;
        // A zero dose is logged as a warning and gives no shake, flash or sound.
        if (damage <= 0)
        {
            _host.Logger.Warning(
                "Player.Fence",
                $"contact produced no damage task={((GameTask)fence.Task).Id} " +
                $"health={_mission.PlayerHealth.RemainingFraction:P0} " +
                $"hits={_mission.PlayerHealth.Hits}.");
            return;
        }

        // The fence shake lasts 45 ticks, three times a strike's, at full strength with no random
        // share.
        player.InstallViewShake(PlayerHitShakeUnits, PlayerHitShakeAngle, 45);
        _mission.DamageFlash.HitEveryCorner(
            _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle(),
            _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle());
        if (!shock.IsLethal)
        {
            _host.PlayDefinition("elfence_spark1", null, PunchedSoundRange);
        }

        _host.Logger.Information(
            "Player",
            $"Electric fence shock dealt {damage:F3} ({_mission.PlayerHealth.RemainingFraction:P0} left).");
        if (shock.IsLethal)
        {
            // The fence anchor serves as the blow's origin, so the body falls facing away from it.
            BeginPlayerDeath(fence.Anchor, PlayerBluntFrontZone, -1, WeaponCategory.None);
        }
    }
}
