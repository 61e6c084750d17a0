/*
 * Keeps per-vehicle combat state for cutscenes, keyed by the vehicle task: either a legacy
 * launcher or a list of mounted guns, a vision tracker, and run-over zones with a measured speed.
 * Configure and Register calls fill the dictionaries, and the per-tick methods advance them.
 * TickVehicleCombat reads the Sees flag left by the latest TickVehicleVision, and every shot
 * leaves through the VehicleCombatShotFired callback. Targets and line of sight come from the host
 * through delegates, which fall back to no target and a clear line when unset. Gun mount and
 * weapon poses chain from the hull through optional earlier parent guns and are cached on each gun
 * by seating. BindVehicleGunPlacements ties scene gun-mount placements to those guns so they draw
 * at the live mount pose.
 */
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Per-tick owner of cutscene vehicles' armament: mounted guns, legacy rocket launchers, vehicle vision and run-over zones.
/// </summary>
internal sealed partial class CutsceneVehicleArmament
{
    public IgiRandom? Random { get; set; }

    /// <summary>
    /// Invoked afresh at each use. An unset callback or a null result means no target, so guns aim
    /// at nothing and vision gets no point to track.
    /// </summary>
    public Func<Vector3d?>? VehicleCombatTarget { get; set; }

    /// <summary>
    /// Preferred over VehicleCombatTarget only when feeding vision. Combat aiming still uses
    /// VehicleCombatTarget.
    /// </summary>
    public Func<Vector3d?>? VehicleSightTarget { get; set; }

    /// <summary>
    /// Takes the vehicle, an eye point and a target point. Every caller treats an unset callback as
    /// a clear line of sight.
    /// </summary>
    public Func<GameTask, Vector3d, Vector3d, bool>? VehicleCombatLineOfSight { get; set; }

    /// <summary>
    /// The only way shots leave this class. Nothing is raised when it is unset.
    /// </summary>
    public Action<VehicleCombatShot>? VehicleCombatShotFired { get; set; }

    /// <summary>
    /// Only scene placements whose task type name matches this ordinally are considered for binding
    /// to vehicle guns.
    /// </summary>
    private const string GunMountTaskTypeName = "TASKTYPE_AISTATIONARYGUN";
    private readonly CutsceneContext _context;
    private readonly List<CarAiState> _carAis;
    private readonly List<CutsceneAnimationState> _animations;
    /// <summary>
    /// Holds either a legacy weapon with no guns or a non-empty gun list, depending on which
    /// Configure call ran last for the vehicle.
    /// </summary>
    private readonly Dictionary<GameTask, VehicleArmament> _armaments;
    /// <summary>
    /// Keys are compared by reference identity, unlike _armaments and _deathZones, which use the
    /// key type's default equality.
    /// </summary>
    private readonly Dictionary<GameTask, VehicleVision> _visions;
    private readonly Dictionary<GameTask, VehicleDeathZoneState> _deathZones;
    /// <summary>
    /// Maps a placement, by reference, to the vehicle and gun index it was bound to. The map is
    /// rebuilt whole on each BindVehicleGunPlacements.
    /// </summary>
    private readonly Dictionary<WorldPlacement, (GameTask Vehicle, int Index)> _gunPlacements;
    private readonly Random _gunRandom;
    /// <summary>
    /// Shared phase counter. NextVisionPhase cycles it through 0 to 3.
    /// </summary>
    private int _visionCounter;

    private static readonly Matrix3f HeliEyeTilt = HeliTilt();

    public CutsceneVehicleArmament(
        CutsceneContext context,
        List<CarAiState> carAis,
        List<CutsceneAnimationState> animations)
    {
        _context = context;
        _carAis = carAis;
        _animations = animations;
        _armaments = new Dictionary<GameTask, VehicleArmament>();
        _visions = new Dictionary<GameTask, VehicleVision>(ReferenceEqualityComparer.Instance);
        _deathZones = new Dictionary<GameTask, VehicleDeathZoneState>();
        _gunPlacements = new Dictionary<WorldPlacement, (GameTask, int)>(ReferenceEqualityComparer.Instance);
        _gunRandom = new Random(0x46_F3_90);
    }

