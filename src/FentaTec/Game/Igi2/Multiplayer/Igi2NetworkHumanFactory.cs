/*
 * Assembles a remote player from the level's spawn kit and the single-player level it joins. A
 * remote-player view of the shared surroundings is taken, the model and its rig are loaded, and a
 * weapon inventory is built only when a weapons service is registered. Otherwise a no-weapon
 * control stands in. The human is then built, linked back to its surroundings, oriented from
 * gamma, created, given a bone collider in the kit's world, and handed several objects taken from
 * the level's own human and weapons. Finally it is wrapped in an Igi2NetworkHuman that shares the
 * same world.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Multiplayer;

internal static class Igi2NetworkHumanFactory
{
    /// <summary>
    /// Builds a remote player.  The per level state it would need to share with
    /// the single player level is passed in rather than copied.
    /// </summary>
    public static Igi2NetworkHuman Make(
        Igi2TitlePlayer level,
        Igi2PlayerSpawnKit kit,
        Igi2LevelSurroundings? shared,
        string model,
        Vector3d position,
        float gamma,
        int team)
    {
        // The `!` only silences the nullable warning. Callers must pass a non-null shared, because
        // ForRemotePlayer is called on it directly.
        Igi2LevelSurroundings players = shared!.ForRemotePlayer();

        MefModel? modelFile = kit.Models(model);
        // A missing model leaves rig null, and the animation below still receives it.
        Igi2BoneHierarchy? rig = modelFile?.BoneHierarchy;

        Igi2PlayerWeapons? inventory = null;
        // The human and animation always get a weapon control, even when no weapons service
        // exists.
        IIgi2PlayerWeaponControl held = new Igi2NoWeaponControl();
        if (kit.Services.TryGet<Igi2HumanWeapons>(out Igi2HumanWeapons? weaponsService))
        {
            inventory = new Igi2PlayerWeapons(
                weaponsService.CreateInventory(kit.Tuning?.AmmoLimits ?? Array.Empty<Igi2AmmoLimit>()),
                weaponsService.FireTaskTypes,
                kit.Clips
            );
            held = inventory;
        }

        var hands = new Igi2HumanAnimation(kit.Clips, rig, Igi2PlayerStateAnimations.Table,
            () => held.BodyClips(rig!));
        var human = new Igi2HumanPlayer(held, hands, players)
        {
            General = kit.General,
            Position = position,
            Gamma = gamma,
            IdealGamma = gamma,
            Team = team,
        };
        // Links the surroundings back to the human they serve, and routes animation triggers into
        // that human's body triggers.
        players.Owner = human;
        hands.TriggerTarget = human.BodyTriggers;

        // Rotation about gamma alone; the nine values are copied in order into the matrix's three
        // rows.
        float[] heads = EngineEuler.Rotation(0f, 0f, gamma);
        human.Orientation = new Matrix3f(
            heads[0], heads[1], heads[2],
            heads[3], heads[4], heads[5],
            heads[6], heads[7], heads[8]
        );
        // Create runs after orientation and position are set, and the collision Z offset is kept
        // afterwards.
        human.Create(kit.Difficulty);
        human.MaintainCollisionZOffset();

        human.Model = Igi2BodyModel.From(model, modelFile);
        human.Collider = new Igi2BoneCollider(human, human);
        // The collider goes into kit.World, which is the same world handed to the network human at
        // the end.
        kit.World!.AddBody(human.Collider);

        // These objects come from the level's own human instead of being built anew for this
        // player.
        human.Pickups = level.Human.Pickups;
        human.AnimTriggers = level.Human.AnimTriggers;
        human.WhizzbyClock = level.Human.WhizzbyClock;
        human.DeadBodySounds = level.Human.DeadBodySounds;
        // A missing tuning gives an empty weapon cycle rather than null.
        human.WeaponCycle = kit.Tuning?.WeaponCycle ?? Array.Empty<int>();
        if (modelFile != null)
        {
            human.ModelRadius = modelFile.NativeMarkerBound;
            Igi2BoneHierarchy? file = modelFile.BoneHierarchy;
            // The BoneCount check guards the read of element zero, so a rig with no bones leaves
            // RootTranslation untouched.
            if (file != null && file.BoneCount > 0)
            {
                human.RootTranslation = file.Translations[0];
            }
        }

        if (inventory != null)
        {
            // Sounds are placed at the view position read through the lambda each time, so they
            // follow the player.
            inventory.Effects = new Igi2LevelWeaponEffects(kit.Sounds, () => human.View.Position,
                level.Ai, null);
            Igi2PlayerWeapons? fromLevel = level.Weapons;
            // Without level weapons, impact effects, world and grenades stay unset on this
            // inventory.
            if (fromLevel != null)
            {
                inventory.ImpactEffects = fromLevel.ImpactEffects;
                inventory.World = fromLevel.World;
                inventory.Grenades = fromLevel.Grenades;
            }
        }

        human.UpdateViewBody(false);
        return new Igi2NetworkHuman(human, inventory, kit.World);
    }
}
