/*
 * Wraps single calls on the shared mission world, the human sounds and the mission audio as
 * private named methods, each reading the world's state at the moment it is called.
 */
using GarnoVik.Audio.Context;
using GarnoVik.Audio.Mixing;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Game.DFX;
using GarnoVik.Game.Igi1.Missions;
using GarnoVik.Game.Igi1.Text;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Menus;
using GarnoVik.Game.Presentation;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Input;
using GarnoVik.Scripting.Runtime;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// Named forms of the mission setup's handlers.</summary>
public partial class Igi1MissionSetup
{
    private IEnumerable<HumanOccupant> LiveSoldiers()
    {
        // With no soldier simulation the result is an empty sequence, so callers can enumerate it
        // without a null check.
        return world.Soldiers?.LiveOccupants() ?? Array.Empty<HumanOccupant>();
    }

    private int? CurrentLevelTick()
    {
        // Stays null while the mission has no objectives.
        return world.Objectives?.LevelTick;
    }

    private Vector3d? CurrentAmbienceListener()
    {
        return world.AmbienceListener;
    }

    private void ActivateInteractionFromAi(int id)
    {
        // Does nothing while the interactions are not yet built.
        world.Interactions?.ActivateFromAi(id);
    }

    private void PlaySoldierDeath(Vector3d position)
    {
        humanSounds.PlayDeath("ai_death_", 4, position);
    }

    private void PlaySoldierHit(string prefix, int variants, Vector3d position)
    {
        humanSounds.PlayHit(prefix, variants, position);
    }

    private int NextHitCooldown()
    {
        // Draws from the world's shared sound random, so each call advances the same sequence the
        // ambience and vehicle parts use.
        return HumanVariantSound.HitCooldownTicks(world.SoundRandom);
    }

    private float CurrentPlayerDeltaTranslationScale()
    {
        return world.PlayerDeltaTranslationScale;
    }

    private void PlaySoldierFootstep(Footstep step)
    {
        missionAudio.PlayFootstep(in step);
    }
}