    /// <summary>
    /// The value is masked to 0..3 on the first NextVisionPhase call, so starting at 6 yields phase
    /// 2 first.
    /// </summary>
    public void StartVisionCounter(int counter) => _visionCounter = counter;

    public void ConfigureVehicleCombat(GameTask vehicle, WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(weapon);
        // An empty gun list marks the legacy launcher path. This replaces any gun configuration
        // the vehicle had.
        _armaments[vehicle] = new VehicleArmament(weapon, []);
    }

    public void ConfigureVehicleGuns(GameTask vehicle, IReadOnlyList<VehicleGun> guns)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(guns);
        // An empty list unarms the vehicle entirely, which also drops a legacy weapon set earlier.
        if (guns.Count == 0)
        {
            _armaments.Remove(vehicle);
            return;
        }

        _armaments[vehicle] = new VehicleArmament(
            null,
            guns.Select(gun => new VehicleGunState(gun)).ToList());
    }

    /// <summary>
    /// One sound record per mounted gun of every active, undestroyed armed vehicle: its origin,
    /// hold state, rounds fired this tick, turret turning and the gun's turn sound.
    /// </summary>
    public IEnumerable<VehicleGunSound> VehicleGunSounds()
    {
        foreach (var (vehicle, armament) in _armaments)
        {
            if (!ConditionalContainerGate.IsTaskActive(vehicle)
                || (_context.Destructibles?.IsDestroyed(vehicle) ?? false)
                || !_context.TaskTransforms.TryGetValue(vehicle, out var transform))
            {
                continue;
            }
            for (var index = 0; index < armament.Guns.Count; index++)
            {
                var gun = armament.Guns[index];
                // A seated gun reports its cached weapon position. Otherwise the gun offset is
                // rotated into world space by the transposed hull orientation and added to the
                // hull position.
                var origin = armament.Seated
                    ? gun.WeaponPosition
                    : transform.Position + transform.Orientation.Transposed()
                        .Transform(gun.Gun.Offset);
                yield return new VehicleGunSound(
                    vehicle,
                    index,
                    origin,
                    gun.Hold,
                    gun.RoundsFiredThisTick,
                    gun.Turret.Turning,
                    gun.Gun.Weapon,
                    gun.Gun.Mount.TurnSound);
            }
        }
    }

    /// <summary>
    /// Uses the phase given for this task when present; otherwise it draws the next value from the
    /// shared counter, advancing it.
    /// </summary>
    public void RegisterVision(GameTask task, IReadOnlyDictionary<GameTask, int> visionPhases)
    {
        _visions[task] = new VehicleVision(
            visionPhases.TryGetValue(task, out var phase) ? phase : NextVisionPhase());
    }

    public bool TryGetVision(GameTask vehicle, [NotNullWhen(true)] out VehicleVision? vision)
        => _visions.TryGetValue(vehicle, out vision);

    public void ConfigureDeathZones(GameTask vehicle, IReadOnlyList<VehicleDeathZone> zones)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(zones);
        if (zones.Count == 0)
        {
            _deathZones.Remove(vehicle);
            return;
        }

        _deathZones[vehicle] = new VehicleDeathZoneState(zones);
    }

    /// <summary>
    /// Finds a moving, active, undestroyed vehicle whose death zones contain the human's origin.
    /// </summary>
    public bool TryRunOver(Vector3d humanOrigin, out GameTask? vehicle)
    {
        foreach (var (owner, state) in _deathZones)
        {
            // Speed comes from the last TickDeathZones. A vehicle moving under 50 units per tick
            // cannot run anyone over: one that moved from (0,0,0) to (30,40,0) has speed 50 and
            // qualifies.
            if (state.SpeedUnitsPerTick < 50d
                || !ConditionalContainerGate.IsTaskActive(owner)
                || (_context.Destructibles?.IsDestroyed(owner) ?? false)
                || !_context.TaskTransforms.TryGetValue(owner, out var transform))
            {
                continue;
            }

            // Orientation.Transform maps the world offset into the hull frame, the inverse of the
            // Transposed() mapping used to place offsets, so zones are tested in vehicle-local
            // coordinates.
            var local = transform.Orientation.Transform(humanOrigin - transform.Position);
            foreach (var zone in state.Zones)
            {
                if (!zone.Contains(local))
                    continue;
                // The first owner and zone found win, in dictionary enumeration order.
                vehicle = owner;
                return true;
            }
        }

        vehicle = null;
        return false;
    }

    public VehicleGunTurret? GunTurret(GameTask vehicle, int index)
    {
        // Returns null for an unarmed vehicle or an index outside the gun list.
        return _armaments.TryGetValue(vehicle, out var armament)
               && index >= 0
               && index < armament.Guns.Count
                ? armament.Guns[index].Turret
                : null;
    }

    /// <summary>
    /// One tick of a vehicle's combat: a legacy launcher fires through its combat sight; otherwise
    /// every mounted gun aims at the target the vehicle currently sees and fires. A helicopter's guns
    /// only run on ticks its animation ran.
    /// </summary>
    public void TickVehicleCombat(GameTask vehicle)
    {
        var target = VehicleCombatTarget?.Invoke();
        if (!_armaments.TryGetValue(vehicle, out var armament)
            || !_context.TaskTransforms.TryGetValue(vehicle, out var vehicleTransform)
            || vehicle is not DeclaredTask vehicleTask)
        {
            return;
        }

        // A missing "Can fire" text goes in as an empty string, with false passed alongside as the
        // evaluator's fallback.
        var canFire = _context.Expressions.EvaluateCondition(
            DeclaredTaskValues.TextOrEmpty(vehicleTask, "Can fire"),
            false,
            vehicle);
        // A vehicle driven by a car AI also needs that AI's task active; a vehicle with no car AI
        // skips that check.
        var carState = _carAis.Find(state => ReferenceEquals(state.Car, vehicle));
        var active = ConditionalContainerGate.IsTaskActive(vehicle)
                     && (carState is null || ConditionalContainerGate.IsTaskActive(carState.Task))
                     && _context.Destructibles?.IsDestroyed(vehicle) != true;

        if (armament.LegacyWeapon is { } weapon)
        {
            TickLegacyVehicleGun(vehicleTask, vehicleTransform, armament, weapon, target, active, canFire);
            return;
        }

        // Guns only get a point to aim at when the vehicle is active, has registered vision, that
        // vision currently sees, and a combat target exists.
        var sighted = active && _visions.TryGetValue(vehicle, out var vision) && vision.Sees && target.HasValue
            ? target
            : null;

        // The first tick seats guns that were never posed, so MountPosition is valid for the aim
        // calculation below.
        if (!armament.Seated)
            SeatVehicleGuns(armament, vehicleTransform);
        // Reset once before the passes, so a ground vehicle can count up to two rounds per gun
        // this tick.
        foreach (var gun in armament.Guns)
            gun.RoundsFiredThisTick = 0;
        var heli = string.Equals(vehicle.Type.Name, "Heli", StringComparison.Ordinal);
        // A helicopter gets one pass, and only if an animation targeting it ran this tick;
        // otherwise zero passes, so its guns neither fire nor cool down. Other vehicles get two
        // passes.
        var passes = heli
            ? (_animations.Exists(animation => animation.TargetId == vehicle.Id && animation.RanThisTick) ? 1 : 0)
            : 2;
        for (var pass = 0; pass < passes; pass++)
        {
            // Ground vehicles re-seat only before the second pass, so it uses poses updated after
            // the first pass fired. Helicopters re-seat before their single pass.
            if (pass == 1 || heli)
                SeatVehicleGuns(armament, vehicleTransform);
            foreach (var gun in armament.Guns)
            {
                // The target offset from the gun mount, expressed in the hull frame.
                var aim = sighted is { } where
                    ? vehicleTransform.Orientation.Transform(where - gun.MountPosition)
                    : (Vector3d?)null;
                var shot = FireVehicleGun(vehicle, gun, aim, sighted);
                if (shot is { } launched)
                {
                    gun.RoundsFiredThisTick++;
                    gun.ShotSequence++;
                    VehicleCombatShotFired?.Invoke(launched);
                }

                // Cooldown drops once per pass and stops at zero, so a ground vehicle's guns cool
                // two steps per tick.
                if (gun.Cooldown > 0) gun.Cooldown--;
            }
        }
    }

    /// <summary>
    /// One tick of a gun holder's mounted guns aimed at the given point, re-seating the guns afterwards.
    /// </summary>
    public void TickGunHolderGuns(GameTask holder, Vector3d? aim)
    {
        if (!_armaments.TryGetValue(holder, out var armament)
            || !_context.TaskTransforms.TryGetValue(holder, out var transform))
        {
            return;
        }

        // Seating first guarantees MountPosition is set before local aim is derived from it.
        if (!armament.Seated)
            SeatVehicleGuns(armament, transform);
        foreach (var gun in armament.Guns)
        {
            // Here the count resets per gun inside a single pass, so it is at most one.
            gun.RoundsFiredThisTick = 0;
            var local = aim is { } where
                ? transform.Orientation.Transform(where - gun.MountPosition)
                : (Vector3d?)null;
            var shot = FireVehicleGun(holder, gun, local, aim);
            if (shot is { } launched)
            {
                gun.RoundsFiredThisTick++;
                gun.ShotSequence++;
                VehicleCombatShotFired?.Invoke(launched);
            }

            if (gun.Cooldown > 0) gun.Cooldown--;
        }

        // Re-seat after firing, so the cached mount and weapon poses are recomputed from the
        // turret state this tick left.
        SeatVehicleGuns(armament, transform);
    }

    public IEnumerable<Vector3d> EnemiesSeenBy(GameTask vehicle)
    {
        if (!ConditionalContainerGate.IsTaskActive(vehicle)
            || _context.Destructibles?.IsDestroyed(vehicle) == true
            || !_visions.TryGetValue(vehicle, out var vision)
            || !vision.Sees)
        {
            yield break;
        }

        // Yields at most one point: the current combat target, and only while the vehicle's vision
        // sees.
        if (VehicleCombatTarget?.Invoke() is { } target)
            yield return target;
    }

    public bool PartSees(GameTask vehicle, Vector3d from, Vector3d to)
        => VehicleCombatLineOfSight?.Invoke(vehicle, from, to) ?? true;

    public void FireRocket(GameTask vehicle, VehicleCombatShot shot)
    {
        // Sends a copy of the shot with its owner replaced by the vehicle.
        VehicleCombatShotFired?.Invoke(shot with
        {
            Owner = vehicle,
        });
    }

    private static Matrix3f HeliTilt()
    {
        // A rotation of -π/2 about X. sin is -1 and cos is about 0, so the rows are roughly
        // (1,0,0), (0,0,1), (0,-1,0), which swaps the Y and Z axes with one sign flipped.
        const float angle = -MathF.PI / 2f;
        var sin = MathF.Sin(angle);
        var cos = MathF.Cos(angle);
        return new Matrix3f(
            1, 0, 0,
            0, cos, -sin,
            0, sin, cos);
    }

    public void TickDeathZones(GameTask vehicle)
    {
        if (!_deathZones.TryGetValue(vehicle, out var state))
            return;
        // With no transform the vehicle counts as stopped, but LastPosition is kept, so
        // reappearing measures the jump from where it was last seen.
        if (!_context.TaskTransforms.TryGetValue(vehicle, out var transform))
        {
            state.SpeedUnitsPerTick = 0;
            return;
        }

        // The first tick with no previous position gives speed 0. After that it is the
        // straight-line distance moved since the last call, for example 50 for a move from (0,0,0)
        // to (30,40,0).
        state.SpeedUnitsPerTick = (state.LastPosition is { } last
                ? transform.Position - last
                : Vector3d.Zero).Length;
        state.LastPosition = transform.Position;
    }

    internal int NextVisionPhase()
    {
        // Returns the current phase and advances the counter: a counter of 3 yields 3 and wraps to
        // 0.
        var phase = _visionCounter & 3;
        _visionCounter = (_visionCounter + 1) & 3;
        return phase;
    }

    /// <summary>
    /// Drives a legacy launcher through the vehicle's combat sight and reports its shot with the weapon's projectile.
    /// </summary>
    private void TickLegacyVehicleGun(
        DeclaredTask vehicle,
        CutsceneTransformState transform,
        VehicleArmament armament,
        WeaponType weapon,
        Vector3d? target,
        bool active,
        bool canFire)
    {
        if (target is not { } where)
            return;
        // Column2 of the orientation is taken as the hull's up axis. The eye sits 1.44 along it
        // plus a fixed 1.39 on world Z, both scaled by 4096.
        var up = transform.Orientation.Column2;
        var eye = transform.Position
                  + new Vector3d(
                      up.X * 1.44f * 4096d,
                      up.Y * 1.44f * 4096d,
                      (up.Z * 1.44f + 1.39f) * 4096d);
        var hasSight = VehicleCombatLineOfSight?.Invoke(vehicle, eye, where) ?? true;
        // The legacy launcher's combat state lives on the armament and persists across ticks. Tick
        // returns null on ticks with no shot.
        var combat = armament.Sight;
        var input = new AiVehicleCombatInput(
            transform.Position,
            transform.Orientation,
            where,
            active,
            canFire,
            DeclaredTaskValues.RealConverted(vehicle, "ViewCone Alpha (degrees)", 180f),
            DeclaredTaskValues.RealConverted(vehicle, "ViewCone Gamma (degrees)", 360f),
            DeclaredTaskValues.RealConverted(vehicle, "ViewCone Length (meter)", 0f),
            hasSight,
            weapon.MuzzleVelocity,
            weapon.RoundsPerMinute);
        if (combat.Tick(in input) is not { } shot)
            return;

        // Owner, weapon script, missile type and launch speed always come from the launcher. The
        // model is the weapon's projectile text unless that is blank or whitespace, in which case
        // the shot's own model is kept.
        VehicleCombatShotFired?.Invoke(shot with
        {
            Owner = vehicle,
            WeaponScriptId = weapon.ScriptId,
            MissileType = MissileFlight.TypeForLauncher(weapon),
            MuzzleVelocityMetresPerSecond = MissileFlight.LaunchSpeedMetresPerSecond(weapon),
            ModelName = string.IsNullOrWhiteSpace(weapon.Projectile.Text)
                ? shot.ModelName
                : weapon.Projectile.Text,
        });
    }

    public void TickVehicleVision(GameTask vehicle)
    {
        if (!_visions.TryGetValue(vehicle, out var vision)
            || vehicle is not DeclaredTask vehicleTask
            || !_context.TaskTransforms.TryGetValue(vehicle, out var transform)
            || (_context.Destructibles?.IsDestroyed(vehicle) ?? false))
        {
            return;
        }

        var heli = string.Equals(vehicle.Type.Name, "Heli", StringComparison.Ordinal);
        // Vision's active flag depends only on the "Can fire" condition, not on task activity.
        var active = _context.Expressions.EvaluateCondition(
            DeclaredTaskValues.TextOrEmpty(vehicleTask, "Can fire"),
            false,
            vehicle);
        // A helicopter looks from its origin through a tilted frame, while other vehicles look
        // from a point 8192 units up on world Z with their plain orientation.
        var eye = heli
            ? transform.Position
            : transform.Position + new Vector3d(0, 0, 8192d);
        // Angles are multiplied by π/180 to turn degrees into radians, and length is scaled by
        // 4096. Defaults are 180°, 360° and 0.
        var cone = new AiSnapshotCone(
            DeclaredTaskValues.RealConverted(vehicleTask, "ViewCone Alpha (degrees)", 180f) * 0.017453292,
            DeclaredTaskValues.RealConverted(vehicleTask, "ViewCone Gamma (degrees)", 360f) * 0.017453292,
            DeclaredTaskValues.RealConverted(vehicleTask, "ViewCone Length (meter)", 0f) * 4096d);
        var snapshot = new AiEyeSnapshot(eye,
            heli ? transform.Orientation * HeliEyeTilt : transform.Orientation, cone, default, false);
        var target =
            VehicleSightTarget?.Invoke()
            ?? VehicleCombatTarget?.Invoke();
        // Passes the previous simulation tick and the shared phase generator as a delegate, so
        // vision can draw further phases from the same counter.
        vision.Tick(
            _context.SimulationTick - 1,
            active,
            snapshot,
            target,
            point => VehicleCombatLineOfSight?.Invoke(vehicle, eye, point) ?? true,
            NextVisionPhase);
    }

    public void BindVehicleGunPlacements(WorldScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Bindings are rebuilt from scratch, and PlacementClaims is told that claims changed.
        _gunPlacements.Clear();
        PlacementClaims.Changed();
        // A per-owner cursor to the next unbound gun index. With guns [A,B,A], two A placements
        // bind to indices 0 and 2, in scene order.
        var next = new Dictionary<GameTask, int>();
        foreach (var placement in scene.Placements)
        {
            if (!string.Equals(placement.MagicTaskTypeName, GunMountTaskTypeName, StringComparison.Ordinal)
                || !_armaments.TryGetValue(placement.Owner, out var armament))
            {
                continue;
            }

            for (var index = next.GetValueOrDefault(placement.Owner); index < armament.Guns.Count; index++)
            {
                // Gun model and instance name are matched without regard to case. A placement that
                // matches no gun from the cursor on stays unbound, and the cursor does not move.
                if (!string.Equals(armament.Guns[index].Gun.Model, placement.Instance.Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                _gunPlacements[placement] = (placement.Owner, index);
                next[placement.Owner] = index + 1;
                break;
            }
        }
    }

    /// <summary>
    /// Every active, undestroyed armed vehicle's gun weapon poses, for the scene catalog to draw
    /// with each gun's weapon model.
    /// </summary>
    public IEnumerable<VehicleGunVisual> VehicleGunVisuals()
    {
        foreach (var (vehicle, armament) in _armaments)
        {
            if (!ConditionalContainerGate.IsTaskActive(vehicle)
                || (_context.Destructibles?.IsDestroyed(vehicle) ?? false))
            {
                continue;
            }
            for (var index = 0; index < armament.Guns.Count; index++)
            {
                // The pose is recomputed from the live hull transform rather than read from seated
                // values. A gun is skipped when that fails.
                if (!TryGetVehicleGunWeapon(
                        vehicle,
                        armament,
                        index,
                        out var position,
                        out var orientation))
                {
                    continue;
                }
                var gun = armament.Guns[index];
                yield return new VehicleGunVisual(
                    vehicle,
                    index,
                    gun.Gun.Mount.WeaponModel,
                    position,
                    orientation,
                    gun.RoundsFiredThisTick > 0,
                    gun.ShotSequence);
            }
        }
    }

    /// <summary>
    /// The mount pose of one gun: a gun with an earlier parent gun chains to that gun's mount,
    /// otherwise to the vehicle's current pose.
    /// </summary>
    private bool TryGetVehicleGunMount(
        GameTask vehicle,
        VehicleArmament armament,
        int index,
        out Vector3d position,
        out Matrix3f orientation)
    {
        var gun = armament.Guns[index];

        Vector3d parent;
        Matrix3f parentOrientation;
        // Only a parent with a lower index counts, so the recursion walks strictly decreasing
        // indices and ends at a gun posed on the hull.
        if (gun.Gun.Parent >= 0 && gun.Gun.Parent < index)
        {
            if (!TryGetVehicleGunMount(vehicle, armament, gun.Gun.Parent, out parent, out parentOrientation))
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
        }
        else if (_context.TaskTransforms.TryGetValue(vehicle, out var hull))
        {
            // Derived hull pose values are refreshed before the position and orientation are read.
            CutscenePoses.UpdateDerivedPose(hull);
            parent = hull.Position;
            parentOrientation = hull.Orientation;
        }
        else
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        var pose = PoseVehicleGunMount(gun, parent, parentOrientation);
        position = pose.Position;
        orientation = pose.Orientation;
        return true;
    }

    /// <summary>
    /// Stores every gun's mount and weapon pose for the vehicle's current transform.
    /// </summary>
    private static void SeatVehicleGuns(VehicleArmament armament, CutsceneTransformState transform)
    {
        for (var index = 0; index < armament.Guns.Count; index++)
        {
            var gun = armament.Guns[index];
            var parent = gun.Gun.Parent;
            Vector3d mountPosition;
            Matrix3f mountOrientation;
            // A negative parent, or one not before this gun, roots the gun on the hull. In-order
            // processing means a valid parent's mount was already stored in this same call.
            if (parent < 0 || parent >= index)
            {
                var root = PoseVehicleGunMount(gun, transform.Position, transform.Orientation);
                mountPosition = root.Position;
                mountOrientation = root.Orientation;
            }
            else
            {
                var branch = PoseVehicleGunMount(
                    gun,
                    armament.Guns[parent].MountPosition,
                    armament.Guns[parent].MountOrientation);
                mountPosition = branch.Position;
                mountOrientation = branch.Orientation;
            }

            gun.MountPosition = mountPosition;
            gun.MountOrientation = mountOrientation;
            (gun.WeaponPosition, gun.WeaponOrientation)
                = PoseVehicleGunWeapon(gun, mountPosition, mountOrientation, transform.Orientation);
        }

        // Set even for an empty gun list, so seating runs only once there.
        armament.Seated = true;
    }

    private static (Vector3d Position, Matrix3f Orientation) PoseVehicleGunMount(
        VehicleGunState gun,
        Vector3d parentPosition,
        Matrix3f parentOrientation)
    {
        // Mount position is the parent position plus the attachment rotated by the transposed
        // parent orientation. Mount orientation stacks parent, attachment and turret yaw about Z.
        var attachment = gun.Gun.AttachmentPosition;
        return (
            parentPosition
            + parentOrientation.Transposed().Transform(new Vector3d(attachment.X, attachment.Y, attachment.Z)),
            parentOrientation * gun.Gun.AttachmentOrientation * Matrix3f.RotationZ(gun.Turret.Yaw));
    }

    private static (Vector3d Position, Matrix3f Orientation) PoseVehicleGunWeapon(
        VehicleGunState gun,
        Vector3d mountPosition,
        Matrix3f mountOrientation,
        Matrix3f vehicleOrientation)
    {
        var weaponVertex = gun.Gun.WeaponVertex;
        // Weapon orientation is built from the vehicle's orientation with turret pitch and yaw,
        // not from the mount orientation. Only the position depends on the mount.
        var orientation = vehicleOrientation * Matrix3f.FromEngineEulerAngles(gun.Turret.Pitch, 0f, gun.Turret.Yaw);
        // Spin about Y is applied only when it is nonzero.
        if (gun.Turret.Spin != 0f)
            orientation *= Matrix3f.RotationY(gun.Turret.Spin);
        return (
            mountPosition
            + mountOrientation.Transposed().Transform(
                new Vector3d(weaponVertex.X, weaponVertex.Y, weaponVertex.Z)),
            orientation);
    }

    private bool TryGetVehicleGunWeapon(
        GameTask vehicle,
        VehicleArmament armament,
        int index,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Fails when the mount chain cannot be posed or the hull transform is missing; the
        // orientation output is then identity.
        if (!TryGetVehicleGunMount(vehicle, armament, index, out var mountPosition, out var mountOrientation)
            || !_context.TaskTransforms.TryGetValue(vehicle, out var transform))
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        var pose = PoseVehicleGunWeapon(armament.Guns[index], mountPosition, mountOrientation, transform.Orientation);
        position = pose.Position;
        orientation = pose.Orientation;
        return true;
    }

    /// <summary>
    /// Whether a placement is a gun mount bound to an armed vehicle's gun.
    /// </summary>
    public bool ClaimsGun(WorldPlacement placement) => _gunPlacements.ContainsKey(placement);

    /// <summary>
    /// The draw pose of a claimed gun mount placement, taken from its vehicle's live gun mount.
    /// </summary>
    public bool TryGetGunMountDraw(
        WorldPlacement placement,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Requires the placement to be bound, its vehicle still armed, and the mount posable from
        // the live hull.
        if (_gunPlacements.TryGetValue(placement, out var gun)
            && _armaments.TryGetValue(gun.Vehicle, out var armament)
            && TryGetVehicleGunMount(gun.Vehicle, armament, gun.Index, out var origin, out orientation))
        {
            // The mount position is divided by 4096 for drawing; the orientation is passed through
            // unchanged.
            position = origin / 4096d;
            return true;
        }

        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }
}
