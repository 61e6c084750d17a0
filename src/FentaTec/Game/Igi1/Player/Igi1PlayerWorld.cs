namespace FentaTec.Game.Igi1.Player;

using FentaTec.Game.World;

/// <summary>What the player tests his move against.</summary>
public sealed record Igi1PlayerWorld(
	ObjectCollisionIndex Solids, WorldRayCast GrenadeWalls, WorldTraceCast GrenadeTrace,
	WorldTraceCast TerrainTrace, IReadOnlyList<LadderPlacement> Ladders)
{
	/// <summary>Falls back to objects alone when there is no terrain.</summary>
	public static Igi1PlayerWorld Of(ObjectCollisionIndex solids, TerrainData terrain, IReadOnlyList<LadderPlacement> ladders)
	{
		ArgumentNullException.ThrowIfNull(solids);
		// With terrain, each trace returns whichever is closer, the object hit or the terrain hit.
		var universal = terrain is null ? solids.Tracer() : WorldTrace.Nearest(solids.Tracer(), TerrainRayTrace.Caster(terrain));
		return new(solids, terrain is null ? solids.Caster() : WorldTrace.AsRayCast(universal), universal,
			terrain is null ? null : TerrainRayTrace.Caster(terrain), ladders ?? Array.Empty<LadderPlacement>());
	}
}
