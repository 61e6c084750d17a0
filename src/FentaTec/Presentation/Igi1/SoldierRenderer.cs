using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using static FentaTec.Rendering.FrustumCulling;
using System.Runtime.InteropServices;
using Igi1HumanAi = FentaTec.Game.Igi1.Ai.Igi1HumanAi;
using SoldierPlayerBody = FentaTec.Game.Igi1.Ai.SoldierPlayerBody;
using WeaponType = FentaTec.Game.Weapons.WeaponType;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Draws the mission's Human soldiers with their weapons, shadows and outlines, the player's
/// own body, the multiplayer partners' bodies and a preview figure, and answers shots
/// against those bodies.
/// </summary>
public sealed class SoldierRenderer : ISoldierPresenter, ISoldierBodies, IDisposable, IShootableBodies
{
    // Every mod soldier-body style reports under this category.
    internal const string LogCategory = "Soldier";
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private TexTextureCache? _textureCache;
    private readonly SoldierArmoury _armoury;
    private readonly SoldierFrameInterpolator _frames;
    private readonly SoldierHitTesting _hits;
    private readonly SoldierWeaponDrawer _drawer;
    private bool _disposed;
    // Every body a mod's style has made, in the order they were made; handed to the
    // style's Frame as one list.
    private readonly List<ISoldierBody> _styledBodies = [];
    // The mesh-index ranges an outline re-draws, refilled per soldier and handed to the
    // device as one span.
    private readonly List<MeshDrawRange> _outlineRanges = [];

    internal bool IsDisposed => _disposed;

    // Who the binocular currently marks, by colour, keyed by the marked body as `object`.
    // Cleared and refilled on every read.
    private readonly Dictionary<object, BinocularMarkerColor> _markedOthers = [];
    private readonly List<SoldierGroup> _groups = [];

    // A body for each connected player but the local one, keyed by the record's key.
    private readonly Dictionary<object, PlayerBodyRenderer> _partners = [];
    private readonly Dictionary<object, string> _partnerNames = [];
    // Partners that are dead, where they lie (in units) and the revive time they have left.
    private readonly Dictionary<object, (Vector3d Feet, float? Revive)> _fallen = [];
    // What each partner is holding, how many rounds it has fired, and whether it fired in
    // the latest record.
    private readonly Dictionary<object, (SoldierHeldWeapon? Weapon, int Round, bool Fired)> _partnerGuns = [];
    private readonly HashSet<object> _partnerBombs = [];
    // Partners holding the bomb in the hand rather than carrying it on the back.
    private readonly HashSet<object> _partnerHolding = [];
    // Which model each partner renderer was cut for; a change of look re-cuts the body.
    private readonly Dictionary<object, string> _partnerModels = [];
    // Animation sets rebuilt for another skeleton, by skeleton id.
    private readonly Dictionary<int, BoneAnimationSet> _lookAnimations = [];
    // What the player body was last loaded with, reused to cut partner bodies.
    private (LoadedMission Mission, string Model, BoneAnimationSet Animations)? _partnerLoad;
    // The standing idle a preview figure is drawn with.
    private const int PreviewIdleAnimation = 203;
    private PlayerBodyRenderer? _preview;
    private string? _previewModel; // the model last loaded: a change re-cuts the body
    private (Vector3d Feet, float Facing) _previewSpot;
    private SoldierHeldWeapon? _previewGun; // in the figure's hand; null for a bare figure
    private BombRenderer? _carriedBombs;
    // The bone a carried bomb rides on.
    private const int BombBone = 3;
    // How far above the feet a shadow probe starts, and how far down it reaches, in units.
    private const double OriginHeight = 3877.2;
    private const double ShadowProbeDepth = 40960.0;
    private GroundDecalDrawer? _shadowDrawer;
    private TexTextureCache? _shadowTextures;
    // The player body's own shadow ground.
    private ShadowGround _playerShadowGround;
    // Counts simulation ticks, so a shadow ground is probed once per tick.
    private long _shadowTick;
    private readonly List<TitleGroundDecal> _shadowDecals = [];
    private readonly HumanShadow _shadow = new(HumanShadow.Igi1MaxDistance);

    public SoldierRenderer(
        IGraphicsDevice device,
        ResourceRegistry resources,
        IFentaTecLogger? logger = null,
        MagicObjectRegistry? magic = null,
        Func<IHeldWeaponPresenter>? heldWeapons = null,
        SoldierSimulation? simulation = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        _device = device;
        _resources = resources;
        _logger = logger ?? NullLogger.Instance;
        _ownsSimulation = simulation is null;
        _sim = simulation ?? new SoldierSimulation(_logger);
        _sim.CorpsesMove += StepCorpses;
        _sim.TickClosed += FollowTick;
        _meshes = new SoldierMeshBuilder(_device, _logger, magic, heldWeapons);
        _frames = new SoldierFrameInterpolator(_groups, _sim, _logger);
        _hits = new SoldierHitTesting(_groups, _sim, _frames, _logger);
        _armoury = new SoldierArmoury(_groups, _sim, _meshes, _logger);
        _drawer = new SoldierWeaponDrawer(_groups, _device, _armoury, _frames, SharedTextures, _logger);
        _playerBody = new PlayerBodyRenderer(this, _device, _sim, _logger, null);
        _sim.SpawnedBody = AddSpawnedBody;
        _sim.BodyRemoved = RemoveBody;
        _sim.BodyFell = SeedFall;
    }

    /// <summary>
    /// Which style builds each Human's own body; null is the stock figure. Switching the style
    /// drops every styled body and forgets every earlier failure or refusal.
    /// </summary>
    public ISoldierBodyStyle? BodyStyle
    {
        get;
        set
        {
            // Setting the same style again is a no-op, so existing styled bodies and their failure
            // or decline marks survive.
            if (ReferenceEquals(value, field)) return;
            foreach (var group in _groups)
                foreach (var member in group.Soldiers)
                {
                    DropStyledBody(member);
                    member.StyleFailed = false;
                    // Decline and failure are both cleared so the new style gets a fresh chance at
                    // every Human.
                    member.StyleDeclined = false; // declined under the OLD style only
                }
            // The field is assigned after the drop loop, so bodies made by the old style are
            // disposed while the old style is still the current one.
            field = value;
        }
    }

    /// <summary>
    /// Asks the style, contained, for this soldier's body when it has none yet, and ticks it.
    /// A style that declines leaves the stock figure; a body that threw is dropped.
    /// </summary>
    private void TickStyledBody(SoldierGroup group, SoldierMember member)
    {
        var style = BodyStyle;
        // A declined Human keeps the stock figure and is never asked again under this style.
        if (style is null || member.StyleDeclined) return;
        // A body that once threw is not asked again for this Human.
        if (member.StyleFailed)
        {
            DropStyledBody(member);
            return;
        }
        if (member.Styled is null)
        {
            if (!RunStyled(_logger, member, "A mod's soldier body style's Create",
                    (Style: style, Soldier: new SoldierBodySoldier(group, member, _sim, _device)),
                    static made => made.Style.Create(made.Soldier), out var created)) return;
            if (created is null)
            {
                // A null body from Create means the style declined this Human; remember that
                // instead of asking every tick.
                member.StyleDeclined = true;
                return;
            }
            member.Styled = created;
            _styledBodies.Add(created);
        }
        // Read again rather than kept: a style call may have dropped the body meanwhile.
        var body = member.Styled;
        // A Tick that throws marks the member failed, and the body is dropped at once rather than
        // on the next tick.
        if (body is not null && !RunStyled(_logger, member, "A mod's soldier body's Tick", body, static body => body.Tick()))
            DropStyledBody(member);
    }

    /// <summary>
    /// Hands every styled body to the style's Frame, with how far between ticks this frame lies
    /// and the last eye.
    /// </summary>
    private void FrameStyledBodies(float tickFraction, bool smooth)
    {
        var style = BodyStyle;
        if (style is null || _styledBodies.Count == 0) return;
        Contained.Run(_logger, LogCategory, "A mod's soldier body style's Frame",
            (Style: style, Bodies: _styledBodies, Alpha: smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f, Eye: _drawer.LastEye),
            static frame => frame.Style.Frame(frame.Bodies, frame.Alpha, frame.Eye));
    }

