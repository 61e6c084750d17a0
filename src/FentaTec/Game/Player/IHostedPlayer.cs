/*
 * Declares what a controller needs from a hosted player: read access to its body, weapons,
 * missiles, grenades, camera and view, per-tick state flags, bullet-mark and grenade ray casts,
 * and methods for mouse look, action checks, terrain placement and interpolated eye position and
 * look rotation.
 */
namespace FentaTec.Game.Player;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Input;

/// <summary>The controller-facing player contract.</summary>
public interface IHostedPlayer
{
    PlayerBody Body { get; }
    FentaTec.Game.Weapons.MissileSimulation Missiles { get; }
    Vector3d Position { get; }
    HumanView View { get; }
    PlayerWeapons Weapons { get; }
    Camera3D Camera { get; }
    Vector3d EyeUnits { get; }
    FentaTec.Game.Config.PlayerProfile InputProfile { get; set; }
    MouseLookSettings LookSettings { get; set; }
    bool IsCapturingMouse { get; }
    bool IsOnLadder { get; }
    bool IsInWorldInteraction { get; }
    bool IsMountedStationaryGun { get; }
    bool IsBinocularsOpen { get; }
    bool BinocularZoomSteppingThisTick { get; }
    bool IsChargingThrow { get; }
    FentaTec.Game.Weapons.GrenadeSimulation Grenades { get; }

    /// <summary>Bullet marks for the renderer.</summary>
    BulletMarks Marks { get; }

    /// <summary>The ray cast that places bullet marks.</summary>
    WorldRayCast MarkProbe { get; }

    /// <summary>Runtime geometry a grenade bounces off.</summary>
    WorldRayCast GrenadeWalls { get; set; }

    void Look(InputState input, float seconds);
    void HoldStill();
    void ReleaseLook();
    bool WasActionPressed(InputState input, PlayerAction action);
    void SetMapComputerOpen(bool open);
    bool Place(IGroundHeightField terrain, Vector3d at, float yaw);
    Vector3d SmoothedEyeMetres(float alpha);
    Matrix3f SmoothedLookRotation(float alpha);

    /// <summary>
    /// Default interface member: the getter returns false and the setter discards its value, so an
    /// implementer that tracks holding still has to supply both accessors itself.
    /// </summary>
    bool HeldStill { get => false; set { } }
}
