using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Game.World.Sectors;

namespace FentaTec.Game.Igi1.World;

public sealed class Igi1SectorVisibility : IPlacementVisibility
{
    // The object's type name (objects.csv Obj_Type) marks it as a building.
    public const string SectorObjectType = "Building";

    private readonly List<Building> _buildings = [];
    private readonly List<Sector> _sectors = [];
    private readonly Dictionary<GameTask, Owner> _owners =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<WorldPlacement, Sector> _parts =
        new(ReferenceEqualityComparer.Instance);
    private readonly ObjectCollisionIndex _solids;
    private readonly SectorScreenRect?[] _requested;
    private Building[] _locateOrder = [];
    private Building? _inside;
    private Camera3D _eye = Camera3D.Default;
    private Sector? _eyeSector;
    private Vector3d _sphereCentre;
    private float _sphereRadius;
    private SectorScreenRect? _outsideWindow;
    private SectorScreenProjection _projection;

    private Igi1SectorVisibility(ObjectCollisionIndex solids, int sectorCount)
    {
        _solids = solids;
        _requested = new SectorScreenRect?[sectorCount];
    }

    public int BuildingCount => _buildings.Count;

    public int RoomCount => _sectors.Count - _buildings.Count;

    public GameTask? EyeBuilding => _inside?.Task;

    // The player's metric from the last Decide: what the view shows, and whether it
    // sees a way out.
    public string DescribeView() => _inside is null
        ? "sector: none"
        : string.Create(CultureInfo.InvariantCulture,
          $"sector: {_inside.Task.Name} " +
          $"{(_eyeSector is { IsShell: false } r ? "room " + r.Room : "shell")}, " +
          $"{(_outsideWindow is null ? "sees no way out" : "sees out")}, " +
          $"inside sphere r {_sphereRadius / 4096d:0.0} m");

    // The world is drawn over the whole screen, so sky and cloud reach the edges;
    // those edges are clouds, never the unmapped texel-0 strip that lies to the
    // right of a 320-pixel viewport (320 is not a multiple of 256).
    public bool IsOutsideVisible => true;

    /// <summary>
    /// Find the buildings and files each building's rooms by their known architecture:
    /// IGI I's module organisation. There is no portal data in any format, so the one
    /// GLOBAL enclosure that exists is reproduced: when the eye stands in a building's
    /// room, every building whose SHELL is outside its bounding sphere is not drawn
    /// (IGI I's shell sweep, <c>Camera::DrawSectors</c> at
    /// <c>sub_0049FE40+0x64</c>); a building whose shell is inside keeps no cull and
    /// is walked through its own rooms to whatever openings lead out.
    /// </summary>
    public static Igi1SectorVisibility? Build(WorldScene scene, ModelResolver models,
        MagicObjectRegistry magic, ObjectCollisionIndex solids)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(solids);

        // a building is one collision root (the shell) with its rooms as its children;
        // placements that never found their tree said why, and add nothing
        var byTask = new Dictionary<GameTask, List<WorldPlacement>>(
            ReferenceEqualityComparer.Instance);
        foreach (var placement in scene.Placements)
        {
            if (!byTask.TryGetValue(placement.Owner, out var parts))
            {
                parts = [];
                byTask.Add(placement.Owner, parts);
            }
            parts.Add(placement);
        }

        // only the Building Obj_Type has a shell-and-rooms hierarchy; a module is a
        // lone structural placement, and must not claim its masonry as a building
        var packs = new List<(GameTask Task, WorldPlacement Root, WorldObject Tree,
            List<WorldPlacement> Parts)>();
        foreach (var (task, parts) in byTask)
        {
            if (!string.Equals(task.Type.Name, SectorObjectType, StringComparison.Ordinal))
            {
                continue;
            }
            // The shell is the first unattached part; a building with none, or whose tree cannot
            // be built, is dropped.
            var root = parts.Find(static p => !p.IsAttached);
            if (root is not null && WorldObject.TryBuild(root.Instance.Name, models,
                    magic, out var tree) && tree is not null)
            {
                packs.Add((task, root, tree, parts));
            }
        }
        // No building at all gives null, not an empty instance.
        if (packs.Count == 0)
        {
            return null;
        }