    /// <summary>
    /// Takes a styled body away from its soldier and disposes it, contained.
    /// </summary>
    private void DropStyledBody(SoldierMember member)
    {
        var body = member.Styled;
        if (body is null) return;
        // The body leaves the list and the member before Dispose runs, so a Dispose that throws
        // still leaves no stale reference.
        _styledBodies.Remove(body);
        member.Styled = null;
        Contained.Run(_logger, LogCategory, "A mod's soldier body's Dispose", body, static dropped => dropped.Dispose());
    }

    /// <summary>
    /// Runs one of a mod's methods contained, and marks the soldier's style as failed when it
    /// throws.
    /// </summary>
    internal static bool RunStyled<TState>(IFentaTecLogger logger, SoldierMember member, string what, TState state, Action<TState> call)
    {
        if (Contained.Run(logger, LogCategory, what, state, call)) return true;
        // Any throw, contained and logged, marks the Human so TickStyledBody stops asking its
        // style.
        member.StyleFailed = true;
        return false;
    }

    internal static bool RunStyled<TState, TResult>(IFentaTecLogger logger, SoldierMember member, string what, TState state, Func<TState, TResult> call, out TResult result)
    {
        if (Contained.Run(logger, LogCategory, what, state, call, out result)) return true;
        member.StyleFailed = true;
        return false;
    }

    /// <summary>Adds a debug mark for every bone of each drawn figure within
    /// <paramref name="range"/> of <paramref name="eye"/>, from the bone to its parent, labelled
    /// with the ragdoll bone name where the skeleton is the ragdoll's.
    ///
    /// When <paramref name="capsules"/> is set, each figure's ragdoll capsules are added too:
    /// the live ragdoll's when it has one, otherwise the rig's capsules over the drawn pose.</summary>
    public void CollectBoneMarks(Vector3d eye, double range, bool capsules, List<BoneDebugMark> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        foreach (var group in _groups)
        foreach (var member in group.Soldiers)
        {
            if (!member.HasFrameState || Vector3d.Distance(member.DrawnWhere, eye) > range) continue;
            var pose = member.DrawnPose;
            if (pose is null) continue;
            var skeleton = member.Agent.View.Bones.Set.Skeleton;
            // A pose whose bone count differs from the skeleton's cannot be paired with Parents,
            // so the figure is skipped.
            if (pose.BoneCount != skeleton.BoneCount) continue; // unskeletoned model: nothing to mark
            var idle = HumanRagdollProfile.Matches(skeleton);
            for (var bone = 0; bone < pose.BoneCount; bone++)
            {
                var parent = skeleton.Parents[bone];
                var world = Placed(member, pose.Positions[bone]);
                // A root bone (parent -1) is marked as a zero-length mark at its own position.
                into.Add(new BoneDebugMark(world, parent == -1 ? world : Placed(member, pose.Positions[parent]), 0.0,
                    idle ? $"{bone} {HumanRagdollProfile.NameOf(bone)}" : $"{bone}"));
            }
            if (capsules) AddCapsules(group, member, pose, into);
        }
    }

    private void AddCapsules(SoldierGroup group, SoldierMember member, BonePose pose, List<BoneDebugMark> into)
    {
        // A live ragdoll: its own capsules, attachment included.
        if (member.Ragdoll is { } tiltRig)
        {
            // The attachment, when present, sits past the ragdoll's bodies, so the count is
            // BodyCount plus one.
            var total = tiltRig.BodyCount + (tiltRig.HasAttachment ? 1 : 0);
            for (var index = 0; index < total; index++)
            {
                tiltRig.CapsuleOf(index, out var end, out var other, out var radius);
                // Ragdoll capsules are in level units; dividing by 4096 gives the metres the marks
                // use, as Placed does.
                into.Add(new BoneDebugMark(end / 4096.0, other / 4096.0, radius / 4096.0, null));
            }
            return;
        }
        // Otherwise the rig's capsules, each turned by its bone's rotation in the drawn pose.
        var rig = _sim.RagdollRigFor(member.Agent.View.Bones.Set, group.Body.Model);
        if (rig is null) return;
        for (var index = 0; index < rig.BodyCount; index++)
        {
            var body = rig.BodyAt(index);
            var bone = rig.BoneOf(index);
            var rotation = pose.Rotations[bone];
            var anchor = pose.Positions[bone];
            // Each rig capsule's centre and aim are bone-local: turned by the bone's rotation and
            // added to the bone's position in the pose, in model units, before Placed moves them
            // into the level.
            var centre = anchor + RagdollSolver.Rotate(in rotation, body.Centre);
            var half = RagdollSolver.Rotate(in rotation, body.Aim) * body.HalfLength;
            into.Add(new BoneDebugMark(
                Placed(member, centre - half),
                Placed(member, centre + half),
                body.Radius / 4096.0, null));
        }
    }

    /// <summary>Where a drawn pose point lies in the level: turned by the body's drawn
    /// orientation, scaled from model units and moved to the drawn spot.</summary>
    private static Vector3d Placed(SoldierMember member, Vector3f modelUnits)
    {
        var orientation = member.DrawnOrientation;
        var turned = RagdollSolver.Rotate(in orientation, in modelUnits);
        // Model units are 4096 to the metre, so a point 4096 units out lands 1 metre from the
        // drawn spot.
        const double scale = 1.0 / 4096.0;
        return member.DrawnWhere + new Vector3d(turned.X * scale, turned.Y * scale, turned.Z * scale);
    }

    /// <summary>
    /// The centre of a corpse's ragdoll. False while the soldier has no ragdoll.
    /// </summary>
    public bool TryCorpseCentre(SoldierView view, out Vector3d centre)
    {
        centre = default;
        var body = FindMember(view)?.Ragdoll;
        if (body is null) return false;
        centre = body.Centre;
        return true;
    }

    /// <summary>
    /// Sprays blood from the nearest corpse the shot's segment (up to <paramref name="stop"/>)
    /// meets: against its ragdoll capsules when it has a ragdoll, otherwise against its
    /// collision mesh laid where it lies.
    /// </summary>
    private void BleedCorpses(Vector3d origin, Vector3d rayEnd, double stop)
    {
        var spray = _sim.BloodSpray;
        if (spray is null) return;
        var delta = rayEnd - origin;
        var rayLength = delta.Length;
        // A zero-length shot has no direction to normalise, so it sprays nothing.
        if (rayLength <= 0.0) return;
        var along = delta / rayLength;
        var segmentStop = Math.Min(stop, rayLength);
        var stopEnd = origin + along * segmentStop;
        // best starts at the stop distance, so only corpses in front of the live hit (or the stop)
        // can bleed.
        var best = segmentStop;
        var at = default(Vector3d);
        SoldierView? struck = null;
        foreach (var group in _groups)
        foreach (var member in group.Soldiers)
        {
            var view = member.Agent.View;
            if (!_sim.HealthOf(view).IsDead) continue;
            var body = member.Ragdoll;
            if (body is not null)
            {
                for (var index = 0; index < body.BodyCount; index++)
                {
                    body.CapsuleOf(index, out var end, out var other, out var radius);
                    // Testing up to best, not the full segment, means each later capsule must lie
                    // nearer than the nearest hit so far; the t >= best check keeps ties with the
                    // earlier hit.
                    if (!EntersCapsule(origin, along, best, end, other, radius, out var t) || t >= best) continue;
                    best = t;
                    at = origin + along * t;
                    struck = view;
                }
                // A corpse with a ragdoll is tested only against its capsules; the collision mesh
                // below is for corpses without one.
                continue;
            }
            // No ragdoll: the collision mesh, laid where the corpse lies.
            var model = group.Body.CollisionMesh;
            if (model is null) continue;
            // The mesh is laid at the corpse's X/Y with Z snapped to the ground, not at the view's
            // own height.
            var feet = new Vector3d(view.Position.X, view.Position.Y, _sim.SnapToGround(view.Position.X, view.Position.Y, view.Position.Z));
            var axis = view.Orientation;
            if (!HumanHitTest.TryCastMesh(origin, stopEnd, feet, new Vector3f(axis.M12, axis.M22, axis.M32),
                    model, view.Pose(), view.RootSample.Z, out var skin) || skin.Distance >= best) continue;
            best = skin.Distance;
            at = skin.Position;
            struck = view;
        }
        // One spray per shot at most: only the nearest struck corpse bleeds, sprayed along the
        // shot's direction.
        if (struck is not null) spray(struck, at, new Vector3f(
            (float)along.X, (float)along.Y, (float)along.Z));
    }

