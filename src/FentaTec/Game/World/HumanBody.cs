using FentaTec.Core.Numerics;


namespace FentaTec.Game.World;

/// <summary>A human's body for line tests: a cylinder of the given radius around the segment from one axis point to
/// the other.</summary>
public readonly record struct HumanBody(Vector3d AxisA, Vector3d AxisB, double Radius);

/// <summary>A human in the world, as a weapon test sees it.</summary>
public readonly record struct HumanOccupant(int TaskId, int Team, Vector3d Position, bool IsDead);

/// <summary>An occupant of a vehicle.</summary>
public readonly record struct VehicleOccupant(int TaskId, Vector3d Position);
