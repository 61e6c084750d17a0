using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Computer;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Computer;

/// <summary>The mission side of the IGI 1 computer.</summary>
public sealed class Igi1ComputerWorld : IIgi1ComputerWorld
{
    /// <summary>The back-off a see-through surface takes, in level units (<c>RayLineFirstStepLength</c>).</summary>
    public const double GlassStep = 20.48;

    private readonly MissionWorld _mission;
    private readonly Igi1MissionAudio _audio;

    // The hilights' expressions are planned once per level and evaluated on every call.
    private GameTask? _hilightsOf;
    private LevelExpressionRuntime? _expressions;
    private readonly List<ComputerObject> _humans = [];
    private readonly List<ComputerObject> _vehicles = [];
    private readonly List<ComputerObject> _lenses = [];
    private readonly List<ComputerObject> _holders = [];
    private readonly List<ComputerHilight> _hilights = [];
    private readonly List<(DeclaredTask Task, ComputerHilight Hilight)> _hilightTasks = [];

    /// <summary>The mission the computer scans, offsets by, names and listens to.</summary>
    /// <param name="mission">The running mission.</param>
    /// <param name="audio">The mission's sound mixer, on which the computer's sounds play.</param>
    public Igi1ComputerWorld(MissionWorld mission, Igi1MissionAudio audio)
    {
        // Both dependencies are required, so later calls can use them without null checks.
        _mission = mission ?? throw new ArgumentNullException(nameof(mission));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
    }

    /// <summary><see cref="MissionWorld.SoundRandom"/>.</summary>
    public IgiRandom Random => _mission.SoundRandom;

    /// <summary>The fonts the computer draws its text with.</summary>
    public IComputerFonts? Fonts { get; set; }

    /// <summary>Resolves a sprite name's size.</summary>
    public Func<string, (int Width, int Height)>? SpriteSizes { get; set; }

    /// <summary>The level's languages, to convert the hilight's title and info text.</summary>
    public MissionStringResolver? Strings { get; set; }

    /// <summary>The mission's script variables, to evaluate a trigger's <c>XExpression</c>.</summary>
    public ScriptVarRegistry? Variables { get; set; }

    /// <summary>The pixel size of a sprite, or nothing when it is unknown.</summary>
    public (int Width, int Height) SpriteSize(string sprite) => SpriteSizes?.Invoke(sprite) ?? (0, 0);

    /// <summary>Plays one computer sound on the mission's level sound.</summary>
    public void PlaySound(string name) => _audio.PlayComputerSound(name);

    /// <summary>The first language the mission can say a string in — <c>FindTextInAllLanguages</c>.</summary>
    public string? FindText(string resource) =>
        Strings is { } strings && strings.TryGet(resource, out string text) ? text : null;

    /// <summary>Whether the ray from <paramref name="from"/> hits anything within <paramref name="depth"/> straight down.</summary>
    public bool TryDrop(Vector3d from, double depth, out Vector3d ground)
        => TryLine(from, from - new Vector3d(0, 0, depth), out ground, out _);

    /// <summary>The first hit on the line, checked against soldiers, vehicles and the level alike.</summary>
    public bool TryLine(Vector3d start, Vector3d finish, out Vector3d hit, out GameTask? struck)
    {
        // With no trace available nothing is hit and false comes back.
        if (_mission.Collision.Trace is { } trace)
        {
            WorldTraceRequest request = new(start, finish, WorldTraceMask.Tactical, null, null, false, false, null, false);
            if (trace(ref request, out WorldTraceHit world))
            {
                hit = world.Position;
                // The owner of the struck surface, which may be null when the level geometry
                // itself is hit.
                struck = world.Owner;
                return true;
            }
        }
        hit = default;
        struck = null;
        return false;
    }

    /// <summary>Whether the ray from <paramref name="from"/> to <paramref name="point"/> reaches it — <c>_IsPointVisible</c>.</summary>
    public bool CanSee(Vector3d from, Vector3d point, GameTask? target)
    {
        WorldTraceCast? trace = _mission.Collision.Trace;
        // With no trace available every point counts as visible.
        return trace is null || SoldierSimulation.HasLineOfSight(trace, from, point, 0, target);
    }

