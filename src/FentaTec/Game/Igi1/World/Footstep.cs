/*
 * A footstep sound event: name, position, hearing radius, cycle slot, volume scale.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

public readonly record struct Footstep(string Sound, Vector3d PositionInUnits, double HearingRadiusInUnits, int CycleSlot = 0, float VolumeScale = 1f);
