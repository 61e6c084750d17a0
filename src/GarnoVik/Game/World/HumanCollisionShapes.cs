using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.World;

/// <summary>
/// A soldier's own body for line of sight: two centres on the long axis and a radius
/// (<c>SCapsule</c>: two vector3 +0x2c/+0x38, then a float).
/// </summary>
/// <remarks>
/// Retail embeds this in <c>SCharacterCollisionObject</c> (character +0x2e4) and moves it with
/// <c>SetTransformMatrix</c> — only human bodies carry it, and that is what fixes which actors
/// trace as human (<see cref="HumanOccupant"/>). The geometry is assembled in
/// <c>CreateMotorcycleModel</c> (976d41), <c>CreateCollisionObject</c> (976e4a),
/// <c>SetCharacterCollisionBoundingInfo</c> (9769f8) and every creation site that places it.
/// </remarks>
public readonly record struct HumanBody(Vector3d AxisA, Vector3d AxisB, double Radius);

/// <summary>
/// Something a shot may hit: its task identity, so hit reports and effect skipping work, plus
/// its team, its position for the raw ray and whether it is dead.
/// </summary>
/// <remarks>
/// <c>TaskId</c> is the game task identity — 976e4a stamps the owning character's +0x18 onto the
/// collision object and the trace returns it (947d87) to the simulator, which gives it and the
/// surface-hole list to every entity that hits something (93441e/9357cf/934a7e). <c>Position
/// </c> is the character's matrix translation (06a6e4) — the fire-severity check (984e5c) and
/// both traces use it.
/// </remarks>
public readonly record struct HumanOccupant(int TaskId, int Team, Vector3d Position, bool IsDead);

/// <summary>
/// A vehicle body for the flame throw (8aa322): its task identity and its centre.
/// </summary>
/// <remarks>
/// The test is <c>VEHICLEINFO::RayTest</c> (993da8's caller at 8aa34d, hit stored at 8aa3aa);
/// IGI 1's town bikes are a different object and answer through
/// <c>SVehicleInterface::RayTest</c> (93f116).
/// </remarks>
public readonly record struct VehicleOccupant(int TaskId, Vector3d Position);

/// <summary>
/// A player as the area pass sees one (8ab098): alive or dead, the position the checks use —
/// the main player's body (7a29a4's direct position) — and, for IGI 2 TV arenas, the
/// <c>7a54d4</c> player's position when that session exists. A position that cannot be
/// read is <c>null</c>.
/// </summary>
/// <remarks>
/// The game object model (<c>SPlayerGame</c>) is not ported, so the record carries exactly what
/// <c>SArea::active</c> (8ab098, 8ab198–8ab1ac) reads off one: the body position, the team
/// (<c>SPlayer::GetTeamNumber</c>) and the alive bit (<c>SPlayer::LifeFlag(…, 0)</c> — zero
/// means dead or none). <c>null</c> positions mirror its silent returns.
/// </remarks>
public readonly record struct AreaPlayer(Vector3d? Position, int Team, Vector3d? ExtraPosition, bool Alive);
