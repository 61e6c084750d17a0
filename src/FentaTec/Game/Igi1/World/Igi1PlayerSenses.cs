using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// A player's <see cref="IPlayerSenses"/> over its own life and surroundings: the pain grunt
/// behind its cooldown, the blow's punch sounds, the view shakes, the damage flash, and the death
/// and revival of the body.
/// </summary>
public sealed class Igi1PlayerSenses : IPlayerSenses
{
    /// <summary>How far a hit shakes the view, in world units, at full strength.</summary>
    private const float HitShakeUnits = 204.8f;

    /// <summary>How far a hit turns the view, in radians, at full strength.</summary>
    private const float HitShakeRadians = 0.01308997f;

    /// <summary>How long a hit's shake lasts, in ticks.</summary>
    private const int HitShakeTicks = 15;

    /// <summary>The range the punch and other sounds are heard at.</summary>
    private const int SoundRange = 250;

    private readonly Func<PlayerCamera?> _rig;
    private readonly Igi1PlayerLife _life;
    private readonly IIgi1PlayerSurroundings _surroundings;

    /// <param name="rig">The player's camera rig, read each time a sense needs it.</param>
    /// <param name="life">The player's health, damage flash and grunt cooldown.</param>
    /// <param name="surroundings">Where the sounds, the body and the death camera go.</param>
    public Igi1PlayerSenses(Func<PlayerCamera?> rig, Igi1PlayerLife life, IIgi1PlayerSurroundings surroundings)
    {
        _rig = rig ?? throw new ArgumentNullException(nameof(rig));
        _life = life ?? throw new ArgumentNullException(nameof(life));
        _surroundings = surroundings ?? throw new ArgumentNullException(nameof(surroundings));
    }

    /// <summary>
    /// Plays the pain grunt unless the last one's quiet spell still runs; each grunt played rolls a
    /// fresh spell, so hits landing during it do not extend it.
    /// </summary>
    public void Grunt()
    {
        if (_surroundings.Tick < _life.HitQuietUntil)
        {
            return;
        }

        _life.HitQuietUntil = _surroundings.Tick + HumanVariantSound.HitCooldownTicks(_surroundings.SoundRandom);
        _surroundings.PlayHit("player_hit_", 4);
    }

    /// <summary>One of the two punch sounds, picked at random.</summary>
    public void Blow() =>
        _surroundings.PlayDefinition((_surroundings.SoundRandom.NextRaw() & 1u) != 0u ? "punched_01" : "punched_02", SoundRange);

    /// <summary>A view shake of random strength, at least a quarter of the full one.</summary>
    public void HitShake()
    {
        float strength = Math.Clamp(_surroundings.SoundRandom.NextSingle(), 0.25f, 1f);
        Shake(HitShakeUnits * strength, HitShakeRadians * strength, HitShakeTicks);
    }

    public void Shake(float positionUnits, float angleRadians, int ticks) =>
        _rig()?.InstallViewShake(positionUnits, angleRadians, ticks);

    /// <summary>The damage flash from a hit travelling along <paramref name="travel"/>, turned into the camera's own frame.</summary>
    public void FlashFrom(Vector3f travel)
    {
        if (_rig() is { } rig)
        {
            _life.DamageFlash.Hit(rig.Camera.Orientation.Transposed().Transform(travel), _surroundings.SoundRandom.NextSingle());
        }
    }

    /// <summary>Flashes every corner at once, each with its own random variate, drawn in corner order.</summary>
    public void FlashCorners() =>
        _life.DamageFlash.HitEveryCorner(
            _surroundings.SoundRandom.NextSingle(), _surroundings.SoundRandom.NextSingle(),
            _surroundings.SoundRandom.NextSingle(), _surroundings.SoundRandom.NextSingle());

    /// <summary>The undirected flash: a zero direction favours no side.</summary>
    public void FlashCentre() => _life.DamageFlash.Hit(Vector3f.Zero, _surroundings.SoundRandom.NextSingle());

    public void Sound(string definition) => _surroundings.PlayDefinition(definition, SoundRange);

    /// <summary>Stops the player's running sounds, lays the body down, starts the death camera and plays the death cry.</summary>
    public void Died(in PlayerFall fall)
    {
        _surroundings.SilenceForDeath();
        _surroundings.KillBody(fall.Clip, fall.Feet, fall.ThrowFacing, fall.Bone, fall.Travel, fall.Category, fall.Velocity);
        _surroundings.BeginDeathCamera(fall.Feet, fall.ThrowFacing);
        _surroundings.PlayDeath(HumanPlayerDeath.SoundPrefix, HumanPlayerDeath.SoundVariants);
    }

    /// <summary>The survivor starts with a clean screen, the body stood up and the death camera ended.</summary>
    public void Revived()
    {
        _life.ClearDamageFlash();
        _surroundings.ReviveBody();
        _surroundings.EndDeathCamera();
    }
}
