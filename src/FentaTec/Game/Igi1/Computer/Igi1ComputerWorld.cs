/*
 * Adapts live mission state for the computer map runtime. Each query method (humans, vehicles,
 * mines, lenses, gun holders, hilights) clears a reused list field and refills it from the
 * mission's player, partners, soldiers, cutscene vehicles, security cameras or level tree. A list
 * that one call returns is overwritten by the next call of the same method. Ray tests go through
 * the mission's collision trace delegate: when that delegate is absent, line traces fail and sight
 * checks pass. FindObjects resolves people against the list left by the last Humans call, so
 * Humans must run first for people to be found.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi1.Computer;

/// <summary>
///     Adapts live IGI-1 mission state to the portable keyboard runtime.
/// </summary>
public sealed class Igi1ComputerWorld : IIgi1ComputerWorld
{
    /// <summary>
    /// Distance in world units that ViewCone moves a trace start past a see-through surface before
    /// it traces again.
    /// </summary>
    public const double GlassStep = 20.48;
    private readonly MissionWorld _mission;
    private readonly Igi1MissionAudio _audio;
    /// <summary>
    /// These lists are returned directly to callers, so their contents change on the next call of
    /// the matching query.
    /// </summary>
    private readonly List<ComputerObject> _mines = [];
    private readonly List<ComputerObject> _humans = [];
    private readonly List<ComputerObject> _vehicles = [];
    private readonly List<ComputerObject> _lenses = [];
    private readonly List<ComputerObject> _holders = [];
    private readonly List<ComputerHilight> _hilights = [];
    /// <summary>
    /// Hilight tasks paired with their parsed static fields, built once for the level root held in
    /// _hilightsOf.
    /// </summary>
    private readonly List<(DeclaredTask Task, ComputerHilight Model)> _hilightTasks = [];
    /// <summary>
    /// Level root the hilight cache was built for; a different root triggers a rebuild in Hilights.
    /// </summary>
    private GameTask? _hilightsOf;
    private LevelExpressionRuntime? _expressions;

    public Igi1ComputerWorld(MissionWorld mission, Igi1MissionAudio audio)
    {
        _mission = mission ?? throw new ArgumentNullException(nameof(mission));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
    }

    public IgiRandom Random => _mission.SoundRandom;
    public IComputerFonts? Fonts { get; set; }

    public Func<string, (int Width, int Height)>? SpriteSizes { get; set; }
    public MissionStringResolver? Strings { get; set; }
    public ScriptVarRegistry? Variables { get; set; }
    /// <summary>
    /// Falls back to (0, 0) when no size resolver is set.
    /// </summary>
    public (int Width, int Height) SpriteSize(string sprite) => SpriteSizes?.Invoke(sprite) ?? (0, 0);
    public void PlaySound(string name) => _audio.PlayComputerSound(name);
    /// <summary>
    /// Returns null both when no resolver is set and when the resource is not found.
    /// </summary>
    public string? FindText(string resource) => Strings is not null && Strings.TryGet(resource, out var text) ? text : null;
    /// <summary>
    /// Traces straight down along -Z; from z = 100 with depth 50 the ray ends at z = 50.
    /// </summary>
    public bool TryDrop(Vector3d from, double depth, out Vector3d ground) =>
        TryLine(from, from - new Vector3d(0.0, 0.0, depth), out ground, out _);

    public bool TryLine(Vector3d start, Vector3d finish, out Vector3d hit, out GameTask? struck)
    {
        var request = new WorldTraceRequest(start, finish,
            WorldTraceMask.All);
        // A null delegate makes the comparison false, so a missing trace counts as no hit.
        if (_mission.Collision.Trace?.Invoke(in request, out var result) == true)
        {
            hit = result.Position;
            struck = result.Owner;
            return true;
        }
        hit = default;
        struck = null;
        return false;
    }

    public bool CanSee(Vector3d from, Vector3d point, GameTask target)
    {
        var visibility = _mission.Collision.Trace;
        // With no trace delegate every point is treated as visible.
        return visibility is null || Igi1.Ai.SoldierSimulation.HasLineOfSight(
            visibility, from, point, 0, target);
    }

    public IReadOnlyList<ComputerObject> Humans()
    {
        _humans.Clear();
        // The player entry needs both a player body and a player task; its liveness comes from the
        // mission's player-dead flag.
        if (_mission.Player is { } player && _mission.PlayerTask is { } task)
            _humans.Add(new ComputerObject(task, ComputerObjectKind.Player, player.Body.Position,
                player.Yaw, 0) { Team = task.Team, IsLive = !_mission.IsPlayerDead });
        // Partners reuse the player's task, so Find, which stops at the first matching task,
        // returns the player's entry, or the first partner when no player body exists.
        if (_mission.PlayerTask is { } humanTask)
        {
            foreach (var partner in _mission.Partners)
            {
                _humans.Add(new ComputerObject(humanTask, ComputerObjectKind.Player,
                    partner.Player.Body.Position, partner.Player.Yaw, 0)
                {
                    Team = humanTask.Team,
                    IsLive = !partner.IsDead,
                    Name = partner.Name
                });
            }
        }
        foreach (var human in _mission.Soldiers?.MapHumans() ?? [])
            _humans.Add(new ComputerObject(human.Task, ComputerObjectKind.Human, human.Position,
                human.Yaw, 0) { Team = human.Team, IsLive = human.Live });
        return _humans;
    }

    public IReadOnlyList<ComputerObject> Vehicles()
    {
        _vehicles.Clear();
        // Returns an empty list when there is no cutscene runtime or no level root.
        if (_mission.Cutscenes is not { } runtime || _mission.LevelRoot is not { } root)
            return _vehicles;
        foreach (var occupant in runtime.Vehicles.VehicleOccupants())
        {
            // Occupants whose id no longer resolves to a task are skipped.
            if (root.Tree.FromId(occupant.TaskId) is not { } task)
                continue;
            // Yaw falls back to 0 when the vehicle has no draw transform.
            var yaw = runtime.TryGetDrawTransform(task, out _, out var orientation)
                ? Igi1.Ai.SoldierBodyQueries.FacingOf(orientation)
                : 0f;
            // Radius comes from the first model owned by the task, scaled by its largest axis:
            // radius 2 with scale (1, 3, 2) gives 6. It stays 0 when no model matches.
            var radius = 0f;
            foreach (var vehicle in runtime.Vehicles.RetailVehicleModels())
            {
                if (!ReferenceEquals(vehicle.Owner, task))
                    continue;
                var scale = Math.Max(vehicle.Scale[0], Math.Max(vehicle.Scale[1], vehicle.Scale[2]));
                radius = vehicle.ModelRadius * scale;
                break;
            }
            _vehicles.Add(new ComputerObject(task, ComputerObjectKind.Vehicle, occupant.Position, yaw, radius) { IsLive = true });
        }
        return _vehicles;
    }

    public IReadOnlyList<ComputerObject> Mines()
    {
        _mines.Clear();
        // Only mines placed by the local player are listed; with no player the list is empty.
        foreach (var mine in _mission.Player?.Grenades.Mines ?? [])
            _mines.Add(new ComputerObject(mine.Task, ComputerObjectKind.Mine, mine.Position,
                Igi1.Ai.SoldierBodyQueries.FacingOf(mine.Orientation), mine.ContactRadiusUnits)
            { IsExploded = mine.IsExploded, IsRemote = mine.IsRemote });
        return _mines;
    }

    public IReadOnlyList<ComputerObject> Lenses()
    {
        _lenses.Clear();
        // Under integer division the tick is rounded up to the next multiple of eight: tick 0
        // gives 0, ticks 1 to 8 give 1, and tick 9 gives 2.
        var frame = ((_mission.Objectives?.LevelTick ?? 0) + 7) / 8;
        foreach (var camera in _mission.SecurityCameras?.Cameras ?? [])
            _lenses.Add(new ComputerObject(camera.Task, ComputerObjectKind.Lens,
                camera.ViewPositionUnits, Igi1.Ai.SoldierBodyQueries.FacingOf(camera.Orientation), 0)
            { IsLive = camera.IsActive, IsExploded = camera.IsExploded, Frame = frame });
        return _lenses;
    }

    public IReadOnlyList<ComputerObject> GunHolders()
    {
        _holders.Clear();
        if (_mission.LevelRoot is not { } root)
            return _holders;
        // The whole tree is scanned on every call; holders without a position are left out, and
        // each holder gets yaw and radius 0.
        foreach (var node in root.Descendants())
        {
            if (node is not DeclaredTask { Type.Name: "AIStationaryGunHolder" } task)
                continue;
            if (TaskGeometry.TryFindPosition(root, task.Id, out var position))
                _holders.Add(new ComputerObject(task, ComputerObjectKind.GunHolder, position, 0, 0));
        }
        return _holders;
    }

    public IReadOnlyList<ComputerHilight> Hilights()
    {
        _hilights.Clear();
        // The variable registry is needed to build a fallback expression runtime, so without it no
        // hilights are returned.
        if (_mission.LevelRoot is not { } root || Variables is not { } variables)
            return _hilights;
        // The runtime and task cache are rebuilt only when the level root changes; the mission's
        // own expression runtime is preferred.
        if (!ReferenceEquals(_hilightsOf, root))
        {
            _hilightsOf = root;
            _expressions = _mission.LevelExpressions ?? new LevelExpressionRuntime(variables);
            _hilightTasks.Clear();
            foreach (var node in root.Descendants())
                if (node is DeclaredTask { Type.Name: "ComputerHilight" } task)
                    _hilightTasks.Add((task, Read(task)));
        }
        foreach (var entry in _hilightTasks)
        {
            // The expression is re-evaluated on every call and truncated to long: 0.7 counts as
            // off and 1.2 as on. A failed evaluation also counts as off.
            var active = _expressions!.TryEvaluateReal(Text(entry.Task, "Hilight"), entry.Task, out var value)
                && (long)value != 0;
            // Copies the cached model with the new state, so the cache itself is never modified.
            _hilights.Add(entry.Model with { IsOn = active });
        }
        return _hilights;
    }

    /// <summary>
    /// An unknown id adds nothing.
    /// </summary>
    public void FindObjects(int id, ICollection<ComputerObject> found)
    {
        if (TaskById(id) is { } task)
            Find(task, found);
    }

    public bool TryLocate(GameTask task, out Vector3d at)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Sources are tried in order: player body, map soldiers, cutscene draw transform (scaled
        // by 4096 before it is returned), then tree geometry.
        if (ReferenceEquals(task, _mission.PlayerTask) && _mission.Player is { } player)
        {
            at = player.Body.Position;
            return true;
        }
        foreach (var human in _mission.Soldiers?.MapHumans() ?? [])
        {
            if (!ReferenceEquals(human.Task, task))
                continue;
            at = human.Position;
            return true;
        }
        if (_mission.Cutscenes?.TryGetDrawTransform(task, out var position, out _) == true)
        {
            at = position * 4096.0;
            return true;
        }
        at = default;
        return _mission.LevelRoot is { } root
            && TaskGeometry.TryFindPosition(root, task.Id, out at);
    }

    /// <summary>
    /// The first matching arm wins, so player tasks return false before the HumanTask arm's team-1
    /// test is reached.
    /// </summary>
    public bool CanFollow(GameTask task) => task switch
    {
        HumanPlayerTask => false,
        HumanTask human => human.Team == 1,
        DeclaredTask { Type.Name: "Heli" or "Car" or "Plane" } => true,
        _ => false
    };

    public void SetOffMine(GameTask mine)
    {
        // Only the first mine with a matching task is set off; an unknown task does nothing.
        foreach (var placed in _mission.Player?.Grenades.Mines ?? [])
        {
            if (!ReferenceEquals(placed.Task, mine))
                continue;
            placed.Fuse.SetOffFromMap();
            return;
        }
    }

    public ComputerViewCone? ViewCone(GameTask lens)
    {
        // No cone is drawn when there is no camera system, when the lens is not a known camera, or
        // when the camera is exploded.
        if (_mission.SecurityCameras is not { } cameras ||
            !cameras.TryGetCamera(lens, out var camera) ||
            camera is null || camera.IsExploded)
            return null;
        const int rays = 12;
        var origin = camera.ViewPositionUnits;
        // IGI draws the whole cone and cuts it at the first wall. Keep every
        // segment on its fixed maximum-length bearing instead of reusing a
        // shortened ray as the new heading.
        var angle = camera.ViewconeAngle;
        // Rays start at facing plus half the angle and step down by angle / 12. For an angle of
        // 1.2 they run from facing + 0.6 to facing - 0.5 in steps of 0.1.
        var yaw = angle * .5f + Igi1.Ai.SoldierBodyQueries.FacingOf(camera.Orientation);
        var step = angle / rays;
        var outline = new Vector3d[rays];
        for (var index = 0; index < rays; index++)
        {
            var sine = (float)Math.Sin(yaw);
            var cosine = (float)Math.Cos(yaw);
            var displayed = origin;
            // Direction is (-sin, cos) in the XY plane, so yaw 0 points along +Y and the cone
            // stays level.
            var finish = origin + new Vector3d(
                -sine * camera.ViewconeLength,
                cosine * camera.ViewconeLength,
                0);
            // The loop keeps going only through sight-transparent hits. An opaque hit cuts the ray
            // short, and no hit leaves it at full length.
            while (true)
            {
                if (_mission.Collision.Trace is null)
                    break;
                var request = new WorldTraceRequest(displayed, finish,
                    WorldTraceMask.All, camera.Task);
                if (_mission.Collision.Trace(in request, out var hit) is false)
                    break;
                if (!GameMaterial.IsSightTransparent(hit.Material))
                {
                    finish = hit.Position;
                    break;
                }
                // The retail ray clears the entry wall before tracing again.
                // Keep its outcome without emitting that internal glass edge.
                var through = hit.Position - displayed;
                if (through.X == 0 && through.Y == 0 && through.Z == 0) through = finish - displayed;
                var travel = Math.Sqrt(through.X * through.X + through.Y * through.Y + through.Z * through.Z);
                // Step past the glass by GlassStep units along the ray, so the next trace starts
                // beyond the pane and does not strike it again. A hit at the start point steps
                // along the ray toward its end instead.
                displayed = travel > 0 ? hit.Position + through * (GlassStep / travel) : hit.Position;
            }
            // Each outline point is either the first opaque hit or the ray's full-length end;
            // glass hits are never recorded.
            outline[index] = finish;
            yaw -= step;
        }
        return new ComputerViewCone(origin, outline);
    }

    public GameTask? TaskById(int id) => _mission.LevelRoot?.Tree.FromId(id);

    private static ComputerHilight Read(DeclaredTask task)
    {
        // Keeps the text after the last colon, so "set:icon" becomes "icon"; a label without a
        // colon is used whole.
        var label = Text(task, "Click to select sprite");
        var colon = label.LastIndexOf(':');
        return new ComputerHilight(ComputerHilightIds.Parse(Text(task, "TaskID")),
            colon < 0 ? label : label[(colon + 1)..], MarkerValue(Text(task, "Marker mesh")),
            ColorValue(Text(task, "Marker color")), Text(task, "Title text resource"),
            Text(task, "Info text resource"));
    }

    /// <summary>
    /// MARKER_BOX maps to 0, numeric text to its value, and anything else to -1.
    /// </summary>
    private static int MarkerValue(string name) => name == "MARKER_BOX"
        ? 0
        : int.TryParse(name, out var box)
            ? box
            : -1;

    /// <summary>
    /// Named colours map to fixed codes; other text is read as a number, or -1 when it is not one.
    /// </summary>
    private static int ColorValue(string name) => name switch
    {
        "MARKER_COLOR_RED" => 0,
        "MARKER_COLOR_YELLOW" => 1,
        "MARKER_COLOR_GREEN" => 2,
        "MARKER_COLOR_BLUE" => 4,
        _ => int.TryParse(name, out var color) ? color : -1
    };

    /// <summary>
    /// Missing or non-string values give an empty string, so the parsers above see an empty name.
    /// </summary>
    private static string Text(DeclaredTask task, string name) =>
        task.TryGetValue(name, out var value) && value is string text ? text.Trim() : string.Empty;

    private void Find(GameTask task, ICollection<ComputerObject> found)
    {
        // Inactive containers and unspawned generators contribute nothing; active ones are
        // searched recursively through their children.
        if (task is ConditionalContainerTask container)
        {
            if (container.IsActive)
                foreach (var child in container.Children)
                    Find(child, found);
            return;
        }
        if (task is GuardGeneratorTask generator)
        {
            if (generator.IsSpawned)
                foreach (var child in generator.Children)
                    Find(child, found);
            return;
        }
        // Matches against _humans as filled by the most recent Humans call.
        foreach (var human in _humans)
        {
            if (!ReferenceEquals(human.Task, task))
                continue;
            found.Add(human);
            return;
        }
        if (task is not DeclaredTask declared || _mission.LevelRoot is not { } root)
            return;
        switch (declared.Type.Name)
        {
            case "Building":
            case "Terminal":
            case "Cabinet":
            case "Door":
            case "Switch":
            case "Radio":
            case "GenericTBA":
            case "PlaceExplosiveTBA":
                Terminal(root, declared, found);
                break;
            // A pickup is listed until it is collected; with no pickup tracker it always counts as
            // uncollected.
            case "GenericPickup" when _mission.GenericPickups?.IsCollected(declared) != true:
                Terminal(root, declared, found);
                break;
            case "Heli":
            case "Car":
                // Calling Vehicles rebuilds _vehicles, so any list it returned earlier is replaced
                // as well.
                foreach (var vehicle in Vehicles())
                    if (ReferenceEquals(vehicle.Task, task)) found.Add(vehicle);
                break;
            case "AIStationaryGunHolder" when TaskGeometry.TryFindPosition(root, declared.Id, out var holderAt):
                found.Add(new ComputerObject(declared, ComputerObjectKind.GunHolder, holderAt, 0, 0));
                break;
        }
    }

    /// <summary>
    /// Skips tasks without a position. Facing is the Z component of a Vector3f Orientation value,
    /// or 0 otherwise.
    /// </summary>
    private static void Terminal(GameTask root, DeclaredTask task, ICollection<ComputerObject> found)
    {
        if (!TaskGeometry.TryFindPosition(root, task.Id, out var position))
            return;
        var facing = task.TryGetValue("Orientation", out var value) && value is Vector3f oriented
            ? oriented.Z
            : 0;
        found.Add(new ComputerObject(task, ComputerObjectKind.Terminal, position, facing, 0));
    }
}
