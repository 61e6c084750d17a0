using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Everything the guard combat rule reads off the world in one tick — the aim rule's
/// inputs laid flat, so the rule never touches a live World.
/// </summary>
public readonly record struct AiCombatSense(
    bool HasDetectionSlot,
    bool InCone,
    bool Visible,
    Vector3d TargetPosition,
    double DistanceToTargetInUnits,
    int LocomotionState,   // aim-rule locomotion class: 0 stand 1 jump 2 crouch 3 swim
    int AmmoInClip,
    // The held gun: its family, clip capacity and burst size.
    WeaponCategory Category,
    int ClipSize,
    int BurstSize,
    int AimersOnTarget);
