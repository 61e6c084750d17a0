using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.World;
using FentaTec.Game.World.Sectors;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Decides which placements a draw call will be given.
/// </summary>
public sealed class Igi2SectorVisibility : IPlacementVisibility
{
    private readonly Igi2SectorGraph _graph;
    private readonly Igi2PortalCulling _culling;
    private readonly Igi2SectorLocator _locator;
    private readonly Func<int, int, bool>? _isPortalOpen;

    /// <summary>
    /// Per sector index: the screen windows it was reached through this frame, or null if it was
    /// not reached.
    /// </summary>
    private readonly IReadOnlyList<SectorScreenRect>?[] _reached;
    private IReadOnlyList<SectorScreenRect>? _outsideWindows;
    private SectorScreenProjection _projection;

    private readonly Dictionary<Igi2VisibilityKey, Resolved> _keys = [];
    /// <summary>
    /// True until a frame is decided, so before the first frame everything outside counts as
    /// visible.
    /// </summary>
    private bool _outsideUnbounded = true;
    private int _eyeShell = -1;
    private Camera3D _eye = Camera3D.Default;

    public Igi2SectorVisibility(
        Igi2SectorGraph graph,
        Igi2SectorLocator locator,
        IEnumerable<Igi2VisibilityKey> keys,
        Func<int, int, bool>? isPortalOpen = null)
    {
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
        ArgumentNullException.ThrowIfNull(keys);

        _culling = new(graph);
        _isPortalOpen = isPortalOpen;
        _reached = new IReadOnlyList<SectorScreenRect>?[graph.Sectors.Count];

        foreach (var key in keys)
            if (!_keys.ContainsKey(key)) _keys.Add(key, Resolve(key));
    }
    /// <summary>The sector the eye is in (null: it is in no sector).</summary>
    public Igi2Sector? EyeRoom { get; private set; }

    /// <summary>
    /// Whether the eye can see outside at all — after the found rooms have
    /// flooded.
    /// </summary>
    public bool IsOutsideVisible => _outsideUnbounded || _outsideWindows is not null;

    /// <summary>What he sees out through: his own shell's windows, joined.</summary>
    public ViewClip? OutsideClip
    {
        get
        {
            // With no windows at all there is no clip to give; an unbounded view needs none
            // either.
            if (_outsideUnbounded || _outsideWindows is not { Count: > 0 } windows) return null;

            var area = windows[0];
            for (var i = 1; i < windows.Count; i++) area = area.Union(windows[i]);

            return _projection.ToViewClip(area);
        }
    }

    public string DescribeView() => EyeRoom is null
        ? string.Create(CultureInfo.InvariantCulture, $"sector: none, {ReachedCount} sectors reached")
        : string.Create(CultureInfo.InvariantCulture,
            $"sector: {EyeRoom.Model} (room {EyeRoom.Room} of "
            + $"{_graph.Objects[EyeRoom.ObjectIndex].Shell.Model}), "
            + $"{(_outsideWindows is null ? "sees no way out" : "sees out")}, "
            + $"{ReachedCount} sectors reached");

    /// <summary>
    /// How many sectors the eye reaches — the test that the portals do the
    /// work rather than the whole world being drawn.
    /// </summary>
    public int ReachedCount { get; private set; }

    /// <summary>
    /// The distinct non-null keys of a scene's placements, each once — what
    /// locating and releasing the scene are asked about.
    /// </summary>
    public static IEnumerable<Igi2VisibilityKey> KeysOf(WorldScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var seen = new HashSet<Igi2VisibilityKey>();

        foreach (var placement in scene.Placements)
            if (placement.VisibilityKey is Igi2VisibilityKey key && seen.Add(key)) yield return key;
    }

    /// <summary>Decide the frame from the eye's own field of view.</summary>
    public void BeginView(in Camera3D eye, float tangentHalfFovX, float tangentHalfFovY)
    {
        // No usable field of view: leave the frame as it was.
        if (!(tangentHalfFovX > 0f) || !(tangentHalfFovY > 0f)) return;

        // The eye in engine units — the graph is.
        var units = new Camera3D(WorldScene.ToUnits(eye.Position), eye.Orientation);

        Decide(units, SectorScreenProjection.ForView(tangentHalfFovX, tangentHalfFovY));
    }

    /// <summary>
    /// Decide the frame from a camera and a projection — the form the tests
    /// drive directly.  Positions are in engine units.
    /// </summary>
    public void Decide(Camera3D eye, SectorScreenProjection projection)
    {
        _eye = eye;
        _projection = projection;
        Frame++;

        // Every per-frame result is cleared first so nothing reached last frame survives into this
        // one.
        Array.Clear(_reached);
        _outsideWindows = null;
        _eyeShell = -1;
        ReachedCount = 0;

        var room = _locator.SectorAt(eye.Position);
        EyeRoom = room;
        // An eye in no sector sees the whole world, clipped only by the display.
        _outsideUnbounded = room is null;

        if (room is not null)
        {
            Store(_culling.Visit(eye, projection, room.Index, _isPortalOpen));

            // Its shell's windows are what he sees out through, and what
            // every other building is culled against.
            var shell = _graph.Objects[room.ObjectIndex].Shell;
            // Null here means the flood never reached the eye's own shell, so nothing outside is
            // visible.
            _outsideWindows = _reached[shell.Index];
            _eyeShell = shell.Index;
        }

        // Other buildings are culled against the display when unbounded, else against the eye's
        // shell windows.
        IReadOnlyList<SectorScreenRect>? source = _outsideUnbounded ? [projection.DisplayArea] : _outsideWindows;
        if (source is null) return;

        foreach (var building in _graph.Objects)
        {
            // The eye's own building was already flooded from the room it is in.
            if (room is not null && building.Index == room.ObjectIndex) continue;

            // A coarse test against the full display first, before the more costly portal walk.
            if (!InAnyWindow(building.Shell.Position, 2f * building.Radius, [projection.DisplayArea])) continue;

            Store(_culling.Visit(eye, projection, building.Shell.Index, source, _isPortalOpen));
        }
    }