    /// <summary>The player and the soldiers, alive or not.</summary>
    public IReadOnlyList<ComputerObject> Humans()
    {
        // The same list is cleared and refilled on every call, so a list returned earlier changes
        // under its holder. Find also reads it, so it only sees humans as of the last call to
        // Humans.
        _humans.Clear();
        PlayerCamera? player = _mission.Player;
        if (player is not null && _mission.PlayerTask is { } task)
        {
            // The player's entry goes in first, and only while both the camera and the player task
            // exist.
            _humans.Add(new ComputerObject(task, ComputerObjectKind.Player, player.Body.Position, player.Yaw, 0)
            {
                Team = task.Team,
                IsLive = !_mission.IsPlayerDead,
            });
        }
        foreach ((GameTask Task, int Team, Vector3d Position, float Yaw, bool IsAlive) soldier in _mission.Soldiers?.MapHumans() ?? [])
        {
            _humans.Add(new ComputerObject(soldier.Task, ComputerObjectKind.Human, soldier.Position, soldier.Yaw, 0)
            {
                Team = soldier.Team,
                IsLive = soldier.IsAlive,
            });
        }
        return _humans;
    }

    /// <summary>The level's parked vehicles, with the radius the terminal's blob scales by.</summary>
    public IReadOnlyList<ComputerObject> Vehicles()
    {
        _vehicles.Clear();
        // Without cutscenes or a level root the list is empty.
        if (_mission.Cutscenes is not { } cutscenes || _mission.LevelRoot is not { } root) return _vehicles;
        foreach (VehicleOccupant occupant in cutscenes.VehicleOccupants())
        {
            GameTask? task = root.Tree.FromId(occupant.TaskId);
            // Occupants whose id has no task in the level tree are skipped.
            if (task is null) continue;
            Vector3d origin = default;
            Matrix3f orientation = default;
            // Without a draw transform the vehicle faces heading 0.
            float yaw = cutscenes.TryGetDrawTransform(task, ref origin, ref orientation) ? SoldierBodyQueries.FacingOf(orientation) : 0;
            // The vehicle's loaded model's bounding radius, scaled by its largest axis.
            float radius = 0;
            foreach (RetailRayModel model in cutscenes.RetailVehicleModels())
            {
                if (!ReferenceEquals(model.Owner, task)) continue;
                // Scaled by the largest of the three axis scales, so a model with radius 10 and
                // scale (1, 2, 3) gets radius 30. A vehicle with no matching model keeps radius 0.
                radius = model.ModelRadius * Math.Max(model.Scale[0], Math.Max(model.Scale[1], model.Scale[2]));
                break;
            }
            _vehicles.Add(new ComputerObject(task, ComputerObjectKind.Vehicle, occupant.Position, yaw, radius) { IsLive = true });
        }
        return _vehicles;
    }

    /// <summary>No mines are shown.</summary>
    public IReadOnlyList<ComputerObject> Mines() => [];

    /// <summary>The level's security cameras, placed at their view posts.</summary>
    public IReadOnlyList<ComputerObject> Lenses()
    {
        _lenses.Clear();
        int tick = _mission.Objectives?.LevelTick ?? 0;
        foreach (SecurityCamera camera in _mission.SecurityCameras?.Cameras ?? [])
        {
            _lenses.Add(new ComputerObject(camera.Task, ComputerObjectKind.Lens, camera.ViewPositionUnits,
                SoldierBodyQueries.FacingOf(camera.Orientation), 0)
            {
                IsLive = camera.IsActive,
                IsExploded = camera.IsExploded,
                Frame = (tick + 7) / 8,
            });
        }
        return _lenses;
    }

