using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Hosting;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The player's <see cref="IPlayerSenses"/>: the pain grunt behind its
/// cooldown, the fall blow's two punch sounds, view shakes and the damage
/// flash.
/// </summary>
internal sealed class LocalPlayerSenses(
    MissionWorld mission, Igi1HumanSounds sounds, Igi1MissionAudio audio,
    IPlayerHarmHost host) : IPlayerSenses
{
    private readonly MissionWorld _mission = mission;
    private readonly Igi1HumanSounds _sounds = sounds;
    private readonly Igi1MissionAudio _audio = audio;
    private readonly IPlayerHarmHost _host = host;

    /// <summary>
    /// Plays the pain grunt unless the hit cooldown still runs; each play
    /// rolls a fresh random cooldown (see <see cref="HumanVariantSound"/>).
    /// </summary>
    public void Grunt()
    {
        // The grunt is skipped while the cooldown still runs; only a played grunt starts a new
        // cooldown, so hits landing during it do not extend it.
        if (_host.Game.Clock.TickCount < _mission.PlayerLife.HitQuietUntil)
        {
            return;
        }

        _mission.PlayerLife.HitQuietUntil = _host.Game.Clock.TickCount
            + HumanVariantSound.HitCooldownTicks(_mission.SoundRandom);
        _sounds.PlayHit("player_hit_", 4, null);
    }

    /// <summary>
    /// The fall blow: one of the two punch sounds, picked at random.
    /// </summary>
    public void Blow()
    {
        _host.PlayDefinition(
            (_mission.SoundRandom.NextRaw() & 1u) != 0u
                ? "punched_01"
                : "punched_02",
            null,
            250);
    }

    /// <summary>
    /// A view shake of random strength, at least a quarter of the full one.
    /// </summary>
    public void HitShake()
    {
        // Clamping raises any roll below 0.25 to 0.25 rather than re-rolling, so the weakest shake
        // is more likely than any other strength; at that floor the shake is 51.2 units and about
        // 0.00327 radians.
        var strength = Math.Clamp(_mission.SoundRandom.NextSingle(), 0.25f, 1f);
        Shake(
            204.8f * strength,
            0.01308997f * strength,
            15);
    }

    /// <summary>
    /// Hands a view shake over the given frame count to the player, if any.
    /// </summary>
    public void Shake(float positionUnits, float angleRadians, int ticks)
    {
        _mission.Player?.InstallViewShake(positionUnits, angleRadians, ticks);
    }

    /// <summary>
    /// The damage flash from a hit travelling along <paramref name="travel"/>,
    /// turned into the camera's own frame.
    /// </summary>
    public void FlashFrom(Vector3f travel)
    {
        if (_mission.Player is { } player)
        {
            var orientation = player.Camera.Orientation;
            _mission.PlayerLife.DamageFlash.Hit(
                orientation.Transposed().Transform(travel),
                _mission.SoundRandom.NextSingle());
        }
    }

    /// <summary>
    /// Flashes every corner at once, each with its own random variate.
    /// </summary>
    public void FlashCorners()
    {
        // Draws four variates in order, one for each corner.
        _mission.PlayerLife.DamageFlash.HitEveryCorner(
            _mission.SoundRandom.NextSingle(),
            _mission.SoundRandom.NextSingle(),
            _mission.SoundRandom.NextSingle(),
            _mission.SoundRandom.NextSingle());
    }

    /// <summary>
    /// The undirected damage flash.
    /// </summary>
    public void FlashCentre()
    {
        // A zero direction gives the flash no side to favour.
        _mission.PlayerLife.DamageFlash.Hit(Vector3f.Zero, _mission.SoundRandom.NextSingle());
    }

    /// <summary>
    /// Plays a sound definition with no position.
    /// </summary>
    public void Sound(string definition)
    {
        _host.PlayDefinition(definition, null, 250);
    }

    /// <summary>
    /// Stops the player's running sounds, kills the body, starts the death
    /// camera and plays the death cry.
    /// </summary>
    public void Died(in PlayerFall fall)
    {
        _audio.StopBinocularTransitionSound();
        // A climb or fall-slide must not outlive the dead body.
        _audio.StopLadderSlideSound();
        _audio.StopTimedActionSound();
        // A revived player should find no stale weapon-sound cooldown.
        _audio.ResetWeaponSounds();
        _mission.SoldierPresenter?.KillPlayerBody(
            fall.Clip, fall.Feet, fall.ThrowFacing,
            fall.Bone, fall.Travel, fall.Category, fall.Velocity);
        var solids = _mission.Solids;
        // Without solids no death camera is started; the death cry still plays.
        if (solids is not null)
        {
            // The corpse has fallen: eyes follow it until something revives
            // the player (see IPlayerHarmHost.BeginDeathCamera).
            _host.BeginDeathCamera(fall.Feet, fall.ThrowFacing, solids.Caster());
        }

        _sounds.PlayDeath("player_death_", 3, null);
    }

    public void Revived()
    {
        // The flash is transient screen damage: the survivor's HUD
        // starts clean.
        _mission.PlayerLife.ClearDamageFlash();
        _mission.SoldierPresenter?.RevivePlayerBody();
        _host.EndDeathCamera();
    }

    /// <summary>
    /// The explicit interface member passes the fall on by reference to the public Died.
    /// </summary>
    void IPlayerSenses.Died(in PlayerFall fall) => Died(in fall);
}
