using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using static FentaTec.Rendering.FrustumCulling;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Cube shadow maps for local lights. Each placed light owns a run of six slots, one per cube face.
/// Lights in view are placed before lights out of view while the slot budget lasts. Maps render a
/// capped number of faces per frame. Caching devices keep a static layer and a live layer per slot.
/// </summary>
internal sealed class LampShadowMaps
{
    private static readonly Vector3f[] CubeFaceAxes =
    [
        new( 1, 0, 0), new(-1, 0, 0), new(0,  1, 0), new(0, -1, 0), new(0, 0,  1), new(0, 0, -1),
    ];
    private readonly IGraphicsDevice _device;
    private IReadOnlyList<LightFixture>? _lampBounceFixtures;
    private int[] _lampBounceFaces = [];
    private int[] _lampBounceEntries = [];
    private int[] _lampBounceOrder = [];
    private int _lampBounceVersion = -1;
    private const int LampMapsNewPerFrame = 8;
    private const int LampMapsRefreshedPerFrame = 2;
    private const int LampMapsMovingFacesPerFrame = 6;
    private int _lampMapMovingCursor;
    private const double LampMapStandOff = 0.06;
    private const int LampMapSlotsTracked = 240;

    /// <summary>Marks a light's slot entry as the first slot of a complete cube.</summary>
    private const int LampMapCubeBit = 256;

    // Live layer re-renders per frame (cache mode only).
    private const int LampMapsLiveFacesPerFrame = 12;
    private readonly int[] _lampMapFixture = CreateEmptySlots();
    private readonly bool[] _lampMapPending = new bool[LampMapSlotsTracked];
    private readonly Vector3d[] _lampMapPosition = new Vector3d[LampMapSlotsTracked];
    private readonly Matrix3f[] _lampMapRotation = new Matrix3f[LampMapSlotsTracked];
    private readonly Matrix4f[] _lampMapProjection = new Matrix4f[LampMapSlotsTracked];
    private int _lampMapRefreshCursor;
    private readonly int[] _lampMapSlotPerLight = new int[160];
    private readonly List<int> _lampMapOccupied = [];
    private readonly List<int> _lampMapWanted = [];
    private readonly List<Vector3d> _lampMapPeople = [];
    private readonly bool[] _lampMapStaticValid = new bool[LampMapSlotsTracked];
    private readonly bool[] _lampMapLiveDue = new bool[LampMapSlotsTracked];
    private readonly bool[] _lampMapHadMovers = new bool[LampMapSlotsTracked];
    private readonly Vector3d[] _lampMapLamp = new Vector3d[LampMapSlotsTracked];
    private readonly double[] _lampMapReach = new double[LampMapSlotsTracked];
    private readonly List<WorldCasterBounds> _casterChanges = [];
    private readonly List<WorldCasterBounds> _movableCasters = [];
    private const double PersonCasterRadius = 2.5;
    private readonly HashSet<int> _lampsInView = [];
    private readonly long[] _lampMapLiveFrame = new long[LampMapSlotsTracked];
    private long _liveFrame;
    private readonly List<(int Slot, long Priority)> _liveCandidates = [];
    private const int LampBounceFacesPerFrame = 12;
    private readonly int[] _lampCoarsePerLight = new int[160];

    public LampShadowMaps(IGraphicsDevice device) => _device = device ?? throw new ArgumentNullException(nameof(device));

    private static int[] CreateEmptySlots()
    {
        int[] slots = new int[LampMapSlotsTracked];
        Array.Fill(slots, -1);
        return slots;
    }

