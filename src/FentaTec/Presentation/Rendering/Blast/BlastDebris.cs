/*
 * Turns a bomb blast into visible wreckage. Begin gathers the shatterable placements nearest the
 * blast, plus any placements riding on mid-sized ones, and plans their fracture on the work
 * scheduler. Tick, or the next Begin, applies the finished plan: it breaches or removes
 * placements, registers holes, gone boxes and rubble mounds with DebrisCollision, and builds a
 * mesh and physics body for each fracture chunk until the piece budget is reached. Chunks of
 * collapsing walls get a timed fall from the Collapse helper, and the rest are launched outward
 * and glow while hot. Each tick the pieces are stepped and raise capped dust events, and once at
 * rest they are folded into per-texture batch meshes anchored in world space. Positions are kept
 * in units of 4096 per metre, and a generation counter lets Clear discard work still running.
 */
using System.Collections.Concurrent;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Game.Physics;
using FentaTec.Game.World;
using FentaTec.Game.World.Fracture;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// Shatters the placements near a blast on the work scheduler, then animates and draws the
/// debris pieces, the rubble heaps of collapsed walls and the batches of settled pieces.
/// </summary>
public sealed class BlastDebris : IDisposable
{
    /// <summary>
    /// Ticks passed as the delay to each CollapseCloud that BringDown creates.
    /// </summary>
    private const int CloudDelayTicks = 8;
    /// <summary>
    /// A placement whose base lies less than this far above the ground found under it counts as
    /// standing on terrain; 0.6 m is 2457.6 units.
    /// </summary>
    private const double GroundedMetres = 0.6;
    /// <summary>
    /// Walls whose narrower footprint side is below this get no mound, cloud or Collapsed event,
    /// only a collapse frame.
    /// </summary>
    private const float LeastFootprintMetres = 2.5f;
    /// <summary>
    /// Creates the piece, heap and batch meshes and the two noise textures; this class destroys
    /// them again in Clear, FoldSettled and Dispose.
    /// </summary>
    private IGraphicsDevice _device;
    /// <summary>
    /// Runs fracture planning off the calling thread; Begin queues one job per blast.
    /// </summary>
    private IWorkScheduler _scheduler;
    /// <summary>
    /// Base launch speed for a 20 m blast radius, scaled in Build by radius, distance falloff,
    /// chunk size and a random factor.
    /// </summary>
    private const float LaunchMetresPerSecond = 34f;
    /// <summary>
    /// Heat falls linearly from 1 at age 0 to 0 at this age; hot pieces are not folded before it.
    /// </summary>
    private const int HotTicks = 36;
    /// <summary>
    /// Carried riders without a collapse frame are held 4 plus up to 19 more ticks before they
    /// move, so they drop a little after their support.
    /// </summary>
    private const int CarriedLeastHoldTicks = 4;
    private const int CarriedHoldSpreadTicks = 20;
    /// <summary>
    /// Minimum landing speed, in metres per second, for a landing to raise a dust burst.
    /// </summary>
    private const float DustLandingMetresPerSecond = 2.5f;
    /// <summary>
    /// At most this many Dust events are raised per Tick.
    /// </summary>
    private const int MostDustBurstsATick = 8;
    /// <summary>
    /// Positions, velocities and collision shapes are kept in units, 4096 to a metre; velocities in
    /// units per tick become metres per second by multiplying by 30 and dividing by this.
    /// </summary>
    private const float UnitsPerMetre = 4096f;

    /// <summary>
    /// Six axis directions and eight diagonals along which Corners picks the farthest vertex,
    /// giving each body at most 14 hull points.
    /// </summary>
    private static readonly Vector3f[] CornerDirections =
    {
        new(1f, 0f, 0f), new(-1f, 0f, 0f),
        new(0f, 1f, 0f), new(0f, -1f, 0f),
        new(0f, 0f, 1f), new(0f, 0f, -1f),
        new(1f, 1f, 1f), new(1f, 1f, -1f),
        new(1f, -1f, 1f), new(1f, -1f, -1f),
        new(-1f, 1f, 1f), new(-1f, 1f, -1f),
        new(-1f, -1f, 1f), new(-1f, -1f, -1f),
    };

    // ------------------------------------------------------------------ collapse

    /// <summary>One group of cut-away pieces, collapsing together.</summary>
    private sealed class Collapse
    {
        /// <summary>
        /// Bounds of the collapsing placement in fracture-local metres; Z is height, so _low.Z is
        /// the wall's base.
        /// </summary>
        private readonly Vector3f _low;
        private readonly Vector3f _high;
        /// <summary>
        /// Full 3D centre of the bounds, the origin from which each chunk's outward direction is
        /// measured.
        /// </summary>
        private readonly Vector3f _middle;
        /// <summary>
        /// True when BringDown found the wall on terrain; only grounded walls may leave standing
        /// stumps.
        /// </summary>
        private readonly bool _grounded;

        /// <summary>Blast point in fracture-local metres.</summary>
        private readonly Vector3f _blastLocal;

        /// <summary>
        /// Takes fracture-local directions to world space; Frame passes the transposed placement
        /// orientation.
        /// </summary>
        private readonly Matrix3f _localToWorld;
        /// <summary>
        /// Greatest stump height drawn for this wall; MotionOf also caps it at 40% of the wall
        /// height.
        /// </summary>
        private readonly float _stumpMetres;

        public Collapse(
            Vector3f low,
            Vector3f high,
            Vector3f blastLocal,
            Matrix3f localToWorld,
            float stumpMetres,
            bool grounded)
        {
            _low = low;
            _high = high;
            _blastLocal = blastLocal;
            _localToWorld = localToWorld;
            _stumpMetres = stumpMetres;
            _grounded = grounded;
            _middle = (low + high) * 0.5f;
        }

