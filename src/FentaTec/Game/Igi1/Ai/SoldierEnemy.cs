using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>One hostile presence as seen by a given soldier: whether anybody is there and where.</summary>
/// <remarks>
/// <see cref="Eye"/> is the point the soldier aims at. <see cref="Feet"/> and <see cref="Crouching"/>
/// give where the man stands and his pose. <see cref="Player"/> is the harmed player the shot is
/// really aimed at, or <c>null</c> when there is none.
/// </remarks>
public readonly record struct SoldierEnemy(Vector3d Eye, bool Alive, Vector3d? Feet, bool Crouching, IHarmedPlayer? Player = null);