    /// <summary>
    /// One placement pass: cube runs for the sorted lights, lights in view first, while the slot
    /// budget lasts; a light that keeps being wanted keeps its run.
    /// </summary>
    /// <param name="lightCount">How many of the sorted prefix the renderer asked about.</param>
    /// <param name="cameraProjection">The camera frustum the light spheres are tested against.</param>
    public void Assign(int lightCount, in Matrix4f cameraProjection, ReadOnlySpan<DeferredLocalLight> lights, ReadOnlySpan<int> order, IReadOnlyList<LightFixture> fixtures)
    {
        // Caps the device's slot count at the tracked array length, so every per-slot array below
        // is indexed only below 240.
        int slots = Math.Min(_device.LampShadowMapSlots, LampMapSlotsTracked);
        if (!_device.WantsLampShadowMaps || slots <= 0)
        {
            // Publishing an empty slot list leaves no light bound to a cube while maps are off or
            // have no slots.
            _device.SetLampShadowMapSlots(ReadOnlySpan<int>.Empty);
            return;
        }

        _lampMapWanted.Clear();
        _lampsInView.Clear();
        var frustum = Frustum.FromProjection(in cameraProjection);
        // Budget in faces: each wanted light takes six, so 240 slots admit at most 40 lights.
        int faceBudget = slots;
        // Two tiers: lights in view first, then the rest.
        for (int tier = 0; tier < 2; tier++)
            for (int i = 0; i < lightCount && faceBudget >= CubeFaceAxes.Length; i++)
            {
                var light = lights[i];
                bool visible = frustum.SphereVisible(light.ViewPosition.X, light.ViewPosition.Y, light.ViewPosition.Z, light.Radius);
                if (visible)
                    _lampsInView.Add(order[i]);
                // Tier 0 takes only visible lights and tier 1 only the rest, so no light is wanted
                // twice.
                if (visible != (tier == 0))
                    continue;
                _lampMapWanted.Add(order[i]);
                faceBudget -= CubeFaceAxes.Length;
            }
        // Free the slots of lights no longer wanted.
        for (int slot = 0; slot < slots; slot++)
        {
            int fixture = _lampMapFixture[slot];
            // Runs are freed by fixture index, so all six faces of a light that is no longer
            // wanted clear in the same pass.
            if (fixture >= 0 && !_lampMapWanted.Contains(fixture))
            {
                _lampMapFixture[slot] = -1;
                // Clearing the cache flags keeps a later light placed in this run from inheriting
                // stale static or live layers.
                _lampMapPending[slot] = false;  // a freed layer must not render
                _lampMapStaticValid[slot] = false;
                _lampMapLiveDue[slot] = false;
                _lampMapHadMovers[slot] = false;
            }
        }
        // Newly wanted lights get a free run of cube faces where one fits.
        foreach (int fixtureIndex in _lampMapWanted)
        {
            // A light that already holds a run keeps it and its rendered faces, and is not placed
            // again.
            if (Array.IndexOf(_lampMapFixture, fixtureIndex, 0, slots) >= 0)
                continue;
            var lamp = fixtures[fixtureIndex];
            int required = CubeFaceAxes.Length;
            int start = FreeLampMapRun(slots, required);
            // With no gap of six free slots the light is skipped this pass; it is tried again on a
            // later call once slots free up.
            if (start < 0)
                continue;
            var (position, projection) = LampMapView(lamp);
            double reach = LampReach(lamp);
            for (int face = 0; face < CubeFaceAxes.Length; face++)
            {
                // Each face looks along the negated axis, in the same order as CubeFaceAxes; the
                // bounce maps use the same mapping.
                PlaceLampMap(start + face, fixtureIndex, position, ShadowCascades.LightRotationFor(-CubeFaceAxes[face]), in projection);
                _lampMapLamp[start + face] = lamp.Position;
                _lampMapReach[start + face] = reach;
            }
        }
        int reported = Math.Min(lightCount, _lampMapSlotPerLight.Length);
        for (int i = 0; i < reported; i++)
        {
            int light = order[i];
            int slot = Array.IndexOf(_lampMapFixture, light, 0, slots);
            // A light reports its run only once every face is placed and rendered.
            bool ready = slot >= 0;
            // A run counts only when all six faces hold this light and none is still pending, so a
            // half-rendered cube is never bound.
            for (int face = 0; ready && face < CubeFaceAxes.Length; face++)
                ready = slot + face < slots && _lampMapFixture[slot + face] == light && !_lampMapPending[slot + face];
            // The value is the first slot with bit 256 set; since slots stay below 240 the bit
            // never collides with a slot number, so slot 12 is sent as 268.
            _lampMapSlotPerLight[i] = ready ? slot | LampMapCubeBit : -1;
        }
        // The spread copies the prefix into a new array before it goes to the device.
        _device.SetLampShadowMapSlots([.. _lampMapSlotPerLight.AsSpan(0, reported)]);
    }