        /// <summary>
        /// Decides how one chunk of a collapsing placement moves: blown away like ordinary debris,
        /// kept as a standing stump, slid off as a flat slab, or toppled outward as an upright
        /// section. toBlast is the chunk's distance from the blast in fracture-local metres. random
        /// is the shared per-blast generator from Apply, so results repeat only for the same seed
        /// and chunk order.
        /// </summary>
        public CollapseMotion MotionOf(FractureChunk chunk, List<Vertex3D> vertices, float toBlast, BombBlast blast, IgiRandom random)
        {
            // Chunks close to the blast take no part in the fall; the cut-off is 22% of the radius
            // but at least 3 m, so 4.4 m for a 20 m blast and 3 m for a 10 m one. Build then
            // launches them as hot debris.
            if (toBlast < MathF.Max(blast.RadiusMetres * 0.22f, 3f))
            {
                return new CollapseMotion(Blown: true, 0, default, default);
            }

            // Vertices are stored relative to the chunk centre, so adding it back gives the
            // chunk's bounding box in fracture-local metres.
            Vector3f min = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3f max = new(float.MinValue, float.MinValue, float.MinValue);
            foreach (Vertex3D vertex in vertices)
            {
                Vector3f p = vertex.Position + chunk.Centre;
                min = new Vector3f(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
                max = new Vector3f(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
            }

            // along is the chunk centre's height within the wall, 0 at the base and 1 at the top;
            // height is floored at 0.5 m so very flat bounds still divide sensibly.
            float height = MathF.Max(_high.Z - _low.Z, 0.5f);
            float along = Math.Clamp((chunk.Centre.Z - _low.Z) / height, 0f, 1f);
            // r comes from BombBlast.Smooth over the wall's diagonal span, floored at 1 m; below,
            // a larger r lengthens holds and weakens the push away from the blast.
            float span = MathF.Max((_high - _low).Length, 1f);
            float r = BombBlast.Smooth(0f, span, toBlast);

            // Horizontal direction from the wall middle to the chunk, falling back to the
            // direction away from the blast and then +X when the chunk sits on a vertical line
            // through either point.
            Vector3f outward = Flat(chunk.Centre - _middle, Flat(chunk.Centre - _blastLocal, Vector3f.UnitX));
            Vector3f towardBlast = Flat(_blastLocal - _middle, Vector3f.UnitX);
            // A chunk faces away when its outward direction is more than about 78 degrees from the
            // direction toward the blast, which covers the back and the sides.
            bool facesAway = Vector3f.Dot(outward, towardBlast) < 0.2f;

            Vector3f geometric = max - min;
            // A chunk is flat when its height is under 40% of its larger horizontal extent; a 3 by
            // 2 by 1 m slab qualifies since 1 < 1.2.
            bool flat = geometric.Z < 0.4f * MathF.Max(geometric.X, geometric.Y);
            // Example: a 6 m wall with a drawn stump height of 2 m allows stumps up to 2 m; a 3 m
            // wall allows at most 1.2 m.
            float stump = MathF.Min(_stumpMetres, height * 0.4f);

            // A low stump of a grounded wall may stay standing.
            if (_grounded && !flat && min.Z - _low.Z < 0.4f && max.Z - _low.Z < stump)
            {
                // Stump candidates on the far or side faces stay 90% of the time, those facing the
                // blast 45%.
                if (random.NextSingle() < (facesAway ? 0.9f : 0.45f))
                {
                    // The -1 is passed to DebrisBody.Hold; Build clears Shedding for it, Draw
                    // gives it no shake, and IsSettled counts a negative HeldTicks as settled, so
                    // it is folded into a batch.
                    return new CollapseMotion(Blown: false, HoldTicks: -1, default, default);
                }
            }

            // Both directions go to world space because the velocities and spins below feed
            // DebrisBody, which works in world units.
            Vector3f outwardWorld = _localToWorld.Transform(outward);
            Vector3f awayWorld = _localToWorld.Transform(Flat(chunk.Centre - _blastLocal, outward));
            // Converts metres per second to units per tick: 4096 / 30 ≈ 136.5.
            double unitsPerTick = UnitsPerMetre / 30d;

            if (flat)
            {
                // Slabs hold for 3 + 10r + up to 6 ticks, e.g. 13 ticks at r = 0.5 with a middling
                // draw.
                int hold = (int)(3f + 10f * r + 6f * random.NextSingle());
                // Slabs get a random horizontal drift of up to ±0.4 m/s, a push away from the
                // blast that fades as r grows, and a downward speed of 0.5 to 1.7 m/s.
                Vector3d velocity = new Vector3d(
                    (random.NextSingle() - 0.5f) * 0.8f + awayWorld.X * (1f - r) * 1.5f,
                    (random.NextSingle() - 0.5f) * 0.8f + awayWorld.Y * (1f - r) * 1.5f,
                    -0.5f - random.NextSingle() * 1.2f) * unitsPerTick;
                // Slabs tumble slowly, with less spin about the vertical axis than about the other
                // two.
                Vector3d tumble = new Vector3d(
                    random.NextSingle() - 0.5,
                    random.NextSingle() - 0.5,
                    (random.NextSingle() - 0.5) * 0.3) *
                    0.05;

                return new CollapseMotion(Blown: false, hold, velocity, tumble);
            }

            // Upright sections wait 8 + 22r + up to 10 − 6·along ticks, at least 2, so upper parts
            // go first: r = 0.5, a draw of 0.5 and along = 1 give 8 + 11 + 5 − 6 = 18 ticks,
            // against 24 at the base.
            int walltime = Math.Max(2, (int)(8f + 22f * r + 10f * random.NextSingle() - 6f * along));
            // Sections drift outward at 0.6 to 2.4 m/s, plus up to 3 m/s away from the blast when
            // r is small, with a slight upward part.
            float fallFrames = 0.6f + random.NextSingle() * 1.8f;
            float careen = (1f - r) * 3f;
            Vector3d drift = new Vector3d(
                outwardWorld.X * fallFrames + awayWorld.X * careen,
                outwardWorld.Y * fallFrames + awayWorld.Y * careen,
                0.2f) * unitsPerTick;

            // Spin about the horizontal axis at right angles to outward tips the section over
            // outward; the rate runs from half at the base to one and a half times at the top,
            // plus a small random wobble.
            double settleSpeed = (0.025f + 0.05f * random.NextSingle()) * (0.5f + along);
            Vector3f axis = Vector3f.Cross(Vector3f.UnitZ, outwardWorld);
            Vector3d spin = new Vector3d(axis.X, axis.Y, axis.Z) * settleSpeed +
                new Vector3d(
                    random.NextSingle() - 0.5,
                    random.NextSingle() - 0.5,
                    random.NextSingle() - 0.5) *
                    0.015;

            return new CollapseMotion(Blown: false, walltime, drift, spin);
        }

        /// <summary>
        /// Projects a vector onto the ground plane and normalises it, returning fallback when the
        /// horizontal part has squared length 1e-6 or less.
        /// </summary>
        private static Vector3f Flat(Vector3f v, Vector3f fallback)
        {
            Vector3f flat = new(v.X, v.Y, 0f);
            return flat.LengthSquared > 1e-6f ? flat.Normalized() : fallback;
        }
    }

    // ------------------------------------------------------------------ queue

    /// <summary>Work queued to the pool, with the blast that asked for it and the generation it belongs to.</summary>
    private sealed record Pending(
        BombBlast Blast,
        Task<List<ShatterPlan>> Work,
        int Generation);

    /// <summary>
    /// The rubble mound mesh is a centre vertex plus 10 rings of 40 vertices.
    /// </summary>
    private const int MoundRings = 10;
    private const int MoundSpokes = 40;
    /// <summary>
    /// Chips scattered on each mound at full quality, half drawn in concrete and half in the
    /// source's texture.
    /// </summary>
    private const int HeapChips = 260;

    /// <summary>
    /// While anything is still moving, settled pieces are folded into shared meshes only once
    /// at least this many of them have come to rest.
    /// </summary>
    private const int FoldAtPieces = 48;

    /// <summary>
    /// Live pieces, each with its own mesh; FoldSettled moves resting ones out of this list.
    /// </summary>
    private readonly List<DebrisPiece> _pieces = new();
    /// <summary>
    /// Clouds of grounded collapses, exposed through Clouds and ticked each Tick; in this class
    /// only Clear empties the list.
    /// </summary>
    private readonly List<CollapseCloud> _clouds = new();
    private readonly List<RubbleHeap> _heaps = new();
    /// <summary>
    /// Meshes of folded pieces, drawn at a world anchor with no rotation.
    /// </summary>
    private readonly List<SettledBatch> _settled = new();
    /// <summary>
    /// The one fracture job in flight; Begin waits on and applies an older job before queuing the
    /// next.
    /// </summary>
    private Pending? _pending;
    /// <summary>
    /// True while Apply fast-forwards a new piece, so Step raises no dust for those replayed ticks.
    /// </summary>
    private bool _catchingUp;
    /// <summary>
    /// Dust bursts raised so far in the current Tick, reset at its start.
    /// </summary>
    private int _dustThisTick;
    /// <summary>
    /// Set by Begin and used by Apply and Clear; before the first Begin, Clear mends nothing.
    /// </summary>
    private IShatterableWorld? _world;
    /// <summary>
    /// Holds the holes, gone boxes and mounds that pieces collide with; null until the first Begin.
    /// </summary>
    private DebrisCollision? _collision;
    /// <summary>
    /// The physics world _collision was built from; a different one makes Begin build a fresh
    /// DebrisCollision.
    /// </summary>
    private RagdollWorld? _collisionSource;
    /// <summary>
    /// Quality-dependent limits: placements, pieces, substeps and CellScale, which gates clouds and
    /// heap chips.
    /// </summary>
    private ShatterBudget _budget;
    /// <summary>
    /// Procedural textures created on first need by EnsureTextures and destroyed in Dispose.
    /// </summary>
    private TextureHandle _concrete;
    private TextureHandle _ember;
    /// <summary>
    /// Incremented by Clear; a job queued under an older generation is dropped instead of applied.
    /// </summary>
    private int _generation;
    private bool _disposed;

    /// <summary>
    /// For a collapsing placement, finds the ground under the middle of its base. When the wall
    /// stands on terrain and both footprint sides are at least 2.5 m, it adds a cloud (full quality
    /// only), raises Collapsed and builds a rubble mound that is both drawn and collided with. Both
    /// paths return the Collapse frame for the plan.
    /// </summary>
    private Collapse BringDown(ShatterPlan plan, BombBlast blast, DebrisCollision collision)
    {
        WorldPlacement placement = plan.Source.Placement;
        // The transposed orientation takes fracture-local vectors to world; here it maps the base
        // middle to a world offset.
        Matrix3f worldToLocal = placement.Orientation.Transposed();
        Vector3f low = plan.Low;
        Vector3f high = plan.High;
        // The middle keeps low.Z, so it marks the centre of the base rather than of the box.
        Vector3f middle = new((low.X + high.X) * 0.5f, (low.Y + high.Y) * 0.5f, low.Z);
        Vector3f middleWorld = worldToLocal.Transform(middle);
        Vector3d middleMetres = placement.Position + new Vector3d(middleWorld.X, middleWorld.Y, middleWorld.Z);
        float halfWidth = (high.X - low.X) * 0.5f;
        float halfDepth = (high.Y - low.Y) * 0.5f;
        // footprint is 85% of the half-diagonal; a 10 by 6 m base gives √34 × 0.85 ≈ 4.96 m.
        float footprint = MathF.Sqrt(halfWidth * halfWidth + halfDepth * halfDepth) * 0.85f;
        float wallHeight = MathF.Max(high.Z - low.Z, 1f);
        // Mixing the blast seed with string hashes of both names makes the same blast on the same
        // placement repeat its mound and cloud.
        uint seed = blast.Seed ^ Hash(placement.TaskName) ^ Hash(placement.Instance.Name);

        // Converts the base middle to units; 4096 matches UnitsPerMetre.
        Vector3d ground = middleMetres * 4096d;
        // The wall counts as grounded if no ground is found beneath it, or if the ground found
        // lies less than 0.6 m below its base; a wall resting on a roof 3 m up is not grounded.
        bool standsOnTerrain = !collision.TryGroundUnder(ground, out double dropped) ||
            ground.Z - dropped < GroundedMetres * UnitsPerMetre;

        // Ungrounded or narrow walls skip the mound, cloud and event; a 6 by 2 m wall has a narrow
        // side of 2 m, below 2.5.
        if (!standsOnTerrain || MathF.Min(halfWidth, halfDepth) * 2f < LeastFootprintMetres)
        {
            return Frame(plan, blast, standsOnTerrain);
        }

        // Moves the base down onto the ground when the ground lies below it, never up.
        ground = new Vector3d(ground.X, ground.Y, Math.Min(ground.Z, dropped));
        middleMetres = ground / UnitsPerMetre;
        if (_budget.CellScale >= 1f)
        {
            _clouds.Add(new CollapseCloud(middleMetres, footprint, wallHeight, seed, CloudDelayTicks));
        }

        // Collapsed receives the ground point in units, the footprint and wall height in metres,
        // and the seed.
        Collapsed?.Invoke(ground, footprint, wallHeight, seed);

        // Mound radius is 90% of the footprint; height is 26% of the wall clamped to 0.7–4 m, so a
        // 10 m wall gives 2.6 m and a 20 m wall 4 m.
        RubbleMound mound = new(
            ground,
            footprint * 0.9 * UnitsPerMetre,
            Math.Clamp(wallHeight * 0.26, 0.7, 4d) * UnitsPerMetre,
            seed);
        AddHeap(mound, plan);
        // Registering the mound with collision lets falling pieces land on it.
        collision.AddMound(mound);
        return Frame(plan, blast, true);
    }

    /// <summary>
    /// Builds the Collapse frame with the blast point in fracture-local metres and a stump height
    /// of 1.2 to 2.8 m, drawn from its own generator seeded by blast and placement, so the stump
    /// height does not depend on Apply's shared generator.
    /// </summary>
    private static Collapse Frame(ShatterPlan plan, BombBlast blast, bool standsOnTerrain)
    {
        WorldPlacement placement = plan.Source.Placement;
        IgiRandom random = new(
            blast.Seed ^ Hash(placement.TaskName) ^ Hash(placement.Instance.Name) ^ 0xC011A95Eu);

        // The orientation maps world offsets into fracture-local space, the reverse of its
        // transpose used in BringDown.
        Vector3d middle = blast.CentreMetres - placement.Position;
        Vector3f middleFracture = placement.Orientation.Transform(
            new Vector3f((float)middle.X, (float)middle.Y, (float)middle.Z));
        float stumpMetres = 1.2f + random.NextSingle() * 1.6f;
        return new Collapse(
            plan.Low,
            plan.High,
            middleFracture,
            placement.Orientation.Transposed(),
            stumpMetres,
            standsOnTerrain);
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 chars; unchecked lets the multiply wrap.
    /// </summary>
    private static uint Hash(string text)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char character in text)
            {
                hash = (hash ^ character) * 16777619u;
            }

            return hash;
        }
    }

