/*
 * Immutable value records holding rotor settings and the per-vehicle engine and gun state passed
 * to sound code, with equality comparing every field.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

public readonly record struct RotorPhysicsDefinition(
    bool ProducesLift,
    bool IsTailRotor,
    int BladeSamples,
    float MaximumTilt,
    float PhaseStep,
    string Sound)
{
    /// <summary>
    /// Recomputed on each read, so 4 blade samples with a phase step of 0.25 give 1.0.
    /// </summary>
    public float PhasePerCollectiveTick => BladeSamples * PhaseStep;
}

public readonly record struct VehicleSoundSource(
    GameTask Vehicle,
    string SoundSet,
    Vector3d PositionUnits,
    float Throttle,
    float Running,
    float Speed,
    bool SoundOn,
    object? Key = null);

public readonly record struct VehicleGunSound(
    GameTask Vehicle,
    int Index,
    Vector3d PositionUnits,
    bool Hold,
    int RoundsFired,
    bool Turning,
    WeaponType Weapon,
    string TurnSound);