    /// <summary>
    /// The shadow view for a lamp: a 90-degree perspective out to the lamp's range; a directional lamp
    /// moves its lens a little along its direction.
    /// </summary>
    private static (Vector3d Position, Matrix4f Projection) LampMapView(LightFixture lamp)
    {
        // Range is the lamp radius times the range setting, held between 2 and 60.
        float range = Math.Clamp(lamp.Radius * LocalLightCVars.LocalLightRange.Value, 2f, 60f);
        if (!lamp.IsDirectional)
        {
            // A lamp with a rect uses the smallest near plane; otherwise the near plane is three
            // quarters of the extent, kept between 0.05 and 0.3.
            float near = lamp.HasRect ? 0.05f : Math.Clamp(Math.Max(lamp.Extent, 0.05f) * 0.75f, 0.05f, 0.3f);
            return (lamp.Position, Matrix4f.CreatePerspective(MathF.PI / 2, 1f, near, range));
        }
        var projection = Matrix4f.CreatePerspective(MathF.PI / 2, 1f, 0.03f, range);
        var outward = lamp.Direction.Normalized();
        // The directional lens moves out a quarter of the extent, between 0.06 and 0.2; for
        // example an extent of 0.4 gives 0.1.
        double inside = Math.Clamp(lamp.Extent * 0.25, LampMapStandOff, 0.2);
        var lens = new Vector3d(lamp.Position.X + outward.X * inside, lamp.Position.Y + outward.Y * inside, lamp.Position.Z + outward.Z * inside);
        return (lens, projection);
    }

    /// <summary>
    /// Collects the cube runs whose lamp has a person within reach, so their faces keep re-rendering.
    /// </summary>
    private void CollectOccupiedLampMaps(int slots, IReadOnlyList<LightFixture> fixtures, Action<List<Vector3d>> people)
    {
        _lampMapOccupied.Clear();
        _lampMapPeople.Clear();
        people(_lampMapPeople);
        // With no people nothing is occupied, so the moving-face pass renders nothing.
        if (_lampMapPeople.Count == 0)
            return;
        // Steps in whole runs of six; this assumes runs start at multiples of six, as
        // FreeLampMapRun finds them from the bottom up.
        for (int slot = 0; slot + CubeFaceAxes.Length <= slots; slot += CubeFaceAxes.Length)
        {
            int fixtureIndex = _lampMapFixture[slot];
            // Guards against a fixture list that has shrunk since the slots were assigned.
            if (fixtureIndex < 0 || fixtureIndex >= fixtures.Count)
                continue;
            var lamp = fixtures[fixtureIndex];
            // cube range plus a person's radius
            double reach = Math.Clamp(lamp.Radius * LocalLightCVars.LocalLightRange.Value, 2f, 60f) + 1;
            foreach (var person in _lampMapPeople)
            {
                double dx = person.X - lamp.Position.X, dy = person.Y - lamp.Position.Y, dz = person.Z - lamp.Position.Z;
                if (dx * dx + dy * dy + dz * dz < reach * reach)
                {
                    _lampMapOccupied.Add(slot);
                    break;
                }
            }
        }
    }

    private int FreeLampMapRun(int slots, int length)
    {
        // First fit from slot 0, scanning every start, so runs can begin off a multiple of six
        // once freeing leaves gaps.
        for (int start = 0; start + length <= slots; start++)
        {
            bool free = true;
            for (int i = 0; free && i < length; i++)
                free = _lampMapFixture[start + i] < 0;
            if (free)
                return start;
        }
        return -1;
    }

    private void PlaceLampMap(int slot, int fixture, Vector3d position, Matrix3f rotation, in Matrix4f projection)
    {
        _lampMapFixture[slot] = fixture;
        // A newly placed face stays pending, and its light unreported, until a render succeeds.
        _lampMapPending[slot] = true;
        _lampMapStaticValid[slot] = false;
        _lampMapLiveDue[slot] = false;
        _lampMapPosition[slot] = position;
        _lampMapRotation[slot] = rotation;
        _lampMapProjection[slot] = projection;
    }