    /// <summary>The level's stationary guns.</summary>
    public IReadOnlyList<ComputerObject> GunHolders()
    {
        _holders.Clear();
        if (_mission.LevelRoot is not { } root) return _holders;
        foreach (GameTask task in root.Descendants())
        {
            // Only declared tasks whose type name matches exactly, including case, count; one
            // without a position is left out.
            if (task is not DeclaredTask declared || !string.Equals(task.Type?.Name, "AIStationaryGunHolder", StringComparison.Ordinal)) continue;
            Vector3d position = default;
            if (TaskGeometry.TryFindPosition(root, declared.Id, ref position))
                _holders.Add(new ComputerObject(declared, ComputerObjectKind.GunHolder, position, 0, 0));
        }
        return _holders;
    }

    /// <summary>Every <c>ComputerHilight</c> task in the level, its <c>XExpression</c> read live.</summary>
    /// <remarks>
    /// The trigger's expression is evaluated on every call; a hilight is on when its whole-number result is
    /// not zero.
    /// </remarks>
    public IReadOnlyList<ComputerHilight> Hilights()
    {
        _hilights.Clear();
        if (_mission.LevelRoot is not { } root) return _hilights;
        // Without script variables no trigger can be evaluated, so the list comes back empty and
        // nothing is cached yet.
        if (Variables is not { } variables) return _hilights;
        // The runtime and the hilight list are rebuilt only when the level changes.
        if (!ReferenceEquals(_hilightsOf, root))
        {
            _hilightsOf = root;
            _expressions = new LevelExpressionRuntime(variables, null);
            _hilightTasks.Clear();
            foreach (GameTask task in root.Descendants())
            {
                if (task is not DeclaredTask declared || !string.Equals(task.Type?.Name, "ComputerHilight", StringComparison.Ordinal)) continue;
                _hilightTasks.Add((declared, Read(declared)));
            }
        }
        foreach ((DeclaredTask task, ComputerHilight hilight) in _hilightTasks)
        {
            // The result is truncated to a whole number before the test, so 0.7 counts as off and
            // -1.2 as on. An expression that fails to evaluate also counts as off.
            bool on = _expressions!.TryEvaluateReal(Text(task, "Hilight"), task, out double value) && (long)value != 0;
            // The cached hilight is copied with only IsOn replaced; the stored entry is left as it
            // was.
            _hilights.Add(hilight with { IsOn = on });
        }
        return _hilights;
    }

    /// <summary>The objects behind the level task with <paramref name="id"/>, added to <paramref name="found"/>.</summary>
    public void FindObjects(int id, ICollection<ComputerObject> found)
    {
        if (TaskById(id) is { } task) Find(task, found);
    }

    private static ComputerHilight Read(DeclaredTask task)
    {
        string sprite = Text(task, "Click to select sprite");
        // The sprite may be written as <c>Level_&lt;name&gt;:&lt;SPR_NAME&gt;</c>; only the second half names it.
        int colon = sprite.LastIndexOf(':');
        return new ComputerHilight(ComputerHilightIds.Parse(Text(task, "TaskID")),
            colon >= 0 ? sprite[(colon + 1)..] : sprite, MarkerValue(Text(task, "Marker mesh")),
            ColorValue(Text(task, "Marker color")), Text(task, "Title text resource"), Text(task, "Info text resource"));
    }

    /// <summary>A hilight's marker mesh: a number parses as itself, <c>MARKER_BOX</c> is box 0.</summary>
    private static int MarkerValue(string name)
        => name == "MARKER_BOX" ? 0 : int.TryParse(name, out int number) ? number : -1;

    /// <summary>A hilight's marker colour in the icon's own numbering (red 0, yellow 1, green 2, blue 4).</summary>
    private static int ColorValue(string name) => name switch
    {
        "MARKER_COLOR_RED" => 0,
        "MARKER_COLOR_YELLOW" => 1,
        "MARKER_COLOR_GREEN" => 2,
        "MARKER_COLOR_BLUE" => 4,
        _ => int.TryParse(name, out int value) ? value : -1,
    };

    /// <summary>A task's text value, trimmed, or empty when it has none.</summary>
    private static string Text(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? value) && value is string text ? text.Trim() : string.Empty;

