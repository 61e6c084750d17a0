/*
 * Turns one terrain heightfield into ground for batched line traces, writing a trace slot only
 * when its terrain hit is nearer than the one already recorded there. NextZ probes straight along
 * Z at each segment's start X and Y, while TraceLines runs a full ray trace through the terrain.
 * Both hand their hits to Record, which stamps this collider as the hit object and the single
 * material looked up in the constructor.
 */
using System;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// One terrain heightfield seen as line-trace ground.
/// </summary>
public sealed partial class Igi1GroundCollider : IWorldGroundCollider
{
    private readonly TerrainData _terrain;
    private readonly int? _material;

    public Igi1GroundCollider(TerrainData terrain, Func<int, int?> material, object owner)
    {
        _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        ArgumentNullException.ThrowIfNull(material);
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // The material mapper runs once here, so every hit from this collider records the same
        // enter material, which may be null.
        _material = material(TerrainRayTrace.GameMaterialOf(terrain));
    }

    public object Owner { get; }

    public void NextZ(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        for (var i = 0; i < trace.Count; i++)
        {
            var start = trace.Starts[i];
            var end = trace.Ends[i].Z;
            // Only the end's Z is used, so the probe stays vertical at the start's X and Y; upper
            // and lower order the run so both upward and downward segments work. Example: start Z
            // 10, end Z 2 gives the run 2 to 10, and ground at 5 hits with distance 5.
            var upper = Math.Max(start.Z, end);
            var lower = Math.Min(start.Z, end);
            // Only ground inside the segment's height run can be hit.
            if (!_terrain.TryGetGround(start.X, start.Y, upper, 0d, out var ground) ||
                ground.Height < lower || ground.Height > upper)
            {
                continue;
            }

            var distance = Math.Abs(start.Z - ground.Height);
            var hit = trace.Intersections[i];
            // An existing hit is replaced only by a strictly closer one, so the nearest hit across
            // calls is kept.
            if (!hit.IsHit || distance < hit.Distance)
            {
                var normal = new Core.Numerics.Vector3f(
                    (float)ground.NormalX, (float)ground.NormalY, (float)ground.NormalZ);
                Record(hit, new Core.Numerics.Vector3d(start.X, start.Y, ground.Height),
                    normal, distance);
            }
        }
    }

    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        for (var i = 0; i < trace.Count; i++)
        {
            var request = new WorldTraceRequest(
                trace.Starts[i], trace.Ends[i], WorldTraceMask.All);
            if (!TerrainRayTrace.TryTrace(_terrain, ref request, out var hit))
            {
                continue;
            }

            var recorded = trace.Intersections[i];
            if (!recorded.IsHit || hit.Distance < recorded.Distance)
            {
                Record(recorded, hit.Position, hit.Normal, hit.Distance);
            }
        }
    }

    private void Record(
        WorldIntersection hit, Core.Numerics.Vector3d position,
        Core.Numerics.Vector3f normal, double distance)
    {
        hit.IsHit = true;
        hit.HitObject = this;
        hit.Position = position;
        // The local position is the world position narrowed to float, and the local normal equals
        // the world normal.
        hit.LocalPosition = new Core.Numerics.Vector3f(
            (float)position.X, (float)position.Y, (float)position.Z);
        hit.Normal = normal;
        hit.LocalNormal = normal;
        hit.Distance = distance;
        hit.IsDoubleFace = false;
        hit.EnterMaterial = _material;
        hit.LeaveMaterial = null;
        hit.Light = 1f;
    }
}