    /// <summary>
    /// Caching devices keep static and live layers (<see cref="RenderKept"/>). Otherwise renders up to
    /// <see cref="LampMapsNewPerFrame"/> not-yet-rendered slots, then faces of runs with a person in
    /// reach, then up to <see cref="LampMapsRefreshedPerFrame"/> already-rendered ones, round-robin.
    /// </summary>
    public void Render(ShadowCasterPass pass, WorldScene scene, IWorldPresenter? world, ICharacterPresenter? characters,
        IReadOnlyList<LightFixture> fixtures, Action<List<Vector3d>> people)
    {
        int slots = Math.Min(_device.LampShadowMapSlots, LampMapSlotsTracked);
        if (!_device.WantsLampShadowMaps || slots <= 0)
            return;
        if (_device.CachesLampShadowMaps)
        {
            RenderKept(slots, pass, scene, world, characters, people);
            return;
        }
        int renderedNow = 0;
        // A render the device refuses leaves the face pending, so it is tried again next frame.
        for (int slot = 0; slot < slots && renderedNow < LampMapsNewPerFrame; slot++)
            if (_lampMapFixture[slot] >= 0 && _lampMapPending[slot] && RenderSlot(slot, pass, scene, world, characters, cache: false))
            {
                _lampMapPending[slot] = false;
                renderedNow++;
            }
        CollectOccupiedLampMaps(slots, fixtures, people);
        int movingNow = 0;
        for (int i = 0; i < _lampMapOccupied.Count && movingNow < LampMapsMovingFacesPerFrame; i++)
        {
            // The cursor moves one run per frame, so when more than six faces are due, different
            // occupied runs go first on different frames.
            int slot = _lampMapOccupied[(_lampMapMovingCursor + i) % _lampMapOccupied.Count];
            for (int face = 0; face < CubeFaceAxes.Length && movingNow < LampMapsMovingFacesPerFrame; face++)
                if (!_lampMapPending[slot + face] && RenderSlot(slot + face, pass, scene, world, characters, cache: false))
                    movingNow++;
        }
        if (_lampMapOccupied.Count > 0)
            _lampMapMovingCursor = (_lampMapMovingCursor + 1) % _lampMapOccupied.Count;
        // Probes at most every slot once, so a frame with nothing eligible still ends.
        for (int done = 0, probed = 0; done < LampMapsRefreshedPerFrame && probed < slots; probed++)
        {
            int slot = _lampMapRefreshCursor;
            _lampMapRefreshCursor = (_lampMapRefreshCursor + 1) % slots;
            if (_lampMapFixture[slot] >= 0 && !_lampMapPending[slot] && RenderSlot(slot, pass, scene, world, characters, cache: false))
                done++;
        }
    }

    // Cache mode: static layers re-render when a static caster within reach changed; live layers
    // re-render for runs with movable casters or people in their faces, highest priority first.
    private void RenderKept(int slots, ShadowCasterPass pass,
        WorldScene scene, IWorldPresenter? world, ICharacterPresenter? characters,
        Action<List<Vector3d>> people)
    {
        _casterChanges.Clear();
        // Without a scene or world, or when the world reports a full change, every static layer is
        // marked stale.
        bool everything = scene is null || world is null || world.TakeStaticCasterChanges(scene, _casterChanges);
        for (int group = 0; group + CubeFaceAxes.Length <= slots; group += CubeFaceAxes.Length)
        {
            if (_lampMapFixture[group] < 0)
                continue;
            // Only runs whose reach meets a changed static caster lose their static layers.
            if (everything || AnyWithinReach(group, _casterChanges))
                for (int face = 0; face < CubeFaceAxes.Length; face++)
                    _lampMapStaticValid[group + face] = false;
        }
        // Invalid static layers render first; each one then owes a live layer.
        int sweptThisFrame = 0;
        for (int slot = 0; slot < slots && sweptThisFrame < LampMapsNewPerFrame; slot++)
            if (_lampMapFixture[slot] >= 0 && !_lampMapStaticValid[slot] && RenderSlotLayer(slot, pass, scene, world, characters, staticCasters: true))
            {
                _lampMapStaticValid[slot] = true;
                // A new static layer needs a matching live layer before the face is complete.
                _lampMapLiveDue[slot] = true;
                sweptThisFrame++;
            }
        // Live layers: movable casters from the world plus the people standing about.
        _lampMapPeople.Clear();
        people(_lampMapPeople);
        _movableCasters.Clear();
        if (scene is not null && world is not null)
            world.CollectMovableCasters(scene, _movableCasters);
        foreach (var person in _lampMapPeople)
            _movableCasters.Add(new WorldCasterBounds(person, PersonCasterRadius));
        _liveFrame++;
        _liveCandidates.Clear();
        for (int group = 0; group + CubeFaceAxes.Length <= slots; group += CubeFaceAxes.Length)
        {
            if (_lampMapFixture[group] < 0)
                continue;
            bool wanted = _lampsInView.Contains(_lampMapFixture[group]);
            bool reachHit = AnyWithinReach(group, _movableCasters);
            for (int face = 0; face < CubeFaceAxes.Length; face++)
            {
                int slot = group + face;
                // The face frustum is tested only when the sphere test hits for the whole run.
                bool dueNow = reachHit && AnyInFace(slot, _movableCasters);
                if (_lampMapStaticValid[slot])
                {
                    // A face that had movers last time re-renders once more, so a caster that has
                    // left is cleared from the live layer.
                    if (_lampMapLiveDue[slot] || dueNow || _lampMapHadMovers[slot])
                    {
                        // Age grows by one per frame without a render, so slots left waiting rise
                        // in rank over time.
                        long age = _liveFrame - _lampMapLiveFrame[slot];
                        long priority =
                            (_lampMapLiveDue[slot] ? 1L << 40 : 0)  // an owed live layer beats any age
                            + (wanted ? 1L << 20 : 0) + age;
                        _liveCandidates.Add((slot, priority));
                    }
                }
                // a slot still owing its live layer keeps the record of movers
                _lampMapHadMovers[slot] = dueNow || (_lampMapHadMovers[slot] && !_lampMapLiveDue[slot]);
            }
        }
        // Sorted from highest priority down; at most 12 faces render per frame.
        _liveCandidates.Sort((left, right) => right.Priority.CompareTo(left.Priority));
        int rendered = 0;
        foreach (var (slot, _) in _liveCandidates)
        {
            if (rendered >= LampMapsLiveFacesPerFrame)
                break;
            if (RenderSlotLayer(slot, pass, scene, world, characters, staticCasters: false))
            {
                _lampMapLiveDue[slot] = false;
                // In cache mode a face stops pending only after its live layer renders, which is
                // the point when Assign reports the run.
                _lampMapPending[slot] = false;
                _lampMapLiveFrame[slot] = _liveFrame;
                // The mover record is set again for the next frame, from the run's first slot.
                _lampMapHadMovers[slot] = AnyInFace(slot, _movableCasters) && AnyWithinReach(slot - slot % CubeFaceAxes.Length, _movableCasters);
                rendered++;
            }
        }
    }

