using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// An immediate soldier hit point and travelled range.
/// </summary>
/// <param name="Hit">Whether a soldier was hit.</param>
/// <param name="Position">The contact position.</param>
/// <param name="Distance">The travelled range to the contact.</param>
public readonly record struct SoldierDeathRay(bool Hit, Vector3d Position, double Distance);
