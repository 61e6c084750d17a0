/*
 * Immutable record of one round's contact point, whether it struck a human or a wall, the weapon's
 * range and the round's travel direction.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
namespace GarnoVik.Game.Weapons.Ballistics;
public readonly record struct BallisticImpact(Vector3d Position, bool StruckHuman, HumanHit Human, bool StruckWall, WorldRayHit Wall, float RangeInUnits, Vector3f Direction = default, GameTask? Owner = null, WorldPlacement? Placement = null);
