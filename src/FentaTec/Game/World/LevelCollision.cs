/*
 * Combines optional placed-object collision and terrain into the ray and trace delegates the game
 * uses. The constructor picks the combination once. With both present, casts take whichever hit is
 * nearer; with only one, that one is used. With neither, every delegate is null and Cast reports
 * no hit. Trace, and EffectWalls and DropletWalls built from it, exist only when placed objects
 * exist, while Cast and Walls also work over terrain alone. DaylightCast is built on first read
 * and lets light pass through see-through materials.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>关卡的碰撞世界：关卡里摆的那些墙，与脚下的地形</summary>
public sealed class LevelCollision : ICollisionWorld
{
    /// <summary>射线打墙、打地的那个</summary>
    private readonly WorldRayCast? _cast;
    /// <summary>地形的材质号，打中地形却没有别的材质时才用它</summary>
    public int? TerrainMaterialRow { get; }
    /// <summary>墙与地形合起来的追踪入口</summary>
    public WorldTraceCast? Trace { get; }
    /// <summary>弹道与溅血的引擎效果钻墙</summary>
    public WorldRayCast? EffectWalls { get; }
    /// <summary>只打地形，打中的都记成在地上</summary>
    public WorldRayCast? DropletWalls { get; }
    /// <summary>起脚落点之间有没有墙挡着，挡着时给出打着的点</summary>
    public WorldWalls.Blocked? Walls { get; }
    /// <summary>太阳光过不过得去</summary>
    private WorldRayCast? _daylight;
    /// <summary>关着门时看不看得见</summary>
    public WorldRayCast? DaylightCast
    {
        // The result is built on first read and cached. Without placed objects it stays null, so
        // the check runs again on each read.
        get => _daylight ??= Solids is { } solids ? Daylight(solids.CasterWithDoorsShut(), Terrain) : null;
    }
    /// <summary>关卡里摆的那些墙</summary>
    public ObjectCollisionIndex? Solids { get; }
    /// <summary>脚下的地形</summary>
    public TerrainData? Terrain { get; }
    /// <summary>脚下的地面</summary>
    public IGroundHeightField? Ground { get; }
    /// <summary>什么都没摆</summary>
    public static LevelCollision Empty { get; } = new(null, null, null);

    public LevelCollision(
        ObjectCollisionIndex? solids, TerrainData? terrain, IGroundHeightField? ground,
        int? terrainMaterialRow = null
    )
    {
        Solids = solids;
        Terrain = terrain;
        Ground = ground;
        TerrainMaterialRow = terrainMaterialRow;
        // 射线打不打得着墙、地
        WorldRayCast? cast = (solids, terrain) switch
        {
            ({ } objectSolids, { } terrain_) =>
                WorldTrace.AsRayCast(
                    WorldTrace.Nearest(objectSolids.Tracer(), TerrainRayTrace.Caster(terrain_)),
                    WorldTraceMask.World
                ),
            ({ } objectSolids, _) => objectSolids.Caster(),
            (_, { } terrain_) => WorldTrace.AsRayCast(TerrainRayTrace.Caster(terrain_), WorldTraceMask.World),
            _ => null
        };
        // _cast backs Cast, IsEmpty and Walls. Trace below is null whenever there are no placed
        // objects, even when terrain is present.
        _cast = cast;
        // 两边都摆了时，取两边较近的那一下
        Trace = solids is { } objects
            ? terrain is { } ground_
                ? WorldTrace.Nearest(objects.Tracer(), TerrainRayTrace.Caster(ground_))
                : objects.Tracer()
            : null;
        // On terrain hits whose material is 0, TerrainMaterialRow is used when one is given; see
        // EffectCast.
        EffectWalls = Trace is { } trace ? EffectCast(trace, terrainMaterialRow) : null;
        // 只追踪地形
        DropletWalls = Trace is { } dropletTrace
            ? (Vector3d origin, Vector3d end, out WorldRayHit hit) =>
            {
                // 打中的都算在地上
                if (!dropletTrace(
                        new WorldTraceRequest(origin, end, WorldTraceMask.Terrain), out WorldTraceHit found
                    ))
                {
                    hit = default;
                    return false;
                }
                var ray = found.RayHit;
                // OnTerrain is set to true whatever the hit kind is, because this request uses the
                // terrain-only mask.
                hit = ray with { OnTerrain = true };
                return true;
            }
            : null;
        // 起脚落点之间挡着的那一下
        Walls = _cast is { } cast_
            ? (Vector3d from, Vector3d to, out Vector3d hit) =>
            {
                bool hitWall = cast_(from, to, out WorldRayHit at);
                // On a miss the point is default, so only the returned flag separates a real hit
                // from a miss.
                hit = hitWall ? at.Position : default;
                return hitWall;
            }
            : null;
    }

    /// <summary>还有没有别的墙</summary>
    public bool IsEmpty => _cast is null;

    /// <summary>从 <paramref name="origin"/> 射向 <paramref name="target"/>， 返回有没有打着墙、打着地</summary>
    /// <param name="origin">射线的起点</param>
    /// <param name="target">射线的终点</param>
    /// <param name="hit">打着的那一下</param>
    public bool Cast(Vector3d origin, Vector3d target, out WorldRayHit hit)
    {
        // With neither objects nor terrain there is nothing to hit, so every cast misses.
        if (_cast is null)
        {
            hit = default;
            return false;
        }
        return _cast(origin, target, out hit);
    }

    /// <summary>太阳光，与子弹看见的不一样：看得穿的材质穿得过去，地形起伏也挡光</summary>
    private static WorldRayCast Daylight(WorldRayCast shut, TerrainData? terrain)
    {
        WorldRayCast throughGlass = ThroughGlass;
        return Blocked;

        // 打着看得穿的材质就往 b 方向挪 4 cm 接着射，最多穿 8 次
        bool ThroughGlass(Vector3d a, Vector3d b, out WorldRayHit blockedAt)
        {
            var from = a;
            // Each pass casts from the current start toward b. An opaque hit ends the search as
            // blocked, and a miss ends it as clear.
            for (int crossed = 0; crossed < 8; crossed++)
            {
                if (!shut(from, b, out WorldRayHit hit))
                {
                    blockedAt = default;
                    return false;
                }
                if (!GameMaterial.IsSightTransparent(hit.Material))
                {
                    blockedAt = hit;
                    return true;
                }
                double length = Math.Sqrt(
                    (b.X - hit.Position.X) * (b.X - hit.Position.X) +
                    (b.Y - hit.Position.Y) * (b.Y - hit.Position.Y) +
                    (b.Z - hit.Position.Z) * (b.Z - hit.Position.Z)
                );
                // When the see-through hit lies at b itself, there is no distance left to step, so
                // the light counts as passing.
                if (length <= 1e-6)
                {
                    blockedAt = default;
                    return false;
                }
                // 越过玻璃往前挪 4 cm
                double retreat = 4d / length;
                // retreat is the fraction of the remaining segment that equals 4 units. With 200
                // units left it is 0.02, which puts the new start 4 units past the hit, toward b.
                from = new Vector3d(
                    hit.Position.X + (b.X - hit.Position.X) * retreat,
                    hit.Position.Y + (b.Y - hit.Position.Y) * retreat,
                    hit.Position.Z + (b.Z - hit.Position.Z) * retreat
                );
            }
            // Eight see-through hits without an opaque one also count as unblocked.
            blockedAt = default;
            return false;
        }

        // 墙与地形起伏取较近的那一下
        bool Blocked(Vector3d from, Vector3d to, out WorldRayHit blockedAt)
        {
            bool blocked = throughGlass(from, to, out WorldRayHit waypoint);
            // The terrain rise wins when the glass-aware cast found nothing, or when the rise is
            // nearer. For example, with a wall at distance 50 and a rise at 30, the rise is
            // returned.
            if (terrain is not null
                && TerrainSightBlock.TryBlock(terrain, from, to, out WorldRayHit rise)
                && (!blocked || rise.Distance < waypoint.Distance))
            {
                blockedAt = rise;
                return true;
            }
            // Otherwise the glass-aware result stands, including a miss when nothing blocks.
            blockedAt = waypoint;
            return blocked;
        }
    }

    /// <summary>子弹飞的那一截，逐个东西停的那一下</summary>
    private static WorldRayCast EffectCast(WorldTraceCast trace, int? terrainRow) =>
        (Vector3d origin, Vector3d end, out WorldRayHit hit) =>
        {
            if (!trace(new WorldTraceRequest(origin, end, WorldTraceMask.World), out WorldTraceHit found))
            {
                hit = default;
                return false;
            }
            var ray = found.RayHit;
            // The hit kind comes from the trace here, unlike DropletWalls, which marks every hit
            // as on terrain.
            hit = ray with { OnTerrain = found.Kind == WorldTraceHitKind.Terrain };
            // 打中地形却没有材质时用地形的材质号
            if (found.Kind == WorldTraceHitKind.Terrain && hit.Material == 0 && terrainRow is { } row)
            {
                // Only terrain hits are patched. With a terrain row of 7, a terrain hit with
                // material 0 becomes 7, while an object hit with material 0 stays 0.
                hit = hit with { Material = row };
            }
            return true;
        };
}
