using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Placement of one ground-charge plant, grouped together because the three values always travel as
/// a set: where the visible unit sits, which way it faces, and where the contact spark fires.
/// Independent parallel arrays invite those to drift apart.
/// </summary>
/// <param name="Position">Centre of the sensor trigger the plant waits on.</param>
/// <param name="Facing">Yaw in degrees.</param>
/// <param name="Contact">
/// Point the detonation spark fires from, kept apart from <paramref name="Position"/> because the
/// spark need not be drawn at the unit itself.
/// </param>
public readonly record struct ChargePlantPose(Vector3d Position, float Facing, Vector3d Contact);