    /// <summary>
    /// Whether the segment from <paramref name="origin"/> along <paramref name="along"/> for
    /// <paramref name="limit"/> meets a capsule, and at what distance it first enters it.
    /// </summary>
    private static bool EntersCapsule(
        Vector3d origin, Vector3d along, double limit, Vector3d from, Vector3d to, double radius, out double at)
    {
        at = 0.0;
        var stopEnd = origin + along * limit;
        // Closest pair between the two segments, refined over three passes.
        var cameraPoint = Vector3d.ClosestOnSegment(origin, stopEnd, (from + to) * 0.5);
        var capsulePoint = Vector3d.ClosestOnSegment(from, to, cameraPoint);
        // Alternating closest-point projections converge on the closest pair of the two segments;
        // three passes after the seed are the refinement this test settles for, so the result is
        // an approximation near parallel segments.
        for (var pass = 0; pass < 3; pass++)
        {
            cameraPoint = Vector3d.ClosestOnSegment(origin, stopEnd, capsulePoint);
            capsulePoint = Vector3d.ClosestOnSegment(from, to, cameraPoint);
        }
        var gap = Vector3d.Distance(cameraPoint, capsulePoint);
        // A gap at or beyond the radius means the ray passes outside the capsule.
        if (gap >= radius) return false;
        // Entry distance: the closest point's distance along the ray, less the half-chord through
        // the capsule at that gap (sqrt(r² - gap²)), clamped at 0 so an origin already inside the
        // capsule enters at 0. With radius 5, gap 3 and the closest point 20 along, the entry is
        // 20 - 4 = 16.
        at = Math.Max(0.0, Vector3d.Dot(cameraPoint - origin, along) - Math.Sqrt(radius * radius - gap * gap));
        return at < limit;
    }

    /// <summary>
    /// The simulation that moves and times this renderer's figures.
    /// </summary>
    public SoldierSimulation Simulation => _sim;
    private readonly bool _ownsSimulation;
    private readonly SoldierSimulation _sim;
    private readonly PlayerBodyRenderer _playerBody;
    private readonly SoldierMeshBuilder _meshes;

    /// <summary>The detail maps attached to soldier textures as they load; null for none.</summary>
    public MaterialDetailPack? DetailMaps { get; set; }

    public Func<FixedFunctionSun?>? Sun
    {
        get => _drawer.Sun;
        set => _drawer.Sun = value;
    }

    public Func<ModelLodPolicy>? Lod
    {
        get => _drawer.Lod;
        set => _drawer.Lod = value;
    }

    public IPlacementVisibility? Visibility
    {
        get => _drawer.Visibility;
        set => _drawer.Visibility = value as Igi1SectorVisibility;
    }

    public bool PlayerBodyFollowVisible
    {
        get => _playerBody.FollowVisible;
        set => _playerBody.FollowVisible = value;
    }

    public Action<object, Vector3d, Vector3f>? BloodSpray
    {
        get => _sim.BloodSpray;
        set => _sim.BloodSpray = value;
    }

    public bool IsPlayerBodyActive => _playerBody.IsActive;

    internal float FrameAlpha => _frames.FrameAlpha;

    internal bool FrameSmooth => _frames.FrameSmooth;

    internal SoldierMeshBuilder Meshes => _meshes;

    // The camera the last visibility pass was made with.
    private Camera3D? _lastObservedCamera;

    private const float SkinCullRadiusMetres = 1f;

    /// <summary>How near the camera, in metres, a visible figure must be to count as in view.</summary>
    private const double EyeRefreshDistanceMetres = 51.0;

    /// <summary>Draws the gun-shot tracers; created on first use by
    /// <see cref="DrawGunShotTracers"/>.</summary>
    private GunShotTracerRenderer? _gunShotTracers;

    /// <summary>How far above a fallen teammate's feet its revive marker floats, in metres.</summary>
    private const double ReviveMarkLift = 0.7;

    /// <summary>
    /// Whether the partner bodies, their name tags and revive markers are hidden.
    /// </summary>
    private bool _partnersHidden;