    /// <summary>
    /// Uses the budget for quality 2 until Begin sets one from its quality argument.
    /// </summary>
    public BlastDebris(IGraphicsDevice device, IWorkScheduler work)
    {
        _device = device;
        _scheduler = work;
        _budget = ShatterBudget.For(2);
    }

    /// <summary>
    /// Counts live pieces only, not those folded into settled batches.
    /// </summary>
    public int PieceCount => _pieces.Count;

    public IReadOnlyList<CollapseCloud> Clouds => _clouds;

    /// <summary>
    /// Raised from Step with a world position in units, a radius in metres and a strength from 0.15
    /// to 1.
    /// </summary>
    public event Action<Vector3d, float, float>? Dust;

    /// <summary>
    /// Raised from BringDown once for each grounded collapse, with the ground point in units, the
    /// footprint and height in metres, and the seed.
    /// </summary>
    public event Action<Vector3d, float, float, uint>? Collapsed;

    /// <summary>
    /// Starts breaking for one blast. On the calling thread it settles any earlier job, refreshes
    /// world, budget and collision, then collects the nearest shatter sources and, for each
    /// mid-sized one, the placements riding on it. Planning itself runs on the scheduler, and Tick
    /// applies the result.
    /// </summary>
    public void Begin(BombBlast blast, WorldScene scene, IShatterableWorld world, RagdollWorld physics, int quality)
    {
        ArgumentNullException.ThrowIfNull(blast);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A missing scene or world makes the call return without error.
        if (scene is null || world is null)
        {
            return;
        }

        // A job still on the pool is finished and applied first, so a second blast does not
        // replace it before its breaches, debris and mounds reach the scene.
        Pending? previous = _pending;
        if (previous is not null)
        {
            _pending = null;
            ((IAsyncResult)previous.Work).AsyncWaitHandle.WaitOne();
            // After the wait, only a job from the current generation that ran to completion is
            // applied; a faulted or cancelled job is dropped.
            if (previous.Generation == _generation && previous.Work.Status == TaskStatus.RanToCompletion)
            {
                Apply(previous.Blast, previous.Work.Result);
            }
        }

        _world = world;
        // The budget follows quality for each blast; the job below reads it from a local taken at
        // queue time.
        _budget = ShatterBudget.For(quality);

        // A new DebrisCollision, without earlier holes and mounds, is built on first use, when the
        // physics world changes, and on every call with null physics.
        if (_collision is null || !ReferenceEquals(_collisionSource, physics) || physics is null)
        {
            _collision = new DebrisCollision(physics, blast.CentreMetres.Z * UnitsPerMetre);
            _collisionSource = physics;
        }

        List<ShatterSource> sources = new();
        // The larger of the two constants is 0.85, so the search reaches 85% of the radius: 17 m
        // for a 20 m blast.
        double spread = blast.RadiusMetres * MathF.Max(0.85f, 0.6f);
        List<(WorldPlacement Placement, double DistanceMetres)> near = world.PlacementsNear(scene, blast.CentreMetres, spread);
        // Nearest placements come first, so the MostPlacements cap drops the farthest.
        near.Sort(static (a, b) => a.DistanceMetres.CompareTo(b.DistanceMetres));
        foreach ((WorldPlacement placement, _) in near.Take(_budget.MostPlacements))
        {
            ShatterSource? source = world.ShatterSourceOf(placement);
            if (source is not null)
            {
                sources.Add(source);
            }
        }

        if (sources.Count == 0)
        {
            return;
        }

        // Placements already breaking, so none of them is also planned as a rider.
        HashSet<WorldPlacement> owned = new(sources.Select(static s => s.Placement));
        Dictionary<WorldPlacement, List<(ShatterSource Source, bool AtRest)>> riders = new();
        foreach (ShatterSource source in sources)
        {
            float sourceSize = source.Geometry.Bounds.Radius;
            // Only sources with a bounds radius above 4 m and at most 30 m look for riders.
            if (sourceSize is <= 4f or > 30f)
            {
                continue;
            }

            List<(ShatterSource, bool)> held = new();
            // Riders are searched within the source radius plus 2 m; atRest is passed on to the
            // planner.
            foreach ((WorldPlacement placement, Vector3d _, bool atRest) in
                world.RidersOf(scene, source.Placement, sourceSize + 2d))
            {
                if (owned.Contains(placement))
                {
                    continue;
                }

                ShatterSource? rider = world.ShatterSourceOf(placement);
                if (rider is not null)
                {
                    held.Add((rider, atRest));
                }
            }

            // Every source in range gets an entry, even an empty one.
            riders[source.Placement] = held;
        }

        // The closure uses these locals rather than the fields, so a later Clear or Begin changing
        // _generation or _budget does not affect it.
        int generation = _generation;
        ShatterBudget budget = _budget;
        // The job reads only captured locals and the planner, not this instance's lists.
        Task<List<ShatterPlan>> work = _scheduler.Run(() =>
        {
            List<ShatterPlan> plans = new();
            foreach (ShatterSource source in sources)
            {
                ShatterPlan? plan = BlastShatterPlanner.Plan(source, blast.CentreMetres, blast.RadiusMetres, blast.Seed, budget);
                if (plan is not null)
                {
                    plans.Add(plan);
                }
            }

            HashSet<WorldPlacement> carried = new();
            // Iterating a snapshot means carried plans added below are not themselves scanned for
            // riders.
            foreach (ShatterPlan plan in plans.ToArray())
            {
                // Only collapsing plans bring their riders down.
                if (!plan.Collapse || !riders.TryGetValue(plan.Source.Placement, out List<(ShatterSource, bool)>? held))
                {
                    continue;
                }

                foreach ((ShatterSource source, bool atRest) in held)
                {
                    // A rider found on two collapsing supports is planned once, for the first that
                    // yields a plan.
                    if (carried.Contains(source.Placement))
                    {
                        continue;
                    }

                    ShatterPlan? extra = BlastShatterPlanner.PlanCarried(source, atRest, plan, blast.CentreMetres, blast.Seed, budget);
                    if (extra is not null)
                    {
                        carried.Add(source.Placement);
                        plans.Add(extra);
                    }
                }
            }

            return plans;
        });
        _pending = new Pending(blast, work, generation);
    }

