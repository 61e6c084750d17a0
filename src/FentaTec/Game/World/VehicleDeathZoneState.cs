/*
 * Pairs a fixed list of death zones with a vehicle's settable last position and speed per tick.
 */
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

internal sealed class VehicleDeathZoneState(IReadOnlyList<VehicleDeathZone> zones)
{
	public IReadOnlyList<VehicleDeathZone> Zones { get; } = zones;
	public Vector3d? LastPosition { get; set; }
	public double SpeedUnitsPerTick { get; set; }
}
