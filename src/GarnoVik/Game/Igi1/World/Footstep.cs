using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Igi1.World;

/// <summary>A footstep's sound, where it falls, how far it is heard, its slot in the walk cycle and its loudness.</summary>
public readonly record struct Footstep(
    string Sound,
    Vector3d PositionInUnits,
    double HearingRadiusInUnits,
    int CycleSlot = 0,
    float VolumeScale = 1f);
