using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

// The human's voice, hurt and dying, and the sounds of his steps, dropped weapons and the
// bullets that strike around him, played through the mission's sound stage.
public sealed class Igi1HumanSounds : IMissionCries
{
    // The mission's play-back and queries, handed by Igi1Gameplay.
    private IIgi1SoundStage _stage;

    private int _impactQuietUntil;
    private int _ricochetQuietUntil;
    private readonly IgiRandom _impactPitchRandom;

    public Igi1HumanSounds(IIgi1SoundStage stage)
    {
        _stage = stage;
        // The impact pitch random has a fixed seed, so marched-round pitches repeat the same
        // sequence in every mission.
        _impactPitchRandom = new IgiRandom(12061u);
    }

    // A death cry at the body's position, at priority 300.
    public void PlayDeath(string prefix, int variants, Vector3d? positionInUnits)
    {
        if (!_stage.IsHeard)
        {
            return;
        }

        // The loud preset picks from the player's set.
        bool playerSet = AudioCVars.Preset.Value == AudioProfile.Enhanced;
        string name = HumanVariantSound.Choose(prefix, variants, _stage.SoundRandom, playerSet);

        _stage.Play(name, positionInUnits, 1f, 300, 1f);
    }

    // A wound that does not kill, at priority 250.
    public void PlayHit(string prefix, int variants, Vector3d? positionInUnits)
    {
        if (!_stage.IsHeard)
        {
            return;
        }

        string name = HumanVariantSound.ChooseHit(prefix, variants, _stage.SoundRandom);
        _stage.Play(name, positionInUnits, 1f, 250, 1f);
    }

    // Every non-melee shot of the player's that struck something sounds its impact.
    public void PlayPlayerImpacts()
    {
        PlayerCamera? player = _stage.Player;
        if (player is null)
        {
            return;
        }

        foreach (GunImpact impact in player.Impacts)
        {
            if (impact.HitSomething && !impact.Melee)
            {
                PlayBulletImpact(impact.Position, impact.StruckHuman, impact.Wall.Material);
            }
        }
    }

    // A weapon hitting the ground: one of the two drop sounds, evenly.
    public void PlayWeaponDrop(GunPickupImpact impact)
    {
        // A value exactly 0.5 picks the second drop sound.
        string name = _stage.SoundRandom.NextSingle() > 0.5f ? "weapondrop_01" : "weapondrop_02";
        _stage.Play(name, impact.Position, 1f, 50, 1f);
    }

    // A footstep at its own volume, and in rain the splash of its cycle slot beside it.
    public static void PlayFootstep(IIgi1SoundStage stage, in Footstep step, bool raining)
    {
        ArgumentNullException.ThrowIfNull(stage);
        // An empty sound name skips both the step and its rain splash.
        if (!stage.IsHeard || step.Sound.Length == 0)
        {
            return;
        }

        float pitch = FootstepSounds.Pitch(stage.SoundRandom);
        stage.Play(step.Sound, step.PositionInUnits, pitch, 40, step.VolumeScale);
        if (raining)
        {
            stage.Play(FootstepSounds.RainSoundName(step.CycleSlot), step.PositionInUnits, pitch, 40, 1f);
        }
    }

    // A marched round's own sound, pitched from the impact's own random.
    public void PlayMarchedRoundSound(string definition, Vector3d position)
    {
        if (definition.Length == 0 || !GameplayCVars.ImpactSounds.Value || !_stage.IsHeard)
        {
            return;
        }

        _stage.Play(definition, position, FootstepSounds.Pitch(_impactPitchRandom), 45, 1f);
    }

    // A bullet striking anything: the struck material's sound, held back for a quiet spell
    // after each, then the ricochet.
    public void PlayBulletImpact(Vector3d position, bool struckHuman, int surfaceMaterial)
    {
        if (!_stage.IsHeard || _stage.Materials is not { } materials
            || !GameplayCVars.ImpactSounds.Value || _stage.Tick < _impactQuietUntil)
        {
            return;
        }

        string definition = BulletImpactSounds.PickForImpact(materials, struckHuman, surfaceMaterial, _stage.SoundRandom);

        // The quiet spell starts even when the picked definition is empty, so a silent pick still
        // holds back the next impact.
        _impactQuietUntil = _stage.Tick + BulletImpactSounds.QuietTicks(_stage.SoundRandom);

        if (definition.Length > 0)
        {
            _stage.Play(definition, position, FootstepSounds.Pitch(_stage.SoundRandom), 45, 1f);
        }

        // The ricochet runs its own quiet check, so it can play even when the impact sound did
        // not.
        PlayRicochet(position);
    }

    // A ricochet, with its own quiet spell.
    public void PlayRicochet(Vector3d position)
    {
        if (!_stage.IsHeard || _stage.Tick < _ricochetQuietUntil)
        {
            return;
        }

        _ricochetQuietUntil = _stage.Tick + BulletImpactSounds.QuietTicks(_stage.SoundRandom);
        _stage.Play(
            BulletImpactSounds.PickRicochet(_stage.SoundRandom),
            position,
            FootstepSounds.Pitch(_stage.SoundRandom),
            45,
            1f);
    }
}
