/*
 * Connects one frame of desktop input to the IGI 2 player simulation and exposes what the
 * viewport, the map computer and the HUD read back each frame. Tick maps desktop actions to player
 * actions and has the input reader fill the shared `_frame` channel array. It then runs either the
 * level or, when there is none, the player pass, the dynamic tasks and the delayed pass directly,
 * and ends by advancing the camera, casings, binocular reading and sounds before bumping `_ticks`.
 * Most read-side views (world models, the first-person view, decals, lamps, binocular contacts,
 * objectives) are cached against `_ticks`, so every read within one frame returns the same rebuilt
 * data. Remote players added here are registered with, and removed from, every tracker of players.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Menus;
using FentaTec.Game.Igi2.Multiplayer;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.ViewModel;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

using FentaTec.Scripting.Runtime;
using FentaTec.Scripting.Qvm;
using FentaTec.Game.Flow;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Player;

/// <summary>The player in the title, closing the loop from reading to showing IGI 2.</summary>
public sealed class Igi2TitlePlayer : ITitlePlayerComputer, ITitlePlayer, ITitleFirstPerson, ITitleWorldModels,
    IWeaponWheelPlayer, IShotTallySource, ITitlePlayerDiagnostics, ITitlePlayerLook, IReplicatedTitle,
    ITitlePlayerOptics, ITitlePlayerPlacement
{
    /// <summary>
    /// Compared by string equality with ZoomOverlay. The name must be the one OverlayTypeNames
    /// gives for the overlay's task type, or the binocular paths in ReadBinoculars,
    /// IsBinocularsOpen and BinocularContacts never run.
    /// </summary>
    public const string BinocularOverlayType = "BinocularOverlay";

    /// <summary>How far a sight line reaches, when it strikes nothing of its own.</summary>
    public const double BinocularReach = 4_096_000d;

    /// <summary>
    /// When ZoomOverlay equals this name, ReadBinoculars calls ForgetFarTarget after measuring the
    /// sight line, so a designator's held target can be dropped on the same tick the range is read.
    /// </summary>
    public const string LaserDesignatorOverlayType = "LaserDesignatorOverlay";

    /// <summary>
    /// Collision group mask used by the range trace while the binocular overlay is up;
    /// ScopeRangeGroups below is used for every other overlay, so the same aim can report different
    /// ranges.
    /// </summary>
    public const uint BinocularRangeGroups = 0xD800_0000;

    public const uint ScopeRangeGroups = 0x9800_0002;

    /// <summary>
    /// Fixed size of `_marks`. Once all ten slots are held, Register only admits a new body by
    /// displacing a mark that lies farther away.
    /// </summary>
    public const int BinocularSlots = 10;

    /// <summary>
    /// Measured in BinocularClock milliseconds. Forget clears an inactive mark older than this, and
    /// BinocularContacts fades an inactive mark over the same 3000 ms, so a mark has faded to
    /// nothing by the time it is cleared.
    /// </summary>
    public const int BinocularForgetMilliseconds = 3000;

    /// <summary>
    /// Length of the EnemyUnderAim trace. At the 4096 units per metre that BinocularRangeMetres
    /// divides by, this is 300 metres, against BinocularReach's 1000 metres.
    /// </summary>
    public const double AimReachUnits = 1_228_800d;

    /// <summary>
    /// Pi over 180. AimFeedback multiplies the summed precision by it, so a precision total of 2
    /// becomes a spread of about 0.0349 radians.
    /// </summary>
    private const float DegreesToRadians = 0.017453292f;

    /// <summary>
    /// One over 255. Analog and the movement camera scale raw mouse counts by it, so 255 counts
    /// give an analog value of 1, which is the cap Analog applies to a filtered mouse.
    /// </summary>
    private const double CountsToAnalog = 0.00392156862745098;

    /// <summary>
    /// Contact box in world units. ContactMiddle raises a contact's centre 0.85 metres above the
    /// body's position, and ContactHalfHeight gives it 0.95 metres of half height, at 4096 units
    /// per metre.
    /// </summary>
    private const double ContactMiddle = 3481.6;
    private const double ContactHalfHeight = 3891.2;
    /// <summary>
    /// A new mark's size factor is 1 + PulseWidth × pulse, where pulse falls from 1 to 0 over
    /// PulseMilliseconds after FirstSeen. A fresh mark therefore starts at 11, is at 6 after 125 ms
    /// and settles at 1 after 250 ms.
    /// </summary>
    private const float PulseMilliseconds = 250f;
    private const float PulseWidth = 10f;

    /// <summary>
    /// Height added above a soldier's eyes for each entry of Threats; 0.45 metres at 4096 units per
    /// metre.
    /// </summary>
    public const double OverEyes = 1843.2;

    /// <summary>A scope glints fully from this angle off its line of sight.</summary>
    public const float GlintFullAngle = 0.21f;

    /// <summary>And not at all beyond this one.</summary>
    public const float GlintNoAngle = 0.44f;

    /// <summary>
    /// Raw key bits stored by Tick. RunComputerDisplay reads them later in the same tick, so the
    /// computer display sees the keys held this frame.
    /// </summary>
    TitleRawKeys _rawKeys;
    /// <summary>
    /// Created lazily by whichever of RunComputerDisplay, ObjectivePlace or ComputerMapHighlights
    /// runs first, and shared by all of them afterwards.
    /// </summary>
    Igi2ComputerMapWorld _mapWorld;
    ComputerObjectivesView _computerObjectives;
    /// <summary>
    /// Shots counted by AimFeedback as positive differences of the inventory's TotalBulletsFired
    /// against `_bulletsSeen`. It only ever grows.
    /// </summary>
    long _shotsFired;
    /// <summary>
    /// Incremented once, near the end of Tick. Each per-frame cache stores the value it was built
    /// at and rebuilds when this differs, and BinocularClock converts it to milliseconds.
    /// </summary>
    long _ticks;
    private readonly Igi2LevelSurroundings _surroundings;
    /// <summary>
    /// Flare tasks found under a level root. Lensflares rescans only when `_lensflaresOf` is a
    /// different level instance from the current Level.
    /// </summary>
    Igi2LensflareTask[] _lensflares;
    Igi2LevelRun _lensflaresOf;
    TitleLookPreview _look;
    TitlePlayerInput _lookInput;

    /// <summary>
    /// Null marks a free slot. A body keeps its slot while it is seen, and BinocularContacts passes
    /// the slot index on as each contact's number.
    /// </summary>
    readonly Igi2BinocularMark[] _marks = new Igi2BinocularMark[BinocularSlots];

    /// <summary>
    /// Maps overlay task type ids to overlay names. While this is unset, ZoomOverlay returns null
    /// and every zoom-overlay feature stays off.
    /// </summary>
    internal IReadOnlyDictionary<int, string> OverlayTypeNames { get; set; }

    public Igi2Strings Strings { get; set; }

    public string ZoomOverlay
    {
        get
        {
            // Each link must hold: the firing state shows an overlay, the effects are level
            // effects with an overlay, and the name table has that overlay's type. If any link
            // fails, the result is null.
            if (Weapons?.Firing is { OverlayStatus: Igi2WeaponOverlayStatus.WithOverlay }
                && Weapons.Effects is Igi2LevelWeaponEffects level
                && level.Overlay is { } overlay
                && OverlayTypeNames is { } names
                && names.TryGetValue(overlay.OverlayQTaskType, out string result))
                return result;
            return null;
        }
    }

    /// <summary>How far the sight line reaches, or <c>null</c> when it struck nothing.</summary>
    public double? ZoomRange { get; private set; }

    /// <summary>
    /// Exposes the array itself, so readers see null entries for free slots and see the marks
    /// change after the next ReadBinoculars.
    /// </summary>
    public IReadOnlyList<Igi2BinocularMark> BinocularMarks => _marks;

    /// <summary>
    /// Milliseconds at 30 ticks per second. Tick 90 gives 90 × 1000 / 30 = 3000. Multiplying first
    /// keeps multiples of 3 exact and truncates the rest, so tick 1 gives 33.
    /// </summary>
    public long BinocularClock => _ticks * 1000 / 30;

    /// <summary>Everything one frame of the viewport asks of the overlay: who the glass holds and where the sight line lands.</summary>
    void ReadBinoculars()
    {
        // Read once, so the three overlay comparisons below agree with each other. With no
        // overlay, the range is cleared and the marks are left untouched until an overlay returns.
        string overlay = ZoomOverlay;
        if (overlay is null)
        {
            ZoomRange = null;
            return;
        }

        Vector3d eye = Human.View.Position;
        Matrix3f orientation = Human.View.Orientation;
        // The second column of the orientation is the look direction, as in EnemyUnderAim. The
        // first and third columns give the across and up axes used for the view-cone test below.
        Vector3f sight = new(orientation.M12, orientation.M22, orientation.M32);
        bool binoculars = overlay == BinocularOverlayType;

        // Leaving the player's own body out keeps the trace from stopping at the eye it starts
        // from.
        var trace = new WorldLineTrace(1)
        {
            Includes = owner => owner != Human,
        };
        trace.Starts[0] = eye;
        trace.Ends[0] = new Vector3d(
            eye.X + sight.X * BinocularReach,
            eye.Y + sight.Y * BinocularReach,
            eye.Z + sight.Z * BinocularReach);
        CollisionWorld.TraceLines(trace, binoculars ? BinocularRangeGroups : ScopeRangeGroups);
        WorldIntersection hit = trace.Intersections[0];
        // Distance in world units along the trace; BinocularRangeMetres divides it by 4096 to give
        // metres.
        ZoomRange = hit.IsHit ? hit.Distance : null;

        // Runs for the designator overlay before the binocular check, because the designator is
        // not the binocular overlay and would otherwise return straight away.
        if (overlay == LaserDesignatorOverlayType)
            ForgetFarTarget();
        if (!binoculars)
            return;

        // Every mark is set inactive first and only bodies registered below become active again,
        // so IsActive means "seen on this reading".
        long now = BinocularClock;
        for (int i = 0; i < _marks.Length; i++)
        {
            if (_marks[i] is { } held)
                held.IsActive = false;
        }
        // Without soldiers or materials no body can be registered, but Forget still runs so that
        // old marks keep expiring.
        if (Soldiers == null || Materials == null)
        {
            Forget(now);
            return;
        }

        // The field-of-view value serves as the slope of the view cone. A body fits when its
        // across and up offsets are each within along × half plus its model radius. For example,
        // along 40960, half 0.5 and radius 2048 give a width of 22528.
        float half = Human.View.FieldOfView;
        foreach (Igi2HumanSoldier body in Soldiers.Bodies)
        {
            if (body.IsDead || !body.IsActive)
                continue;

            Vector3d at = body.Position;
            double dx = at.X - eye.X;
            double dy = at.Y - eye.Y;
            double dz = at.Z - eye.Z;
            // Projections of the offset onto the orientation's columns, in world units: along is
            // the distance forward on the sight line, across is sideways and up is vertical.
            double along = dx * orientation.M12 + dy * orientation.M22 + dz * orientation.M32;
            double across = dx * orientation.M11 + dy * orientation.M21 + dz * orientation.M31;
            double up = dx * orientation.M13 + dy * orientation.M23 + dz * orientation.M33;
            double reach = body.ModelRadius;
            double width = along * half + reach;
            // along + reach ≤ 0 drops bodies that lie wholly behind the eye. A body straddling the
            // eye passes this test, but the along > 0 check below keeps it unregistered.
            if (along + reach <= 0 || Math.Abs(across) > width || Math.Abs(up) > width)
                continue; // behind the eyes or outside the view

            // Runs from the eye to the body's head. The player and the body itself are left out,
            // so only other objects can block, and the materials decide what lets sight through.
            var hit_ = new WorldLineOfSight(eye, body.CheapHeadBonePosition(), Materials)
            {
                Includes = owner => owner != Human && owner != body,
            };
            CollisionWorld.LineOfSight(hit_, uint.MaxValue);
            // Blocked bodies are still registered, flagged as occluded. Any team other than 1
            // counts as friendly.
            if (along > 0)
                Register(body, along, hit_.IsBlocked, body.Team != 1, now);
        }
        // Runs after registration, so marks seen now have LastSeen equal to now and survive; only
        // marks that went unseen can age out.
        Forget(now);
    }

    /// <summary>Drops a held designator's target once the sight line reaches past the designator's range.</summary>
    void ForgetFarTarget()
    {
        // A null range means the sight line struck nothing; the held target is then kept.
        if (ZoomRange is not { } metres)
            return;
        Igi2LaserDesignatorState held = Weapons?.Firing.LaserDesignator;
        // Needs both the firing state's designator record and a current weapon whose first fire
        // type is a designator task, because the latter supplies the Range used below.
        if (held is null || Inventory?.Current?.WeaponType.FireType(0) is not Igi2LaserDesignatorTask laser)
            return;
        // Compares whole metres by flooring the range over 4096. With Range 20 and a hit at 86016
        // units, floor(21) exceeds 20, so the first-hit tick and the hit task are cleared.
        if (laser.Range < Math.Floor(metres / 4096))
        {
            held.TickFirstHit = 0;
            held.HitTask = null;
        }
    }

    /// <summary>One glance at one body, reusing the existing mark of the same body if one has it.</summary>
    void Register(Igi2Human body, double distance, bool occluded, bool friendly, long now)
    {
        // Slot order: the body's own mark, then the first free slot, then the first mark farther
        // away than this sighting, which is replaced. If all ten are nearer, the sighting is
        // dropped.
        int slot = Array.FindIndex(_marks, m => m is not null && ReferenceEquals(m.Body, body));
        if (slot < 0)
            slot = Array.FindIndex(_marks, m => m is null);
        if (slot < 0)
        {
            // No slot is null here, because the free-slot search above found none, so the Distance
            // read is always on a mark.
            slot = Array.FindIndex(_marks, m => m.Distance > distance);
            if (slot < 0)
                return;
        }
        // A mark is reused only when the slot already held this body, which keeps its FirstSeen so
        // the pulse does not restart. A new or displaced slot gets a fresh mark stamped with now.
        Igi2BinocularMark mark = _marks[slot] is { } held && ReferenceEquals(held.Body, body)
            ? held
            : new Igi2BinocularMark(body, now);
        mark.IsActive = true;
        mark.IsOccluded = occluded;
        mark.IsFriendly = friendly;
        mark.Distance = distance;
        mark.LastSeen = now;
        _marks[slot] = mark;
    }

    /// <summary>Drops what the glass has not seen for <see cref="BinocularForgetMilliseconds"/>.</summary>
    void Forget(long now)
    {
        for (int i = 0; i < _marks.Length; i++)
        {
            // Only inactive marks can be dropped, and only once strictly more than 3000 ms have
            // passed, so a mark last seen exactly 3000 ms ago lasts until the next reading.
            if (_marks[i] is { IsActive: false } held && now - held.LastSeen > BinocularForgetMilliseconds)
                _marks[i] = null;
        }
    }

    public Igi2ComputerDisplay ComputerDisplay { get; private set; }

    public bool IsComputerShown => ComputerDisplay is { IsOpen: true };

    /// <inheritdoc cref="ITitlePlayerComputer.IsWeatherHidden"/>
    public bool IsWeatherHidden => IsComputerShown;

    public bool IsMapShown => ComputerDisplay is { IsMapShown: true, Map: { } };

    /// <summary>The surrounding playthrough's tasks, to mark what the map marks.</summary>
    internal Func<int, GameTask> TaskById { get; set; }

    /// <summary>Which mission is running, for the places its <see cref="Igi2Quirks"/> change.</summary>
    public int MissionId { get; set; }

    /// <summary>Opens, closes and runs the computer display from the last tick's state.</summary>
    private void RunComputerDisplay()
    {
        Igi2Computer computer = Computer;
        if (computer is null)
            return;
        // Built once per player, on the first tick that has a computer. The Strings and PlaySound
        // delegates read the current properties each time they are called, while Log takes
        // StatusMessages.Log once, here.
        ComputerDisplay ??= new Igi2ComputerDisplay(computer)
        {
            Strings = key => Strings?.Get(key) ?? key,
            PlaySound = name => Sounds.New(name, EyePosition, () => EyePosition),
            Log = StatusMessages.Log,
            Saves = new ComputerSaves(this),
        };
        Igi2ComputerDisplay display = ComputerDisplay;
        // Set on every tick, so a change of MissionId takes effect on the next tick.
        display.IsBroken = Quirks.HasBrokenComputer(MissionId);
        // Follows changes in the computer's IsOpen: the display opens on a change from closed to
        // open and closes on the reverse. Open receives a delegate rather than a position.
        if (computer.IsOpen && !display.IsOpen)
        {
            // Relative to the player at the moment of opening.
            display.Open(() => Human.Position);
        }
        else if (!computer.IsOpen && display.IsOpen)
            display.Close();
        // A closed display gets no input and does not run, so held keys have no effect on it.
        if (!display.IsOpen)
            return;

        TitleRawKeys held = _rawKeys;
        _mapWorld ??= new Igi2ComputerMapWorld(this);
        // The look channels and the invert flag pass through unchanged, and each raw key bit
        // becomes one bool of the computer input.
        display.Run(new Igi2ComputerInput(
            Human.Channels[Igi2HumanChannel.LookX],
            Human.Channels[Igi2HumanChannel.LookY],
            Human.InvertMouse,
            (held & TitleRawKeys.MouseLeft) != 0,
            (held & TitleRawKeys.MouseRight) != 0,
            (held & TitleRawKeys.WheelUp) != 0,
            (held & TitleRawKeys.WheelDown) != 0,
            (held & TitleRawKeys.Up) != 0,
            (held & TitleRawKeys.Down) != 0,
            (held & TitleRawKeys.Left) != 0,
            (held & TitleRawKeys.Right) != 0,
            (held & TitleRawKeys.Enter) != 0,
            (held & TitleRawKeys.Home) != 0,
            (held & TitleRawKeys.Control) != 0),
            _mapWorld, Human.Random);
    }

    /// <summary>What the map reads each frame, from the playthrough as it stands at that tick.</summary>
    public IReadOnlyList<Igi2ComputerMapMark> ComputerMapMarks()
    {
        // The list returned is the shared `_mapMarks`, cleared at the start of each call, so a
        // caller must finish with it before calling again.
        _mapMarks.Clear();
        if (!IsMapShown || ComputerDisplay?.Map is not { } map || Computer is not { } computer)
            return _mapMarks;
        int zoom = map.ZoomLevel;
        // Marks are added in this order: humans, vehicles, hilights, remote mines, gun holders. A
        // human or vehicle that a hilight links to can therefore be marked twice.
        foreach (Igi2Human human in MapHumans)
            MarkHuman(human, map);
        foreach (Igi2CarTask car in MapVehicles)
            MarkVehicle(car, zoom);
        foreach (Igi2ComputerHilightTask hilight in computer.Hilights)
        {
            if (!hilight.IsOn)
                continue;
            // Sprite names not found in HilightSprites are dropped, so only known names produce
            // sprite marks.
            string gfx = Igi2ComputerMapMark.HilightSprites.Contains(hilight.Sprite) ? hilight.Sprite : null;
            IReadOnlyList<int> ids = hilight.TaskIds;
            foreach (int id in ids)
            {
                if (TaskById?.Invoke(id) is { } task)
                    MarkTask(task, hilight, gfx, map, zoom);
            }
            // A hilight with no linked tasks marks its own position, snapped onto the surface
            // below. One with tasks leaves placement to MarkTask.
            if (ids.Count == 0 && gfx is not null)
                _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Sprite,
                    SnapToObject(hilight.Position), gfx));
        }
        // Only remote mines that have not exploded are shown.
        foreach (Igi2Mine mine in Mines?.Laid ?? [])
        {
            if (mine.IsRemote && !mine.IsExploded)
                _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Sprite,
                    SnapToObject(mine.Position), "h_mine"));
        }
        foreach (Igi2AiStationaryGunHolderTask turret in MapGunHolders)
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Sprite,
                SnapToObject(turret.Position), "h_sentrygun"));
        return _mapMarks;
    }

    /// <summary>
    /// Places a player triangle or a team diamond for one human, hiding anyone whom something else
    /// covers from the map camera.
    /// </summary>
    void MarkHuman(Igi2Human human, Igi2ComputerMap map)
    {
        // The player is drawn whether dead or not, before the death, activity and cover checks
        // that apply to everyone else.
        if (human == Human)
        {
            // A triangle over yourself.
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Marker, human.Position, "",
                Igi2ComputerMarker.Triangle, Igi2ComputerMarkerColour.Green, 0, human.Gamma));
            return;
        }
        if (human.IsDead || !human.IsActive)
            return;

        // Hidden when something other than the man himself lies between the map's eye and him.
        if (CollisionWorld is { } world)
        {
            // Traces from the map camera to a point one metre above the man. A hit on anything but
            // his own object hides him; a miss, or a hit on him, shows him.
            _markLine.Starts[0] = map.Position;
            _markLine.Ends[0] = new Vector3d(human.Position.X, human.Position.Y, human.Position.Z + 4096);
            world.TraceLines(_markLine, uint.MaxValue);
            if (_markLine.Intersections[0] is { IsHit: true } cover && cover.HitObject?.Owner != human)
                return;
        }
        // Teams 0 and 2 are drawn blue and every other team red.
        Igi2ComputerMarkerColour colour = human.Team is 0 or 2
            ? Igi2ComputerMarkerColour.Blue
            : Igi2ComputerMarkerColour.Red;
        _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Marker, human.Position, "",
            Igi2ComputerMarker.Diamond, colour, 3.6f * 1024, human.Gamma));
    }

    void MarkVehicle(Igi2CarTask car, int zoom)
    {
        // Vehicles are left off the map at zoom levels 0 and 3 and drawn at every other level.
        if (zoom is 0 or 3)
            return;
        IReadOnlyList<float> o = car.CurrentOrientation;
        // The heading comes from orientation entries 0 and 3, as in MarkRigid, and the vehicle's
        // radius sets the box size.
        _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Marker, car.Position, "",
            Igi2ComputerMarker.Box, Igi2ComputerMarkerColour.Yellow, car.Radius, Igi2Pose.Gamma(o[0], o[3])));
    }

    /// <summary>One mission hilight, marked by what its linked task is.</summary>
    void MarkTask(GameTask task, Igi2ComputerHilightTask hilight, string sprite, Igi2ComputerMap map, int zoom)
    {
        // Task kinds are tested in this order. A squad recurses into each child with the same
        // hilight, so nested squads are walked fully; any other kind adds nothing.
        if (task is Igi2HumanPlayerTask)
        {
            MarkHuman(Human, map);
            return;
        }
        if (task is Igi2HumanSoldierTask soldier)
        {
            if (soldier.Body is { } body)
                MarkHuman(body, map);
            return;
        }
        // A squad: every member it holds.
        if (task is Igi2AiSquadTask squad)
        {
            foreach (GameTask member in squad.Children)
                MarkTask(member, hilight, sprite, map, zoom);
        }
        else if (task is Igi2CarTask car)
            MarkVehicle(car, zoom);
        else if (task is Igi2AiStationaryGunHolderTask turret)
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Sprite,
                SnapToObject(turret.Position), "h_sentrygun"));
        else if (task is Igi2EditRigidObjTask rigid)
            MarkRigid(rigid, hilight, sprite, zoom);
    }

    void MarkRigid(Igi2EditRigidObjTask rigid, Igi2ComputerHilightTask hilight, string sprite, int zoom)
    {
        // The camera target supplies both position and orientation. The model lookup may be
        // missing or have no marker bound, in which case the size is 0.
        Vector3d at = rigid.CameraTargetPosition;
        IReadOnlyList<float> o = rigid.CameraTargetOrientation;
        float size = rigid.Models?.Invoke(rigid.Model)?.NativeMarkerBound is float bound ? bound : 0f;
        Vector3d on = SnapToObject(at);
        if (sprite is not null)
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Sprite, on, sprite));
        // -1 means no marker. Any other value is cast straight to the marker and colour enums.
        if (hilight.MarkerMeshValue != -1)
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Marker, at, "",
                (Igi2ComputerMarker)hilight.MarkerMeshValue, (Igi2ComputerMarkerColour)hilight.MarkerColourValue,
                size, Igi2Pose.Gamma(o[0], o[3])));
        // Zoom 1 shows the title text, zoom above 1 the info text, and zoom 0 nothing. The text is
        // passed through the display's Text before it is added.
        string text = zoom == 1 ? hilight.TitleText : zoom > 1 ? hilight.InfoText : string.Empty;
        if (text.Length > 0 && ComputerDisplay is { } display)
            _mapMarks.Add(new Igi2ComputerMapMark(Igi2ComputerMarkKind.Text, on, display.Text(text)));
    }

    /// <summary>Where a hilight's text and sprite rest: on whatever is beneath them.</summary>
    Vector3d SnapToObject(Vector3d at)
    {
        if (CollisionWorld is not { } world)
            return at;
        // Casts from 500 metres above the point down to 100 metres below it (2,048,000 and 409,600
        // units), so a mark rests on whatever surface the ray meets first.
        _markLine.Starts[0] = new Vector3d(at.X, at.Y, at.Z + 2_048_000d);
        _markLine.Ends[0] = new Vector3d(at.X, at.Y, at.Z - 409_600d);
        world.TraceLines(_markLine, uint.MaxValue);
        return _markLine.Intersections[0].Position;
    }

    /// <summary>Loads or saves the slot the player asked for this frame.</summary>
    void RunComputerSaves()
    {
        // Slots are 1-based on the human, with 0 meaning none, and 0-based in Saves, hence the
        // minus one. A load is cleared before it runs, and a save after it is written, along with
        // TempSaveSlot. A load is handled before a save in the same tick.
        if (Human.LoadSlot is not 0 and var slot)
        {
            Human.LoadSlot = 0;
            Saves?.Load(slot - 1);
        }
        if (Human.SaveSlot is not 0 and var put)
        {
            Saves?.Write(put - 1);
            Human.TempSaveSlot = 0;
            Human.SaveSlot = 0;
        }
    }

    /// <summary>The objectives and log of the mission the computer is running.</summary>
    public IComputerObjectives ComputerObjectives =>
        Computer is null ? null : _computerObjectives ??= new ComputerObjectivesView(this);

    public bool ComputerMapAvailable => Computer is { IsEnabled: true };

    /// <summary>
    /// -1 means the objective links to no place. Otherwise the linked task's camera target gives
    /// the position, or null when no task resolves.
    /// </summary>
    private Vector3d? ObjectivePlace(ComputerObjective objective) =>
        objective.LinkToPosition == -1 ? null : (_mapWorld ??= new Igi2ComputerMapWorld(this)).Task(objective.LinkToPosition)?.CameraTargetPosition;

    /// <inheritdoc cref="ITitlePlayerComputer.ComputerMapContacts"/>
    public IReadOnlyList<Vector3d> ComputerMapContacts
    {
        get
        {
            _computerContacts.Clear();
            foreach (Igi2Human human in MapHumans)
            {
                // Living, active humans on a team other than the player's, excluding the player.
                // The shared list is rebuilt on every read.
                if (!ReferenceEquals(human, Human) && !human.IsDead && human.IsActive && human.Team != Human.Team)
                    _computerContacts.Add(human.Position);
            }
            return _computerContacts;
        }
    }

    /// <summary>The lit hilights, each at the place its tasks stand.</summary>
    public IReadOnlyList<ComputerMapHighlight> ComputerMapHighlights
    {
        get
        {
            _computerPlaces.Clear();
            if (Computer is not { } computer)
                return _computerPlaces;
            _mapWorld ??= new Igi2ComputerMapWorld(this);
            foreach (Igi2ComputerHilightTask hilight in computer.Hilights)
            {
                if (!hilight.IsOn)
                    continue;
                // A non-empty title is localized, falling back to its key when no string is found.
                // An empty title stays empty.
                string heading = hilight.TitleText.Length > 0 ? Strings?.Get(hilight.TitleText) ?? hilight.TitleText : string.Empty;
                // Keeps whatever follows the last colon. "a:b" gives "b", and a name with no colon
                // is kept whole, since -1 + 1 starts at 0.
                string sprite = hilight.Sprite[(hilight.Sprite.LastIndexOf(':') + 1)..];
                IReadOnlyList<int> ids = hilight.TaskIds;
                foreach (int id in ids)
                {
                    if (_mapWorld.Task(id) is { } task)
                        _computerPlaces.Add(new ComputerMapHighlight(task.CameraTargetPosition, hilight.TitleText, sprite) { Title = heading });
                }
                // Unlike ComputerMapMarks, a hilight with no tasks is listed here even when its
                // sprite is not a known one.
                if (ids.Count == 0)
                    _computerPlaces.Add(new ComputerMapHighlight(hilight.Position, hilight.TitleText, sprite) { Title = heading });
            }
            return _computerPlaces;
        }
    }

    /// <summary>
    /// The tally AimFeedback also passes on, so the HUD and this property read the same figures.
    /// </summary>
    public ShotTally PlayerShots => Human.Shots;

    /// <summary>The crosshair a weapon's sight type shows.</summary>
    public static CrosshairShape ShapeOf(Igi2WeaponTypeTask weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // A machine gun's own reticle over whatever it claims otherwise.
        if (weapon.WeaponType == 3)
            return CrosshairShape.Melee;
        // Sight types 2 and 5 both show the shotgun shape, and 4 and 6 the rifle. Unknown values
        // show none, which also turns off the enemy test in AimFeedback.
        return weapon.SightDisplayType switch
        {
            1 => CrosshairShape.Pistol,
            2 => CrosshairShape.Shotgun,
            3 => CrosshairShape.Smg,
            4 => CrosshairShape.Rifle,
            5 => CrosshairShape.Shotgun,
            6 => CrosshairShape.Rifle,
            7 => CrosshairShape.Grenade,
            8 => CrosshairShape.Sniper,
            _ => CrosshairShape.None
        };
    }

    /// <summary>What the screen adds from one view of the player, against what he held last.</summary>
    public PlayerAimFeedback AimFeedback()
    {
        Igi2Inventory inventory = Human.Weapon.Inventory;
        if (inventory?.Current is not { } item)
        {
            // With nothing held, the baseline goes back to -1, so the next item's first count is
            // taken as a new baseline rather than counted as shots.
            _bulletsSeen = -1;
            return PlayerAimFeedback.Of(CrosshairShape.None, 0, false, _shotsFired, Human.Shots);
        }
        // What the weapon fired, against what it had fired when last shown.
        int fired = inventory.TotalBulletsFired;
        // Only increases are counted. Seen 10 and now 13 adds 3; a lower count just becomes the
        // new baseline without subtracting anything.
        if (_bulletsSeen >= 0 && fired > _bulletsSeen)
            _shotsFired += fired - _bulletsSeen;
        _bulletsSeen = fired;
        CrosshairShape shape = ShapeOf(item.WeaponType);
        // No spread for the None, Melee and Grenade shapes. Otherwise the weapon precision and the
        // modified precision are summed in degrees and converted to radians.
        float spread = shape is CrosshairShape.None or CrosshairShape.Melee or CrosshairShape.Grenade
            ? 0f
            : (Human.ActualWeaponPrecision + Human.ActualModifiedPrecision) * DegreesToRadians;
        // EnemyUnderAim runs only while a crosshair is shown, which spares the trace when there is
        // none.
        return PlayerAimFeedback.Of(shape, spread, shape != CrosshairShape.None && EnemyUnderAim(),
            _shotsFired, Human.Shots);
    }

    /// <summary>A long trace down the look, telling whether a living foe is under the crosshair.</summary>
    public bool EnemyUnderAim()
    {
        Vector3d eye = Human.View.Position;
        Matrix3f look = Human.View.Orientation;
        Vector3f forward = new(look.M12, look.M22, look.M32);
        _aimTrace.Starts[0] = eye;
        _aimTrace.Ends[0] = new Vector3d(eye.X + forward.X * AimReachUnits,
            eye.Y + forward.Y * AimReachUnits, eye.Z + forward.Z * AimReachUnits);
        // The shooter himself stands astride his own look.
        _aimTrace.Includes = owner => owner != Human;
        // The intersection is taken before the trace and its hit fields are cleared, and then read
        // after the trace. The result therefore lands in this same object, and the reset keeps an
        // earlier frame's hit from counting.
        WorldIntersection hit = _aimTrace.Intersections[0];
        hit.IsHit = false;
        hit.HitObject = null;
        CollisionWorld.TraceLines(_aimTrace, 0xA000_0001);
        if (!hit.IsHit)
            return false;
        // The struck object's handler is preferred over its owner. A living soldier or HumanTask
        // on a team other than the player's counts as a foe.
        object struck = hit.HitObject?.Handler ?? hit.HitObject?.Owner;
        return struck is Igi2HumanSoldier soldier ? !soldier.IsDead && soldier.Team != Human.Team
            : struck is HumanTask human && !human.IsDead && human.Team != Human.Team;
    }

    public Igi2GameConfig GameConfig { get; set; }

    /// <summary>Stops the weapon from firing on the next read.</summary>
    internal void FreezeFire() => _reader.FreezeFire = true;

    /// <summary>The cameras' indicator lamps, refreshed once per frame.</summary>
    public IReadOnlyList<TitleWorldSprite> WorldSprites
    {
        get
        {
            // Rebuilt at most once per tick. Cameras whose Indicator returns null are dropped.
            if (_lightsTick != _ticks)
            {
                _lights = [.. Cameras.Select(c => c.Indicator()).OfType<TitleWorldSprite>()];
                _lightsTick = _ticks;
            }
            return _lights;
        }
    }

    /// <summary>The shared particle pool.</summary>
    public FentaTec.Game.World.Particles.Particle2DModule Particles => Human.Surroundings.Particles?.Module;

    /// <summary>Each man's ground shadow, refreshed once per frame.</summary>
    public IReadOnlyList<TitleGroundDecal> GroundDecals
    {
        get
        {
            if (_decalsTick != _ticks)
            {
                IEnumerable<Igi2Human> men = Soldiers?.Bodies ?? [];
                // The player comes first, then each soldier body. Shadows that Decal rejects are
                // dropped.
                _decals = [.. men.Prepend(Human).Select(h => Decal(h.Shadow)).OfType<TitleGroundDecal>()];
                _decalsTick = _ticks;
            }
            return _decals;
        }
    }

    /// <summary>
    /// Turns a shadow into a grey decal, or null when the shadow is off, unplaced or sized zero or
    /// less.
    /// </summary>
    static TitleGroundDecal Decal(HumanShadow shadow)
    {
        if (!shadow.IsEnabled || !shadow.IsPositionValid || shadow.Size <= 0)
            return null;
        // Light defaults to 0.9 when unknown. Light 0.5 and strength 0.8 give 0.4 × 255 = 102,
        // clamped to 0–255 and used for all three colour channels with full alpha.
        byte strength = (byte)Math.Clamp((int)((shadow.Light ?? 0.9f) * shadow.Strength * 255f), 0, 255);
        return new TitleGroundDecal("LOCAL:common/textures/" + shadow.Texture,
            shadow.Position, shadow.Normal, shadow.Size, 10f, Bgra32.FromRgba(strength, strength, strength, 255));
    }

    /// <summary>The mission's humans, as the map and the alerts read them.</summary>
    internal IReadOnlyList<Igi2Human> MapHumans { get; set; } = [];
    public Igi2Quirks Quirks { get; set; } = new();
    readonly List<Igi2ComputerMapMark> _mapMarks = [];
    readonly WorldLineTrace _markLine = new(1);

    internal IReadOnlyList<Igi2CarTask> MapVehicles { get; set; } = [];

    internal IReadOnlyList<Igi2AiStationaryGunHolderTask> MapGunHolders { get; set; } = [];

    readonly List<Vector3d> _computerContacts = [];
    readonly List<ComputerMapHighlight> _computerPlaces = [];
    readonly WorldLineTrace _aimTrace = new(1);
    /// <summary>
    /// -1 means "no baseline yet" for AimFeedback's shot counting.
    /// </summary>
    int _bulletsSeen = -1;

    public IReadOnlyList<Igi2SecurityCameraTask> Cameras { get; set; } = [];

    /// <summary>
    /// The reader fills `_frame` on each Tick. The same array is handed to Input.Apply and
    /// Human.Update, and WriteSmoothLook and TakeWheelPick overwrite single slots of it.
    /// </summary>
    private readonly Igi2PlayerInputReader _reader = new();
    private readonly float[] _frame = new float[63];
    private readonly Igi2FirstPersonFrame _firstPerson = new();
    /// <summary>
    /// -1 forces a rebuild on the next FirstPerson read; TryPlace sets it back to -1 after moving
    /// the player.
    /// </summary>
    long _heldTick = -1;
    TitleFirstPersonView _held;

    /// <summary>The models in the world, rebuilt only when the tick or the cull frame moved.</summary>
    TitleWorldModel[] _lying = [];
    /// <summary>
    /// Both start at -1, so the first WorldModels read always gathers.
    /// </summary>
    long _lyingTick = -1, _lyingFrame = -1;
    TitleWorldModel[] _outline = [];
    long _outlineTick = -1;
    TitleWorldSprite[] _lights = [];
    long _lightsTick = -1;
    TitleGroundDecal[] _decals = [];
    long _decalsTick = -1;

    /// <summary>Where the tasks being added to this frame wait until the next one.</summary>
    public DynamicTasks Dynamic { get; } = new();

    /// <summary>
    /// Defaults to sounds with no definitions. Spawn replaces it through init with the sounds the
    /// surroundings were built with.
    /// </summary>
    public Igi2Sounds Sounds { get; private init; } = new(new Igi2SoundDefinitions(null), null);

    /// <summary>The status lines shown on screen and kept in the log.</summary>
    public Igi2StatusMessageScreen StatusMessages { get; } = new();

    public IReadOnlyList<Igi2AiStationaryGunHolderTask> Turrets { get; set; } = [];

    /// <summary>The windows this mission's hits have broken.</summary>
    public Igi2GlassContainer Glass { get; set; } = new();

    public IReadOnlyList<Igi2CarTask> Cars { get; set; } = [];

    /// <summary>Every gun the mission left mounted.</summary>
    public IReadOnlyList<Igi2StationaryGunTask> StationaryGuns { get; set; } = [];

    public Igi2NotifyList Notified { get; set; } = new();

    public IReadOnlyList<Igi2EditBoneObjTask> Figures { get; set; } = [];

    readonly List<Igi2LensflareQuad> _lensflareQuads = [];
    readonly Igi2MovementCamera _movementCamera = new();
    /// <summary>
    /// Remote players, kept in step with the trackers by AddNetworkHuman and RemoveNetworkHuman.
    /// </summary>
    readonly List<Igi2NetworkHuman> _networkHumans = [];

    /// <summary>
    /// Its offset is added to the player's own eye in EyePosition, and it is ticked first thing in
    /// Tick.
    /// </summary>
    public PredictionErrorSmoothing ViewError { get; } = new();

    internal List<PlayerRoster<IIgi2AreaOccupant>> AreaRosters { get; } = [];

    internal List<PlayerRoster<Igi2HumanPlayer>> SmokeRosters { get; } = [];

    readonly List<TitleBinocularContact> _contacts = [];
    long _contactsTick = -1;
    readonly List<(Vector3d, float)> _threats = [];
    readonly List<(Vector3d, float)> _glints = [];
    readonly List<string> _wheelChoices = [];
    readonly List<Igi2WeaponItem> _wheelItems = [];
    /// <summary>
    /// -1 means no pending pick. ChooseFromWheel sets it and TakeWheelPick consumes it on the next
    /// Tick.
    /// </summary>
    int _wheelPick = -1;

    public WeaponWheel Wheel { get; } = new();

    /// <summary>
    /// Private; Spawn builds the player and its surroundings and then calls this.
    /// </summary>
    private Igi2TitlePlayer(Igi2HumanPlayer human, Igi2PlayerWeapons weapons, Igi2LevelSurroundings surroundings)
    {
        Human = human;
        Weapons = weapons;
        _surroundings = surroundings;
        // Routes the surroundings' status messages to ShowStatusMessage with no sprite or sound;
        // an empty key throws there.
        surroundings.StatusMessage = key => ShowStatusMessage(key, "", "");
    }

    public Igi2HumanPlayer Human { get; }

    public Igi2PlayerWeapons Weapons { get; }

    public Igi2Inventory Inventory => Weapons?.Inventory;

    public Igi2Grenades Grenades { get; set; }

    public Igi2ExplosionWorld Explosions { get; set; }

    public IHostedHuman StoodFor { get; set; }

    public IAiPlayer StandIn => StoodFor?.StandIn as IAiPlayer;

    public ITitlePlayer StandInPlayer { get; set; }

    IExplosionScene ITitleWorldModels.Explosions => Explosions;

    public Igi2Soldiers Soldiers { get; set; }

    public Igi2AiWorld Ai { get; set; }

    public List<IIgi2Activatable> Activatables => _surroundings.Activatables;
    public Igi2CollisionWorld CollisionWorld => _surroundings.World;
    public Dictionary<int, Igi2ConveyorBeltTask> Conveyors => _surroundings.Conveyors;

    /// <summary>The materials the player and AI detection both read.</summary>
    public Igi2GameMaterials Materials
    {
        get => _surroundings.Materials;
        set => _surroundings.Materials = value;
    }

    public IPlacementMotion Motions { get; set; }
    public IPlacementDestruction Destruction { get; set; }
    public IPlacementPresence Presence { get; set; }
    public IPlacementVariant Variants { get; set; }
    public IPlacementVisibility Visibility { get; set; }

    public Igi2LevelRun Level { get; set; }
    public Igi2FlowState Flow { get; set; }

    internal Igi2EventWatch EventWatch { get; set; }

    public Igi2HumanPlayerInputTask Input { get; set; }

    public Igi2Computer Computer
    {
        get => Human.Computer;
        set => Human.Computer = value;
    }

    public bool IsCutscenePlaying => Level?.IsCutsceneRunning ?? false;

    public bool IsMenuEnabled => Flow?.IsMenuEnabled ?? true;

    public Vector3d Position => StandInPlayer?.Position ?? Human.Position;

    public Vector3d EyePosition => Level?.CutsceneView is { } camera
        ? camera.Position
        : (IsMapShown ? ComputerDisplay?.Map?.Position
        : StandInPlayer?.EyePosition
        ?? ((Human.CameraMode is 3 or 5
            ? _movementCamera.Position
            : Human.View.IsOverride ? Human.View.OverridePosition : Human.View.Position)
            + ViewError.Offset(0f))) ?? Human.Position;

    public Matrix3f ViewOrientation
    {
        get
        {
            if (Level?.CutsceneView is { } camera)
            {
                IReadOnlyList<float> o = camera.Orientation;
                // The cutscene orientation's columns become rows, with the second one negated.
                return Matrix3f.FromRows(new Vector3f(o[0], o[3], o[6]), new Vector3f(-o[1], -o[4], -o[7]),
                    new Vector3f(o[2], o[5], o[8]));
            }
            if (IsMapShown)
                return Igi2ComputerMap.Orientation;
            if (StandInPlayer is { } standIn)
                return standIn.ViewOrientation;
            Matrix3f view = Human.CameraMode is 3 or 5
                ? _movementCamera.Orientation
                : Human.View.IsOverride ? Human.View.OverrideOrientation : Human.View.Orientation;
            // The player's columns are taken in the order 1, 3, 2, so the look column becomes the
            // last row, matching the order used for the cutscene above.
            return Matrix3f.FromRows(new Vector3f(view.M11, view.M21, view.M31),
                new Vector3f(view.M13, view.M23, view.M33), new Vector3f(view.M12, view.M22, view.M32));
        }
    }

    /// <summary>Angular view size as a factor of the default.</summary>
    public float FieldOfViewScale => Level?.CutsceneView is { } camera ? camera.FieldOfView
        : (IsMapShown ? ComputerDisplay?.Map?.FieldOfView
        : StandInPlayer?.FieldOfViewScale
        ?? (Human.CameraMode is 3 or 5
            ? 1
            : Human.View.FieldOfView)) ?? 1;

    // -- First person: the held weapon, one frame at a time --

    public FentaTec.Game.Player.TitleFirstPersonView FirstPerson
    {
        get
        {
            if (StandInPlayer is not null)
                return Level?.CutsceneView is not null || IsComputerShown ? null
                    : (StandInPlayer as ITitleFirstPerson)?.FirstPerson;
            // The player's own gun is drawn only in camera mode 1, outside third person, with no
            // cutscene and no open computer.
            if (Level?.CutsceneView is not null || Human.CameraMode != 1
                || Human.IsThirdPerson || IsComputerShown)
                return null;
            // Built at most once per tick, with the current weapon's model, the attachments and
            // the muzzle flashes.
            if (_heldTick != _ticks)
            {
                _held = _firstPerson.Build(Human, Inventory?.Current?.WeaponType.FixedModel, _ticks,
                    ModelAttachments, Weapons?.Firing.Flashes);
                _heldTick = _ticks;
            }
            return _held;
        }
    }

    /// <summary>Every body the mission has moved off its definition, read by both views' models.</summary>
    public Igi2ModelAttachments ModelAttachments { get; set; }

    /// <summary>Every casing the mission has flung, shared with the viewport's task.</summary>
    public Igi2GunCasings Casings { get; set; }

    /// <summary>Throws the gun's spent casing out where it falls.</summary>
    internal void EjectCasing(Igi2CasingEjection ejection)
    {
        // Nothing is thrown without a casing pool or a held weapon model.
        if (Casings is null || Inventory?.Current?.WeaponType.FixedModel is not { } model)
            return;
        // In camera modes 3 and 5 the casing leaves the body's frame, as drawn in Gather.
        if (Human.CameraMode is 3 or 5 && Human.Model is { } body)
        {
            EjectFrom(Casings, ejection, Igi2BodyFrame.Build(
                Human, Human.BodyPose(), body.Name, model, _ticks, null), model, Human.TotalSpeed);
            return;
        }
        // Builds a fresh view without flashes rather than reusing the cached one, so ejecting does
        // not depend on FirstPerson having been read this tick.
        TitleFirstPersonView view = _firstPerson.Build(
            Human, model, _ticks, ModelAttachments, null);
        if (view is null)
            return;
        // WeaponObject selects the nth unposed part named like the weapon model. seen++ compares
        // before it increments, so 0 picks the first match and 1 the second.
        int seen = 0;
        foreach (TitleViewModelPart part in view.Parts)
        {
            if (part.Pose is null
                && string.Equals(part.Model, model, StringComparison.OrdinalIgnoreCase)
                && seen++ == ejection.WeaponObject)
            {
                // A part's offset is in the view's frame.
                Vector3f local = view.Orientation.Transposed().Transform(part.Position);
                // The transposed orientation brings the part's offset onto world axes before it is
                // added to the view origin.
                Vector3d at = new(view.Origin.X + local.X, view.Origin.Y + local.Y, view.Origin.Z + local.Z);
                Casings.Eject(ejection, part.Model, at, view.Orientation * part.Orientation, Human.TotalSpeed);
                return;
            }
        }
    }

    /// <summary>Throws the named gun part off from a body's pose.</summary>
    internal static void EjectFrom(Igi2GunCasings casings, in Igi2CasingEjection ejection,
        IReadOnlyList<TitleWorldModel> frame, string held, Vector3f holderSpeed)
    {
        // Same counting as in EjectCasing, but body-frame parts are already placed in the world,
        // so they are used as they stand.
        int seen = 0;
        foreach (TitleWorldModel part in frame)
        {
            if (part.Pose is null
                && string.Equals(part.Model, held, StringComparison.OrdinalIgnoreCase)
                && seen++ == ejection.WeaponObject)
            {
                casings.Eject(ejection, part.Model, part.Position, part.Orientation, holderSpeed);
                return;
            }
        }
    }

    /// <summary>The in-game menu.</summary>
    public Igi2InGameMenu Menu { get; set; }

    /// <summary>The mission's save slots.</summary>
    public Igi2MissionSaves Saves { get; set; }

    public ITitleSaveGames SaveGames => Saves;

    /// <summary>How the mission stands, from the level flow.</summary>
    public TitleMissionOutcome Outcome =>
        Level?.LevelFlow is not { } flow ? TitleMissionOutcome.Running
        : flow.Failed != 0 ? TitleMissionOutcome.Failed
        : flow.Complete != 0 ? TitleMissionOutcome.Completed
        : TitleMissionOutcome.Running;

    /// <summary>
    /// The carry-over is saved only when saves and a level exist and the level root holds a player
    /// task.
    /// </summary>
    public void MissionCompleted(int nextMissionId)
    {
        if (Saves is not null && Level is not null
            && FentaTec.Game.Player.PlayerSpawn.FindGameplayTask(Level.Root) is Igi2HumanPlayerTask human)
            Saves.SaveCarryOver(human, nextMissionId);
    }

    public Igi2LevelMines Mines { get; set; }

    public Igi2ScreenOverlay ScreenOverlay { get; set; }

    /// <summary>The models the viewport draws, culled by sector visibility where there is one.</summary>
    public IReadOnlyList<TitleWorldModel> WorldModels
    {
        get
        {
            // Without sector visibility the frame is -1 and no filter is passed, so every soldier
            // is gathered.
            Igi2SectorVisibility cull = Visibility as Igi2SectorVisibility;
            long frame = cull?.Frame ?? -1;
            // The cache is rebuilt when either the tick or the visibility's frame has changed
            // since the last build.
            if (_lyingTick != _ticks || _lyingFrame != frame)
            {
                // The infrared state is read at rebuild time and passed to each visibility test.
                bool infra = Human.IsInfraEnabled;
                _lying = Gather(cull is null ? null : body => cull.IsHumanVisible(body, infra));
                _lyingTick = _ticks;
                _lyingFrame = frame;
            }
            return _lying;
        }
    }

    /// <summary>Every model an outline is drawn over, hidden ones included.</summary>
    public IReadOnlyList<TitleWorldModel> OutlineModels
    {
        get
        {
            // Without sector visibility, outlines use the same array as WorldModels.
            if (Visibility is not Igi2SectorVisibility)
                return WorldModels;
            if (_outlineTick != _ticks)
            {
                _outline = Gather(null);
                _outlineTick = _ticks;
            }
            return _outline;
        }
    }

    /// <summary>Every model in the world at its current pose.</summary>
    TitleWorldModel[] Gather(Func<Igi2HumanSoldier, bool> isDrawn)
    {
        // Pickups lying in the world, drawn with their weapon model and a row-major orientation.
        IEnumerable<TitleWorldModel> lying =
            Human.Pickups?.Items.Select(p => new TitleWorldModel(p.WeaponType.FixedModel, p.Position, Rows(p.Orientation), null)) ?? [];

        // Thrown models: flying grenades, impact grenades that have a model, and missiles.
        IEnumerable<TitleWorldModel> thrown = Grenades is { } grenades
            ? grenades.Flying.Select(g => new TitleWorldModel(g.Model, g.Position, Rows(g.Orientation), null))
                 .Concat(grenades.Dynamic.Tasks.OfType<Igi2ImpactGrenade>().Where(g => g.Parameters.Model.Length != 0)
                       .Select(g => new TitleWorldModel(g.Parameters.Model, g.Position, Rows(g.Orientation), null)))
                 .Concat(grenades.Dynamic.Tasks.OfType<Igi2Missile>().Select(m => new TitleWorldModel(m.Model, m.Position, Rows(m.Body.Orientation), null)))
            : [];
        IEnumerable<TitleWorldModel> people = Soldiers?.Models(_ticks, isDrawn) ?? [];
        IEnumerable<TitleWorldModel> on = Figures.SelectMany(f => f.Models(_ticks));
        IEnumerable<TitleWorldModel> guns = StationaryGuns.Select(g => g.Barrel()).OfType<TitleWorldModel>();
        IEnumerable<TitleWorldModel> wrecks = Cars.Select(c => c.Wreck()).OfType<TitleWorldModel>();
        IEnumerable<TitleWorldModel> mines = Mines is { } laid
            ? laid.Laid.Select(m => new TitleWorldModel(m.Explosive.Model, m.Position, Rows([.. m.Frame]), null))
            : [];

        // The player's own body is drawn only in camera modes 3 and 5, matching where EjectCasing
        // throws from the body.
        IReadOnlyList<TitleWorldModel> held = Human.CameraMode is 3 or 5 && Human.Model is { } model
            ? Igi2BodyFrame.Build(Human, Human.BodyPose(), model.Name,
                Inventory?.Current?.WeaponType.FixedModel, _ticks, Weapons?.Firing.Flashes)
            : [];
        IEnumerable<TitleWorldModel> casings = Casings?.Models() ?? [];
        IEnumerable<TitleWorldModel> debris = Explosions is { } e
            ? ExplosionPieceModels.Of(e, _ticks)
            : [];
        // Models are appended in a fixed order: pickups, thrown, soldiers, figures, guns, wrecks,
        // mines, own body, casings, debris, remote players.
        var all = new List<TitleWorldModel>();
        all.AddRange(lying);
        all.AddRange(thrown);
        all.AddRange(people);
        all.AddRange(on);
        all.AddRange(guns);
        all.AddRange(wrecks);
        all.AddRange(mines);
        all.AddRange(held);
        all.AddRange(casings);
        all.AddRange(debris);
        all.AddRange(NetworkModels());
        // Copied into an array so a cached result stays fixed until the next rebuild.
        return [.. all];
    }

    /// <summary>Builds a title player standing at the given place and heading.</summary>
    public static Igi2TitlePlayer Spawn(Igi2CollisionWorld world, Igi2HumanPlayerGeneral general,
        Vector3d position, float gamma, AiDifficulty difficulty, Igi2AnimationLibrary clips = null,
        Igi2BoneHierarchy rig = null, Igi2PlayerWeapons weapons = null, Igi2BoneHierarchy firstPersonRig = null,
        Igi2Sounds sounds = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(general);
        // The surroundings and the title player share one set of sounds, made fresh when none is
        // given.
        sounds ??= new Igi2Sounds(new Igi2SoundDefinitions(null), null);
        var surroundings = new Igi2LevelSurroundings(world, sounds);
        // The clips of whatever the man holds, the unarmed set without it.
        IIgi2PlayerWeaponControl weapon = (IIgi2PlayerWeaponControl)weapons ?? new Igi2NoWeaponControl();
        // The body-clip delegate runs when the animation asks for clips, so it always sees the
        // control's current weapon.
        var animation = new Igi2HumanAnimation(clips, rig, Igi2PlayerStateAnimations.Table,
            () => weapon.BodyClips(rig));
        var player = new Igi2HumanPlayer(weapon, animation, surroundings)
        {
            General = general,
            Position = position,
            Gamma = gamma,
            IdealGamma = gamma,
        };
        // Set after the player exists, because the player itself is built with these surroundings.
        surroundings.Owner = player;
        // The first-person rig beside the body's own, so the gun is drawn where it is held.
        player.View.ObjectRig = firstPersonRig;
        animation.TriggerTarget = player.BodyTriggers;
        // Yaw-only rotation from gamma, written row by row into the orientation.
        float[] rotation = EngineEuler.Rotation(0, 0, gamma);
        player.Orientation = new Matrix3f(
            rotation[0], rotation[1], rotation[2],
            rotation[3], rotation[4], rotation[5],
            rotation[6], rotation[7], rotation[8]);
        // Create, then the collision offset, then the view body update, so the view is placed from
        // the final collision height.
        player.Create(difficulty);
        player.MaintainCollisionZOffset();
        player.UpdateViewBody(false);
        return new Igi2TitlePlayer(player, weapons, surroundings) { Sounds = sounds };
    }

    /// <summary>Takes one frame of input and runs the player for one tick.</summary>
    public void Tick(in TitlePlayerInput input)
    {
        ViewError.Tick();
        // Held also includes title presses, so a press counts as held in the same frame. Desktop
        // actions are mapped through the Actions table first.
        Igi2PlayerAction held = (Igi2PlayerAction)((ulong)Map(input.Held) | input.TitleHeld | input.TitlePressed);
        Igi2PlayerAction pressed = (Igi2PlayerAction)((ulong)Map(input.Pressed) | input.TitlePressed);
        _reader.MouseSensitivity = input.MouseSensitivity;
        Human.SteadyTurns = GameplayCVars.SteadyTurns.Value;
        // The input's invert flag is passed negated to both the reader and the human.
        _reader.InvertMouse = !input.InvertMouse;
        Human.InvertMouse = !input.InvertMouse;
        // An unfiltered mouse is honoured only while look preview is allowed.
        Human.UnfilteredMouse = input.UnfilteredMouse && CanPreviewLook;
        _lookInput = input;
        _rawKeys = input.Raw;
        _reader.Read(new Igi2PlayerInputState(
            Analog(input.MouseX, Human.UnfilteredMouse), Analog(input.MouseY, Human.UnfilteredMouse), held, pressed),
            _frame);
        // Runs after the reader, so a wheel pick overwrites the frame slot the reader wrote.
        TakeWheelPick();
        // With a level, the level tick drives the simulation. Without one, the player pass, the
        // dynamic tasks and the delayed pass run here in that order.
        if (Level is { } level)
        {
            if (Flow is not null) Flow.IsBreakKeyDown = input.BreakCutscene;
            level.Tick();
            Glass.Run();
            StatusMessages.Run();
        }
        else
        {
            RunPlayer();
            Dynamic.Run();
            RunPlayerDelayed();
            StatusMessages.Run();
        }
        // The movement camera gets raw counts scaled by 1/255, without Analog's clamp.
        _movementCamera.Run(Human, CollisionWorld, input.MouseX * CountsToAnalog, input.MouseY * CountsToAnalog);
        ResetLook();
        Casings?.Run();
        // Reads the binoculars after the simulation has moved the view.
        ReadBinoculars();
        Sounds.Run();
        // Incremented before the event watch observes, so caches read after this tick rebuild.
        _ticks++;
        if (Level is not null)
            EventWatch?.Observe();
    }

    /// <summary>The player's own pass, or the stand-in's while one holds him.</summary>
    internal void RunPlayer()
    {
        if (StoodFor is not null)
        {
            if (StandInPlayer is { } inner)
            {
                inner.Tick(_lookInput);
                if (StandIn is not IAiPlayer { IsDead: true })
                    Human.OfferGenericPickups(inner.EyePosition);
            }
            return;
        }
        // The player's own shots run first, then each remote player's.
        Weapons?.RunGunShot();
        RunNetworkGunShots();
        if (Level is { } level)
        {
            if (Input is { } player)
            {
                player.Run(level);
                // The input task runs against the level and then applies its values to `_frame`;
                // the computer's enabled flag follows the task each tick.
                player.Apply(_frame);
                if (Computer is not null)
                    Computer.IsEnabled = player.IsComputerEnabled;
            }
            // Defers the delayed pass through the level instead of running it here.
            level.Delay(RunPlayerDelayed);
        }
    }

    /// <summary>What runs at the end of every player pass.</summary>
    private void RunPlayerDelayed()
    {
        Human.Pickups?.Run();
        Human.View.RunZoom();
        // The smoothed look writes frame slots 0 and 1 before Human.Update reads the frame.
        if (Human.UnfilteredMouse)
            WriteSmoothLook();
        // The tick count is truncated to int for the human.
        Human.Ticks = (int)_ticks;
        Human.Update(_frame);
        Human.RunDelayed();
        RunNetworkHumans();
        // Saves are handled before the computer runs, and the display runs last, so it sees this
        // tick's computer state.
        RunComputerSaves();
        Computer?.Run();
        RunComputerDisplay();
    }

    /// <summary>
    /// Nine floats in row-major order.
    /// </summary>
    private static Matrix3f Rows(float[] m) => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);

    /// <summary>A mouse count as the analog a channel reads, capped to one unless the mouse is unfiltered.</summary>
    private static float Analog(float counts, bool unfilteredMouse = false)
    {
        // X87Single carries the multiply in its own float type. 255 counts give 1; 510 give 2 when
        // unfiltered and 1 when filtered.
        float analog = ((X87Single)(double)counts * (X87Single)CountsToAnalog).F;
        return unfilteredMouse ? analog : Math.Clamp(analog, -1f, 1f);
    }

    /// <summary>
    /// Sets each mapped action whose desktop flag is set; desktop flags missing from the table are
    /// dropped.
    /// </summary>
    private static Igi2PlayerAction Map(PlayerAction actions)
    {
        Igi2PlayerAction result = Igi2PlayerAction.None;
        foreach ((PlayerAction button, Igi2PlayerAction action) in Actions)
        {
            if ((actions & button) != 0)
                result |= action;
        }
        return result;
    }

    /// <summary>
    /// Diagnostic lines: three about the level and the player, then two for each of the eight
    /// soldiers nearest by squared distance. Only the first three are produced when there are no
    /// soldiers.
    /// </summary>
    public IEnumerable<string> DescribeActors()
    {
        yield return $"levelTicks={Level?.Ticks}, flowTick={Level?.LevelFlow?.Tick}, " +
            $"aiTick={Ai?.LevelTick()}, playerTicks={_ticks}, guards={Soldiers?.Bodies.Count ?? 0}, " +
            $"ai={Ai is not null}, defaultScript={Ai?.Default is not null}, " +
            $"squadScript={Ai?.SquadDefault is not null}, " +
            $"nativeNamespaceMatches={ReferenceEquals(Ai?.Natives, Level?.Natives)}, cutscene={IsCutscenePlaying}";
        yield return $"playerTeam={Human.Team}, playerActive={Human.DetectionInfo().IsActive}, " +
            $"playerDead={Human.IsDead}, aiPlayerMatches={ReferenceEquals(Ai?.Players.Primary, Human)}, " +
            $"playerPosition={Human.Position}";
        yield return $"playerState={Human.Locomotion.CurrentState}, action={Human.ActionState}, " +
            $"held={Inventory?.Current?.WeaponType.WeaponName}, zoomAllowed={Human.IsZoomedModeAllowed}, " +
            $"overlayStatus={Weapons?.Firing.OverlayStatus}, overlay={ZoomOverlay}";
        var soldiers = Soldiers?.Bodies.OrderBy(body => (body.Position - Human.Position).LengthSquared).Take(8);
        if (soldiers is null)
            yield break;
        foreach (Igi2HumanSoldier body in soldiers)
        {
            Igi2HumanAi mind = body.Mind as Igi2HumanAi;
            string clip = (body.Animation as Igi2HumanAnimation)?.Main.Clip?.Name ?? "none";
            yield return $"AI {mind?.Task.Id}: active={body.IsActive}, dead={body.IsDead}, " +
                $"bodyTicks={body.MissionTime}, started={mind?.HasStarted}, script={mind?.Script is not null}, " +
                $"graph={mind?.Task.GraphId}/{mind?.Graph is not null}, squad={mind?.Squad is not null}, " +
                $"state={body.Locomotion.CurrentState}, clip={clip}, " +
                $"animation={body.Animation.MainTime}/{body.Animation.MainTotalTime}, step={body.Animation.MainTimeStep}, " +
                $"animSpeed={mind?.Tweaks[35]}, position={body.Position}";
            yield return $"  team={body.Team}, locked={body.Channels.IsLocked}, signal={body.Signal}, " +
                $"upper={body.UpperBodyState}, action={mind?.Actions.Top?.Run?.Method.Name}, " +
                $"child={mind?.Actions.Top?.ChildRun?.Method.Name}, patrols={mind?.Patrols.Count}, " +
                $"enemies={mind?.Detection.Enemies.Count}, visible={mind?.VisibleTargetCount()}, " +
                $"squadState={mind?.Squad?.State}, squadTargets={mind?.Squad?.Targets.Count}, " +
                $"ammo={mind?.AmmoInWeapon()}, allowedFire={mind?.IsAllowedToFire}, " +
                $"fireDelay={mind?.FireDelayTimer}";
        }
    }

    /// <summary>The level's lens flares, projected onto a screen of the given size.</summary>
    public IReadOnlyList<Igi2LensflareQuad> Lensflares(int width, int height)
    {
        _lensflareQuads.Clear();
        // Returns the cleared shared list when there is no level or the screen has no size.
        if (Level is not { } level || width <= 0 || height <= 0)
            return _lensflareQuads;
        if (!ReferenceEquals(_lensflaresOf, level))
        {
            _lensflares = [.. level.Root.Descendants().OfType<Igi2LensflareTask>()];
            _lensflaresOf = level;
        }
        if (_lensflares is not { Length: > 0 } flares)
            return _lensflareQuads;
        Vector3d eye = EyePosition;
        Matrix3f view = ViewOrientation;
        // Field-of-view values at or below 0.0001 are replaced by 1, keeping the focal length
        // finite.
        float fieldOfView = Human.View.FieldOfView > 0.0001f ? Human.View.FieldOfView : 1f;
        // Half the width over the field of view: a width of 1280 with a field of view of 0.5 gives
        // a focal length of 1280.
        double focal = width * 0.5 / fieldOfView;
        foreach (Igi2LensflareTask flare in flares)
        {
            flare.FollowDirlight();
            Vector3f direction = flare.Direction;
            // The flare direction is scaled to 100,000 metres (409,600,000 units), so the sun
            // point lies far beyond the level.
            var toward = new Vector3d(direction.X * 409_600_000d, direction.Y * 409_600_000d, direction.Z * 409_600_000d);
            double x = view.M11 * toward.X + view.M12 * toward.Y + view.M13 * toward.Z;
            double y = view.M21 * toward.X + view.M22 * toward.Y + view.M23 * toward.Z;
            double z = view.M31 * toward.X + view.M32 * toward.Y + view.M33 * toward.Z;
            // Depth z > 0 means the point is in front of the eye. Points behind it are sent to
            // (-1, -1) instead of being projected.
            System.Numerics.Vector2 screen = z > 0
                ? new System.Numerics.Vector2((float)(width * 0.5 + x / z * focal), (float)(height * 0.5 - y / z * focal))
                : new System.Numerics.Vector2(-1f, -1f);
            // Visibility is passed as a delegate, so the flare decides whether the sun line is
            // traced at all.
            _lensflareQuads.AddRange(flare.Frame(screen, (float)z, System.Numerics.Vector2.Zero,
                new System.Numerics.Vector2(width, height),
                () => SunSeen(eye, new Vector3d(eye.X + toward.X, eye.Y + toward.Y, eye.Z + toward.Z))));
        }
        return _lensflareQuads;
    }

    /// <summary>How much of the sun shows through whatever lies between it and the eye.</summary>
    private float SunSeen(Vector3d eye, Vector3d sun)
    {
        if (Materials is not { } materials)
            return 1f;
        var sight = new WorldLineOfSight(eye, sun, materials)
        {
            Includes = owner => owner != Human,
        };
        CollisionWorld.LineOfSight(sight, uint.MaxValue);
        // The transparency applies only when something was struck; otherwise the sun shows fully.
        return sight.IsHit ? sight.Transparency : 1f;
    }

    /// <summary>
    /// Look preview, unfiltered mouse and TryPlace all need no cutscene, a living player, and no
    /// locks or overrides.
    /// </summary>
    public bool CanPreviewLook =>
        !IsCutscenePlaying && !Human.IsDead && !Human.IsLockOrientation && !Human.View.IsLockOrientation
        && !Human.View.IsOverride && !Human.Channels.IsLocked;

    public Matrix3f LookOrientation => Look.Orientation;

    public void GatherLook(float mouseX, float mouseY, float sensitivity, bool invertMouse) =>
        Look.Gather(mouseX, mouseY, sensitivity, invertMouse);

    public void ResetLook() => Look.Reset();

    public Matrix3f PreviewLook(float mouseX, float mouseY, float sensitivity, bool invertMouse) =>
        Look.Preview(mouseX, mouseY, sensitivity, invertMouse);

    private TitleLookPreview Look => _look ??= new TitleLookPreview(
        () => CanPreviewLook,
        () => (Human.Gamma, Human.View.IdealPitch),
        SmoothAim,
        Aim);

    /// <summary>
    /// Yaw decreases and pitch increases with mouse movement, both scaled by the zoom sensitivity.
    /// Pitch is clamped to ±1.4835299 radians, which is 85 degrees.
    /// </summary>
    private (float, float) SmoothAim(float mouseX, float mouseY, float sensitivity, bool invertMouse, float gamma, float pitch)
    {
        MouseLookSettings settings = MouseLookSettings.FromSensitivity(sensitivity, invertMouse);
        float zoom = MouseLookSettings.ZoomSensitivityScale(Human.View.FieldOfView);
        return (((X87Single)gamma - (X87Single)settings.YawDelta(mouseX) * (X87Single)zoom).F,
            Math.Clamp(((X87Single)pitch + (X87Single)settings.PitchDelta(mouseY) * (X87Single)zoom).F, -1.4835299f, 1.4835299f));
    }

    /// <summary>Writes the smoothed look into the turn and pitch channels.</summary>
    private void WriteSmoothLook()
    {
        (float gamma, float pitch) = Look.Next(_lookInput.MouseX, _lookInput.MouseY, _lookInput.MouseSensitivity, _lookInput.InvertMouse);
        // The angle change divided by π times the field of view gives the channel value. With a
        // field of view of 1, a yaw change of -0.0314 writes 0.01. A zero scale writes 0.
        X87Single scale = (X87Single)3.1415927f * (X87Single)Human.View.FieldOfView;
        _frame[0] = scale.Value == 0d ? 0f : (-((X87Single)gamma - (X87Single)Human.Gamma) / scale).F;
        _frame[1] = scale.Value == 0d ? 0f : (((X87Single)pitch - (X87Single)Human.View.IdealPitch) / scale).F;
    }

    /// <summary>
    /// Pitch goes on the first axis and yaw on the third, with no roll.
    /// </summary>
    private static Matrix3f Aim(float gamma, float pitch) =>
        Igi2Pose.FromAngles(default, new Vector3f(pitch, 0f, gamma)).ToMatrix();

    public IReplicatedWorld CreateReplicatedWorld(bool includesHost) =>
        new Igi2ReplicatedWorld(this) { IncludesHost = includesHost };

    public IReplicatedClientWorld CreateClientWorld() => new Igi2ClientWorld(this);

    /// <summary>The session names its map by the running mission's number.</summary>
    string IReplicatedTitle.Map => MissionId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A read-only view of the live frame array, so it changes on the next Tick.
    /// </summary>
    public ReadOnlySpan<float> LastFrame => _frame;

    public IEnumerable<GameTask> LevelTasks()
    {
        // Prefers the running level's root, then LevelRoot, and falls back to empty when both are
        // null.
        IEnumerable<GameTask> tasks = (Level?.Root ?? LevelRoot)?.Descendants();
        return tasks ?? [];
    }

    internal GameTask LevelRoot { get; set; }

    public long TickCount => _ticks;

    public IReadOnlyList<Igi2NetworkHuman> NetworkHumans => _networkHumans;

    internal Igi2PlayerSpawnKit SpawnKit { get; set; }

    internal Func<Igi2NetworkHuman, IDisposable> NetworkRewind { get; set; }

    /// <summary>Adds a remote player to the world and to everything that tracks players.</summary>
    public Igi2NetworkHuman AddNetworkHuman(string model, Vector3d position, float gamma, int team)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Returns null when no spawn kit has been set.
        if (SpawnKit is not { } kit)
            return null;
        Igi2NetworkHuman player = Igi2NetworkHumanFactory.Make(this, kit, _surroundings, model, position, gamma, team);
        _networkHumans.Add(player);
        // The human is registered with the map humans (when that list is a List), detection,
        // explosions, the AI players and both roster sets. RemoveNetworkHuman undoes the same set.
        Igi2HumanPlayer human = player.Human;
        (MapHumans as List<Igi2Human>)?.Add(human);
        (Ai?.Detection ?? _surroundings.Detection)?.Register(human);
        Explosions?.AddTarget(human);
        Ai?.Players.Add(human);
        foreach (PlayerRoster<IIgi2AreaOccupant> roster in AreaRosters)
            roster.Add(human);
        foreach (PlayerRoster<Igi2HumanPlayer> roster in SmokeRosters)
            roster.Add(human);
        return player;
    }

    /// <summary>Takes a remote player out of the world and out of everything that tracks players.</summary>
    public bool RemoveNetworkHuman(Igi2NetworkHuman player)
    {
        ArgumentNullException.ThrowIfNull(player);
        // An unknown player returns false and nothing is touched.
        if (!_networkHumans.Remove(player))
            return false;
        Igi2HumanPlayer human = player.Human;
        (MapHumans as List<Igi2Human>)?.Remove(human);
        (Ai?.Detection ?? _surroundings.Detection)?.Remove(human);
        Explosions?.RemoveTarget(human);
        Ai?.Players.Remove(human);
        foreach (PlayerRoster<IIgi2AreaOccupant> roster in AreaRosters)
            roster.Remove(human);
        foreach (PlayerRoster<Igi2HumanPlayer> roster in SmokeRosters)
            roster.Remove(human);
        // Also removes the collider from the player's world, which adding never registered here.
        if (human.Collider is { } collider)
            player.World.RemoveBody(collider);
        return true;
    }

    /// <summary>
    /// Remote players without a model are skipped; each one is drawn from its own body frame with
    /// its held weapon and flashes.
    /// </summary>
    private IEnumerable<TitleWorldModel> NetworkModels()
    {
        foreach (Igi2NetworkHuman player in _networkHumans)
        {
            if (player.Human.Model is not { } model)
                continue;
            foreach (TitleWorldModel part in Igi2BodyFrame.Build(player.Human, player.Human.BodyPose(), model.Name,
                player.Weapons?.Inventory.Current?.WeaponType.FixedModel, _ticks, player.Weapons?.Firing.Flashes))
                yield return part;
        }
    }

    private void RunNetworkGunShots()
    {
        foreach (Igi2NetworkHuman player in _networkHumans)
        {
            if (player.Weapons is { } weapons)
            {
                // Each remote's shots run inside the disposable returned by NetworkRewind, which
                // is disposed right after. A null rewind runs them as they stand.
                using (NetworkRewind?.Invoke(player))
                    weapons.RunGunShot();
            }
        }
    }

    /// <summary>
    /// The delayed pass for each remote player, run after the player's own update.
    /// </summary>
    private void RunNetworkHumans()
    {
        foreach (Igi2NetworkHuman player in _networkHumans)
            player.RunDelayed(_ticks);
    }

    /// <summary>
    /// Needs no cutscene, a living player and the binocular overlay.
    /// </summary>
    public bool IsBinocularsOpen => !IsCutscenePlaying && !Human.IsDead && ZoomOverlay == BinocularOverlayType;

    public float BinocularHeadingRadians
    {
        get
        {
            Matrix3f view = Human.View.Orientation;
            float heading = Igi2Pose.DirectionGamma(new Vector3f(view.M12, view.M22, view.M32));
            // Wraps the heading into 0 to 2π by adding 6.2831855 to negative values.
            return heading < 0f ? heading + 6.2831855f : heading;
        }
    }

    /// <summary>
    /// The default field of view over the current one, so halving the field of view reads as 2×
    /// magnification. Near-zero values read as 1.
    /// </summary>
    public float BinocularMagnification =>
        Human.View.FieldOfView > 0.0001f ? Igi2HumanView.DefaultFieldOfView / Human.View.FieldOfView : 1f;

    /// <summary>
    /// Null when the binoculars are closed or the sight line struck nothing; otherwise units over
    /// 4096.
    /// </summary>
    public float? BinocularRangeMetres =>
        IsBinocularsOpen && ZoomRange is { } range ? (float)(range / 4096d) : null;

    /// <summary>The marks the binoculars show this tick, fading once out of sight and pulsing when new.</summary>
    public IReadOnlyList<TitleBinocularContact> BinocularContacts
    {
        get
        {
            // Built at most once per tick, so all reads in one frame share one list.
            if (_contactsTick == _ticks)
                return _contacts;
            _contactsTick = _ticks;
            _contacts.Clear();
            if (!IsBinocularsOpen)
                return _contacts;
            long now = BinocularClock;
            for (int i = 0; i < _marks.Length; i++)
            {
                if (_marks[i] is not { } mark)
                    continue;
                // Active marks show fully, and inactive ones fade over 3000 ms: 1500 ms unseen
                // gives 0.5.
                float fade = mark.IsActive ? 1f : Math.Clamp(1f - (now - mark.LastSeen) / 3000f, 0f, 1f);
                if (fade <= 0f)
                    continue;
                float pulse = Math.Clamp(1f - (now - mark.FirstSeen) / PulseMilliseconds, 0f, 1f);
                // A dead body gets the disabled colour whatever its team.
                BinocularMarkerColor colour = mark.Body.IsDead ? BinocularMarkerColor.Disabled
                    : mark.IsFriendly ? BinocularMarkerColor.Team
                    : BinocularMarkerColor.Hostile;
                Vector3d at = mark.Body.Position;
                _contacts.Add(new TitleBinocularContact(mark.Body, new Vector3d(at.X, at.Y, at.Z + ContactMiddle),
                    ContactHalfHeight, colour, i, fade, 1f + PulseWidth * pulse));
            }
            return _contacts;
        }
    }

    /// <summary>Puts the player on the ground below the camera, facing along its yaw.</summary>
    public bool TryPlace(Vector3d cameraPosition, float yaw)
    {
        if (!CanPreviewLook)
            return false;
        var ground = new WorldLineTrace(1) { Mesh = 1 };
        // Starts 0.4 metres above the camera (1638.4 units) and searches 500 metres down for
        // ground. Without a hit, the player stays where he was.
        ground.Starts[0] = new Vector3d(cameraPosition.X, cameraPosition.Y,
            ((X87Single)cameraPosition.Z + (X87Single)1638.4).Value);
        CollisionWorld.NextZ(ground, new double[] { -2_048_000d }, uint.MaxValue);
        if (!ground.Intersections[0].IsHit)
            return false;
        Vector3d at = ground.Intersections[0].Position;
        // Every speed is zeroed, so the move carries no momentum into the next tick.
        Human.Position = at;
        Human.WorldPreviousPosition = at;
        Human.Speed = default;
        Human.AccumulatedSpeed = default;
        Human.ImpactSpeed = default;
        Human.TotalSpeed = default;
        Human.SlidingSpeed = default;
        Human.GroundMovementSpeed = default;
        Human.DeltaTranslation = default;
        Human.Alpha = 0f;
        // The yaw is negated to give the player's gamma.
        Human.Gamma = -yaw;
        Human.IdealGamma = Human.Gamma;
        Human.Orientation = Igi2Pose.FromAngles(default, new Vector3f(0f, 0f, Human.Gamma)).ToMatrix();
        // Channels, the frame and the look preview are all cleared, so no stale input acts after
        // the move.
        Human.Channels.Restore(ReadOnlySpan<float>.Empty, ReadOnlySpan<float>.Empty);
        Array.Clear(_frame);
        ResetLook();
        Human.Locomotion.Enter(0, Human);
        // 0.2 metres of ground tolerance for the collision step below, which can adjust the final
        // position.
        Human.GroundTolerance = 819.2f;
        Human.MaintainCollisionZOffset();
        Human.GroundCollision(at, ref at, Human.GroundTolerance);
        Human.Position = at;
        Human.UpdatePlatformPosition(true, true);
        // Pitch is kept across LookAhead, which would otherwise change it.
        float pitch = Human.View.IdealPitch;
        Human.View.LookAhead();
        Human.View.Pitch = pitch;
        Human.View.IdealPitch = pitch;
        Human.View.ImpactOffset = 0f;
        Human.View.ShakeFactor = 0f;
        Human.TouchPose();
        Human.UpdateViewBody(false);
        // Forces FirstPerson to rebuild at the new position.
        _heldTick = -1;
        return true;
    }

    /// <summary>Shows a localized status line once, as the level's own messages do.</summary>
    public void ShowStatusMessage(string key, string sprite = "", string sound = "")
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Queued as a dynamic task on the level when there is one, or on the player's own Dynamic
        // otherwise. It times against the level flow tick when available, or against the player's
        // ticks.
        var message = new Igi2StatusMessageTask
        {
            Text = key,
            Sprite = sprite,
            Sound = sound,
            IsLocalized = true,
            IsForceSend = true,
            IsSendOnce = true,
            Strings = Strings,
            Screen = StatusMessages,
            Sounds = Sounds,
            Listener = () => Human.View.Position,
        };
        message.InitText();
        (Level?.Dynamic ?? Dynamic).Add(new SaidLine(message, () => Level?.LevelFlow?.Tick ?? (int)_ticks));
    }

    /// <summary>Every soldier who sees the player, over his eyes, weighted by how sure he is.</summary>
    public IReadOnlyList<(Vector3d, float)> Threats()
    {
        _threats.Clear();
        foreach (Igi2Human human in MapHumans)
        {
            if (human is not Igi2HumanSoldier soldier || human.IsDead)
                continue;
            if (soldier.Mind is not Igi2HumanAi mind || ReferenceEquals(human, Human))
                continue;
            Igi2AiDetection detection;
            // Reading Detection can throw InvalidOperationException; such soldiers are skipped.
            try
            {
                detection = mind.Detection;
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            foreach (Igi2DetectionItem item in detection.Enemies)
            {
                if (ReferenceEquals(item.Target, Human) && item.IsFullVisible)
                {
                    // While identifying, the weight rises from 0.5 to 0.9 over 60 level ticks
                    // after the soldier first saw the player. 30 ticks give 0.7; a fully
                    // identified sighting weighs 1.
                    float weight = item.IsIdentifying
                        ? 0.5f + 0.4f * Math.Clamp((mind.World.LevelTick() - item.BecameVisibleTick) / 60f, 0f, 1f)
                        : 1f;
                    Vector3d eyes = Igi2Human.EyesAt(soldier.Position, soldier.Pose);
                    _threats.Add((new Vector3d(eyes.X, eyes.Y, eyes.Z + OverEyes), weight));
                    // One threat per soldier, from the first matching sighting.
                    break;
                }
            }
        }
        return _threats;
    }

    /// <summary>The scopes of soldiers aiming at the player, with how strongly each glints.</summary>
    public IReadOnlyList<(Vector3d, float)> ScopeGlints()
    {
        _glints.Clear();
        Igi2CollisionWorld world = CollisionWorld;
        Vector3d eye = EyePosition;
        foreach (Igi2Human human in MapHumans)
        {
            if (human is not Igi2HumanSoldier soldier || human.IsDead)
                continue;
            if (soldier.Mind is not Igi2HumanAi mind || ReferenceEquals(human, Human))
                continue;
            // Only soldiers holding a scoped weapon can glint.
            if (!ScopedWeapons.IsScoped(soldier.Weapon.Inventory?.Current?.WeaponType.WeaponId))
                continue;
            Igi2DetectionView view = mind.DetectionView;
            float[] orientation = view.Orientation;
            Vector3d from = view.Position;
            double dx = eye.X - from.X;
            double dy = eye.Y - from.Y;
            double dz = eye.Z - from.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Eyes within one unit are skipped, which keeps the division below away from zero.
            if (distance < 1d)
                continue;
            // The angle between the soldier's view line (entries 1, 4 and 7) and the direction to
            // the player's eye.
            float angle = (float)Math.Acos(Math.Clamp(
                (orientation[1] * dx + orientation[4] * dy + orientation[7] * dz) / distance, -1d, 1d));
            // 0.23 is the gap between the no-glint and full-glint angles. An angle of 0.325 gives
            // (0.44 − 0.325) / 0.23 = 0.5.
            float glint = Math.Clamp((GlintNoAngle - angle) / 0.23f, 0f, 1f);
            if (glint <= 0f)
                continue;
            Igi2AiDetection detection;
            try
            {
                detection = mind.Detection;
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            // The line starts where detection finds the soldier's own body left behind, so his
            // body does not block it.
            Vector3d clear = detection.ClearOf(from, eye);
            IWorldMaterialTransparency materials = Materials;
            var sight = new WorldLineOfSight(clear, eye, materials ?? detection.World.Materials)
            {
                Includes = owner => owner != Human && owner != soldier,
            };
            world.LineOfSight(sight, uint.MaxValue);
            // A glint needs a clear line and a sighting of the player that is fully seen or came
            // from a gunshot.
            if (!sight.IsBlocked && detection.Enemies.Any(item => ReferenceEquals(item.Target, Human) && IsOnto(item)))
                _glints.Add((ScopeAt(soldier, from, dx / distance, dy / distance, dz / distance), glint));
        }
        return _glints;
    }

    /// <summary>Where the held weapon's scope sits on the line from the soldier's eye toward the player.</summary>
    private static Vector3d ScopeAt(Igi2HumanSoldier soldier, Vector3d eye, double dx, double dy, double dz)
    {
        if (Igi2BodyFrame.HeldWeaponAt(soldier, soldier.BodyPose(), soldier.Weapon.Inventory?.Current?.WeaponType.FixedModel) is not { } held)
            return eye;
        // Projects the held weapon onto the line toward the player. When the weapon lies behind
        // the eye, its own position is used.
        double along = (held.X - eye.X) * dx + (held.Y - eye.Y) * dy + (held.Z - eye.Z) * dz;
        return along <= 0d ? held : new Vector3d(eye.X + dx * along, eye.Y + dy * along, eye.Z + dz * along);
    }

    private static bool IsOnto(Igi2DetectionItem item) => item.HasBeenFullVisible || item.IsCreatedByGunShot;

    /// <summary>The highest alert any soldier holds toward the player.</summary>
    public PlayerAlertStatus AlertStatus()
    {
        PlayerAlertStatus status = PlayerAlertStatus.None;
        foreach (Igi2Human human in MapHumans)
        {
            if (human is not Igi2HumanSoldier soldier || human.IsDead)
                continue;
            if (soldier.Mind is not Igi2HumanAi mind || ReferenceEquals(human, Human))
                continue;
            // Searching (an alarmed soldier) is raised here but can be replaced below by any higher status that detection
            // reports.
            if (mind.IsAlarmed && status < PlayerAlertStatus.Searching)
                status = PlayerAlertStatus.Searching;
            Igi2AiDetection detection;
            try
            {
                detection = mind.Detection;
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            foreach (Igi2DetectionItem item in detection.Enemies)
            {
                if (ReferenceEquals(item.Target, Human) && IsOnto(item))
                {
                    // The status rises in order: not fully visible is Suspicious, then
                    // Alarm (identifying), then Detected (spotted). Only the highest across all soldiers is kept.
                    PlayerAlertStatus level = !item.IsFullVisible ? PlayerAlertStatus.Suspicious
                        : item.IsIdentifying ? PlayerAlertStatus.Alarm
                        : PlayerAlertStatus.Detected;
                    if (level > status)
                        status = level;
                }
            }
        }
        return status;
    }

    /// <summary>The first objective neither complete nor failed, with its place if it has one.</summary>
    public (string, Vector3d?)? CurrentObjective()
    {
        IReadOnlyList<ComputerObjective> objectives = Human.Computer?.Objectives?.Objectives;
        if (objectives is null)
            return null;
        foreach (ComputerObjective objective in objectives)
        {
            // Objectives with empty text are skipped. The place is resolved the same way
            // ObjectivesView resolves it.
            if (objective.TextResource.Length != 0 && !objective.IsComplete && !objective.IsFailed)
                return (Strings?.Get(objective.TextResource) ?? objective.TextResource, ObjectivePlace(objective));
        }
        return null;
    }

    /// <summary>The selectable weapons by category and number, and which of them is held.</summary>
    public (IReadOnlyList<string>, int) WheelChoices()
    {
        _wheelChoices.Clear();
        _wheelItems.Clear();
        int current = -1;
        if (Inventory is { } inventory)
        {
            foreach (Igi2WeaponItem item in inventory.Weapons)
            {
                if (inventory.IsSelectable(item))
                    _wheelItems.Add(item);
            }
            // Sorted by category, then by number within a category.
            _wheelItems.Sort((a, b) => a.WeaponType.WeaponCategory == b.WeaponType.WeaponCategory
                ? a.Number.CompareTo(b.Number)
                : a.WeaponType.WeaponCategory.CompareTo(b.WeaponType.WeaponCategory));
            foreach (Igi2WeaponItem item in _wheelItems)
            {
                // The held item's index among the sorted choices, or -1 when it is not selectable.
                if (ReferenceEquals(item, inventory.Current))
                    current = _wheelChoices.Count;
                _wheelChoices.Add(item.Number.ToString(CultureInfo.InvariantCulture));
            }
        }
        return (_wheelChoices, current);
    }

    public void ChooseFromWheel(string choice)
    {
        // Unparseable choices are ignored. Negative numbers are stored but ignored by
        // TakeWheelPick.
        if (int.TryParse(choice, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            _wheelPick = number;
    }

    /// <summary>Turns the wheel's pick into this frame's weapon select, or the binoculars toggle.</summary>
    private void TakeWheelPick()
    {
        if (_wheelPick < 0)
            return;
        bool binoculars = false;
        foreach (Igi2WeaponItem item in Inventory?.Weapons ?? [])
        {
            if (item.Number == _wheelPick)
            {
                binoculars = item.WeaponType.WeaponId == "WEAPON_ID_BINOCULARS";
                break;
            }
        }
        // The binoculars item sets slot 37 to 1; any other pick, even one matching no item, writes
        // its number into slot 13.
        _frame[binoculars ? 37 : 13] = binoculars ? 1f : _wheelPick;
        _wheelPick = -1;
    }

    /// <summary>Desktop actions and the player actions they drive.</summary>
    private static readonly (PlayerAction PlayerAction, Igi2PlayerAction InputAction)[] Actions =
    [
        (PlayerAction.MoveLeft, Igi2PlayerAction.MoveLeft),
        (PlayerAction.MoveRight, Igi2PlayerAction.MoveRight),
        (PlayerAction.MoveUp, Igi2PlayerAction.MoveForwards),
        (PlayerAction.MoveDown, Igi2PlayerAction.MoveBackwards),
        (PlayerAction.Fire, Igi2PlayerAction.Fire),
        (PlayerAction.AlternateFire, Igi2PlayerAction.AlternateFire),
        (PlayerAction.Reload, Igi2PlayerAction.Reload),
        (PlayerAction.Activate, Igi2PlayerAction.Activate),
        (PlayerAction.Crouch, Igi2PlayerAction.Crouch),
        (PlayerAction.Jump, Igi2PlayerAction.Jump),
        (PlayerAction.Peek, Igi2PlayerAction.Peek),
        (PlayerAction.ZoomIn, Igi2PlayerAction.ZoomIn),
        (PlayerAction.ZoomOut, Igi2PlayerAction.ZoomOut),
        (PlayerAction.NextWeapon, Igi2PlayerAction.NextWeapon),
        (PlayerAction.PreviousWeapon, Igi2PlayerAction.PrevWeapon),
        (PlayerAction.ToggleWalkRun, Igi2PlayerAction.ToggleWalkRun),
        (PlayerAction.Binoculars, Igi2PlayerAction.Binoculars),
        (PlayerAction.MapComputer, Igi2PlayerAction.ComputerMap),
    ];

    /// <inheritdoc cref="ITitlePlayer.Tick"/>
    void ITitlePlayer.Tick(in TitlePlayerInput input) => Tick(in input);

    /// <summary>The save slots as the computer's save screen reads them.</summary>
    private sealed class ComputerSaves(Igi2TitlePlayer player) : IComputerSaves
    {
        public float BatteryLevel => player.Saves?.BatteryLevel ?? 0f;

        public float BatteryAfterSave => player.SaveGames?.BatteryAfterSave ?? 0f;

        /// <summary>
        /// Saving needs the human's permission and a free global save lock. BeginSave, FinishSave
        /// and Load do nothing while the lock is held.
        /// </summary>
        public bool IsSaveAllowed => player.Human.IsSaveAllowed && !SaveGameLock.IsHeld;

        public int QuickLoadSlot => player.Human.QuickLoadSlot;

        public (bool, string, string) Slot(int slot) =>
            player.Saves?.SlotLabel(slot, key => player.Strings?.Get(key) ?? key)
            ?? (false, string.Empty, string.Empty);

        public void BeginSave(int slot)
        {
            if (!SaveGameLock.IsHeld)
                player.Human.BeginSaveToSlot(slot);
        }

        public void FinishSave(int slot)
        {
            if (!SaveGameLock.IsHeld)
                player.Human.FinishSaveToSlot(slot);
        }

        public void Load(int slot)
        {
            if (!SaveGameLock.IsHeld)
                player.Human.LoadFromSlot(slot);
        }

        public void FreezeFire() => player.FreezeFire();

        public void QuitComputer() => player.Human.QuitComputer();
    }

    /// <summary>The world as the computer's map camera sees and follows it.</summary>
    private sealed class Igi2ComputerMapWorld(Igi2TitlePlayer player) : IIgi2ComputerMapWorld
    {
        private readonly WorldLineTrace _line = new(1);

        public IEnumerable<(Vector3d, IIgi2CameraTarget)> Humans
        {
            get
            {
                foreach (Igi2Human human in player.MapHumans)
                    yield return (human.Position, human.Team == 1 ? new Target(() => human.Position) : null);
            }
        }

        public bool DetonateRemoteMine(Vector3d at, double reachSquared)
        {
            foreach (Igi2Mine mine in player.Mines?.Laid ?? [])
            {
                double dx = mine.Position.X - at.X;
                double dy = mine.Position.Y - at.Y;
                double dz = mine.Position.Z - at.Z;
                // Detonates the first remote mine within the reach, one mine per call. A squared
                // reach of 4096² covers one metre.
                if (mine.IsRemote && reachSquared > dz * dz + dy * dy + dx * dx)
                {
                    mine.DetonateFromMap();
                    return true;
                }
            }
            return false;
        }

        public Vector3d? GroundBelow(Vector3d from, double distance)
        {
            if (player.CollisionWorld is not { } world)
                return null;
            _line.Starts[0] = from;
            // Searches the given distance along Z against one collision group and returns null on
            // a miss.
            world.NextZ(_line, new double[] { distance }, 0x8000_0000);
            return _line.Intersections[0].IsHit ? _line.Intersections[0].Position : null;
        }

        public (Vector3d, bool, IIgi2CameraTarget) Trace(Vector3d start, Vector3d finish)
        {
            if (player.CollisionWorld is not { } world)
                return (finish, false, null);
            _line.Starts[0] = start;
            _line.Ends[0] = finish;
            world.TraceLines(_line, uint.MaxValue);
            WorldIntersection hit = _line.Intersections[0];
            // Only team 1 humans and cars give a target to follow; anything else hit yields none.
            Target target = hit.HitObject?.Owner switch
            {
                Igi2Human human => human.Team == 1 ? new Target(() => human.Position) : null,
                Igi2CarTask car => new Target(() => car.Position),
                _ => null,
            };
            return (hit.Position, hit.IsHit, target);
        }

        public IIgi2CameraTarget Task(int id)
        {
            GameTask task = player.TaskById?.Invoke(id);
            if (task is IIgi2CameraTarget target)
                return target;
            if (task is Igi2HumanPlayerTask)
                return new Target(() => player.StandIn?.Position ?? player.Human.Position);
            if (task is Igi2HumanSoldierTask soldier)
            {
                if (soldier.Body is { } body)
                    return new Target(() => body.Position);
            }
            else if (task is null)
                return null;
            if (task.TryGetScriptValue("Position", out object value) && value is Vector3d position)
                return new Target(() => position);
            return null;
        }
    }

    /// <summary>A camera target that follows a position and keeps no turn of its own.</summary>
    private sealed class Target(Func<Vector3d> position) : IIgi2CameraTarget
    {
        /// <summary>
        /// Shared by every target, so the orientation is always the identity.
        /// </summary>
        private static readonly float[] Identity = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];

        public Vector3d CameraTargetPosition => position();

        public IReadOnlyList<float> CameraTargetOrientation => Identity;
    }

    /// <summary>The computer's objectives and the status log, rebuilt once per tick.</summary>
    private sealed class ComputerObjectivesView(Igi2TitlePlayer player) : IComputerObjectives
    {
        private readonly List<MissionObjective> _objectives = [];
        private readonly List<MissionComputerLogEntry> _log = [];
        private long _builtTick = -1;

        public IReadOnlyList<MissionObjective> Objectives
        {
            get
            {
                Build();
                return _objectives;
            }
        }

        public IReadOnlyList<MissionComputerLogEntry> Log
        {
            get
            {
                Build();
                return _log;
            }
        }

        private void Build()
        {
            // Rebuilt at most once per tick across both Objectives and Log.
            if (_builtTick == player._ticks)
                return;
            _builtTick = player._ticks;
            _objectives.Clear();
            if (player.Computer is { } computer)
            {
                // Reads objective slots 0 to 7, skipping empty ones. Failed takes precedence over
                // complete.
                for (int slot = 0; slot < 8; slot++)
                {
                    ComputerObjective objective = computer.GetObjective(slot);
                    if (objective is null || string.IsNullOrEmpty(objective.TextResource))
                        continue;
                    MissionObjectiveState state = objective.IsFailed ? MissionObjectiveState.Failed
                        : objective.IsComplete ? MissionObjectiveState.Complete
                        : MissionObjectiveState.Incomplete;
                    _objectives.Add(new MissionObjective(objective.TextResource, objective.LinkToPosition,
                        player.ObjectivePlace(objective), state)
                    {
                        Text = player.Strings?.Get(objective.TextResource) ?? objective.TextResource,
                        Slot = slot,
                    });
                }
            }
            _log.Clear();
            foreach (string line in player.StatusMessages.Log)
                _log.Add(new MissionComputerLogEntry(line) { Text = line });
        }
    }

    /// <summary>A status line run as a dynamic task until it is done.</summary>
    private sealed class SaidLine(Igi2StatusMessageTask message, Func<int> clock) : IDynamicTask
    {
        /// <summary>
        /// The clock is read on each step, so the line times against the level flow whenever one is
        /// running.
        /// </summary>
        public bool Run() => message.Step(clock(), () => false) != StatusMessageStep.Done;
    }
}