        // The array is sized for one shell plus one slot per sector child; rooms skipped later
        // only leave slots unused, so indices never overflow.
        var sectorCount = packs.Sum(static p =>
            1 + p.Tree.Children.Count(static c => c.Models.Highest.IsSector));
        var visibility = new Igi1SectorVisibility(solids, sectorCount);
        foreach (var (task, root, tree, parts) in packs)
        {
            visibility.AddBuilding(task, root, tree, parts);
        }
        // a sphere overlaps every extent that holds part of it, so the eye is
        // answered by the innermost building whose extent holds the eye (the
        // builder's rooms are established almost everywhere and never separate)
        visibility._locateOrder = visibility._buildings
            .Select(static (b, filed) => (b, filed))
            .OrderByDescending(static e => e.b.CubeSize)
            .ThenByDescending(static e => e.filed) // later-filed sibling shadows (GetSectorByPos)
            .Select(static e => e.b)
            .ToArray();
        // every owner is judged by one sphere around its anchor part: a bent
        // anchor's own bounds, otherwise its model's render sphere
        foreach (var (task, parts) in byTask)
        {
            // An owner with no unattached part is anchored at its first part.
            var anchor = parts.Find(static p => !p.IsAttached) ?? parts[0];
            var anchorUnits = WorldScene.ToUnits(anchor.Position);
            if (anchor.BentGeometry is { } bentAnchor)
            {
                // the bent bounds' centre is carried by the anchor's orientation.
                var reversed = anchor.Orientation.Transposed();
                // Bent bounds are in world units, so they are scaled by 4096 into model units
                // before rotation, then added to the anchor in units.
                var reach = reversed.Transform(bentAnchor.Bounds.Centre * 4096f);
                var bentCentre = new Vector3d(anchorUnits.X + reach.X,
                    anchorUnits.Y + reach.Y, anchorUnits.Z + reach.Z);
                // TryAdd keeps the first sphere if an owner appears twice.
                visibility._owners.TryAdd(task, new Owner(bentCentre, bentCentre,
                    (float)(bentAnchor.Bounds.Radius * 4096d)));
                continue;
            }
            // A model's bounding sphere in model units rides with it: it is carried by
            // the part's orientation, wherever its origin lands.
            var reversedAnchor = anchor.Orientation.Transposed();
            var offset = reversedAnchor.Transform(anchor.Model.RenderSphereCentre);
            visibility._owners.TryAdd(task, new Owner(anchorUnits,
                new Vector3d(anchorUnits.X + offset.X, anchorUnits.Y + offset.Y,
                    anchorUnits.Z + offset.Z), anchor.Model.RenderSphereRadius));
        }
        return visibility;
    }

    public void BeginView(in Camera3D eye, float tangentHalfFovX, float tangentHalfFovY)
    {
        // A zero or negative tangent leaves the previous frame's decision in place.
        if (tangentHalfFovX <= 0f || tangentHalfFovY <= 0f)
        {
            return; // no field of view to project
        }
        Decide(new Camera3D(WorldScene.ToUnits(eye.Position), eye.Orientation),
            SectorScreenProjection.ForView(tangentHalfFovX, tangentHalfFovY));
    }

    void IPlacementVisibility.BeginView(in Camera3D eye, float tangentHalfFovX,
        float tangentHalfFovY)
        => BeginView(in eye, tangentHalfFovX, tangentHalfFovY);

    /// <summary>
    /// Decides what is visible from a viewpoint, walking every building in view
    /// portal by portal.
    /// </summary>
    public void Decide(Camera3D eye, SectorScreenProjection projection)
    {
        _eye = eye;
        _projection = projection;
        // Request reads a non-null entry as already walked, so every slot must be cleared before
        // walking; otherwise the previous frame's windows would stop portals being followed.
        Array.Clear(_requested);
        _inside = null;
        _outsideWindow = null;
        Sector? eyeSector = null;
        _eyeSector = null;
        // The eye is judged against the innermost building's own extent when its
        // part holds it, and against the rest only when no interior did.
        foreach (var building in _locateOrder)
        {
            // Every building is tried and the last hit is kept, so the result depends on
            // _locateOrder; breaking out at the first hit would keep the outermost building
            // instead of the innermost.
            if (building.SectorAt(_solids, eye.Position) is { } sector)
            {
                _inside = building;
                eyeSector = sector;
                _eyeSector = sector;
            }
        }

        // Closure membership: the eye's own building, or any building one of whose
        // room spheres holds the eye.
        foreach (var building in _buildings)
        {
            building.Encloses = ReferenceEquals(building, _inside)
                || building.IsWithinARoom(eye.Position);
        }

        var displayArea = projection.DisplayArea;

        // Indoors: only the building the eye is in is entered. What lies beyond its
        // openings - its own garden, and any other building met only by looking
        // through its window - receives the one outside record the genuine view
        // produces (Camera::DrawSectors' outside flood).
        if (_inside is not null && eyeSector is not null)
        {
            Walk(_inside, eyeSector, displayArea);
            // The shell's record is the window through which the eye sees out; when no opening
            // leads from the eye's room to the shell, it stays null and buildings beyond are not
            // walked.
            _outsideWindow = _requested[_inside.Shell.Index];
            // The genuine view culls against the eye's own building rather than the
            // whole level, so the sphere the other buildings are judged against
            // is this interior one's, transformed to world units.
            var worldCentre = _inside.Shell.Orientation.Transposed()
                .Transform(_inside.InsideCentre);
            // The interior sphere is offset from the eye sector's position, not from the shell's,
            // so it is anchored to the room the eye is in.
            _sphereCentre = new Vector3d(eyeSector.Position.X + worldCentre.X,
                eyeSector.Position.Y + worldCentre.Y, eyeSector.Position.Z + worldCentre.Z);
            _sphereRadius = _inside.InsideRadius;
        }
        foreach (var building in _buildings)
        {
            if (!ReferenceEquals(building, _inside)
                && SectorPortalProjection.SphereInAnyWindow(eye, projection, building.Shell.Position,
                2f * building.Radius, [displayArea]))
            {
                // Other buildings outside the interior sphere are walked only through the outside
                // window; with no way out they are skipped.
                if (_inside is not null && IsOutside(building.Task))
                {
                    // Beyond an opening: admitted through the outside window, never
                    // entered; rooms and walls it has draw only where something
                    // through the window actually looks at them.
                    if (_outsideWindow is { } window)
                    {
                        Walk(building, building.Shell, window);
                    }
                    continue;
                }
                Walk(building, building.Shell, displayArea);
            }
        }
    }

    /// <summary>
    /// Whether a placement is drawn at all. IGI I's <c>Camera::DrawSectors</c>
    /// reaches a visible sector through the room it is drawn in: a floor in its own
    /// room is built even where no opening discovered it, and a sector reached only
    /// through an outside opening is drawn only where something through that
    /// opening looks at it. Masonry, which the genuine engine never builds, is
    /// answered by its sector instead, exactly as the square decision is.
    /// </summary>
    public bool IsVisible(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // A part is drawn when its sector received a window. A shell is also drawn when it is not
        // gated. A placement with no recorded owner is always drawn.
        return _parts.TryGetValue(placement, out var part)
            ? _requested[part.Index] is not null
                || (part.IsShell && (ReferenceEquals(part.Building, _inside)
                    || !IsGated(part.Building)))
            : !_owners.TryGetValue(placement.Owner, out var owner) || IsOwnerVisible(owner);
    }

    /// <summary>
    /// An object is judged at the place it is drawn: an owner drawn away from its
    /// file position is judged by its own sphere displaced by that move; anything
    /// else is judged as it stands.
    /// </summary>
    public bool IsVisible(WorldPlacement placement, Vector3d drawnAt)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Only owners that are drawn away from their file position are re-judged at the new place;
        // a part is always judged by its sector.
        if (!_parts.ContainsKey(placement) && drawnAt != placement.Position
            && _owners.TryGetValue(placement.Owner, out var owner))
        {
            return IsOwnerVisible(owner.Moved(WorldScene.ToUnits(drawnAt)
                - WorldScene.ToUnits(placement.Position)));
        }
        return IsVisible(placement);
    }

    /// <summary>
    /// The clip an object takes where it is an owner rather than a part: outside,
    /// its own sphere against the window it was admitted through; inside everything
    /// is inside, and there is nothing to clip.
    /// </summary>
    public ViewClip? ClipOf(WorldPlacement placement, Vector3d drawnAt)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (!_parts.ContainsKey(placement) && drawnAt != placement.Position
            && _owners.TryGetValue(placement.Owner, out var owner))
        {
            return ClipOfOwner(owner.Moved(WorldScene.ToUnits(drawnAt)
                - WorldScene.ToUnits(placement.Position)));
        }
        return ClipOf(placement);
    }

    private bool IsOwnerVisible(Owner owner)
    {
        if (_inside is not null && IsOutside(owner))
        {
            // beyond an opening: its own sphere against the window it was admitted
            // through, so it is revealed only through that window.
            return _outsideWindow is { } window && SectorPortalProjection.SphereInAnyWindow(
                _eye, _projection, owner.Centre, owner.Radius, [window]);
        }
        return true; // inside the eye's building: only the interior cull applies
    }

    private ViewClip? ClipOfOwner(Owner owner)
    {
        // beyond an opening the masonry between the eye and that object clips it;
        // only the window it is seen through shows it
        if (_inside is not null && _outsideWindow is { } window && IsOutside(owner))
        {
            return _projection.ToViewClip(window);
        }
        return default(ViewClip?);
    }

    public bool EnclosesEye(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return !_parts.TryGetValue(placement, out var part) || part.Building.Encloses;
    }

    /// <summary>
    /// The clip of an object while the eye is indoors and sees a way out: a part of
    /// the eye's own building is never clipped; anything else that has an owner
    /// sphere is clipped to the outside window when that sphere lies outside the
    /// eye's interior one.
    /// </summary>
    public ViewClip? ClipOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // With the eye outdoors, or no way out, or no owner sphere, nothing is clipped.
        if (_inside is null || _outsideWindow is not { }
            || !_owners.TryGetValue(placement.Owner, out var owner))
        {
            return default(ViewClip?);
        }
        // the eye's own building is drawn from the eye's sector, never clipped to the
        // window it looks out through
        if (_parts.TryGetValue(placement, out var part) && ReferenceEquals(part.Building, _inside))
        {
            return default(ViewClip?);
        }
        return ClipOfOwner(owner);
    }

    /// <summary>
    /// Whether a frame is drawn from the vantage of the last Decide rather than
    /// from some other camera. Both sides of every comparison are in world units,
    /// so the match is exact.
    /// </summary>
    public bool IsEye(in Camera3D camera)
        => WorldScene.ToUnits(camera.Position) == _eye.Position
            && camera.Orientation == _eye.Orientation;

    /// <summary>
    /// The clip, in projection space, of a drawing anchored at a point: outside the
    /// eye's interior sphere it is confined to the outside window; otherwise, or
    /// with the eye outdoors, there is nothing to clip.
    /// </summary>
    public ViewClip? ClipOfObject(Vector3d origin)
    {
        return _inside is not null && _outsideWindow is { } window
            && IsOutside(new Owner(origin, origin, 0f))
                ? _projection.ToViewClip(window) : default(ViewClip?);
    }

    /// <summary>
    /// Whether a drawing anchored at a point, with its own sphere, is drawn at all:
    /// while the eye is indoors and the anchor lies outside the eye's interior
    /// sphere, only where that sphere shows through the outside window.
    /// </summary>
    public bool IsObjectVisible(Vector3d origin, Vector3d centre, float radius)
    {
        if (_inside is null || !IsOutside(new Owner(origin, centre, radius)))
        {
            return true;
        }
        return _outsideWindow is { } window && SectorPortalProjection.SphereInAnyWindow(
            _eye, _projection, centre, radius, [window]);
    }

    // A building's shell is gated while the eye is indoors: the eye's own building,
    // and any building outside the eye's interior sphere.
    private bool IsGated(Building building)
        => _inside is not null && (ReferenceEquals(building, _inside) || IsOutside(building.Task));

    private bool IsOutside(GameTask task)
        => _owners.TryGetValue(task, out var owner) && IsOutside(owner);

    private bool IsOutside(Owner owner)
    {
        var dx = owner.Origin.X - _sphereCentre.X;
        var dy = owner.Origin.Y - _sphereCentre.Y;
        var dz = owner.Origin.Z - _sphereCentre.Z;
        // strictly outside the visibility sphere
        return (double)_sphereRadius * _sphereRadius < dx * dx + dy * dy + dz * dz;
    }

    private void AddBuilding(GameTask task, WorldPlacement root, WorldObject tree,
        List<WorldPlacement> parts)
    {
        var building = new Building(task,
            tree.Models.Highest.NativeMarkerBound);
        building.Shell = AddSector(building, root, Sector.ShellRoom);

        // Every sector child of the tree is a room, found among the parts at its own
        // seat, which is the child's offset carried by the root's orientation.
        var rooms = new List<(Vector3f Centre, float Radius)>();
        foreach (var child in tree.Children)
        {
            if (!child.Models.Highest.IsSector)
            {
                continue;
            }
            // Child offsets are in model units, 4096 per world unit, so the seat is divided by
            // 4096 to land in placement coordinates.
            var seat = root.Orientation.Transposed().Transform(child.Position);
            var at = new Vector3d(root.Position.X + seat.X / 4096d,
                root.Position.Y + seat.Y / 4096d,
                root.Position.Z + seat.Z / 4096d);
            // A room is matched by exact position and by a name comparison that ignores case; a
            // room child with no matching part adds no sector and no spheres.
            var placement = parts.Find(p => p.IsAttached && p.Position == at
                && string.Equals(p.Instance.Name, child.Name, StringComparison.OrdinalIgnoreCase));
            if (placement is null)
            {
                continue;
            }
            building.Rooms.Add(AddSector(building, placement, building.Rooms.Count));
            CollectSpheres(child, rooms);
        }

        // every part belongs to the sector opened last before it: a room's own
        // placement opens that room, an unattached part returns to the shell.
        var shell = building.Shell;
        // Parts are filed in scene order: each part goes to the room most recently opened, so the
        // order of scene placements decides where masonry belongs.
        foreach (var part in parts)
        {
            var sector = building.Rooms.Find(r => ReferenceEquals(r.Placement, part));
            if (sector is not null)
            {
                shell = sector;
            }
            else if (!part.IsAttached)
            {
                shell = building.Shell;
            }
            // TryAdd keeps the first sector for a part, so a placement shared by two buildings
            // stays with the earlier-filed one.
            _parts.TryAdd(part, shell);
        }

        // the interior sphere is the rooms' spheres merged, or the tree's own
        // bounding sphere where there are no rooms
        var inside = SectorInsideSphere.Merge(rooms);
        (building.InsideCentre, building.InsideRadius) = inside ?? (tree.Models.Highest.BoundingSphereCentre,
            tree.Models.Highest.BoundingSphereRadius);
        // The body is every part its own colliders answer against: the shell and each
        // room, and nothing else.
        building.TraceTargets = [building.Shell.Placement, .. building.Rooms.Select(r => r.Placement)];
        _buildings.Add(building);
    }

    private Sector AddSector(Building building, WorldPlacement placement, int room)
    {
        var sector = new Sector(_sectors.Count, building, room, placement,
            WorldScene.ToUnits(placement.Position), placement.Orientation,
            placement.Model.Portals);
        _sectors.Add(sector);
        return sector;
    }

    /// <summary>
    /// Walk a building from one sector, seen through one window.
    /// </summary>
    private void Walk(Building building, Sector start, SectorScreenRect window)
    {
        Request(building, start, window);
    }

    private void Request(Building building, Sector sector, SectorScreenRect window)
    {
        // A sector met again only widens its window and does not re-walk its portals; this is also
        // what ends the recursion when two sectors lead into each other.
        if (_requested[sector.Index] is { } seen)
        {
            _requested[sector.Index] = seen.Union(window);
            return; // a sector reachable by portal projects once, and spans what comes of it
        }
        _requested[sector.Index] = window;
        foreach (var portal in sector.Portals.PortalSpan)
        {
            if (!SectorPortalProjection.TryGetPortalBounds(_eye, _projection, sector.Position,
                sector.Orientation, sector.Portals, portal, window, out var onScreen))
            {
                continue; // off screen: whatever lies beyond it is no better off
            }
            // The opening's screen rectangle is cut down to the window it was seen through, so
            // each step through a portal can only narrow what lies beyond.
            var through = onScreen.Intersect(window);
            foreach (var other in building.Sectors)
            {
                if (!ReferenceEquals(other, sector))
                {
                    foreach (var leading in other.Portals.PortalSpan)
                    {
                        // A portal leads to every other sector of the same building that holds a
                        // portal with the same slot, not to the next sector in order.
                        if (leading.Slot == portal.Slot)
                        { // paired by portal slot, never by counting
                            Request(building, other, through);
                        }
                    }
                }
            }
        }
    }

    private static void CollectSpheres(WorldObject node, List<(Vector3f, float)> into)
    {
        into.Add((node.Models.Highest.BoundingSphereCentre, node.Models.Highest.BoundingSphereRadius));
        foreach (var child in node.Children)
        {
            CollectSpheres(child, into);
        }
    }

    /// <summary>
    /// An object that is an owner rather than a part: its anchor, and the sphere it
    /// is judged by.
    /// </summary>
    private readonly record struct Owner(Vector3d Origin, Vector3d Centre, float Radius)
    {
        public Owner Moved(Vector3d by)
            => new(new Vector3d(Origin.X + by.X, Origin.Y + by.Y, Origin.Z + by.Z),
                new Vector3d(Centre.X + by.X, Centre.Y + by.Y, Centre.Z + by.Z), Radius);
    }

    private sealed class Building(GameTask task, float radius)
    {
        public GameTask Task { get; } = task;
        public float Radius { get; } = radius;
        public Sector Shell { get; set; } = null!;
        public List<Sector> Rooms { get; } = [];

        /// <summary>
        /// Standing in at least one room's extent: the engine's global enclosure cull
        /// is judged against the enclosing building alone, and enclosures do not
        /// overlap, so membership here is exclusive across the set - which is what
        /// lets an unbounded mover at the collision stamp see through walls the way
        /// the engine's actor pass does.
        /// </summary>
        public bool Encloses { get; set; }

        public Vector3f InsideCentre { get; set; }

        public float InsideRadius { get; set; }

        public IReadOnlyList<WorldPlacement> TraceTargets { get; set; } = [];

        public IEnumerable<Sector> Sectors
        {
            get
            {
                yield return Shell;
                foreach (var room in Rooms)
                {
                    yield return room;
                }
            }
        }

        /// <summary>
        /// Whether the eye occupies any room of this building, judged as
        /// <c>WorldModelInstance::IsActorWithinModels</c> (<c>0x0046b271</c>) judges an actor:
        /// against each room's own bounding sphere, rotated into place, not against a
        /// shell that for these buildings is no outer hull at all.
        /// </summary>
        public bool IsWithinARoom(Vector3d eye)
        {
            foreach (var sector in Rooms)
            {
                var model = sector.Placement.Model;
                var reversed = sector.Orientation.Transposed();
                var deviation = reversed.Transform(model.RenderSphereCentre);
                var dx = eye.X - (sector.Position.X + deviation.X);
                var dy = eye.Y - (sector.Position.Y + deviation.Y);
                var dz = eye.Z - (sector.Position.Z + deviation.Z);
                var radius = (double)model.RenderSphereRadius;
                // Points exactly on a room's sphere count as inside it.
                if (dx * dx + dy * dy + dz * dz <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The power-of-two cell size (<c>0x2000</c> up to <c>0x40000000</c>) that holds
        /// the highest bit in which the corners of the building's exterior bounding box
        /// differ (<c>0x00486de0</c>).
        /// </summary>
        public uint CubeSize
        {
            get
            {
                var low = RoundToInt(Shell.Position.X);
                var mid = RoundToInt(Shell.Position.Y);
                var high = RoundToInt(Shell.Position.Z);
                var extent = RoundToInt(Radius);
                // XOR of each axis's low and high corner keeps only the bits where the two corners
                // differ; OR-ing the three axes gives the highest differing bit over the whole
                // box. Example: x from 0x1000 to 0x3000 gives 0x2000, so the cell is 0x2000.
                var common = unchecked((uint)(((low - extent) ^ (low + extent))
                    | ((mid - extent) ^ (mid + extent)) | ((high - extent) ^ (high + extent))));
                // With no differing bit (zero extent) the smallest cell, 0x2000, is answered;
                // otherwise the top set bit is kept and clamped into 0x2000..0x40000000.
                return common == 0 ? 0x2000U : Math.Clamp(
                    1U << (31 - System.Numerics.BitOperations.LeadingZeroCount(common)),
                    0x2000U, 0x40000000U);
            }
        }

        /// <summary>
        /// Rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4; CubeSize depends on it for
        /// exact bit patterns at half-unit positions.
        /// </summary>
        private static int RoundToInt(double value) => (int)Math.Round(value, MidpointRounding.ToEven);

        /// <summary>
        /// The sector the eye stands in, by a downward trace against this building's
        /// own colliders, or null when the eye is outside its extent or over none.
        /// </summary>
        public Sector? SectorAt(ObjectCollisionIndex solids, Vector3d eye)
        {
            var limit = 2 * Radius;
            var centre = Shell.Position;
            // A box test of half-side Radius around the shell before any trace; outside it the
            // building answers null without casting.
            if (Math.Abs(eye.X - centre.X) > Radius || Math.Abs(eye.Y - centre.Y) > Radius
                || Math.Abs(eye.Z - centre.Z) > Radius)
            {
                return null;
            }
            var room = 0;
            var hit = new WorldRayHit();
            // The trace runs straight down for twice the radius, so it reaches the far side of the
            // box. A hit on target 0 is the shell, and a hit on target n is room n-1, matching the
            // order of TraceTargets.
            return !solids.TryCastPlacements(eye, new Vector3d(eye.X, eye.Y, eye.Z - limit),
                TraceTargets, out room, out hit)
                ? null
                : room == 0 ? Shell : Rooms[room - 1];
        }
    }

    /// <summary>
    /// One sector of a building: its shell or one of its rooms.
    /// </summary>
    private sealed record Sector(int Index, Building Building, int Room,
        WorldPlacement Placement, Vector3d Position, Matrix3f Orientation, MefPortalSet Portals)
    {
        /// <summary>
        /// The room number that marks the shell.
        /// </summary>
        public const int ShellRoom = -1;
        public bool IsShell => Room is ShellRoom;
    }
}