    /// <summary>Whether any caster sphere overlaps the reach of the slot's lamp.</summary>
    private bool AnyWithinReach(int start, List<WorldCasterBounds> spheres)
    {
        var lamp = _lampMapLamp[start];
        double range = _lampMapReach[start];
        foreach (var sphere in spheres)
        {
            double dx = sphere.Centre.X - lamp.X, dy = sphere.Centre.Y - lamp.Y, dz = sphere.Centre.Z - lamp.Z;
            // Spheres overlap when the centre distance is below the reach plus the caster radius.
            double combined = range + sphere.Radius;
            if (dx * dx + dy * dy + dz * dz < combined * combined)
                return true;
        }
        return false;
    }

    /// <summary>Whether any caster sphere lies within the sides of the slot's face frustum.</summary>
    private bool AnyInFace(int slot, List<WorldCasterBounds> spheres)
    {
        var faceCamera = new Camera3D(_lampMapPosition[slot], _lampMapRotation[slot]);
        var faceFrustum = Frustum.FromProjection(in _lampMapProjection[slot]);
        foreach (var sphere in spheres)
        {
            // The sphere centre is taken into face camera space, so the bounds are centred at
            // zero.
            var modelView = faceCamera.CreateModelView(sphere.Centre);
            var bounds = new BoundingSphere(Vector3f.Zero, (float)sphere.Radius);
            if (faceFrustum.SphereWithinSides(ref modelView, in bounds))
                return true;
        }
        return false;
    }

    private static double LampReach(LightFixture lamp) =>
        Math.Clamp(lamp.Radius * LocalLightCVars.LocalLightRange.Value, 2f, 60f) + 1;

