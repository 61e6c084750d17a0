using GarnoVik.Audio;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Audio;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.World;
namespace GarnoVik.Game.Igi1.World;

/// <summary>The mission's human sounds: death and hit cries, weapon drops, and the
/// bullet impact and ricochet sounds, each kept quiet for a while after it plays.</summary>
public sealed class Igi1HumanSounds(MissionWorld mission, IMissionSoundHost host) : IMissionCries
{
    public void PlayDeath(string prefix, int variants, Vector3d? positionInUnits)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null) { return; }
        // Only death cries vary with the US audio preset; hit cries ignore it.
        bool us = AudioCVars.Preset.Value == AudioProfile.Us;
        string definition = HumanVariantSound.Choose(prefix, variants, mission.SoundRandom, us);
        // Death cries outrank hit cries (300 over 250) when voices compete.
        sounds.PlayDefinition(definition, positionInUnits, priority: 300);
    }
    public void PlayHit(string prefix, int variants, Vector3d? positionInUnits)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null) { return; }
        string definition = HumanVariantSound.ChooseHit(prefix, variants, mission.SoundRandom);
        sounds.PlayDefinition(definition, positionInUnits, priority: 250);
    }

    /// <summary>Plays the impact of each of the player's rounds that hit something, melee aside.</summary>
    public void PlayPlayerImpacts()
    {
        PlayerCamera? player = mission.Player;
        if (player is null) { return; }
        foreach (GunImpact gunImpact in player.Impacts)
        {
            if (gunImpact.HitSomething && !gunImpact.Melee)
            { PlayBulletImpact(gunImpact.Position, gunImpact.StruckHuman, gunImpact.Wall.Material); }
        }
    }
    /// <summary>The weapon-drop cue, one of two clips at even odds.</summary>
    public void PlayWeaponDrop(GunPickupImpact impact)
    {
        string definition = mission.SoundRandom.NextSingle() > 0.5f ? "weapondrop_01" : "weapondrop_02";
        // No sound output means the drop is silent, but the random draw still happens and moves
        // the shared sequence.
        host.SoundOutput?.PlayDefinition(definition, impact.Position, priority: 50);
    }

    /// <summary>A marched round's own cue, pitched from this class's own random source.</summary>
    public void PlayMarchedRoundSound(string definition, Vector3d position)
    {
        // Pitch uses a separate fixed-seed source, so marched rounds leave the mission's random
        // sequence untouched.
        if (definition.Length == 0 || !GameplayCVars.BallisticsImpactSounds.Value) { return; }
        host.SoundOutput?.PlayDefinition(definition, position, priority: 45,
            pitch: FootstepSounds.Pitch(_impactPitchRandom));
    }

    /// <summary>
    /// A bullet that hit something: the impact sound picked for the surface or the human,
    /// then the ricochet. An empty pick plays nothing but still moves the quiet time.
    /// </summary>
    public void PlayBulletImpact(Vector3d position, bool struckHuman, int surfaceMaterial)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null || mission.Materials is null
            || !GameplayCVars.BallisticsImpactSounds.Value
            || host.Game.Clock.TickCount < _impactQuietUntil) { return; }
        string definition = BulletImpactSounds.PickForImpact(mission.Materials, struckHuman,
            surfaceMaterial, mission.SoundRandom);
        // The gate moves whether or not a definition was drawn.
        _impactQuietUntil = host.Game.Clock.TickCount
            + BulletImpactSounds.QuietTicks(mission.SoundRandom);
        if (definition.Length > 0)
        {
            sounds.PlayDefinition(definition, position, priority: 45,
                pitch: FootstepSounds.Pitch(mission.SoundRandom));
        }
        // The ricochet keeps its own gate, so it can still be muted when the impact plays.
        PlayRicochet(position);
    }
    /// <summary>
    /// A ricochet, with its own quiet time.
    /// </summary>
    public void PlayRicochet(Vector3d position)
    {
        SoundSystem? sounds = host.SoundOutput;
        if (sounds is null || host.Game.Clock.TickCount < _ricochetQuietUntil) { return; }
        _ricochetQuietUntil = host.Game.Clock.TickCount
            + BulletImpactSounds.QuietTicks(mission.SoundRandom);
        sounds.PlayDefinition(BulletImpactSounds.PickRicochet(mission.SoundRandom), position,
            priority: 45,
            pitch: FootstepSounds.Pitch(mission.SoundRandom));
    }
    /// <summary>
    /// Tick counts for each gate; both start at zero, so the first impact and ricochet play at
    /// once.
    /// </summary>
    private int _impactQuietUntil;
    private int _ricochetQuietUntil;
    private readonly IgiRandom _impactPitchRandom = new(12061u);
}