    /// <summary>One object, whatever kind of thing the task is.</summary>
    public bool TryLocate(GameTask task, out Vector3d at)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (ReferenceEquals(task, _mission.PlayerTask) && _mission.Player is { } player)
        {
            at = player.Body.Position;
            return true;
        }
        // A soldier's live position comes first, then a streamed cutscene pose, then the level's placement.
        foreach ((GameTask Task, int _, Vector3d Position, _, _) in _mission.Soldiers?.MapHumans() ?? [])
            if (ReferenceEquals(Task, task)) { at = Position; return true; }
        Vector3d origin = default;
        Matrix3f orientation = default;
        if (_mission.Cutscenes is { } retail
            && retail.TryGetDrawTransform(task, ref origin, ref orientation)) { at = origin * 4096.0; return true; }
        at = default;
        return _mission.LevelRoot is { } root && TaskGeometry.TryFindPosition(root, task.Id, ref at);
    }

    /// <summary>Whether <paramref name="task"/> can be followed at all — man, car, plane or helicopter.</summary>
    public bool CanFollow(GameTask task) => task switch
    {
        HumanPlayerTask => false,
        HumanTask human => human.Team == 1,
        DeclaredTask declared => declared.Type?.Name is "Heli" or "Car" or "Plane",
        _ => false,
    };

    /// <summary>Does nothing.</summary>
    public void SetOffMine(GameTask? mine)
    {
    }

    /// <summary>What a security camera sees right now: the wedge from its view post through its cone's
    /// length, stopping at the first surface in the way.</summary>
    /// <remarks>
    /// Twelve lines run from the view post across the cone's angle, a twelfth of it apart. Each stops at the
    /// first surface that is not see-through; a see-through one is stepped past by <see cref="GlassStep"/>.
    /// </remarks>
    public ComputerViewCone? ViewCone(GameTask lens)
    {
        if (_mission.SecurityCameras is not { } cameras
            || !cameras.TryGetCamera(lens, out SecurityCamera? camera)
            || camera is null
            || camera.IsExploded)
        {
            return null;
        }
        Vector3d eye = camera.ViewPositionUnits;
        float half = camera.ViewconeAngle;
        // Starts at one edge of the cone, half the angle to one side of the facing, and walks
        // toward the other edge by a twelfth of the angle per line. With twelve lines the last one
        // stops a twelfth short of the far edge.
        float begin = half * 0.5f + SoldierBodyQueries.FacingOf(camera.Orientation);
        float step = half * (1.0f / 12.0f);
        Vector3d[] points = new Vector3d[12];
        for (int i = 0; i < points.Length; i++)
        {
            float sin = (float)Math.Sin(begin);
            float cos = (float)Math.Cos(begin);
            Vector3d from = eye;
            // The direction for heading a is (-sin a, cos a), so a heading of zero points along
            // +Y; each line ends ViewconeLength from the view post, flat in Z.
            Vector3d to = eye + new Vector3d(-sin * camera.ViewconeLength, cos * camera.ViewconeLength, 0);
            // Loops until a trace misses or hits a surface that blocks sight; each see-through hit
            // moves the start forward and traces again toward the same end.
            while (_mission.Collision.Trace is { } trace)
            {
                WorldTraceRequest request = new(from, to, WorldTraceMask.Tactical, camera.Task, null, false, false, null, false);
                if (!trace(ref request, out WorldTraceHit hit)) break;
                // An opaque hit shortens the ray to the hit point; a see-through hit leaves the
                // end where it was.
                if (!GameMaterial.IsSightTransparent(hit.Material))
                {
                    to = hit.Position;
                    break;
                }
                Vector3d run = hit.Position - from;
                if (run.X == 0 && run.Y == 0 && run.Z == 0) run = to - from;
                double length = Math.Sqrt((run.X * run.X) + (run.Y * run.Y) + (run.Z * run.Z));
                // A hit at the start point steps along the ray toward its end instead; the next
                // trace resumes GlassStep units past the surface, along the ray.
                from = length > 0 ? hit.Position + run * (GlassStep / length) : hit.Position;
            }
            points[i] = to;
            // Turns the heading by one step for the next line.
            begin -= step;
        }
        return new ComputerViewCone(eye, points);
    }

    /// <summary>The level's task behind an id.</summary>
    public GameTask? TaskById(int id)
        => _mission.LevelRoot?.Tree.FromId(id);

    /// <summary>Adds the map objects a task stands for, looking through containers and guard groups.</summary>
    private void Find(GameTask task, ICollection<ComputerObject> found)
    {
        // A conditional container shows its children only while it is active.
        if (task is ConditionalContainerTask conditional)
        {
            // An inactive container hides its children.
            if (!conditional.IsActive) return;
            foreach (GameTask child in conditional.Children) Find(child, found);
            return;
        }
        // A guard group shows its soldiers only once it has spawned them.
        if (task is GuardGeneratorTask gen)
        {
            // A group that has not spawned adds nothing, and its children are not looked at.
            if (gen.IsSpawned) foreach (GameTask child in gen.Children) Find(child, found);
            return;
        }
        // Matches against the humans from the last call to Humans; the list is not refreshed here.
        foreach (ComputerObject soldier in _humans)
        {
            if (ReferenceEquals(soldier.Task, task)) { found.Add(soldier); return; }
        }
        if (task is not DeclaredTask declared || _mission.LevelRoot is not { } root) return;
        // Types not listed here add nothing.
        switch (declared.Type.Name)
        {
            case "Building": case "Terminal": case "Cabinet": case "Door":
            case "Switch": case "Radio": case "GenericTBA": case "PlaceExplosiveTBA":
                Terminal(root, declared, found);
                break;
            // A generic pickup shows only until the player takes it.
            case "GenericPickup" when _mission.GenericPickups?.IsCollected(task) != true:
                Terminal(root, declared, found);
                break;
            case "Heli" or "Car":
                // Calls Vehicles, which rebuilds the shared vehicle list as it goes.
                foreach (ComputerObject vehicle in Vehicles())
                {
                    if (ReferenceEquals(vehicle.Task, task)) found.Add(vehicle);
                }
                break;
            case "AIStationaryGunHolder":
                Vector3d gun = default;
                if (TaskGeometry.TryFindPosition(root, declared.Id, ref gun))
                    found.Add(new ComputerObject(declared, ComputerObjectKind.GunHolder, gun, 0, 0));
                break;
        }
    }

    // A terminal-like task faces the Z of its <c>Orientation</c>, or straight ahead without one.
    private static void Terminal(GameTask root, DeclaredTask task, ICollection<ComputerObject> found)
    {
        Vector3d at = default;
        // A task with no position in the level adds nothing.
        if (!TaskGeometry.TryFindPosition(root, task.Id, ref at)) return;
        // Only a Vector3f orientation is read; any other value, or none, faces heading 0.
        float yaw = task.TryGetValue("Orientation", out object? value) && value is Vector3f r ? r.Z : 0;
        found.Add(new ComputerObject(task, ComputerObjectKind.Terminal, at, yaw, 0));
    }
}

/// <summary>One object on the computer's map: which task it is, what kind, where the map puts it and which way it faces.</summary>
/// <param name="Task">The task behind the object.</param>
/// <param name="Kind">What it is on the map.</param>
/// <param name="Position">Level units.</param>
/// <param name="Yaw">Heading in radians.</param>
/// <param name="Radius">The vehicle icon's silhouette size, in level units.</param>
public readonly record struct ComputerObject(GameTask Task, ComputerObjectKind Kind, Vector3d Position, float Yaw, float Radius)
{
    /// <summary>The object's team.</summary>
    public int Team { get; init; }

    /// <summary>Whether the object is alive or working.</summary>
    public bool IsLive { get; init; }

    /// <summary>Whether a lens is destroyed.</summary>
    public bool IsExploded { get; init; }

    /// <summary>Whether the object is remote.</summary>
    public bool IsRemote { get; init; }

    /// <summary>The lens icon's animation frame.</summary>
    public int Frame { get; init; }
}
