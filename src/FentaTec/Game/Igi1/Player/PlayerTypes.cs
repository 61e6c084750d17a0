/*
 * Declares the player's camera modes, the upper-body bone and look-limit constants, and the
 * contracts the player code works through. The surroundings contract supplies the tick, the random
 * generators and the logger, and carries out sounds, the death body, the death camera, landing
 * noise and revival. A ladder body starts, steers and advances climbing and interaction clips. An
 * interaction host exposes weapons, view and pose hooks, and receives task, stationary-gun, fence
 * and AI-noise events; further enums name interaction actions, ladder step results and traversal
 * phases.
 */
namespace FentaTec.Game.Igi1.Player;

using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

/// <summary>
/// None is zero, so a default-initialised mode means no camera mode.
/// </summary>
public enum HumanCameraMode
{
    None = 0,
    FirstPerson = 1,
    Developer = 2,
    Interaction = 3,
    Scripted = 4,
    Death = 5,
}

public static class HumanUpperBody
{
    public const int Bone = 1;

    public const int NeckBone = 4;

    /// <summary>
    /// About 55 degrees each way.
    /// </summary>
    public const float LookLimitRadians = 0.95993114f;
}

public interface IIgi1PlayerSurroundings
{
    int Tick { get; }

    IgiRandom SoundRandom { get; }

    /// <summary>
    /// Shot spread draws from a separate generator rather than the sound random.
    /// </summary>
    Random ShotRandom { get; }

    IFentaTecLogger Logger { get; }

    void PlayHit(string prefix, int variants);

    void PlayDeath(string prefix, int variants);

    void PlayDefinition(string name, int priority);

    void PlayBulletImpact(Vector3d position);

    void PlayLanding((string Definition, Vector3d Position) landing);

    void SilenceForDeath();

    void KillBody(int fall, Vector3d feet, float facing, int bone, Vector3d travel, WeaponCategory category,
        Vector3d velocity);

    void BeginDeathCamera(Vector3d feet, float facing);

    void HearLanding(Vector3d feet, double radiusUnits);

    void ReviveBody();

    void EndDeathCamera();
}

public interface ILadderBody
{
    /// <summary>
    /// The backwards argument is optional and defaults to false when a caller leaves it out.
    /// </summary>
    void StartLadderClip(int animation, bool loops, bool backwards = false);

    void StartInteractionClip(int animation, bool loops);

    void SetLadderPlaybackDirection(int direction);

    /// <summary>
    /// Returns motion since the last call; the event time is null when no event fell in this step.
    /// </summary>
    void AdvanceLadderClip(float facing, out Vector3d rootDelta, out float? eventTime, out bool ended);

    bool CrossedEvent(int eventId);

    void PlaceClimbing(Vector3d feet, float facing);
}

/// <summary>
/// Internal, so only code in this assembly can implement or call this host.
/// </summary>
internal interface IPlayerInteractionHost
{
    PlayerWeapons Weapons { get; }

    void SyncView();

    void MarkPoseChanged();

    void DropViewTickPair();

    WorldTraceCast PlantTrace();

    void OnTaskActivated(int taskId);

    void OnUnarmedStationaryGun(AiStationaryGun gun);

    void OnElectrifiedFenceTouched(WorldInteraction fence);

    void OnAiNoise(AiEvent noise);
}

/// <summary>
/// None is zero, so a default-initialised action means no interaction.
/// </summary>
public enum InteractionAction
{
    None = 0,
    ClimbLadder = 1,
    OpenDoor = 2,
    PickLock = 3,
    ClimbFence = 4,
    PressSwitch = 5,
    MountWire = 6,
    EnterState = 7,
}

public enum LadderStepResult
{
    Idle = 0,
    SteppingUp = 1,
    SteppingDown = 2,
    ReachedTop = 3,
    Dismounted = 4,
    Sliding = 5,
}

/// <summary>
/// Inactive is zero, so a default-initialised phase means no ladder traversal.
/// </summary>
public enum LadderTraversalPhase
{
    Inactive = 0,
    Climbing = 1,
    GettingOnTop = 2,
    GettingOffTop = 3,
    SlidingDown = 4,
}