    /// <inheritdoc />
    public bool IsVisible(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);

        return placement.VisibilityKey is not Igi2VisibilityKey key
            || !_keys.TryGetValue(key, out var resolved) || IsVisible(key, resolved);
    }

    /// <summary>Whether a thing of an uncategorised kind is to be drawn.</summary>
    public bool IsVisible(Igi2VisibilityKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        return !_keys.TryGetValue(key, out var resolved) || IsVisible(key, resolved);
    }

    /// <summary>The sector a key was resolved to, or null if it is in none.</summary>
    public Igi2Sector? SectorOf(Igi2VisibilityKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        return _keys.TryGetValue(key, out var resolved) && resolved.Sector >= 0
            ? _graph.Sectors[resolved.Sector]
            : null;
    }

    /// <summary>The number of frames decided so far.</summary>
    public long Frame { get; private set; }
    /// <summary>Above 0, a human is not drawn unconditionally just because the eye is in no sector.</summary>
    public float LodBias { get; set; }

    /// <summary>Whether a human body is to be drawn this frame.</summary>
    public bool IsHumanVisible(Igi2HumanSoldier body, bool infraEnabled)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Unbounded view, infrared, or a body not held to a sector by its
        // mind: always drawn.
        if ((_outsideUnbounded && LodBias <= 0f) || infraEnabled
            || body.Mind is not Igi2HumanAi { IsBetweenSectors: false }) return true;

        var model = body.Model;
        var (position, radius) = model is null
            ? (body.Position, body.ModelRadius)
            : model.CullSphere(body.Orientation, body.Position, body.RootTranslation);

        if (body.Sector is Igi2Sector room)
        {
            // A body in a sector not reached this frame is hidden.
            var windows = _reached[room.Index];
            return windows is not null && InAnyWindow(position, radius, windows);
        }

        // A body in no sector is seen through the eye's shell windows, or everywhere when the view
        // is unbounded.
        return _outsideWindows is { } outside ? InAnyWindow(position, radius, outside) : _outsideUnbounded;
    }

    private bool IsVisible(Igi2VisibilityKey key, Resolved resolved)
    {
        switch (key.Kind)
        {
            case Igi2VisibilityKind.Shell:
            case Igi2VisibilityKind.Room:
                // Without this the -1 would index the reached array.
                if (resolved.Sector < 0) return true;  // not in the graph

                // Reached this frame.
                if (_reached[resolved.Sector] is not null) return true;

                // A shell not reached is still drawn when the view is
                // unbounded, or when it is the eye's own shell.
                return key.Kind == Igi2VisibilityKind.Shell
                       && (_outsideUnbounded || resolved.Sector == _eyeShell);

            default:
                if (key.SkipsRoomTest) return true;

                if (resolved.Sector >= 0)
                {
                    // In a sector: drawn only through that sector's windows.
                    return _reached[resolved.Sector] is { } windows && InAnyWindow(key.Centre, key.Radius, windows);
                }

                // Something in no sector is outside, so it is seen only through the eye's shell
                // windows.
                if (_outsideWindows is { } outside) return InAnyWindow(key.Centre, key.Radius, outside);

                return _outsideUnbounded;   // see the shell rule above
        }
    }

    private void Store(IReadOnlyList<Igi2VisibleSector> visited)
    {
        foreach (var sector in visited)
        {
            // Counted only on first reach; a sector reached again from another building keeps its
            // count but takes the newer windows.
            if (_reached[sector.Index] is null) ReachedCount++;
            _reached[sector.Index] = sector.ClipWindows;
        }
    }

    private Resolved Resolve(Igi2VisibilityKey key)
    {
        // Objects are located by their centre lifted above the floor, not matched against building
        // shells.
        if (key.Kind == Igi2VisibilityKind.Object)
        {
            // A placed object is located by probing, and only if it
            // registers in rooms.
            return new(key.RegistersInRooms
                ? _locator.SectorAt(key.Centre, lift: true)?.Index ?? -1
                : -1);
        }

        foreach (var building in _graph.Objects)
        {
            var shell = building.Shell;

            if (shell.LevelId != key.LevelId) continue;
            // A building is matched by level, exact position and model, case-insensitively; the
            // first match wins.
            if (shell.Position != key.Position) continue;
            if (!string.Equals(shell.Model, key.Model, StringComparison.OrdinalIgnoreCase)) continue;

            return key.Kind == Igi2VisibilityKind.Shell
                ? new(shell.Index)
                : (uint)key.Room < (uint)building.Rooms.Count
                    ? new(building.Rooms[key.Room].Index)
                    : new(-1);
        }

        return new(-1);
    }

    private bool InAnyWindow(Vector3d centre, float radius, IReadOnlyList<SectorScreenRect> windows) =>
        SectorPortalProjection.SphereInAnyWindow(_eye, _projection, centre, radius, windows);

    void IPlacementVisibility.BeginView(in Camera3D eye, float tangentHalfFovX, float tangentHalfFovY) =>
        BeginView(in eye, tangentHalfFovX, tangentHalfFovY);

    private readonly record struct Resolved(int Sector);
}