    /// <summary>
    /// Renders cube faces for the surface-cache bounce lighting, nearest lamps first and a capped
    /// number of faces per frame, and publishes the first slot of each complete lamp.
    /// </summary>
    public void RenderBounce(ShadowCasterPass pass, WorldScene scene, IWorldPresenter? world, SurfaceCacheLighting cardLighting,
        IReadOnlyList<LightFixture> fixtures, Vector3d eye)
    {
        int slots = _device.LampBounceMapSlots;
        if (slots <= 0 || cardLighting is not SurfaceCacheLighting sc)
            return;
        // The bounce maps start over when the fixture list instance or its count changes, or when
        // the device's map version changes.
        if (!ReferenceEquals(_lampBounceFixtures, fixtures) || _lampBounceFaces.Length != fixtures.Count
            || _device.LampBounceMapVersion != _lampBounceVersion)
            ResetLampBounceMaps(fixtures, eye);
        // One tone is one lamp's run of six bounce slots, in nearest-first order; lamps beyond the
        // slot count get no bounce map.
        int tones = Math.Min(fixtures.Count, slots / CubeFaceAxes.Length);
        for (int rendered = 0, tone = 0; tone < tones && rendered < LampBounceFacesPerFrame; tone++)
        {
            int fixtureIndex = _lampBounceOrder[tone];
            while (_lampBounceFaces[fixtureIndex] < CubeFaceAxes.Length && rendered < LampBounceFacesPerFrame)
            {
                int face = _lampBounceFaces[fixtureIndex];
                // Bounce faces use the same view as the shadow cubes.
                var (lens, projection) = LampMapView(fixtures[fixtureIndex]);
                if (!pass.RenderLampMap(tone * CubeFaceAxes.Length + face, lens,
                        ShadowCascades.LightRotationFor(-CubeFaceAxes[face]), in projection, scene, world,
                        characters: null, coarse: true))
                    return;   // device refused: nothing rendered, nothing counted
                // The version is recorded only after a successful render, matching the version the
                // device had for that render.
                _lampBounceVersion = _device.LampBounceMapVersion;
                _lampBounceFaces[fixtureIndex]++;
                rendered++;
                if (_lampBounceFaces[fixtureIndex] == CubeFaceAxes.Length)
                    _lampBounceEntries[fixtureIndex] = tone * CubeFaceAxes.Length;
            }
        }
        sc.SetLampMapEntries(_lampBounceEntries);
    }

    /// <summary>
    /// Binds each selected light's complete bounce cube, or -1 where the light has none.
    /// </summary>
    public void AssignCoarse(int lightCount, ReadOnlySpan<int> order)
    {
        int lights = Math.Min(lightCount, _lampCoarsePerLight.Length);
        for (int i = 0; i < lights; i++)
        {
            int fixture = order[i];
            // The unsigned compare turns negative indexes and indexes past the end into -1.
            _lampCoarsePerLight[i] = (uint)fixture < (uint)_lampBounceEntries.Length ? _lampBounceEntries[fixture] : -1;
        }
        _device.SetLampCoarseMapSlots(_lampCoarsePerLight.AsSpan(0, lights));
    }

    /// <summary>Starts the bounce maps over for the current fixtures and device map version, nearest lamps to the eye first.</summary>
    private void ResetLampBounceMaps(IReadOnlyList<LightFixture> fixtures, Vector3d eye)
    {
        int lightCount = fixtures.Count;
        _lampBounceFixtures = fixtures;
        _lampBounceFaces = new int[lightCount];
        _lampBounceEntries = new int[lightCount];
        Array.Fill(_lampBounceEntries, -1);
        _lampBounceVersion = _device.LampBounceMapVersion;
        // Lamps are ordered by squared distance to the eye as it stood at reset; the order is not
        // redone as the eye moves.
        _lampBounceOrder = [.. Enumerable.Range(0, lightCount)
            .OrderBy(i =>
            {
                var p = fixtures[i].Position;
                double dx = p.X - eye.X, dy = p.Y - eye.Y, dz = p.Z - eye.Z;
                return dx * dx + dy * dy + dz * dz;
            })];
    }

    private bool RenderSlot(int slot, ShadowCasterPass pass,
        WorldScene scene, IWorldPresenter? world, ICharacterPresenter? characters,
        bool cache)
    {
        return pass.RenderLampMap(slot, _lampMapPosition[slot],
            _lampMapRotation[slot], in _lampMapProjection[slot],
            scene, world, characters, cache);
    }

    /// <summary>Renders the static or the live layer of a slot.</summary>
    private bool RenderSlotLayer(int slot, ShadowCasterPass pass, WorldScene scene, IWorldPresenter? world, ICharacterPresenter? characters, bool staticCasters) =>
        pass.RenderLampMapLayer(slot, _lampMapPosition[slot],
            _lampMapRotation[slot], in _lampMapProjection[slot],
            scene, world, characters, staticCasters);
}
