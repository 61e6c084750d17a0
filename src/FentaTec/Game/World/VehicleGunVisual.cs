using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// One of a vehicle's guns resolved for a step: position, orientation, weapon model and whether it
/// fired this step.
/// </summary>
public readonly record struct VehicleGunVisual(GameTask Vehicle, int Index, string WeaponModel,
    Vector3d PositionUnits, Matrix3f Orientation, bool FiredThisTick, int ShotSequence);