    /// <summary>The number of soldiers currently drawn.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// Draws the outline of the drawn soldier at <paramref name="index"/>, counted over every
    /// group's soldiers in order, in <paramref name="colour"/> at <paramref name="radius"/>
    /// pixels. False when there is no such soldier or nothing of it to outline.
    /// </summary>
    public bool DrawOutline(int index, in Camera3D camera, Bgra32 colour, float radius, bool throughWalls)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (index < 0) return false;
        var at = 0;
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
            {
                // at counts every soldier across groups in order, so the index matches that order
                // whether or not a soldier has frame state.
                if (at++ != index) continue;
                if (!member.HasFrameState) return false;
                // _outlineRanges is shared and refilled per soldier; the span handed to the device
                // is read before the next refill.
                _outlineRanges.Clear();
                foreach (var subset in group.Geometry.Subsets)
                    if (subset.IndexCount > 0)
                        _outlineRanges.Add(new MeshDrawRange(subset.IndexOffset, subset.IndexCount));
                if (_outlineRanges.Count is 0) return false;
                // Skinning is flushed and pose interpolation set before the draw, so the outline
                // uses the same blended pose as the body; it is cleared afterwards so it does not
                // carry into later draws.
                SoldierSkinning.Flush(_device, member, group.Geometry, group.Body.Model);
                _device.SetPoseInterpolation(member.PoseBlend, member.PreviousPoseBlend);
                var modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);
                _device.DrawOutline(member.Mesh, CollectionsMarshal.AsSpan(_outlineRanges), in modelView,
                    colour, radius, throughWalls);
                _device.ClearPoseInterpolation();
                return true;
            }
        return false;
    }

    /// <summary>
    /// Everyone the binocular currently marks, with the marker colour.
    /// </summary>
    public IReadOnlyDictionary<object, BinocularMarkerColor> BinocularMarkedOthers
    {
        get
        {
            // The dictionary is reused: each read clears and refills it, so a reference kept from
            // an earlier read changes with the next one.
            _markedOthers.Clear();
            foreach (var (marked, colour) in _sim.BinocularJoinedDetected)
                _markedOthers[marked] = colour;
            return _markedOthers;
        }
    }

    /// <summary>
    /// Draws the binocular marking over every drawn soldier the binocular has detected, in
    /// its marker colour.
    /// </summary>
    public void DrawBinocularOutlines(in Camera3D camera, float radiusPixels)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Nobody marked is the common case: skip the pass outright.
        if (_sim.BinocularDetected.Count == 0) return;
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
            {
                if (!member.HasFrameState
                    || !_sim.BinocularDetected.TryGetValue(member.Agent.View, out var colour)) continue;
                _outlineRanges.Clear();
                foreach (var subset in group.Geometry.Subsets)
                    if (subset.IndexCount > 0)
                        _outlineRanges.Add(new MeshDrawRange(subset.IndexOffset, subset.IndexCount));
                if (_outlineRanges.Count is 0) continue;
                SoldierSkinning.Flush(_device, member, group.Geometry, group.Body.Model);
                _device.SetPoseInterpolation(member.PoseBlend, member.PreviousPoseBlend);
                var modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);
                FentaTec.Presentation.Rendering.BinocularMarking.Draw(_device, member.Mesh,
                    CollectionsMarshal.AsSpan(_outlineRanges), in modelView, colour, radiusPixels);
                _device.ClearPoseInterpolation();
            }
    }

    internal Vector3d PlayerBodyDrawnOriginForTesting => _playerBody.DrawnOriginForTesting;

    internal double PlayerBodyRootSampleZForTesting => _sim.PlayerBodyView?.RootSample.Z ?? 0.0;

    internal bool IsInViewForTesting(SoldierView view) => FindMember(view)?.Agent.InView ?? false;

    internal IReadOnlyList<SoldierGroup> GroupsForTesting => _groups;

    internal (Vector3d, Matrix3f) TickPlacementOfForTesting(SoldierMember member) => _frames.TickPlacementOf(member);

    /// <summary>
    /// Loads the mission's soldiers into the simulation and presents them; returns how many
    /// are drawn.
    /// </summary>
    public int Load(LoadedMission mission, GameTask levelRoot, IGroundHeightField? terrain = null, WorldRayCast? cast = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Release drops the drawing and, for an owned simulation, its soldiers before the
        // simulation loads the new mission.
        Release();
        return Present(mission, _sim.Load(mission, levelRoot, terrain, cast));
    }

    /// <summary>
    /// Builds the drawing for already loaded soldier groups, keeping the simulation's own
    /// state; returns how many are drawn. A soldier whose mesh cannot be built is skipped.
    /// </summary>
    public int Present(LoadedMission mission, IReadOnlyList<SoldierLoadedGroup> loaded)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(loaded);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the drawing is dropped here; the simulation's soldiers stay, which is what lets a
        // host-owned simulation be presented again.
        ReleaseDrawing();
        foreach (var loadedGroup in loaded)
        {
            var group = _meshes.BuildGroup(mission, loadedGroup);
            if (group is null) continue;
            _groups.Add(group);
            foreach (var agent in loadedGroup.Roster.Agents)
            {
                SoldierMember member;
                try
                {
                    // A soldier whose member cannot be built is skipped; Count counts only those
                    // actually drawn.
                    member = _meshes.NewMember(group, agent);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                group.AddDrawn(member);
                Count++;
            }
        }
        // Hit-test caches are warmed once every group is in place.
        _hits.WarmHitTestCaches();
        return Count;
    }

    internal void DrawSubsets(SoldierGroup group, SoldierMember member, in Matrix4f modelView) =>
        _drawer.DrawSubsets(group, member, in modelView);

    public bool TryPick(Vector3d originUnits, Vector3d direction, double reachUnits, out string name,
        out double distanceUnits, out Vector3d feetUnits, out int zone) =>
        _hits.TryPick(originUnits, direction, reachUnits, out name, out distanceUnits, out feetUnits, out zone);

    /// <summary>
    /// Arms the simulation's soldiers (when this renderer owns the simulation) and dresses the
    /// drawn ones with their weapons; returns what the armoury dressed.
    /// </summary>
    public int Arm(LoadedMission mission, WeaponTypeRegistry roster)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(roster);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A host-owned simulation is armed by its host; only the drawn weapons are dressed here.
        if (_ownsSimulation) _sim.Arm(mission, roster);
        return _armoury.Dress(mission, Count);
    }

    public void ArmVehicleGuns(LoadedMission mission, IEnumerable<string> weaponModels, Func<IEnumerable<VehicleGunVisual>> guns)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(weaponModels);
        ArgumentNullException.ThrowIfNull(guns);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _armoury.ArmVehicleGuns(mission, weaponModels, guns);
    }

    private SoldierMember? FindMember(SoldierView view)
    {
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
                if (ReferenceEquals(member.Agent.View, view))
                    return member;
        return null;
    }

    /// <summary>
    /// Seeds one soldier's ragdoll for a death, and returns it.
    /// </summary>
    internal RagdollBody? SeedRagdoll(SoldierView view, Vector3d originInUnits, Matrix3f orientation,
        int bone, Vector3d travel, WeaponCategory category,
        Vector3d carriedVelocity, MefModel model, SoldierHeldWeapon? weapon, Vector3d? struck = null) =>
        _frames.SeedRagdoll(view, originInUnits, orientation, bone, travel, category, carriedVelocity, model, weapon, struck);

    /// <summary>
    /// Decides, per soldier, whether it was drawn this view and whether it counts as in view:
    /// an active, sector-visible figure whose bounding sphere is inside the frustum, and for
    /// in view also near enough to the camera.
    /// </summary>
    public void ObserveView(in Camera3D camera, in Matrix4f projection)
    {
        _lastObservedCamera = camera;
        // Every figure is tested against one fixed sphere of radius 1.41 at its model origin,
        // carried into view space by its model-view.
        var testFrustum = Frustum.FromProjection(in projection);
        const float boundingRadius = 1.41f;
        var sphere = new BoundingSphere(Vector3f.Zero, boundingRadius);
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
            {
                var contract = member.Agent.View.Soldier;
                // DrawnLastRender needs an active task, frame state, a visible sector and the
                // sphere in the frustum; InView adds being within EyeRefreshDistanceMetres of the
                // camera.
                member.Agent.DrawnLastRender = ConditionalContainerGate.IsTaskActive(contract)
                    && member.HasFrameState && _drawer.IsSectorVisible(group, member)
                    && testFrustum.SphereVisible(camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation), in sphere);
                member.Agent.InView = member.Agent.DrawnLastRender
                    && Vector3d.Distance(member.DrawnWhere, camera.Position) <= EyeRefreshDistanceMetres;
            }
    }

    /// <summary>
    /// Lets every soldier's last ticked pose interpolate toward its next one
    /// (<paramref name="tickFraction"/> of a tick along), and resolves the player, partner and
    /// preview bodies' frame state.
    /// </summary>
    public void BeginFrame(float tickFraction, bool smooth)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frame interpolation runs first, so the styled bodies and the player, partner and preview
        // bodies all resolve against this frame's alpha.
        _frames.BeginFrame(tickFraction, smooth);
        FrameStyledBodies(tickFraction, smooth);
        _playerBody.ResolveFrameState();
        ResolvePartnerFrameStates();
        _preview?.ResolveFrameState();
    }

    /// <summary>
    /// Draws every Human body and its weapon over the current frame.
    /// </summary>
    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _drawer.Draw(in camera, in projection);
    }

    /// <summary>
    /// Loads the player body, in <paramref name="look"/>'s model when one is given, and keeps
    /// what it was loaded with for cutting partner bodies.
    /// </summary>
    public bool LoadPlayerBody(LoadedMission mission, string model, BoneAnimationSet animations,
        Vector3d position, float gamma, string? look = null)
    {
        RememberPartnerLoad(mission, model, animations);
        if (look is null) return _playerBody.Load(mission, model, animations, position, gamma);
        // A look this level lacks is borrowed from its home level or falls back to the given
        // model, as in ResolveLook.
        var resolved = ResolveLook(mission, look, model);
        return _playerBody.Load(resolved.Mission, resolved.Model,
            AnimationsFor(resolved.Model, resolved.Mission, animations), position, gamma);
    }

    public void RevivePlayerBody() => _playerBody.Revive();

    /// <summary>Puts the player body down with <paramref name="deathAnimation"/>;
    /// <paramref name="bone"/> is the struck bone, or -1.</summary>
    public void KillPlayerBody(int deathAnimation, Vector3d feet, float gamma, int bone = -1, Vector3d travel = default, WeaponCategory category = default, Vector3d velocity = default) =>
        _playerBody.Kill(deathAnimation, feet, gamma, bone, travel, category, velocity);

    /// <summary>Ticks the player body's own clock.</summary>
    public void TickPlayerBody() => _playerBody.Tick();

    /// <summary>Stands the player body at <paramref name="feetUnits"/>, facing
    /// <paramref name="facing"/>.</summary>
    public void StandPlayerBodyAt(Vector3d feetUnits, float facing) => _playerBody.StandAt(feetUnits, facing);

    public void FollowPlayerBody(Vector3d feetUnits, float facing, int animation, bool loops, in PlayerBodyPose pose) =>
        _playerBody.Follow(feetUnits, facing, animation, loops, in pose);

    /// <summary>The player body's hand attachment, or null with no body.</summary>
    public BoneAttachment? PlayerBodyHandAttachment() => _playerBody.HandAttachment();

    /// <summary>
    /// Starts the player body's climbing animation.
    /// </summary>
    public void StartPlayerLadderAnimation(int animation, bool loops, bool backwards = false, bool paused = false) =>
        _playerBody.StartLadderAnimation(animation, loops, backwards, paused);

    /// <summary>
    /// Starts an interaction or exit body animation without clearing any active ladder state.
    /// </summary>
    public void StartPlayerInteractionAnimation(int animation, bool loops) =>
        _playerBody.StartInteractionAnimation(animation, loops);

    public void AdvancePlayerLadderAnimation(float facing, out Vector3d rootDelta, out float? rungEventTime, out bool ended) =>
        _playerBody.AdvanceLadderAnimation(facing, out rootDelta, out rungEventTime, out ended);

    /// <summary>
    /// Places the climbing player body at <paramref name="taskPosition"/> with
    /// <paramref name="facing"/>.
    /// </summary>
    public void PlacePlayerBodyClimbing(Vector3d taskPosition, float facing) =>
        _playerBody.PlaceClimbing(taskPosition, facing);

    /// <summary>Draws the player body and the partners' bodies.</summary>
    public void DrawPlayerBody(in Camera3D camera, in Matrix4f projection)
    {
        _playerBody.Draw(in camera, in projection);
        DrawPartners(in camera, in projection);
    }

    /// <summary>
    /// Draws the muzzle flash of every soldier and partner that fired.
    /// </summary>
    public void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _drawer.DrawMuzzleFlashes(in camera, in projection);
        DrawPartnerMuzzleFlashes(in camera, in projection);
    }

    public bool TryShoot(Vector3d origin, Vector3d rayEnd, float damageFactor, WeaponCategory category, out HumanHit hit) =>
        TryShoot(origin, rayEnd, damageFactor, category, double.PositiveInfinity, false, out hit);

    /// <summary>
    /// Shoots the segment through this renderer's bodies, then lets any corpse in front of the
    /// hit (or of <paramref name="stopDistance"/>) bleed.
    /// </summary>
    public bool TryShoot(Vector3d origin, Vector3d rayEnd, float damageFactor, WeaponCategory category,
        double stopDistance, bool alreadyHeard, out HumanHit hit)
    {
        // Only this renderer's bodies are shot; the hit record is built from the struck task at
        // the moment of the hit.
        var shot = LevelBodies.Shoot([this], origin, rayEnd, _sim.PlayerTask, stopDistance, alreadyHeard,
            struck => new Igi1WeaponHit(struck, origin, rayEnd, damageFactor, category, null, true, null, null).ToShared(),
            out hit);
        // Corpses bleed only up to the live hit when there is one, otherwise up to the stop
        // distance; a corpse behind a living target stays untouched.
        BleedCorpses(origin, rayEnd, shot ? hit.Distance : stopDistance);
        return shot;
    }

    /// <summary>The player's shooting surface.</summary>
    public HumanShot Shooter() => TryShoot;

    /// <summary>
    /// The bodies a round in flight can meet.
    /// </summary>
    public IEnumerable<IShootableBody> Bodies() => _hits.Bodies();

    /// <summary>Refreshes the soldiers' eyes along a round the player fired.</summary>
    public void RoundCast(Vector3d origin, Vector3d target, GameTask? shooter)
    {
        _sim.RefreshEyesAlongPlayerRound(origin, target);
    }

    /// <summary>
    /// Tells the simulation a round passed from <paramref name="origin"/> to
    /// <paramref name="target"/>, naming the struck soldier when it is a Human.
    /// </summary>
    public void RoundPassed(Vector3d origin, Vector3d target, GameTask? struck) =>
        _sim.NotifyGunshotMiss(origin, target, struck is HumanTask room ? _sim.ViewOf(room) : null, origin);

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a repeated Dispose returns early, and FollowTick and
        // StepCorpses do nothing from here on.
        _disposed = true;
        _sim.CorpsesMove -= StepCorpses;
        _sim.TickClosed -= FollowTick;
        // Only our own sim: a host-owned one is the host's to retire.
        if (_ownsSimulation) _sim.Retire();
        Release();
        _gunShotTracers?.Dispose();
        _gunShotTracers = null;
        _textureCache?.Clear();
        ReleaseShadows();
    }

    private void Release()
    {
        ReleaseDrawing();
        // A host-owned simulation outlives any one renderer.
        if (_ownsSimulation) _sim.Clear();
    }

    /// <summary>
    /// Frees the uploaded meshes and forgets the drawn soldiers, weapons, player and partner
    /// bodies, while keeping the simulation's soldiers.
    /// </summary>
    private void ReleaseDrawing()
    {
        foreach (var group in _groups)
        {
            // Group meshes and member meshes are separate device meshes, each freed only while
            // valid.
            if (group.Mesh.IsValid) _device.DestroyMesh(group.Mesh);
            foreach (var member in group.Soldiers)
            {
                if (member.Mesh.IsValid) _device.DestroyMesh(member.Mesh);
                SoldierLevelOfDetail.Drop(_device, member);
                // Styled bodies are disposed along with the drawn soldier, since the member is
                // about to be forgotten.
                DropStyledBody(member);
            }
        }
        _meshes.ReleaseWeapons();
        _armoury.Release();
        _groups.Clear();
        _playerBody.Release();
        ReleasePartners();
        Count = 0;
    }

    /// <summary>Where <paramref name="shooter"/>'s muzzle is, in units, or null: a mounted gun's
    /// muzzle first, then the muzzle of the weapon drawn in the soldier's hand.</summary>
    public Vector3d? MuzzleOf(object shooter)
    {
        // A mounted gun's muzzle comes before the drawn hand weapon.
        if (shooter is SoldierView self && _sim.Brains.TryGetValue(self, out var declared)
            && declared.MountedGun is { } gun)
            return gun.MuzzlePosition;
        if (shooter is SoldierView view && FindMember(view) is { } member
            && member.HasWeaponFrameState)
        {
            var origin = member.DrawnWeaponOrigin;
            // The offset is weapon-local; turned into place it adds to the drawn origin.
            var turned = member.Weapon?.Presentation?.MuzzleMetres is { } offset
                ? member.DrawnWeaponRotation.Transposed().Transform(offset)
                : default;
            // Drawn weapon positions are in metres; times 4096 gives the units the tracers use.
            return new Vector3d(origin.X + turned.X, origin.Y + turned.Y, origin.Z + turned.Z) * 4096.0;
        }
        return null;
    }

    /// <summary>Every live gun-shot tracer.</summary>
    public IEnumerable<GunShotTracer> GunShotTracers => _sim.GunShotTracers;

    /// <summary>Draws the gun-shot tracers, as retail lines or as beads.</summary>
    public void DrawGunShotTracers(in Camera3D camera, in Matrix4f projection, int renderHeight, bool retailLine)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The tracer renderer is made on first draw and freed in Dispose.
        _gunShotTracers ??= new GunShotTracerRenderer(_device);
        _gunShotTracers.Draw(GunShotTracers, camera, projection, renderHeight,
            retailLine ? TracerStyle.Retail : TracerStyle.Remastered, MuzzleOf);
    }

    /// <summary>Ticks an owned simulation on its own against the given enemy, then ends the
    /// tick.</summary>
    /// <param name="enemy">The enemy's position for the soldiers' sight tests.</param>
    public void Tick(Vector3d enemy = default, bool enemyAlive = true, Vector3d? enemyFeet = default, bool enemyCrouching = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _sim.TickStandalone(new SoldierEnemy(enemy, enemyAlive, enemyFeet, enemyCrouching, null));
        EndTick();
    }

    public void EndTick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _sim.EndTick();
    }

    /// <summary>
    /// After each simulation tick: takes every soldier's pose to draw, ticks its styled body,
    /// hands a changed pose to skinning and follows the level of detail.
    /// </summary>
    private void FollowTick()
    {
        if (_disposed) return;
        // The shadow tick advances once per simulation tick, which makes every stored shadow
        // ground stale.
        _shadowTick++;
        foreach (var group in _groups)
        {
            // A group without a model has no pose to take or skin.
            if (group.Body.Model is null) continue;
            foreach (var member in group.Soldiers)
            {
                var pose = SoldierFrameInterpolator.PoseToDraw(member);
                member.DrawnPose = pose;
                TickStyledBody(group, member);
                // When the upload is not wanted or skinning declines the pose, the skinned poses
                // are left as they were and the level of detail is followed unposed.
                if (!member.PoseUploads.ShouldUpload(pose) || !SoldierSkinning.Defer(member, group.Body.Model, pose))
                {
                    FollowLevel(group, member, false);
                    continue;
                }
                // The previous skinned pose is kept for interpolation between the last two
                // uploads.
                member.PreviousSkinnedPose = member.SkinnedPose;
                member.SkinnedPose = pose;
                FollowLevel(group, member, true);
            }
        }
        // Tick states are captured after every pose, so the next frame interpolates from this
        // tick's result.
        _frames.CaptureTickStates();
    }

    private void StepCorpses()
    {
        if (!_disposed) _frames.StepRagdolls();
    }

    private void FollowLevel(SoldierGroup group, SoldierMember member, bool posed)
    {
        var policy = _drawer.Lod?.Invoke();
        // Level 0 unless the policy has bone settings and an eye has been seen.
        var level = policy is { HasBoneSettings: true } && _drawer.LastEye is { } eye
            ? SoldierLevelOfDetail.Select(policy, group, member, in eye, _drawer.LastFieldOfView)
            : 0;
        SoldierLevelOfDetail.Follow(_device, group, member, level, posed);
    }

    private void AttachDetail(string name, TextureHandle handle, TextureImage image) =>
        DetailMaps?.Attach(MaterialDetailPack.KeyFor(name, _resources.OverrideStamp(LoadedPack.TextureResourceName(name))),
            handle, image.GetLevel(0), image.Width, image.Height);

    /// <summary>The soldiers' texture cache, created on first use.</summary>
    internal TexTextureCache Textures =>
        _textureCache ??= new TexTextureCache(_device, _resources, _logger, LogCategory, TextureAddressMode.Clamp, null)
        {
            Loaded = AttachDetail,
        };

    /// <summary>Whether the partner bodies are hidden -- see <see cref="_partnersHidden"/>.</summary>
    public void HidePartnerBodies(bool hidden) => _partnersHidden = hidden;

    /// <summary>
    /// A name tag over the head of every living, named partner.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<FentaTec.Game.Ai.WorldNameTag> NameTags()
    {
        var tags = new System.Collections.Generic.List<FentaTec.Game.Ai.WorldNameTag>();
        if (_partnersHidden) return tags;
        foreach (var (key, renderer) in _partners)
        {
            if (_fallen.ContainsKey(key) || !_partnerNames.TryGetValue(key, out var name)) continue;
            if (renderer.HeadAnchorMetres() is { } head)
                tags.Add(new FentaTec.Game.Ai.WorldNameTag(head, name));
        }
        return tags;
    }

    /// <summary>
    /// A revive marker over each fallen partner that still has revive time left, lifted above
    /// its feet.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<FentaTec.Game.Ai.ReviveMarker> ReviveMarkers()
    {
        var marks = new System.Collections.Generic.List<FentaTec.Game.Ai.ReviveMarker>();
        if (_partnersHidden) return marks;
        foreach (var (key, fall) in _fallen)
        {
            if (fall.Revive is not { } seconds) continue;
            var engine = fall.Feet;
            var ringFeet = new Vector3d(engine.X / 4096.0, engine.Y / 4096.0, engine.Z / 4096.0 + ReviveMarkLift);
            marks.Add(new FentaTec.Game.Ai.ReviveMarker(ringFeet,
                _partnerNames.GetValueOrDefault(key) ?? "Teammate", seconds));
        }
        return marks;
    }

    /// <summary>
    /// Cuts, poses and drops the partner bodies this frame's records name: a new or re-looked
    /// record gets a body cut, a dead one lies where it fell, a living one follows its record,
    /// and a key no record names any more is released.
    /// </summary>
    public void FollowPartnerBodies(System.Collections.Generic.IReadOnlyList<FentaTec.Game.Igi1.Ai.PartnerBody> partners)
    {
        ArgumentNullException.ThrowIfNull(partners);
        // Nothing to cut partners with until the player body has been loaded.
        if (_partnerLoad is not { } load) return;
        var (mission, model, animations) = load;
        var present = new System.Collections.Generic.HashSet<object>();
        foreach (var record in partners)
        {
            present.Add(record.Key);
            // The body a record wears is its own look; a look no level has is the level's own.
            var look = ResolveLook(mission, record.Model, model);
            var lookMission = look.Mission;
            var lookModel = look.Model;
            var bodyAnimations = AnimationsFor(lookModel, lookMission, animations);
            // A partner whose look changed is released and forgotten, fallen state included, so
            // the code below cuts it again in the new look.
            if (_partners.TryGetValue(record.Key, out var cut) && _partnerModels.GetValueOrDefault(record.Key) != lookModel)
            {
                cut.Release();
                _sim.UsePartnerBody(record.Key, null);
                _partners.Remove(record.Key);
                _fallen.Remove(record.Key);
                cut = null;
            }
            if (cut is null)
            {
                var body = new SoldierPlayerBody();
                cut = new PlayerBodyRenderer(this, _device, _sim, _logger, body);
                // A body that fails to load is not recorded; the record is tried again on the next
                // call.
                if (!cut.Load(lookMission, lookModel, bodyAnimations, record.Feet, record.Facing)) continue;
                _sim.UsePartnerBody(record.Key, body);
                _partners[record.Key] = cut;
                _partnerModels[record.Key] = lookModel;
            }
            // A record without a name clears the partner's earlier name.
            if (record.Name is { Length: > 0 } named) _partnerNames[record.Key] = named;
            else _partnerNames.Remove(record.Key);
            if (record.Dead)
            {
                // Killed once, then left lying where it fell; the revive time is kept for the marker.
                if (!_fallen.ContainsKey(record.Key))
                    cut.Kill(HumanPlayerDeath.Choose(0, HumanHitZoneTable.Player, 0), record.Feet, record.Facing,
                        -1, default, default, default);
                _fallen[record.Key] = (record.Feet, record.Revive);
                cut.Tick();
                continue;
            }
            // A partner that was fallen and is now alive gets Revive before it follows its record.
            if (_fallen.Remove(record.Key)) cut.Revive();
            if (record.ClipTime is { } held) cut.PoseClip(record.Animation, held, record.Feet, record.Facing);
            else
            {
                cut.StopClimbing();
                cut.Follow(record.Feet, record.Facing, record.Animation, record.Loops, record.Pose);
                cut.Tick();
            }
            if (record.Name is { Length: > 0 } labelled) _partnerNames[record.Key] = labelled;
            if (record.CarriesBomb) _partnerBombs.Add(record.Key);
            else _partnerBombs.Remove(record.Key);
            // Weapon id 200 marks the bomb held in the hand; any other weapon means a carried bomb
            // rides on the back.
            if (record.Weapon?.WeaponId == Igi1BombWeapon.Id) _partnerHolding.Add(record.Key);
            else _partnerHolding.Remove(record.Key);
            var firedSoFar = _partnerGuns.TryGetValue(record.Key, out var prior) ? prior.Round : 0;
            var weapon = record.Weapon?.GunModel is { Length: > 0 } gun
                ? _armoury.HeldWeaponFor(mission, gun) : null;
            // The round count rises only on records that fired, so it stays steady across records
            // that did not.
            _partnerGuns[record.Key] = (weapon, record.Fired ? firedSoFar + 1 : firedSoFar, record.Fired);
        }
        // Keys are copied to an array first, because the loop removes from _partners.
        foreach (var gone in _partners.Keys.Where(key => !present.Contains(key)).ToArray())
        {
            _partners[gone].Release();
            _sim.UsePartnerBody(gone, null);
            _partners.Remove(gone);
            _partnerGuns.Remove(gone);
            _partnerBombs.Remove(gone);
            _partnerHolding.Remove(gone);
            _partnerNames.Remove(gone);
            _fallen.Remove(gone);
            _partnerModels.Remove(gone);
        }
    }

    /// <summary>The player body's head anchor in metres, or null. Test access.</summary>
    internal Vector3d? PlayerBodyHeadForTesting => _playerBody.HeadAnchorMetres();
    /// <summary>A partner's head anchor in metres, or null when that key has no body. Test
    /// access.</summary>
    internal Vector3d? PartnerHeadForTesting(object key) =>
        _partners.TryGetValue(key, out var partner) ? partner.HeadAnchorMetres() : null;

    /// <summary>
    /// Looks up another level's loaded mission by its level number, for looks that level
    /// models.
    /// </summary>
    public Func<int, LoadedMission?>? BorrowLevel
    {
        get;
        set;
    }

    /// <summary>
    /// Resolves a look: a look this level models is this level's; one it does not is taken
    /// from the look's home level when that is loaded and has it; otherwise the fallback model
    /// of this level.
    /// </summary>
    private (LoadedMission Mission, string Model) ResolveLook(LoadedMission mission, string? wanted, string fallback)
    {
        // A null or empty look takes the fallback; a look this level models is kept as is.
        if (wanted is null or { Length: 0 } || mission.TryGetModel(wanted, out _))
            return (mission, string.IsNullOrEmpty(wanted) ? fallback : wanted);
        // A look missing here is borrowed only when it is a known skin whose home level is loaded
        // and has the model.
        if (PlayerSkins.All.FirstOrDefault(skin => skin.Model == wanted) is { } known
            && BorrowLevel?.Invoke(known.HomeLevel) is { } other
            && other.TryGetModel(wanted, out _)) return (other, wanted);
        return (mission, fallback);
    }

    /// <summary>
    /// The animation set a body of <paramref name="model"/> is drawn with: the player's own set
    /// unless the look has another skeleton with the same bone structure, in which case the
    /// player's animations over that skeleton.
    /// </summary>
    private BoneAnimationSet AnimationsFor(string model, LoadedMission mission, BoneAnimationSet player)
    {
        var skin = PlayerSkins.All.FirstOrDefault(candidate => candidate.Model == model);
        // A look with an unknown skin, or one on the player's own skeleton, uses the player's set
        // unchanged.
        if (skin is null || skin.Skeleton == player.Skeleton.Id) return player;
        if (_lookAnimations.TryGetValue(skin.Skeleton, out var cached)) return cached;
        var set = mission.PacksInLoadOrder.SelectMany(pack => pack.AnimationSets)
            .FirstOrDefault(candidate => candidate.Skeleton.Id == skin.Skeleton);
        // The player's animations are moved onto the other skeleton only when its bone count and
        // parent chain match exactly; otherwise the player's own set is used.
        if (set is null || set.Skeleton.BoneCount != player.Skeleton.BoneCount
            || !set.Skeleton.Parents.SequenceEqual(player.Skeleton.Parents))
            return player;
        // Built once per skeleton id and cached for later partners and previews.
        cached = BoneAnimationSet.Create(set.Skeleton, player.Animations.ToArray());
        _lookAnimations[skin.Skeleton] = cached;
        return cached;
    }

    /// <summary>
    /// Keeps what the player body was loaded with, for cutting partner bodies.
    /// </summary>
    private void RememberPartnerLoad(LoadedMission mission, string model, BoneAnimationSet animations) =>
        _partnerLoad = (mission, model, animations);

    private void ResolvePartnerFrameStates()
    {
        foreach (var renderer in _partners.Values) renderer.ResolveFrameState();
    }

    /// <summary>
    /// Draws every partner body, the weapon in its hand, and its bomb: in the hand when it
    /// holds it, on the back when it carries it.
    /// </summary>
    private void DrawPartners(in Camera3D camera, in Matrix4f projection)
    {
        if (_partnersHidden) return;
        foreach (var (key, renderer) in _partners)
        {
            renderer.Draw(camera, projection);
            if (_partnerGuns.TryGetValue(key, out var held) && held.Weapon is { } weapon
                && renderer.HandAttachment() is { } hand)
                _drawer.DrawHeld(weapon, hand, camera, projection, held.Round);
            // A fallen partner draws no bomb.
            if (!_partnerBombs.Contains(key) || _fallen.ContainsKey(key)) continue;
            _carriedBombs ??= new BombRenderer(_device, _logger);
            // The sun is read again each time, so a changed sun reaches the bomb.
            _carriedBombs.Sun = Sun?.Invoke();
            if (_partnerHolding.Contains(key))
            {
                // In the hand, where the bomb-holding animation puts it.
                if (renderer.TryGetPosedFrame(out var pose, out var frameWhere, out var frameOrientation))
                    foreach (var piece in Igi1BombAnimations.InHand(pose, Igi1BombAnimations.Hold, 0.0f))
                        _carriedBombs.DrawModel(piece.Model, PlayerBodyRenderer.InFrame(frameWhere, frameOrientation, piece.Position, piece.Orientation),
                            camera, projection);
            }
            else if (renderer.BoneAttachmentOf(BombBone) is { } back)
                _carriedBombs.DrawCarried(back, camera, projection);
        }
    }

    /// <summary>
    /// Draws the muzzle flash of every partner whose latest record fired.
    /// </summary>
    private void DrawPartnerMuzzleFlashes(in Camera3D camera, in Matrix4f projection)
    {
        if (_partnersHidden) return;
        foreach (var (key, renderer) in _partners)
        {
            if (!_partnerGuns.TryGetValue(key, out var held) || !held.Fired) continue;
            if (held.Weapon?.Presentation is not { } presentation
                || renderer.HandAttachment() is not { } hand) continue;
            presentation.Draw(hand, camera, projection, true, held.Round, WeaponDrawParts.FlameOnly, null, null);
        }
    }

    /// <summary>Forgets every partner body.</summary>
    private void ReleasePartners()
    {
        foreach (var (key, renderer) in _partners)
        {
            renderer.Release();
            _sim.UsePartnerBody(key, null);
        }
        _partners.Clear();
        _partnerGuns.Clear();
        _partnerBombs.Clear();
        _partnerHolding.Clear();
        _fallen.Clear();
        _partnerModels.Clear();
        _carriedBombs?.Dispose();
        _carriedBombs = null;
        _partnerNames.Clear();
        _partnerLoad = null;
    }

    /// <summary>
    /// Shows a figure standing at <paramref name="feet"/>, in <paramref name="model"/>'s look
    /// (resolved like a partner's look), with <paramref name="gun"/>'s held model in its hand.
    /// A null model, or a mission without the base skeleton's animations, removes the figure.
    /// A second call re-seats the figure and re-cuts it only when the look changed.
    /// </summary>
    public void ShowPreviewBody(LoadedMission mission, string? model,
        Vector3d feet, float facing, WeaponType? gun = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // Skeleton 0's animation set is the base one the preview needs; a null model skips the
        // lookup and removes the figure.
        var animations = model is null ? null : mission.PacksInLoadOrder.SelectMany(pack => pack.AnimationSets)
            .FirstOrDefault(set => set.Skeleton.Id == 0);
        if (animations is null)
        {
            ReleasePreview();
            return;
        }
        _previewSpot = (feet, facing);
        var look = ResolveLook(mission, model, PlayerSkins.Default.Model);
        var lookMission = look.Mission;
        var lookModel = look.Model;
        // The body is re-cut only for a new look; otherwise it is only re-seated and re-armed.
        if (_preview is null || _previewModel != lookModel)
        {
            ReleasePreview();
            var figure = new PlayerBodyRenderer(this, _device, _sim, _logger, new SoldierPlayerBody());
            // A failed load leaves no preview, since the old one was released above.
            if (!figure.Load(lookMission, lookModel, AnimationsFor(lookModel, lookMission, animations), feet, facing)) return;
            figure.PlacedEveryFrame = true;
            _preview = figure;
            _previewModel = lookModel;
        }
        _previewGun = gun?.GunModel is { Length: > 0 } gunModel ? _armoury.HeldWeaponFor(mission, gunModel) : null;
        StandPreview();
    }

    /// <summary>Advances the simulation's tick count by one and stands the preview figure
    /// again.</summary>
    public void TickPreviewBody()
    {
        // The shared simulation's tick count advances here, which the preview figure's clock
        // reads.
        _sim.TickCount++;
        StandPreview();
    }

    /// <summary>Draws the preview figure and the weapon in its hand.</summary>
    public void DrawPreviewBody(in Camera3D camera, in Matrix4f projection)
    {
        var figure = _preview;
        if (figure is null) return;
        figure.Draw(in camera, in projection);
        if (_previewGun is { } weapon && figure.HandAttachment() is { } hand)
            _drawer.DrawHeld(weapon, hand, in camera, in projection, 0);
    }

    /// <summary>Stands the preview figure on its spot in the standing idle.</summary>
    private void StandPreview()
    {
        // A fixed stood pose plays the looping standing idle on the stored spot.
        var stood = new PlayerBodyPose(-1, true, 0f, 0, 0f);
        _preview?.Follow(_previewSpot.Feet, _previewSpot.Facing, PreviewIdleAnimation, true, in stood);
    }

    private void ReleasePreview()
    {
        _preview?.Release();
        _preview = null;
        _previewModel = null;
        _previewGun = null;
    }

    /// <summary>
    /// Draws a ground shadow under every active, sector-visible soldier and under the player
    /// body.
    /// </summary>
    public void DrawGroundShadows(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _shadowDecals.Clear();
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
            {
                // The same activity, frame-state and sector gates as drawing, so a hidden soldier
                // casts no shadow.
                if (!ConditionalContainerGate.IsTaskActive(member.Agent.View.Soldier) || !member.HasFrameState || !_drawer.IsSectorVisible(group, member)) continue;
                AddShadow(WorldScene.ToUnits(member.DrawnWhere), ref member.ShadowGround);
            }
        // The player body casts a shadow whenever it has feet, with its own shadow ground.
        if (_playerBody.FeetUnits is { } mine) AddShadow(mine, ref _playerShadowGround);
        if (_shadowDecals.Count == 0) return;
        _shadowDrawer ??= new GroundDecalDrawer(_device);
        _shadowTextures ??= new TexTextureCache(_device, _resources, _logger, LogCategory,
            TextureAddressMode.Repeat, name => [$"LOCAL:common/textures/{name}"]);
        _shadowDrawer.Draw(_shadowDecals, _shadowTextures.Get,
            camera, projection);
    }

    /// <summary>
    /// Adds a body's ground shadow to the draw list. The ground under it is probed at most once
    /// per simulation tick; a body with no ground under it casts nothing.
    /// </summary>
    private void AddShadow(Vector3d feetUnits, ref ShadowGround ground)
    {
        // The probe starts OriginHeight units above the feet, so ground slightly above the feet (a
        // step, a slope) is still found below the origin.
        var origin = new Vector3d(feetUnits.X, feetUnits.Y, feetUnits.Z + OriginHeight);
        // Re-probe when never probed or when the stored tick is not the current one, so several
        // frames within one tick share a single probe. FollowTick bumps the tick, which is what
        // makes the stored ground go stale.
        if (!ground.Probed || ground.Tick != _shadowTick)
            ground = ProbeShadowGround(origin) with { Probed = true, Tick = _shadowTick };
        // double.MinValue is the no-ground mark from ProbeShadowGround: nothing under this body,
        // so it casts no shadow.
        if (ground.Height == double.MinValue) return;
        // Placed on the ground under the origin along its normal; fainter the higher the origin.
        _shadow.Place(new Vector3d(origin.X, origin.Y, ground.Height),
            ground.Normal, (float)(origin.Z - ground.Height));
        // Strength is scaled to 90% of full and clamped into a byte; for example a strength of 1
        // gives 0.9 * 255 = 229.5, cast to 229, and a strength of 0.5 gives 114.
        var shade = (byte)Math.Clamp((int)(0.9f * _shadow.Strength * 255.0f), 0, 255);
        _shadowDecals.Add(new TitleGroundDecal(HumanShadow.ShadowTexture, _shadow.Position, _shadow.Normal,
            HumanShadow.Radius, HumanShadow.Hover, Bgra32.FromRgba(shade, shade, shade, 255)));
    }

    /// <summary>
    /// The ground a shadow lands on, probed straight down from the origin: the higher of the world
    /// cast's hit and the terrain's ground wins, and with neither the height stays double.MinValue,
    /// which AddShadow reads as no ground. The normal defaults to straight up until a hit supplies
    /// one.
    /// </summary>
    private ShadowGround ProbeShadowGround(Vector3d origin)
    {
        // The higher of the world ray cast's hit below the origin and the terrain's ground.
        var height = double.MinValue;
        var normal = new Vector3f(0f, 0f, 1f);
        if (_sim.Cast is { } passCast
            && passCast(origin, new Vector3d(origin.X, origin.Y, origin.Z - ShadowProbeDepth), out var hit))
        {
            height = hit.Position.Z;
            normal = hit.Normal;
        }
        if (_sim.Terrain is { } terrain
            && terrain.TryGetGround(origin.X, origin.Y, origin.Z, out var ground)
            && ground.Height > height)
        {
            height = ground.Height;
            normal = new Vector3f((float)ground.NormalX, (float)ground.NormalY, (float)ground.NormalZ);
        }
        return new ShadowGround { Height = height, Normal = normal };
    }

    /// <summary>
    /// Drops the shadow drawer and its textures.
    /// </summary>
    private void ReleaseShadows()
    {
        _shadowDrawer?.Dispose();
        _shadowDrawer = null;
        _shadowTextures?.Clear();
        _shadowTextures = null;
    }

    #region Interface surfaces

    void ISoldierPresenter.FollowPlayerBody(Vector3d feetUnits, float facing, int animation, bool loops, in PlayerBodyPose pose) =>
        FollowPlayerBody(feetUnits, facing, animation, loops, in pose);

    void ISoldierBodies.DrawBinocularOutlines(in Camera3D camera, float radiusPixels) =>
        DrawBinocularOutlines(in camera, radiusPixels);

    void ISoldierBodies.DrawGroundShadows(in Camera3D camera, in Matrix4f projection) =>
        DrawGroundShadows(in camera, in projection);

    void ISoldierBodies.ObserveView(in Camera3D camera, in Matrix4f projection) =>
        ObserveView(in camera, in projection);

    void ISoldierBodies.Draw(in Camera3D camera, in Matrix4f projection) =>
        Draw(in camera, in projection);

    void ISoldierBodies.DrawPlayerBody(in Camera3D camera, in Matrix4f projection) =>
        DrawPlayerBody(in camera, in projection);

    void ISoldierBodies.DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection) =>
        DrawMuzzleFlashes(in camera, in projection);

    void ISoldierBodies.DrawGunShotTracers(in Camera3D camera, in Matrix4f projection, int renderHeight, bool retailLine) =>
        DrawGunShotTracers(in camera, in projection, renderHeight, retailLine);

    bool ISoldierBodies.DrawOutline(int index, in Camera3D camera, Bgra32 colour, float radius, bool throughWalls) =>
        DrawOutline(index, in camera, colour, radius, throughWalls);

    void ISoldierBodies.DrawPreviewBody(in Camera3D camera, in Matrix4f projection) =>
        DrawPreviewBody(in camera, in projection);

    #endregion

    private TexTextureCache SharedTextures() => Textures;

    /// <summary>
    /// Adds a body the simulation spawned to its roster's group, armed with its carried weapon.
    /// False, with a warning, when its mesh cannot be built.
    /// </summary>
    private bool AddSpawnedBody(string asker, SoldierModelGroup roster, SoldierAgent fresh, SoldierAgent dead)
    {
        // The roster's group is expected to exist; First throws when the simulation spawns into a
        // roster that was never presented.
        var group = _groups.First(candidate => ReferenceEquals(candidate.Roster, roster));
        SoldierMember member;
        try
        {
            member = _meshes.NewMember(group, fresh);
        }
        catch (Exception error) when (error is ArgumentException or GraphicsDeviceException or InvalidOperationException)
        {
            // A failed upload is logged and refused, and the simulation is told false.
            _logger.Warning(LogCategory, $"{asker} could not upload its cloned Human: {error.Message}");
            return false;
        }
        SoldierHeldWeapon? weapon = null;
        if (fresh.CarriedWeaponType is { } type) _armoury.TryGetHeldWeapon(type.GunModel, out weapon);
        member.Weapon = weapon;
        // The spawned soldier starts holding the weapon it carries, or nothing when its gun model
        // has no held weapon.
        member.CarriedWeapon = weapon;
        group.AddDrawn(member);
        Count++;
        return true;
    }

    /// <summary>
    /// Removes the drawn body of an agent the simulation removed.
    /// </summary>
    private void RemoveBody(SoldierAgent agent)
    {
        foreach (var group in _groups)
        {
            // Only the first drawn match is removed, and Count drops by one.
            var member = group.Soldiers.Find(candidate => ReferenceEquals(candidate.Agent, agent));
            if (member is null) continue;
            group.Soldiers.Remove(member);
            DropStyledBody(member);
            if (member.Mesh.IsValid) _device.DestroyMesh(member.Mesh);
            SoldierLevelOfDetail.Drop(_device, member);
            Count--;
            return;
        }
    }

    /// <summary>
    /// Seeds the ragdoll of a soldier that fell, drops its weapon when the fall did, and tells
    /// its styled body.
    /// </summary>
    private void SeedFall(SoldierFall fall)
    {
        var member = FindMember(fall.View);
        if (member is null) return;
        // Without a set heading the fall seeds from the view's own orientation.
        member.Ragdoll = SeedRagdoll(fall.View, fall.Origin, fall.Heading ?? fall.View.Orientation, fall.Bone,
            fall.Travel, fall.Category, fall.Velocity, _sim.FindModel(fall.View), null, fall.Struck);
        // A dropped weapon leaves the hand empty; CarriedWeapon is kept.
        if (fall.DroppedWeapon) member.Weapon = null;
        if (member.Styled is { } body)
            RunStyled(_logger, member, "A mod's soldier body's Fell", (Body: body, Fall: fall),
                static fell => fell.Body.Fell(fell.Fall));
    }
}
