/*
 * Answers world line traces against terrain data. A trace slot is written only when it has no hit
 * yet or the terrain hit is nearer than the one it holds. NextZ handles vertical drops by reading
 * the ground height under each start point, while TraceLines casts whole segments through
 * TerrainRayTrace. Both write through Record, which fills every intersection field with this
 * collider as the hit object and the terrain material looked up once at construction.
 */
namespace FentaTec.Game.Igi1.World;

using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

/// <summary>Collides world line traces against the terrain.</summary>
public sealed partial class Igi1GroundCollider : IWorldGroundCollider, IWorldCollider
{
    public Igi1GroundCollider(TerrainData terrain, Func<int, int?> material, object owner)
    {
        _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        ArgumentNullException.ThrowIfNull(material);
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // The material callback runs only here. Its result, which may be null, is stamped on every
        // hit.
        _material = material(TerrainRayTrace.GameMaterialOf(terrain));
    }

    /// <summary>Drops each vertical trace onto the terrain ground between its start and end heights.</summary>
    public void NextZ(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        TerrainGround ground = default;
        for (int index = 0; index < trace.Count; index++)
        {
            Vector3d start = trace.Starts[index];
            double endZ = trace.Ends[index].Z;
            // Ordering the two heights lets a trace run either upward or downward.
            double top = Math.Max(start.Z, endZ);
            double bottom = Math.Min(start.Z, endZ);
            // The ground counts only when its height falls within the trace's span, ends included.
            if (_terrain.TryGetGround(start.X, start.Y, top, 0d, ref ground) && ground.Height >= bottom &&
                ground.Height <= top)
            {
                // Distance is vertical from the start. For example, start Z 50 over ground at 20
                // gives 30.
                double distance = Math.Abs(start.Z - ground.Height);
                WorldIntersection hit = trace.Intersections[index];
                // An earlier, nearer hit from another collider is kept.
                if (!hit.IsHit || distance < hit.Distance)
                {
                    Vector3f normal = new((float)ground.NormalX, (float)ground.NormalY, (float)ground.NormalZ);
                    Record(hit, new Vector3d(start.X, start.Y, ground.Height), normal, distance);
                }
            }
        }
    }

    /// <summary>Casts each line trace against the terrain, keeping the nearer hit.</summary>
    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        WorldTraceHit terrainHit = default;
        for (int index = 0; index < trace.Count; index++)
        {
            // The request is masked to terrain only, so no other geometry answers it.
            WorldTraceRequest request = new WorldTraceRequest(trace.Starts[index], trace.Ends[index],
                WorldTraceMask.Terrain, null, null, false, false, null, false);
            if (TerrainRayTrace.TryTrace(_terrain, ref request, ref terrainHit))
            {
                WorldIntersection hit = trace.Intersections[index];
                if (!hit.IsHit || terrainHit.Distance < hit.Distance)
                {
                    Record(hit, terrainHit.Position, terrainHit.Normal, terrainHit.Distance);
                }
            }
        }
    }

    private void Record(WorldIntersection hit, Vector3d position, Vector3f normal, double distance)
    {
        hit.IsHit = true;
        hit.HitObject = this;
        hit.Position = position;
        // The same coordinates as the world position, narrowed to float.
        hit.LocalPosition = new Vector3f((float)position.X, (float)position.Y, (float)position.Z);
        hit.Normal = normal;
        hit.LocalNormal = normal;
        hit.Distance = distance;
        hit.IsDoubleFace = false;
        hit.EnterMaterial = _material;
        // Terrain hits have no leave material and full light.
        hit.LeaveMaterial = null;
        hit.Light = 1f;
    }
}
