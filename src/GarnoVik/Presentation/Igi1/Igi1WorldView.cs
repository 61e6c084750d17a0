/*
 * Exposes the player's ballistics, held-weapon state, projectiles and bullet marks to the main
 * loop's drawing. It passes the player's collections to presenters that the caller supplies. Every
 * call reads the gameplay world's current player, so nothing is drawn or reported while there is
 * no player. The explicit interface members forward to the public methods.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Weapons.Ballistics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation.Igi1;

/// <summary>
/// IGI 1's world visuals - projectiles and bullet marks - drawn for the main loop
/// through <see cref="IMissionWorldView"/>.
/// </summary>
internal sealed class Igi1WorldView : IMissionWorldView
{
    private readonly Igi1Gameplay _gameplay;

    public Igi1WorldView(Igi1Gameplay gameplay)
    {
        _gameplay = gameplay;
    }

    public BallisticSimulation? Ballistics => _gameplay.World.Player?.Ballistics;

    public bool TryHeldWeapon(out int shotSequence)
    {
        PlayerCamera? player = _gameplay.World.Player;
        // Returns false with sequence 0 when there is no player or when the weapons ask to hide
        // the first-person weapon. A null Weapons counts as shown, since null does not equal true.
        if (player is null || player.Weapons?.HideFirstPersonWeapon == true)
        {
            shotSequence = 0;
            return false;
        }

        shotSequence = player.ShotSequence;
        return true;
    }

    public void DrawProjectiles(IGrenadePresenter? grenades, IMissilePresenter? missiles, in Camera3D eye, in Matrix4f projection, float tickBlend)
    {
        MissionWorld world = _gameplay.World;
        PlayerCamera? player = world.Player;
        if (player is null)
        {
            return;
        }

        // The grenade presenter is optional. The missile presenter draws three sources in order:
        // the player's missiles, the world's vehicle missiles and the player's M203 rounds. The
        // vehicle missiles are skipped as well when there is no player.
        grenades?.Draw(player.Grenades, in eye, in projection, tickBlend);
        if (missiles is not null)
        {
            missiles.Draw(player.Missiles, in eye, in projection, tickBlend);
            missiles.Draw(world.VehicleMissiles, in eye, in projection, tickBlend);
            missiles.Draw(player.M203, in eye, in projection, tickBlend);
        }
    }

    public void DrawMarks(IBulletMarkPresenter marks, in Camera3D eye, in Matrix4f projection, PlacementPose poses)
    {
        // A null presenter throws even when there is no player to draw.
        ArgumentNullException.ThrowIfNull(marks);

        PlayerCamera? player = _gameplay.World.Player;
        if (player is not null)
        {
            marks.Draw(player.Marks, in eye, in projection, poses);
        }
    }

    void IMissionWorldView.DrawProjectiles(IGrenadePresenter? grenades, IMissilePresenter? missiles, in Camera3D eye, in Matrix4f projection, float tickBlend) =>
        DrawProjectiles(grenades, missiles, in eye, in projection, tickBlend);

    void IMissionWorldView.DrawMarks(IBulletMarkPresenter marks, in Camera3D eye, in Matrix4f projection, PlacementPose poses) =>
        DrawMarks(marks, in eye, in projection, poses);
}
