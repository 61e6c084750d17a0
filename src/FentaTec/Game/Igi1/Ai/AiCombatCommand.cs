using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// What the guard combat rule tells the aim rule to do this tick. The orchestrator turns this
/// into the parent's Aim, and into the common TurnTo that the Facing channel later realises.
/// </summary>
public readonly record struct AiCombatCommand(
    // The combat manager finished this tick.
    bool Ended,
    AiAimMode? Aim,             // nothing when the guard committed to the facing this tick
    Vector3d? TurnTo,           // where the guard should face this tick
    bool Aimed,
    bool PullTrigger,
    bool ReleaseTrigger,
    bool PressReload,           // begin the aim rule's own reload routine...
    bool ReloadWeaponDirectly,  // ...or restock the weapon without it
    bool FirePose,              // hold the firing pose
    AiCombatBurst? StartedBurst); // the burst that began this tick
