/*
 * Lets the terrain answer world collision queries: vertical ground probes in NextZ and segment
 * traces in TraceLines. Both walk every line of a batched trace. Where the terrain is struck, they
 * overwrite that line's intersection only when it has no hit yet or the new hit is nearer, so
 * several colliders can share one trace and the closest wins. The material is resolved once and
 * stamped on every recorded hit.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Physics;
using GarnoVik.Game.World;
namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The terrain as a world collider: ground heights for <see cref="NextZ"/> and ray traces
/// for <see cref="TraceLines"/>, each hit carrying the terrain's material.
/// </summary>
public sealed class Igi1GroundCollider : IWorldGroundCollider, IWorldCollider
{
    private readonly TerrainData _terrain;
    private readonly int? _material;
    public Igi1GroundCollider(TerrainData terrain, Func<int, int?> material, object owner)
    {
        _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        ArgumentNullException.ThrowIfNull(material);
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // Maps the terrain's game material to a world material id once; the result, possibly null,
        // is reused for all hits.
        _material = material(TerrainRayTrace.GameMaterialOf(terrain));
    }
    public object Owner { get; }
    public void NextZ(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        for (int k = 0; k < trace.Count; k++)
        {
            Vector3d p = trace.Starts[k];
            // Top and lo order the start and end heights so probes running up or down both work,
            // and only the start's XY is sampled; for example, start Z 100 and end Z -50 accept
            // ground from -50 to 100.
            double e = trace.Ends[k].Z, top = double.Max(p.Z, e), lo = double.Min(p.Z, e);
            if (_terrain.TryGetGround(p.X, p.Y, top, 0, out TerrainGround g)
                && g.Height >= lo && g.Height <= top)
            {
                // Distance is vertical from the start; for example, start Z 100 over ground at 40
                // gives 60.
                double dist = double.Abs(p.Z - g.Height);
                WorldIntersection hit = trace.Intersections[k];
                if (!hit.IsHit || dist < hit.Distance)
                {
                    Vector3f n = new((float)g.NormalX, (float)g.NormalY, (float)g.NormalZ);
                    Record(hit, new Vector3d(p.X, p.Y, g.Height), n, dist);
                }
            }
        }
    }
    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        for (int i = 0; i < trace.Count; i++)
        {
            WorldTraceRequest request = new(trace.Starts[i], trace.Ends[i], WorldTraceMask.World,
                null, null, acceptThinSurfaces: false);
            WorldTraceHit tested = default;
            if (!TerrainRayTrace.TryTrace(_terrain, request, ref tested)) continue;
            WorldIntersection hit = trace.Intersections[i];
            if (!hit.IsHit || tested.Distance < hit.Distance)
            {
                Record(hit, tested.Position, tested.Normal, tested.Distance);
            }
        }
    }
    private void Record(WorldIntersection hit, Vector3d position, Vector3f normal, double distance)
    {
        hit.IsHit = true;
        hit.HitObject = this;
        hit.Position = position;
        hit.LocalPosition = new Vector3f((float)position.X, (float)position.Y, (float)position.Z);
        hit.Normal = normal;
        hit.LocalNormal = normal;
        hit.Distance = distance;
        hit.IsDoubleFace = false;
        hit.EnterMaterial = _material;
        hit.LeaveMaterial = null;
        hit.Light = 1f;
    }
}