    /// <summary>Call once per fixed tick.</summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        Pending? pending = _pending;
        // A finished job is applied without waiting; an unfinished one stays pending for a later
        // tick.
        if (pending is not null && pending.Work.IsCompleted)
        {
            _pending = null;
            if (pending.Generation == _generation && pending.Work.Status == TaskStatus.RanToCompletion)
            {
                Apply(pending.Blast, pending.Work.Result);
            }
        }

        // The dust cap counts afresh each tick.
        _dustThisTick = 0;
        foreach (DebrisPiece piece in _pieces)
        {
            Step(piece);
        }

        foreach (CollapseCloud cloud in _clouds)
        {
            cloud.Tick();
        }

        // Folding after stepping lets pieces that came to rest this tick join a batch straight
        // away.
        FoldSettled();
        TickHeaps();
    }

    /// <summary>Lets a queued blast finish before its cut becomes persistent scene state.</summary>
    public void FinishBreaking()
    {
        // Only waits; the result is still applied by the next Tick or Begin unless Clear runs
        // first.
        Pending? pending = _pending;
        if (pending is not null)
        {
            ((IAsyncResult)pending.Work).AsyncWaitHandle.WaitOne();
        }
    }

    /// <summary>Removes every piece and restores every breach.</summary>
    public void Clear()
    {
        // The generation bump and the cleared _pending mean a job queued before this call never
        // applies its breaches.
        _generation++;
        _pending = null;

        foreach (DebrisPiece piece in _pieces)
        {
            _device.DestroyMesh(piece.Mesh);
        }

        _pieces.Clear();
        ClearSettled();
        _clouds.Clear();
        ClearHeaps();
        // Holes, gone boxes and mounds leave the collision, and the world is asked to mend its
        // shattered placements.
        _collision?.Clear();
        _world?.MendShattered();
    }

    /// <summary>
    /// Draws heaps, settled batches and live pieces; blend, clamped to 0–1, interpolates each piece
    /// between its previous and current pose.
    /// </summary>
    public void Draw(in Camera3D camera, in Matrix4f projection, float blend)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_pieces.Count == 0 && _heaps.Count == 0 && _settled.Count == 0)
        {
            return;
        }

        EnsureTextures();
        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        float t = Math.Clamp(blend, 0f, 1f);
        DrawHeaps(in camera, t);
        DrawSettled(in camera);

        for (int index = 0; index < _pieces.Count; index++)
        {
            DebrisPiece piece = _pieces[index];
            DebrisBody body = piece.Body;
            Vector3d position = body.PreviousPosition + (body.Position - body.PreviousPosition) * t;
            int held = body.HeldTicks;
            // Held pieces with HeldTicks of 1 to 6 get a small shake; longer holds and negative
            // holds stay still.
            if (held > 0 && held <= 6)
            {
                position += Shudder(index, piece.AgeTicks);
            }

            Matrix4f modelView = camera.CreateModelView(position / UnitsPerMetre, Blend(body.PreviousOrientation, body.Orientation, t));
            // heat runs from 1 at age 0 to 0 at 36 ticks and goes negative after.
            float heat = 1f - piece.AgeTicks / (float)HotTicks;
            foreach (PieceDraw draw in piece.Draws)
            {
                bool untextured = draw.Texture == TextureHandle.None;
                // Only untextured faces of hot pieces glow, and only while heat exceeds 0.14,
                // which holds through age 30.
                bool glowing = untextured && piece.Hot && heat > 0.14f;
                // The glow term is 0.1 + 1.1·heat²: 1.2 at age 0, 0.375 at age 18.
                SurfaceMaterial material = glowing
                    ? new SurfaceMaterial(1f, 0f, 0.1f + 1.1f * heat * heat, true, false, false, false, false)
                    : SurfaceMaterial.Default;
                _device.SetMaterialOverride(in material);
                // Untextured faces use the ember texture while glowing and concrete otherwise.
                _device.DrawMesh(
                    piece.Mesh,
                    draw.Offset,
                    draw.Count,
                    in modelView,
                    untextured ? glowing ? _ember : _concrete : draw.Texture,
                    TextureHandle.None,
                    BlendMode.Opaque);
            }
        }

        // Resets the override so later draws get the default material.
        SurfaceMaterial reset = SurfaceMaterial.Default;
        _device.SetMaterialOverride(in reset);
    }

    /// <summary>
    /// A second call returns at once; Clear runs first, so the world is mended and collision
    /// emptied before the textures go.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Clear();
        _disposed = true;
        if (_concrete.IsValid)
        {
            _device.DestroyTexture(_concrete);
        }

        if (_ember.IsValid)
        {
            _device.DestroyTexture(_ember);
        }
    }

    /// <summary>
    /// Makes finished plans visible: breaches or removes each placement, updates collision, frames
    /// collapses, then builds pieces largest first until the piece budget is hit, stepping each new
    /// piece blast.Ticks times.
    /// </summary>
    private void Apply(BombBlast blast, List<ShatterPlan> plans)
    {
        IShatterableWorld? world = _world;
        DebrisCollision? collision = _collision;
        // Without a world or collision from Begin the plans are ignored.
        if (world is null || collision is null)
        {
            return;
        }

        // One generator serves all plans, so piece motion depends on plan and chunk order as well
        // as on the seed.
        IgiRandom random = new(blast.Seed ^ 14596117u);
        List<(FractureChunk Chunk, ShatterPlan Plan)> chunks = new();
        Dictionary<ShatterPlan, Collapse> collapses = new();
        foreach (ShatterPlan plan in plans)
        {
            WorldPlacement placement = plan.Source.Placement;
            Vector3d origin = placement.Position * UnitsPerMetre;
            MeshGeometry? holed = plan.Holed;
            // A holed mesh means the placement stays with a hole cut in it; collision gets a hole
            // 1.1 times the plan's radius at its world centre.
            if (holed is not null)
            {
                world.Breach(placement, holed);
                Vector3f hole = placement.Orientation.Transposed().Transform(plan.HoleCentre);
                collision.AddHole(
                    origin + new Vector3d(hole.X, hole.Y, hole.Z) * UnitsPerMetre,
                    plan.HoleRadius * 1.1 * UnitsPerMetre);
            }
            else
            {
                // Without a holed mesh the whole placement is removed and its fracture-local box,
                // in units, goes to collision as gone.
                world.Shatter(placement);
                collision.AddGone(
                    origin,
                    placement.Orientation,
                    new Vector3d(plan.Low.X, plan.Low.Y, plan.Low.Z) * UnitsPerMetre,
                    new Vector3d(plan.High.X, plan.High.Y, plan.High.Z) * UnitsPerMetre);
            }

            if (plan.Collapse)
            {
                // Carried riders get a frame that is never grounded, so they leave no mound or
                // cloud; their supports go through BringDown.
                collapses[plan] = plan.Carried ? Frame(plan, blast, false) : BringDown(plan, blast, collision);
            }

            foreach (FractureChunk chunk in plan.Pieces)
            {
                chunks.Add((chunk, plan));
            }
        }

        // Largest chunks come first, so the MostPieces cap drops the smallest; once it is hit no
        // further chunk of this blast is built.
        chunks.Sort(static (a, b) => b.Chunk.Volume.CompareTo(a.Chunk.Volume));
        foreach ((FractureChunk chunk, ShatterPlan plan) in chunks)
        {
            if (_pieces.Count >= _budget.MostPieces)
            {
                return;
            }

            DebrisPiece? piece = Build(chunk, plan, blast, random, collapses.GetValueOrDefault(plan));
            if (piece is null)
            {
                continue;
            }

            _pieces.Add(piece);
            // Each new piece is stepped blast.Ticks times with dust suppressed, so it appears
            // already advanced by that many ticks; this also raises AgeTicks and so cools its
            // glow.
            _catchingUp = true;
            for (int tick = 0; tick < blast.Ticks; tick++)
            {
                Step(piece);
            }

            _catchingUp = false;
        }
    }

    // ------------------------------------------------------------ one falling piece

    private DebrisPiece? Build(FractureChunk chunk, ShatterPlan plan, BombBlast blast, IgiRandom random, Collapse? collapse)
    {
        // Builds a mesh and body for one chunk, returning null when no face fits or the device
        // gives an invalid mesh. Carried riders without a frame start held, collapse chunks take
        // MotionOf's result, and everything else is launched away from the blast.
        WorldPlacement placement = plan.Source.Placement;
        Vector3d offset = blast.CentreMetres - placement.Position;
        Vector3f blastLocal = placement.Orientation.Transform(new Vector3f((float)offset.X, (float)offset.Y, (float)offset.Z));
        float toBlast = (chunk.Centre - blastLocal).Length;
        // Sooted multiplies vertex colours by keep, which is 0.3 + 0.7 × BombBlast.Smooth over 5%
        // to 50% of the radius.
        float keep = 0.3f + 0.7f * BombBlast.Smooth(blast.RadiusMetres * 0.05f, blast.RadiusMetres * 0.5f, toBlast);

        List<Vertex3D> vertices = new();
        List<ushort> indices = new();
        List<PieceDraw> draws = new();
        // Faces are grouped by subset in key order, each group becoming one PieceDraw range with
        // that subset's texture.
        foreach (IGrouping<int, FracturePolygon> subset in chunk.Faces.GroupBy(static f => f.Subset).OrderBy(static g => g.Key))
        {
            int start = indices.Count;
            foreach (FracturePolygon face in subset)
            {
                // Indices are ushort, so vertices stop at 65535; a face that would overflow ends
                // its subset, but later subsets still add faces that fit.
                if (vertices.Count + face.Vertices.Count > 65535)
                {
                    break;
                }

                int first = vertices.Count;
                foreach (Vertex3D vertex in face.Vertices)
                {
                    // Positions become relative to the chunk centre, the body's origin; lightmap
                    // coordinates are zeroed.
                    vertices.Add(new Vertex3D(
                        vertex.Position - chunk.Centre,
                        vertex.Normal,
                        vertex.DiffuseU,
                        vertex.DiffuseV,
                        0f,
                        0f,
                        Sooted(vertex.Colour, keep),
                        default));
                }

                // Each face is fanned from its first vertex: an n-gon gives n − 2 triangles, a
                // pentagon three.
                for (int corner = 1; corner + 1 < face.Vertices.Count; corner++)
                {
                    indices.Add((ushort)first);
                    indices.Add((ushort)(first + corner));
                    indices.Add((ushort)(first + corner + 1));
                }
            }

            // A negative or out-of-range subset key leaves the range untextured, which Draw fills
            // with concrete or ember.
            TextureHandle texture = subset.Key >= 0 && subset.Key < plan.Source.SubsetTextures.Length
                ? plan.Source.SubsetTextures[subset.Key]
                : TextureHandle.None;
            if (indices.Count > start)
            {
                draws.Add(new PieceDraw(start, indices.Count - start, texture));
            }
        }

        if (draws.Count == 0)
        {
            return null;
        }

        MeshHandle mesh = _device.CreateMesh(vertices.ToArray(), indices.ToArray());
        if (!mesh.IsValid)
        {
            return null;
        }

        Matrix3f orientation = placement.Orientation;
        // The chunk centre goes to world via the transposed orientation, then to units.
        Vector3f centre = orientation.Transposed().Transform(chunk.Centre);
        Vector3d centreMetres = placement.Position + new Vector3d(centre.X, centre.Y, centre.Z);
        Vector3d centreUnits = centreMetres * UnitsPerMetre;

        // Riders drift horizontally at up to ±0.6 m/s with a slow tumble and are held 4 to 23
        // ticks; they are not hot.
        if (plan.Carried && collapse is null)
        {
            DebrisBody carried = new(
                Corners(vertices),
                centreUnits,
                orientation,
                new Vector3d((random.NextSingle() - 0.5) * 1.2, (random.NextSingle() - 0.5) * 1.2, 0d) * (UnitsPerMetre / 30d),
                new Vector3d(random.NextSingle() - 0.5, random.NextSingle() - 0.5, (random.NextSingle() - 0.5) * 0.4) * 0.06);
            carried.Hold(CarriedLeastHoldTicks + (int)(random.NextSingle() * CarriedHoldSpreadTicks));
            return new DebrisPiece(mesh, draws.ToArray(), carried)
            {
                Hot = false,
                Vertices = vertices.ToArray(),
                Indices = indices.ToArray(),
            };
        }

        if (collapse is not null)
        {
            // A blown result falls through to the launch below, with Shedding still set.
            CollapseMotion motion = collapse.MotionOf(chunk, vertices, toBlast, blast, random);
            if (!motion.Blown)
            {
                DebrisBody fallen = new(Corners(vertices), centreUnits, orientation, motion.Velocity, motion.Spin);
                fallen.Hold(motion.HoldTicks);
                return new DebrisPiece(mesh, draws.ToArray(), fallen)
                {
                    Hot = false,
                    Shedding = motion.HoldTicks >= 0,
                    Vertices = vertices.ToArray(),
                    Indices = indices.ToArray(),
                };
            }
        }

        // The direction is away from the blast plus 0.45–0.85 upward, normalised; distance is
        // floored at 0.5 m so a chunk at the centre still gets one.
        Vector3d away = centreMetres - blast.CentreMetres;
        double distance = Math.Max(away.Length, 0.5);
        double rise = 0.45 + random.NextSingle() * 0.4;
        Vector3d direction = away / distance + new Vector3d(0d, 0d, rise);
        direction /= Math.Max(direction.Length, 1e-6);
        // falloff is 1 / (1 + (d / s)²) with s = 35% of the radius but at least 1 m; for a 20 m
        // blast s = 7, so a chunk 7 m out gets 0.5.
        float falloff = 1f / (1f + MathF.Pow((float)distance / MathF.Max(blast.RadiusMetres * 0.35f, 1f), 2f));
        // Smaller chunks fly faster: 0.125 m³ gives 1.3 − 0.5 = 0.8, while 1 m³ and larger hit the
        // 0.45 floor.
        float size = Math.Clamp(1.3f - MathF.Cbrt(chunk.Volume), 0.45f, 1.5f);
        // Example: 20 m radius, d = 7 m, size 0.8 and a middle draw give 34 × 1 × 0.75 × 0.8 × 1 =
        // 20.4 m/s.
        float speed = LaunchMetresPerSecond * (blast.RadiusMetres / 20f) * (0.25f + falloff) * size * (0.75f + random.NextSingle() * 0.5f);
        Vector3d velocity = direction * (speed * UnitsPerMetre / 30d);
        // Spin is random on each axis, up to ±0.25·size.
        Vector3d spin = new Vector3d(random.NextSingle() - 0.5, random.NextSingle() - 0.5, random.NextSingle() - 0.5) * (0.5 * size);
        // Launched pieces keep the default Hot = true; Shedding marks blown chunks that came from
        // a collapse.
        return new DebrisPiece(mesh, draws.ToArray(), new DebrisBody(Corners(vertices), centreUnits, orientation, velocity, spin))
        {
            Shedding = collapse is not null,
            Vertices = vertices.ToArray(),
            Indices = indices.ToArray(),
        };
    }

    /// <summary>
    /// Approximates the chunk hull for collision with up to 14 extreme vertices, one per direction,
    /// in units relative to the centre; a vertex that is extreme in several directions is kept
    /// once.
    /// </summary>
    private static List<Vector3f> Corners(List<Vertex3D> vertices)
    {
        List<Vector3f> corners = new(CornerDirections.Length);
        foreach (Vector3f direction in CornerDirections)
        {
            float best = float.MinValue;
            Vector3f extreme = default;
            foreach (Vertex3D vertex in vertices)
            {
                float reach = Vector3f.Dot(vertex.Position, direction);
                if (reach > best)
                {
                    best = reach;
                    extreme = vertex.Position;
                }
            }

            Vector3f corner = extreme * UnitsPerMetre;
            if (!corners.Contains(corner))
            {
                corners.Add(corner);
            }
        }

        return corners;
    }

    /// <summary>
    /// Advances one piece by a tick and may raise one Dust event: a landing burst, or a trail while
    /// a shedding piece moves fast.
    /// </summary>
    private void Step(DebrisPiece piece)
    {
        // Age advances even without collision.
        piece.AgeTicks++;
        DebrisCollision? collision = _collision;
        if (collision is null)
        {
            return;
        }

        DebrisBody body = piece.Body;
        body.Step(collision, _budget.Substeps);

        Action<Vector3d, float, float>? dust = Dust;
        // Dust is skipped during catch-up, with no listener, past the per-tick cap, and for held
        // or resting bodies.
        if (_catchingUp || dust is null || _dustThisTick >= MostDustBurstsATick || body.IsHeld || body.IsAtRest)
        {
            return;
        }

        float radius = (float)(body.Radius / UnitsPerMetre);
        // LandingSpeed is in units per tick; times 30 / 4096 gives m/s.
        float landing = (float)(body.LandingSpeed * 30d / UnitsPerMetre);
        // A landing above 2.5 m/s by a piece wider than 0.25 m raises a burst half a radius below
        // its centre, with strength landing / 9 clamped to 0.2–1: 4.5 m/s gives 0.5.
        if (landing > DustLandingMetresPerSecond && radius > 0.25f)
        {
            _dustThisTick++;
            dust(body.Position - new Vector3d(0d, 0d, body.Radius * 0.5), radius, Math.Clamp(landing / 9f, 0.2f, 1f));
            return;
        }

        float speed = (float)(body.Velocity.Length * 30d / UnitsPerMetre);
        // Shedding pieces faster than 2.5 m/s and wider than 0.4 m trail faint dust on every
        // fourth tick of age.
        if (piece.Shedding && speed > 2.5f && radius > 0.4f && (piece.AgeTicks & 3) == 0)
        {
            _dustThisTick++;
            dust(body.Position, radius * 0.5f, 0.15f);
        }
    }

    /// <summary>
    /// Per-piece, per-tick jitter from an integer hash of list index and tick, each axis mapped
    /// from one byte to −0.5..0.5; times 204.8 units (0.05 m) this gives at most about 2.5 cm
    /// sideways and half that vertically.
    /// </summary>
    private static Vector3d Shudder(int index, int tick)
    {
        unchecked
        {
            int hash = index * -1640531535 ^ tick * 40503;
            hash = (hash ^ hash >>> 15) * -2048144777;
            double x = (uint)(hash & 255) / 255d - 0.5;
            double y = (uint)(hash >>> 8 & 255) / 255d - 0.5;
            double z = (uint)(hash >>> 16 & 255) / 255d - 0.5;
            return new Vector3d(x, y, z * 0.5) * 204.8;
        }
    }

    /// <summary>
    /// Scales red, green and blue by keep and leaves alpha; keep of 0.999 or more returns the
    /// colour unchanged.
    /// </summary>
    private static Bgra32 Sooted(Bgra32 colour, float keep)
    {
        if (keep >= 0.999f)
        {
            return colour;
        }

        return new Bgra32((byte)(colour.B * keep), (byte)(colour.G * keep), (byte)(colour.R * keep), colour.A);
    }

    /// <summary>
    /// Interpolates orientations by lerping the first two columns, normalising and
    /// re-orthogonalising them, and rebuilding the third by cross product, with its sign taken from
    /// the target's handedness so mirrored placements stay mirrored. At t of 0.999 or more the
    /// target is returned as is.
    /// </summary>
    private static Matrix3f Blend(Matrix3f from, Matrix3f to, float t)
    {
        if (t >= 0.999f)
        {
            return to;
        }

        Vector3f x = Vector3f.Lerp(from.Column1, to.Column1, t).Normalized();
        Vector3f y = Vector3f.Lerp(from.Column2, to.Column2, t);
        y = (y - x * Vector3f.Dot(x, y)).Normalized();
        float handedness = Vector3f.Dot(Vector3f.Cross(to.Column1, to.Column2), to.Column3) < 0f ? -1f : 1f;
        Vector3f z = Vector3f.Cross(x, y) * handedness;
        return new Matrix3f(x.X, y.X, z.X, x.Y, y.Y, z.Y, x.Z, y.Z, z.Z);
    }

    /// <summary>
    /// Creates the two 128-pixel textures when first needed by Draw or FoldSettled; a handle that
    /// is not valid is created again on the next call.
    /// </summary>
    private void EnsureTextures()
    {
        if (!_concrete.IsValid)
        {
            _concrete = Noise(static (n, fine, speck) =>
            {
                // Grey starts at 112, shifts with both noise layers, and gets bright specks where
                // speck > 0.94 and dark ones where speck < 0.05, with 22 more taken off in the
                // darkest fine grain.
                byte grey = (byte)Math.Clamp(
                    112f + n * 64f + fine * 30f + (speck > 0.94f ? 46f : speck < 0.05f ? -48f : 0f) - (fine < -0.32f ? 22f : 0f),
                    0f,
                    255f);
                // Bgra32 takes blue, green, red, alpha, so blue and green are cut to 90% and 95%
                // for a slightly warm grey.
                return new Bgra32((byte)(grey * 0.9f), (byte)(grey * 0.95f), grey, 255);
            });
        }

        if (!_ember.IsValid)
        {
            _ember = Noise(static (n, fine, _) =>
            {
                // glow centres on 0.55; green falls with glow squared, so dimmer spots shift from
                // orange toward red.
                float glow = Math.Clamp(0.55f + n * 0.6f + fine * 0.2f, 0f, 1f);
                return new Bgra32((byte)(30f * glow), (byte)(150f * glow * glow), (byte)(255f * glow), 255);
            });
        }
    }

    /// <summary>
    /// Fills a 128×128 tile from a callback given coarse noise n (16 and 8 pixel cells, centred on
    /// 0), fine noise of 2 pixel cells and a per-pixel hash, then uploads it with repeat
    /// addressing.
    /// </summary>
    private TextureHandle Noise(Func<float, float, float, Bgra32> colour)
    {
        const int Size = 128;
        Bgra32[] pixels = new Bgra32[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                float n = ValueNoise(x, y, 16, Size) * 0.65f + ValueNoise(x, y, 8, Size) * 0.35f - 0.5f;
                float fine = ValueNoise(x, y, 2, Size) - 0.5f;
                pixels[y * Size + x] = colour(n, fine, Hash(x * 7, y * 13));
            }
        }

        TextureDescription description = new(Size, Size, 1, TextureFilter.Linear, TextureAddressMode.Repeat);
        return _device.CreateTexture(in description, pixels);
    }

    /// <summary>
    /// Bilinear value noise on a lattice of size / cell cells with smoothstep easing (3t² − 2t³);
    /// taking lattice indices modulo cells makes opposite edges match, so the tile repeats without
    /// seams provided cell divides size. Example: cell 16 on 128 gives 8 cells, and x = 120 blends
    /// lattice columns 7 and 0.
    /// </summary>
    private static float ValueNoise(int x, int y, int cell, int size)
    {
        int cells = size / cell;
        float fx = (float)x / cell;
        float fy = (float)y / cell;
        int cx = (int)fx;
        int cy = (int)fy;
        float tx = fx - cx;
        float ty = fy - cy;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float a = Hash(cx % cells, cy % cells);
        float b = Hash((cx + 1) % cells, cy % cells);
        float c = Hash(cx % cells, (cy + 1) % cells);
        float d = Hash((cx + 1) % cells, (cy + 1) % cells);
        float top = a + (b - a) * tx;
        float bottom = c + (d - c) * tx;
        return top + (bottom - top) * ty;
    }

    /// <summary>
    /// Integer hash of a lattice point scaled by 2⁻³² into roughly 0..1; unchecked lets the
    /// multiplies wrap.
    /// </summary>
    private static float Hash(int x, int y)
    {
        unchecked
        {
            int hash = x * 374761393 + y * 668265263;
            hash = (hash ^ hash >>> 13) * 1274126177;
            return (uint)(hash ^ hash >>> 16) / 4294967296f;
        }
    }

    // --------------------------------------------------------------- rubble heaps

    private void AddHeap(RubbleMound mound, ShatterPlan plan)
    {
        // Builds one mesh per heap: the mound surface and, at full quality, 260 chips alternating
        // between two index lists. Even chips join the mound range drawn in concrete; odd chips
        // follow from BuildingOffset and use the source's main texture.
        List<Vertex3D> vertices = new();
        List<ushort> indices = new();
        Mound(mound, vertices, indices);
        // Chips are seeded from the mound seed, so a given collapse repeats its heap.
        IgiRandom random = new(mound.Seed ^ 803253u);
        int chips = _budget.CellScale >= 1f ? HeapChips : 0;
        List<ushort> building = new();
        for (int chip = 0; chip < chips; chip++)
        {
            Chip(mound, random, vertices, (chip & 1) == 0 ? indices : building);
        }

        int buildingOffset = indices.Count;
        indices.AddRange(building);
        if (indices.Count == 0)
        {
            return;
        }

        MeshHandle mesh = _device.CreateMesh(vertices.ToArray(), indices.ToArray());
        if (!mesh.IsValid)
        {
            return;
        }

        _heaps.Add(new RubbleHeap(mound, mesh, buildingOffset, building.Count, MainTexture(plan.Source)));
    }

    private void TickHeaps()
    {
        // Each mound is advanced once per tick; DrawHeaps reads its state through Risen(blend).
        foreach (RubbleHeap heap in _heaps)
        {
            heap.Mound.Tick();
        }
    }

    private void ClearHeaps()
    {
        foreach (RubbleHeap heap in _heaps)
        {
            _device.DestroyMesh(heap.Mesh);
        }

        _heaps.Clear();
    }

    /// <summary>
    /// Scales each heap vertically by its Risen factor so it grows out of the ground; heaps at
    /// 0.002 or below are skipped.
    /// </summary>
    private void DrawHeaps(in Camera3D camera, float blend)
    {
        SurfaceMaterial material;
        foreach (RubbleHeap heap in _heaps)
        {
            float risen = heap.Mound.Risen(blend);
            if (risen <= 0.002f)
            {
                continue;
            }

            Matrix3f rise = Matrix3f.FromRows(
                new Vector3f(1f, 0f, 0f),
                new Vector3f(0f, 1f, 0f),
                new Vector3f(0f, 0f, risen));
            Matrix4f modelView = camera.CreateModelView(heap.Mound.GroundUnits / UnitsPerMetre, rise);
            // The same override serves both ranges of every heap and is reset to default after the
            // loop.
            material = new SurfaceMaterial(1f, 0f, 0f, true, false, false, false, false);
            _device.SetMaterialOverride(in material);
            // First range: mound surface plus even chips, in concrete.
            _device.DrawMesh(heap.Mesh, 0, heap.BuildingOffset, in modelView, _concrete, TextureHandle.None, BlendMode.Opaque);
            if (heap.BuildingCount > 0)
            {
                // Odd chips use the wall's main texture, or concrete when the source has none.
                TextureHandle texture = heap.Texture.IsValid ? heap.Texture : _concrete;
                _device.DrawMesh(heap.Mesh, heap.BuildingOffset, heap.BuildingCount, in modelView, texture, TextureHandle.None, BlendMode.Opaque);
            }
        }

        material = SurfaceMaterial.Default;
        _device.SetMaterialOverride(in material);
    }

    /// <summary>
    /// Appends the mound surface: one centre vertex and 10 rings of 40 spokes, 401 vertices and 760
    /// triangles, with ring radii scaled by EdgeAt so the outline follows the mound's edge.
    /// </summary>
    private static void Mound(RubbleMound mound, List<Vertex3D> vertices, List<ushort> indices)
    {
        int first = vertices.Count;
        vertices.Add(MoundVertex(mound, 0d, 0d, 0f));
        for (int ring = 1; ring <= MoundRings; ring++)
        {
            double along = ring / (double)MoundRings;
            for (int spoke = 0; spoke < MoundSpokes; spoke++)
            {
                float angle = spoke / (float)MoundSpokes * MathF.Tau;
                // Radius grows with the ring index but stops at 99.5% of the edge.
                double reach = mound.RadiusUnits * mound.EdgeAt(angle) * Math.Min(along, 0.995);
                // The outer ring drops 327.68 units (0.08 m) below the surface so the rim sinks
                // into the ground.
                float sink = ring == MoundRings ? -327.68f : 0f;
                vertices.Add(MoundVertex(mound, MathF.Cos(angle) * reach, MathF.Sin(angle) * reach, sink));
            }
        }

        // Centre fan: 40 triangles from the apex to ring one, wrapping by modulo.
        for (int spoke = 0; spoke < MoundSpokes; spoke++)
        {
            int next = (spoke + 1) % MoundSpokes;
            indices.Add((ushort)first);
            indices.Add((ushort)(first + 1 + spoke));
            indices.Add((ushort)(first + 1 + next));
        }

        // Each pair of adjacent rings is joined by two triangles per spoke, 9 × 40 × 2 = 720 in
        // all.
        for (int ring = 1; ring < MoundRings; ring++)
        {
            int inner = first + 1 + (ring - 1) * MoundSpokes;
            int outer = inner + MoundSpokes;
            for (int spoke = 0; spoke < MoundSpokes; spoke++)
            {
                int next = (spoke + 1) % MoundSpokes;
                indices.Add((ushort)(inner + spoke));
                indices.Add((ushort)(outer + spoke));
                indices.Add((ushort)(outer + next));
                indices.Add((ushort)(inner + spoke));
                indices.Add((ushort)(outer + next));
                indices.Add((ushort)(inner + next));
            }
        }
    }

    /// <summary>
    /// Samples the mound height, estimates the normal by central differences 48 units either side,
    /// and converts to metres relative to the mound's ground point. Shade grows with height and
    /// upward facing: a flat peak gives 150 + 90 + 20, clamped to 255; a flat foot gives about 170.
    /// </summary>
    private static Vertex3D MoundVertex(RubbleMound mound, double dx, double dy, float sinkUnits)
    {
        double height = mound.HeightAt(dx, dy);
        double slopeX = (mound.HeightAt(dx + 48d, dy) - mound.HeightAt(dx - 48d, dy)) / 96d;
        double slopeY = (mound.HeightAt(dx, dy + 48d) - mound.HeightAt(dx, dy - 48d)) / 96d;
        Vector3f normal = new Vector3f((float)-slopeX, (float)-slopeY, 1f).Normalized();
        float x = (float)(dx / UnitsPerMetre);
        float y = (float)(dy / UnitsPerMetre);
        float z = (float)((height + sinkUnits) / UnitsPerMetre);
        double rise = height / Math.Max(mound.HeightUnits, 1d);
        byte shade = (byte)Math.Clamp(150d + 90d * rise + normal.Z * 20f, 0d, 255d);
        // Texture coordinates repeat every 1 / 0.45 ≈ 2.2 m.
        return new Vertex3D(new Vector3f(x, y, z), normal, x * 0.45f, y * 0.45f, 0f, 0f, new Bgra32(shade, shade, shade, 255), default);
    }

    /// <summary>
    /// Appends one random box of 24 vertices and 12 triangles on the mound, skipped when it would
    /// pass the ushort index limit.
    /// </summary>
    private static void Chip(RubbleMound mound, IgiRandom random, List<Vertex3D> vertices, List<ushort> indices)
    {
        if (vertices.Count + 24 > 65535)
        {
            return;
        }

        float angle = random.NextSingle() * MathF.Tau;
        // The square root spreads chips evenly by area, out to 115% of the edge, so some land just
        // past the mound.
        double spread = Math.Sqrt(random.NextSingle()) * 1.15;
        double reach = mound.RadiusUnits * mound.EdgeAt(angle) * spread;
        double dx = MathF.Cos(angle) * reach;
        double dy = MathF.Sin(angle) * reach;
        // One chip in ten is large, 0.35–0.65 m; the rest are 0.06–0.30 m.
        float size = random.NextSingle() < 0.1f
            ? 0.35f + random.NextSingle() * 0.3f
            : 0.06f + random.NextSingle() * 0.24f;
        // extent holds half-sizes, since box corners use ±1 per axis; Z is drawn shorter, so chips
        // come out flattened.
        Vector3f extent = new(
            size * (0.6f + random.NextSingle() * 0.6f),
            size * (0.5f + random.NextSingle() * 0.5f),
            size * (0.25f + random.NextSingle() * 0.4f));
        // A near-zero random axis falls back to Z.
        Vector3d axis = new(random.NextSingle() - 0.5, random.NextSingle() - 0.5, random.NextSingle() - 0.5);
        Matrix3f turn = Matrix3f.RotationAxis(
            axis.LengthSquared > 1e-6 ? axis / axis.Length : Vector3d.UnitZ,
            random.NextSingle() * MathF.Tau);
        // The centre sits 20% of the half-height above the surface, so most of the box is sunk in
        // the mound.
        Vector3f centre = new(
            (float)(dx / UnitsPerMetre),
            (float)(dy / UnitsPerMetre),
            (float)(mound.HeightAt(dx, dy) / UnitsPerMetre) + extent.Z * 0.2f);
        byte grey = (byte)(150u + random.NextBounded(100u));
        Bgra32 colour = new(grey, grey, grey, 255);
        float u0 = random.NextSingle() * 4f;
        float v0 = random.NextSingle() * 4f;

        // Six faces: for each axis and sign, up and side span the face, corners run (−1,−1),
        // (1,−1), (1,1), (−1,1) in (a, b), and triangles 0-1-2 and 0-2-3 cover it.
        for (int faceAxis = 0; faceAxis < 3; faceAxis++)
        {
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3f face = (faceAxis switch
                {
                    0 => Vector3f.UnitX,
                    1 => Vector3f.UnitY,
                    _ => Vector3f.UnitZ,
                }) * (float)sign;
                Vector3f up = faceAxis switch
                {
                    0 => Vector3f.UnitY,
                    1 => Vector3f.UnitZ,
                    _ => Vector3f.UnitX,
                };
                Vector3f side = Vector3f.Cross(face, up);
                int first = vertices.Count;
                for (int corner = 0; corner < 4; corner++)
                {
                    float a = corner is 0 or 3 ? -1f : 1f;
                    float b = corner < 2 ? -1f : 1f;
                    Vector3f local = Scale(face + up * a + side * b, extent);
                    // Vertices are rotated by turn and moved to the centre; UVs start at a random
                    // offset.
                    vertices.Add(new Vertex3D(
                        centre + turn.Transform(local),
                        turn.Transform(face),
                        u0 + a * size * 0.5f,
                        v0 + b * size * 0.5f,
                        0f,
                        0f,
                        colour,
                        default));
                }

                indices.Add((ushort)first);
                indices.Add((ushort)(first + 1));
                indices.Add((ushort)(first + 2));
                indices.Add((ushort)first);
                indices.Add((ushort)(first + 2));
                indices.Add((ushort)(first + 3));
            }
        }
    }

    private static Vector3f Scale(Vector3f v, Vector3f by) => new(v.X * by.X, v.Y * by.Y, v.Z * by.Z);

    /// <summary>
    /// The texture of the source's largest subset that has one, or none when no subset is textured.
    /// </summary>
    private static TextureHandle MainTexture(ShatterSource source)
    {
        MeshGeometry geometry = source.Geometry;
        int best = -1;
        int most = 0;
        // Only subsets with both geometry and a texture entry are compared; ties keep the earlier
        // subset.
        for (int subset = 0; subset < geometry.Subsets.Length && subset < source.SubsetTextures.Length; subset++)
        {
            if (geometry.Subsets[subset].IndexCount > most && source.SubsetTextures[subset].IsValid)
            {
                most = geometry.Subsets[subset].IndexCount;
                best = subset;
            }
        }

        return best < 0 ? TextureHandle.None : source.SubsetTextures[best];
    }

    // ---------------------------------------------------------- settled heap mesh

    private void FoldSettled()
    {
        // Merges resting pieces into per-texture meshes so each texture costs one draw. While
        // anything still moves, nothing folds until at least 48 rest: 10 resting with one moving
        // waits, but 3 resting with none moving fold.
        int settled = 0;
        bool moving = false;
        foreach (DebrisPiece piece in _pieces)
        {
            if (IsSettled(piece))
            {
                settled++;
            }
            else
            {
                moving = true;
            }
        }

        if (settled == 0 || (moving && settled < FoldAtPieces))
        {
            return;
        }

        // Untextured ranges fold into the concrete batch, so the concrete texture must exist
        // first.
        EnsureTextures();
        List<DebrisPiece> folding = new(settled);
        _pieces.RemoveAll(piece =>
        {
            if (!IsSettled(piece))
            {
                return false;
            }

            folding.Add(piece);
            return true;
        });

        // All folded vertices are stored relative to the first folded piece's position, keeping
        // float offsets small.
        Vector3d anchor = folding[0].Body.Position;
        Dictionary<TextureHandle, (List<Vertex3D> Vertices, List<ushort> Indices)> batches = new();
        foreach (DebrisPiece piece in folding)
        {
            // The transposed orientation turns piece-local vertices into world directions; shift
            // moves them from the piece to the anchor.
            Matrix3f toWorld = piece.Body.Orientation.Transposed();
            Vector3d offset = piece.Body.Position - anchor;
            Vector3f shift = new(
                (float)(offset.X / UnitsPerMetre),
                (float)(offset.Y / UnitsPerMetre),
                (float)(offset.Z / UnitsPerMetre));
            foreach (PieceDraw draw in piece.Draws)
            {
                TextureHandle texture = draw.Texture == TextureHandle.None ? _concrete : draw.Texture;
                // A batch is started for a new texture, or flushed and restarted when this draw
                // would push it past 65535 vertices; after a missed lookup batch is default, and
                // the property pattern treats its null list as empty.
                if (!batches.TryGetValue(texture, out (List<Vertex3D> Vertices, List<ushort> Indices) batch) ||
                    batch.Vertices.Count + draw.Count > 65535)
                {
                    if (batch.Vertices is { Count: > 0 })
                    {
                        AddSettled(batch.Vertices, batch.Indices, texture, anchor);
                    }

                    batch = (new List<Vertex3D>(), new List<ushort>());
                    batches[texture] = batch;
                }

                // Indexed geometry is expanded, each index emitting its own vertex, so a batch's
                // vertex count equals its index count.
                for (int index = draw.Offset; index < draw.Offset + draw.Count; index++)
                {
                    Vertex3D vertex = piece.Vertices[piece.Indices[index]];
                    batch.Indices.Add((ushort)batch.Vertices.Count);
                    batch.Vertices.Add(new Vertex3D(
                        toWorld.Transform(vertex.Position) + shift,
                        toWorld.Transform(vertex.Normal),
                        vertex.DiffuseU,
                        vertex.DiffuseV,
                        vertex.LightmapU,
                        vertex.LightmapV,
                        vertex.Colour,
                        vertex.SurfaceNormal));
                }
            }

            // The piece's own mesh is destroyed once its vertices are copied from the CPU arrays.
            _device.DestroyMesh(piece.Mesh);
        }

        // Remaining partial batches are flushed, each becoming its own SettledBatch.
        foreach ((TextureHandle texture, (List<Vertex3D> Vertices, List<ushort> Indices) batch) in batches)
        {
            if (batch.Vertices.Count > 0)
            {
                AddSettled(batch.Vertices, batch.Indices, texture, anchor);
            }
        }
    }

    private void AddSettled(List<Vertex3D> vertices, List<ushort> indices, TextureHandle texture, Vector3d anchorUnits)
    {
        // The anchor is stored in metres; if the device returns an invalid mesh, the batch is
        // dropped without error.
        MeshHandle mesh = _device.CreateMesh(vertices.ToArray(), indices.ToArray());
        if (mesh.IsValid)
        {
            _settled.Add(new SettledBatch(mesh, indices.Count, texture, anchorUnits / UnitsPerMetre));
        }
    }

    /// <summary>
    /// Resting or negatively held bodies count as settled, but hot pieces wait until 36 ticks old
    /// so their glow is still drawn.
    /// </summary>
    private static bool IsSettled(DebrisPiece piece) =>
        (piece.Body.IsAtRest || piece.Body.HeldTicks < 0) && (!piece.Hot || piece.AgeTicks >= HotTicks);

    private void DrawSettled(in Camera3D camera)
    {
        foreach (SettledBatch batch in _settled)
        {
            // Vertices are already in world orientation, so only the anchor translation is
            // applied.
            Matrix4f modelView = camera.CreateModelView(batch.AnchorMetres);
            _device.DrawMesh(batch.Mesh, 0, batch.Count, in modelView, batch.Texture, TextureHandle.None, BlendMode.Opaque);
        }
    }

    private void ClearSettled()
    {
        foreach (SettledBatch batch in _settled)
        {
            _device.DestroyMesh(batch.Mesh);
        }

        _settled.Clear();
    }

    /// <summary>
    /// When Blown is set the other fields are ignored and the chunk is launched; otherwise
    /// HoldTicks goes to DebrisBody.Hold, −1 for stumps.
    /// </summary>
    private readonly record struct CollapseMotion(bool Blown, int HoldTicks, Vector3d Velocity, Vector3d Spin);

    /// <summary>
    /// A range of the piece's index buffer drawn with one texture; None means untextured.
    /// </summary>
    private readonly record struct PieceDraw(int Offset, int Count, TextureHandle Texture);

    /// <summary>
    /// A live piece: its device mesh, draw ranges and body, plus CPU copies of vertices and indices
    /// that FoldSettled reads. Hot starts true unless an initializer clears it.
    /// </summary>
    private sealed class DebrisPiece
    {
        public DebrisPiece(
            MeshHandle mesh,
            PieceDraw[] draws,
            DebrisBody body)
        {
            Mesh = mesh;
            Draws = draws;
            Body = body;
            Hot = true;
        }

        public MeshHandle Mesh { get; }

        public PieceDraw[] Draws { get; }

        public DebrisBody Body { get; }

        /// <summary>
        /// Counts Step calls, including the catch-up steps in Apply.
        /// </summary>
        public int AgeTicks { get; set; }

        public bool Hot { get; init; }

        /// <summary>
        /// Marks chunks from a collapse, which may trail dust while moving fast.
        /// </summary>
        public bool Shedding { get; init; }

        public required Vertex3D[] Vertices { get; init; }

        public required ushort[] Indices { get; init; }
    }

    /// <summary>
    /// BuildingOffset and BuildingCount give the index range drawn in the source texture;
    /// everything before it is the mound and its concrete chips.
    /// </summary>
    private sealed record RubbleHeap(RubbleMound Mound, MeshHandle Mesh, int BuildingOffset, int BuildingCount, TextureHandle Texture);

    /// <summary>
    /// AnchorMetres is the world position that all of the batch's vertices are relative to.
    /// </summary>
    private readonly record struct SettledBatch(MeshHandle Mesh, int Count, TextureHandle Texture, Vector3d AnchorMetres);
}
