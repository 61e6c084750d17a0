/*
 * Keeps per-vehicle armament, vision and kill-volume state keyed by task, and advances it through
 * tick methods the caller drives for each carrier. Guns are posed ("seated") from the carrier's
 * transform, aimed in the carrier's frame, and fire by building shots handed to the
 * `VehicleCombatShotFired` callback. Targets and line-of-sight come from the delegate properties;
 * when `VehicleCombatLineOfSight` is unset every sight test passes. Vision phases come from a
 * shared counter cycling 0 to 3, so `StartVisionCounter` should run before vehicles register.
 * `BindVehicleGunPlacements` must run after guns are configured, because it only binds placements
 * whose owner already has an armament.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

// Every vehicle's armaments: the mounted guns, the legacy single-weapon sight,
// the vision cone and the run-over kill volumes.
internal sealed partial class VehicleArmaments
{
    /// <summary>
    /// Placements whose magic task type name matches this ordinally are treated as gun mounts when
    /// binding.
    /// </summary>
    private const string GunMountTaskTypeName = "TASKTYPE_AISTATIONARYGUN";

    /// <summary>
    /// Supplies the task transforms, destructible state, expressions and simulation tick read
    /// throughout.
    /// </summary>
    private readonly LevelMotionContext _context;
    private readonly List<CarAiState> _carAis;
    private readonly List<CutsceneAnimationState> _animations;
    /// <summary>
    /// Each carrier has either a legacy single weapon with no guns or a non-empty gun list;
    /// `ConfigureVehicleGuns` removes the entry instead of storing an empty list.
    /// </summary>
    private readonly Dictionary<GameTask, VehicleArmament> _armaments;
    private readonly Dictionary<GameTask, VehicleVision> _visions;
    private readonly Dictionary<GameTask, VehicleDeathZoneState> _deathZones;
    /// <summary>
    /// Maps a bound mount placement to its owner and gun index; keyed by reference, so two
    /// equal-looking placements bind separately.
    /// </summary>
    private readonly Dictionary<WorldPlacement, (GameTask Vehicle, int GunIndex)> _gunPlacements;
    private readonly Random _gunRandom;
    private int _visionCounter;

    // The helicopter eye looks along a -90 degree tilt about the body's X axis.
    private static readonly Matrix3f HeliEyeTilt = HeliTilt();

    /// <summary>
    /// The car AI and animation lists are kept by reference, so later changes made by their owner
    /// are seen by the combat and swivel checks.
    /// </summary>
    public VehicleArmaments(
        LevelMotionContext context,
        List<CarAiState> carAis,
        List<CutsceneAnimationState> animations)
    {
        _context = context;
        _carAis = carAis;
        _animations = animations;
        _armaments = [];
        // Visions and gun placements are keyed by reference identity rather than by any equality
        // the key types define.
        _visions = new Dictionary<GameTask, VehicleVision>(ReferenceEqualityComparer.Instance);
        _deathZones = [];
        _gunPlacements = new Dictionary<WorldPlacement, (GameTask, int)>(ReferenceEqualityComparer.Instance);
        _gunRandom = new Random(4649872);
    }

    public IgiRandom? Random { get; set; }

    public Func<Vector3d?>? VehicleCombatTarget { get; set; }

    public Func<Vector3d?>? VehicleSightTarget { get; set; }

    public Func<GameTask, Vector3d, Vector3d, bool>? VehicleCombatLineOfSight { get; set; }

    public Action<VehicleCombatShot>? VehicleCombatShotFired { get; set; }

    /// <summary>
    /// Seeds the phase counter; only its low two bits are used by `NextVisionPhase`.
    /// </summary>
    public void StartVisionCounter(int counter)
    {
        _visionCounter = counter;
    }

    /// <summary>
    /// A phase preset for this task wins; otherwise the next phase from the counter is taken, which
    /// advances it.
    /// </summary>
    public void RegisterVision(GameTask task, IReadOnlyDictionary<GameTask, int> visionPhases)
        => _visions[task] = new VehicleVision(visionPhases.TryGetValue(task, out int phase) ? phase : NextVisionPhase());

    public bool TryGetVision(GameTask vehicle, [NotNullWhen(true)] out VehicleVision? vision)
        => _visions.TryGetValue(vehicle, out vision);

    /// <summary>
    /// Stores a legacy armament with no guns, replacing any gun list configured earlier for the
    /// vehicle.
    /// </summary>
    public void ConfigureVehicleCombat(GameTask vehicle, WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(weapon);
        _armaments[vehicle] = new VehicleArmament(weapon, []);
    }

    /// <summary>
    /// An empty list unregisters the vehicle; otherwise each gun gets fresh state, unseated, so its
    /// pose is computed on the first tick.
    /// </summary>
    public void ConfigureVehicleGuns(GameTask vehicle, IReadOnlyList<VehicleGun> guns)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(guns);
        if (guns.Count == 0)
        {
            _armaments.Remove(vehicle);
        }
        else
        {
            _armaments[vehicle] = new VehicleArmament(
                null,
                guns.Select(gun => new VehicleGunState(gun)).ToList());
        }
    }

    // One sound entry per gun of every active, intact carrier with a transform:
    // a seated gun sounds from its weapon's position, any other from its offset.
    public IEnumerable<VehicleGunSound> VehicleGunSounds()
    {
        // Inactive or destroyed carriers and those without a transform are skipped, so they
        // produce no sound entries.
        foreach (KeyValuePair<GameTask, VehicleArmament> entry in _armaments)
        {
            (GameTask vehicle, VehicleArmament armament) = entry;
            if (!ConditionalContainerGate.IsTaskActive(vehicle)
                || _context.Destructibles?.IsDestroyed(vehicle) == true
                || !_context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform))
            {
                continue;
            }

            for (int index = 0; index < armament.Guns.Count; index++)
            {
                VehicleGunState gun = armament.Guns[index];
                // An unseated gun has no cached weapon position yet, so its mount offset is taken
                // into world space through the transposed orientation.
                Vector3d origin = armament.Seated
                    ? gun.WeaponPosition
                    : transform.Position + transform.Orientation.Transposed().Transform(gun.Gun.Offset);
                yield return new VehicleGunSound(
                    vehicle, index, origin, gun.Hold, gun.RoundsFiredThisTick, gun.Turret.Turning,
                    gun.Gun.Weapon, gun.Gun.Mount.TurnSound);
            }
        }
    }

    /// <summary>
    /// As with guns, an empty zone list removes the vehicle rather than keeping an empty state.
    /// </summary>
    public void ConfigureDeathZones(GameTask vehicle, IReadOnlyList<VehicleDeathZone> zones)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(zones);
        if (zones.Count == 0)
        {
            _deathZones.Remove(vehicle);
        }
        else
        {
            _deathZones[vehicle] = new VehicleDeathZoneState(zones);
        }
    }

    // The human is run over when a moving vehicle's kill volume contains it.
    // Speed is this tick's displacement, stepped by `TickDeathZones`.
    public bool TryRunOver(Vector3d humanOrigin, out GameTask vehicle)
    {
        foreach (KeyValuePair<GameTask, VehicleDeathZoneState> entry in _deathZones)
        {
            (GameTask candidate, VehicleDeathZoneState deathZone) = entry;
            // Carriers moving under 50 units per tick cannot run anyone over; a carrier ticked
            // only once or without a transform has speed 0.
            if (deathZone.SpeedUnitsPerTick < 50
                || !ConditionalContainerGate.IsTaskActive(candidate)
                || _context.Destructibles?.IsDestroyed(candidate) == true
                || !_context.TaskTransforms.TryGetValue(candidate, out TaskTransformState? transform))
            {
                continue;
            }

            // The orientation maps world to vehicle space here, the inverse of the transposed use
            // for offsets, so zones are tested in the vehicle's own frame.
            Vector3d humanInVehicle = transform.Orientation.Transform(humanOrigin - transform.Position);
            foreach (VehicleDeathZone zone in deathZone.Zones)
            {
                if (zone.Contains(humanInVehicle))
                {
                    vehicle = candidate;
                    return true;
                }
            }
        }

        // On false the out value is null despite its non-nullable type; callers must check the
        // result first.
        vehicle = null!;
        return false;
    }

    /// <summary>
    /// Returns null for an unknown vehicle or an index outside 0 to Guns.Count - 1.
    /// </summary>
    public VehicleGunTurret? GunTurret(GameTask vehicle, int index)
    {
        return _armaments.TryGetValue(vehicle, out VehicleArmament? armament)
               && index >= 0
               && index < armament.Guns.Count
            ? armament.Guns[index].Turret
            : null;
    }

    public void TickVehicleCombat(GameTask vehicle)
    {
        // The target is fetched before any checks, so the callback runs even for vehicles that are
        // then skipped.
        Vector3d? target = VehicleCombatTarget?.Invoke();

        if (_armaments.TryGetValue(vehicle, out VehicleArmament? armament)
            && _context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform)
            && vehicle is MotorVehicleTask vehicleCar)
        {
            // An empty CanFire condition counts as false.
            bool canFire = _context.Expressions.EvaluateCondition(vehicleCar.CanFire, emptyValue: false, vehicle);

            // A carrier driven by a car AI also needs that AI's task to be active; with no AI only
            // the carrier's own activity counts.
            CarAiState? carAi = _carAis.Find(state => ReferenceEquals(state.Car, vehicle));
            bool carrierActive = ConditionalContainerGate.IsTaskActive(vehicle)
                                 && (carAi is null
                                     || ConditionalContainerGate.IsTaskActive(carAi.Task));
            bool carrierLive = carrierActive
                               && (_context.Destructibles?.IsDestroyed(vehicle) != true);

            // A legacy armament has no guns, so it takes its own sight-based path and skips the
            // swivel passes entirely.
            if (armament.LegacyWeapon is { } legacyWeapon)
            {
                TickLegacyVehicleGun(vehicleCar, transform, armament, legacyWeapon, target, carrierLive, canFire);

                return;
            }

            // The guns aim only while the carrier is live and its vision sees the target.
            Vector3d? aim = carrierLive
                            && _visions.TryGetValue(vehicle, out VehicleVision? seenBy)
                            && seenBy.Sees
                            && target is { } enemy
                ? enemy
                : null;

            // This check uses the type name exactly, case-sensitive, unlike the vision tick which
            // reads `IsHelicopter`.
            bool legacyHelicopter = string.Equals(vehicle.Type.Name, "Heli", StringComparison.Ordinal);

            // A helicopter swivels once on a tick its animation ran and not at all
            // otherwise; every other carrier swivels twice.
            int swivelCount = !legacyHelicopter
                ? 2
                : _animations.Exists(animation => animation.TargetId == vehicle.Id && animation.RanThisTick)
                    ? 1
                    : 0;

            // Guns are seated on their first tick so the first swivel has mount positions to aim
            // from.
            if (!armament.Seated)
            {
                SeatVehicleGuns(armament, transform);
            }

            // Cleared once per tick, not per swivel, so a car's count can reach 2 when both
            // swivels fire.
            foreach (VehicleGunState gun in armament.Guns)
            {
                gun.RoundsFiredThisTick = 0;
            }

            for (int swivel = 0; swivel < swivelCount; swivel++)
            {
                // Non-helicopters reuse last tick's seat on the first swivel and reseat before the
                // second; a helicopter reseats before its only swivel.
                if (swivel == 1 || legacyHelicopter)
                {
                    SeatVehicleGuns(armament, transform);
                }

                foreach (VehicleGunState gun in armament.Guns)
                {
                    // The aim is made relative to the gun's mount and turned into the carrier's
                    // frame for the turret.
                    Vector3d? localAim = aim is { } worldAim
                        ? transform.Orientation.Transform(worldAim - gun.MountPosition)
                        : null;

                    if (FireVehicleGun(vehicle, gun, localAim, aim) is { } shot)
                    {
                        gun.RoundsFiredThisTick++;
                        gun.ShotSequence++;
                        VehicleCombatShotFired?.Invoke(shot);
                    }

                    // Cooldown drops once per swivel, so a car's guns cool twice per tick: a
                    // cooldown of 4 clears after two ticks.
                    if (gun.Cooldown > 0) gun.Cooldown--;
                }
            }
        }
    }

    // A gun-holder's guns: the same aim-and-fire pass as a vehicle's, aimed at
    // the point the caller supplies, then reseated in the holder's pose.
    public void TickGunHolderGuns(GameTask holder, Vector3d? aim)
    {
        // Holders need a registered armament and a transform; the active and destroyed checks of
        // vehicle combat are not applied here.
        if (!_armaments.TryGetValue(holder, out VehicleArmament? armament)
            || !_context.TaskTransforms.TryGetValue(holder, out TaskTransformState? transform))
        {
            return;
        }

        if (!armament.Seated)
        {
            SeatVehicleGuns(armament, transform);
        }

        foreach (VehicleGunState gun in armament.Guns)
        {
            // Reset inside the single pass, so the count is 0 or 1 per gun after each call.
            gun.RoundsFiredThisTick = 0;
            Vector3d? localAim = aim is { } worldAim
                ? transform.Orientation.Transform(worldAim - gun.MountPosition)
                : null;

            if (FireVehicleGun(holder, gun, localAim, aim) is { } shot)
            {
                gun.RoundsFiredThisTick++;
                gun.ShotSequence++;
                VehicleCombatShotFired?.Invoke(shot);
            }

            if (gun.Cooldown > 0) gun.Cooldown--;
        }

        // Reseating after firing leaves the cached poses matching the turret angles just stepped.
        SeatVehicleGuns(armament, transform);
    }

    // The combat target, while the active, intact carrier's vision sees it.
    public IEnumerable<Vector3d> EnemiesSeenBy(GameTask vehicle)
    {
        // Yields nothing for an inactive or destroyed carrier, and at most one point otherwise.
        if (!ConditionalContainerGate.IsTaskActive(vehicle)
            || _context.Destructibles?.IsDestroyed(vehicle) == true)
        {
            yield break;
        }

        if (_visions.TryGetValue(vehicle, out VehicleVision? vision) && vision.Sees
            && VehicleCombatTarget?.Invoke() is { } target)
        {
            yield return target;
        }
    }

    public bool PartSees(GameTask vehicle, Vector3d from, Vector3d to)
    {
        // With no line-of-sight callback every part sees.
        return VehicleCombatLineOfSight?.Invoke(vehicle, from, to) ?? true;
    }

    /// <summary>
    /// Does nothing when no shot handler is attached; otherwise stamps the vehicle as owner and
    /// forwards the shot.
    /// </summary>
    public void FireRocket(GameTask vehicle, VehicleCombatShot shot)
    {
        if (VehicleCombatShotFired is not { } fired)
        {
            return;
        }

        VehicleCombatShot onShip = shot;
        onShip.Owner = vehicle;
        fired(onShip);
    }

    // Steps a carrier's kill-volume speed from its displacement since last tick.
    public void TickDeathZones(GameTask vehicle)
    {
        // Vehicles with no kill volumes are ignored.
        if (!_deathZones.TryGetValue(vehicle, out VehicleDeathZoneState? deathZone))
        {
            return;
        }

        if (!_context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform))
        {
            // Without a transform the speed drops to 0 but the last position is kept for when the
            // transform returns.
            deathZone.SpeedUnitsPerTick = 0;

            return;
        }

        // On the first tick LastPosition is null, so the displacement is taken against the current
        // position and the speed is 0.
        deathZone.SpeedUnitsPerTick = (transform.Position - (deathZone.LastPosition ?? transform.Position)).Length;
        deathZone.LastPosition = transform.Position;
    }

    private void TickLegacyVehicleGun(
        MotorVehicleTask vehicle,
        TaskTransformState transform,
        VehicleArmament armament,
        WeaponType weapon,
        Vector3d? target,
        bool active,
        bool canFire)
    {
        // With no target the legacy sight is not ticked at all.
        if (target is not { } aimedTarget)
        {
            return;
        }

        // The muzzle lies along the orientation's third column, 1.44 scaled out and 1.39 up, both
        // multiplied by 4096 into world units.
        Vector3f atX = transform.Orientation.Column2;

        Vector3d muzzleWorld = transform.Position + new Vector3d(
            atX.X * 1.44f * 4096,
            atX.Y * 1.44f * 4096,
            (atX.Z * 1.44f + 1.39f) * 4096);
        // Line of sight is tested from that muzzle point; with no callback it counts as clear.
        bool lineOfSight = VehicleCombatLineOfSight?.Invoke(vehicle, muzzleWorld, aimedTarget) ?? true;

        var input = new AiVehicleCombatInput(
            transform.Position,
            transform.Orientation,
            aimedTarget,
            active,
            canFire,
            vehicle.ViewConeAlpha,
            vehicle.ViewConeGamma,
            vehicle.ViewConeLength,
            lineOfSight,
            weapon.MuzzleVelocity,
            weapon.RoundsPerMinute);

        // The sight decides whether a shot leaves this tick; the rest fills in the weapon's
        // projectile details.
        if (armament.Sight.Tick(in input) is { } shot)
        {
            // A shot produced without a handler is dropped.
            if (VehicleCombatShotFired is not { } fired)
            {
                return;
            }

            shot.Owner = vehicle;
            shot.WeaponScriptId = weapon.ScriptId;
            shot.MissileType = MissileFlight.TypeForLauncher(weapon);
            shot.MuzzleVelocityMetresPerSecond = MissileFlight.LaunchSpeedMetresPerSecond(weapon);
            // A blank projectile name keeps whatever model name the sight's shot already carried.
            shot.ModelName = string.IsNullOrWhiteSpace(weapon.Projectile.Text)
                ? shot.ModelName
                : weapon.Projectile.Text;

            fired(shot);
        }
    }

    // The vision cone's per-tick update, from the car's raised eye or the
    // helicopter's tilted one.
    public void TickVehicleVision(GameTask vehicle)
    {
        // Vision is only ticked for registered, intact motor vehicles with a transform.
        if (!_visions.TryGetValue(vehicle, out VehicleVision? vision)
            || vehicle is not MotorVehicleTask vehicleCar
            || !_context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform)
            || _context.Destructibles?.IsDestroyed(vehicle) == true)
        {
            return;
        }

        bool heli = vehicleCar.IsHelicopter;
        // The vision receives the CanFire result, an empty condition counting as false.
        bool seeder = _context.Expressions.EvaluateCondition(vehicleCar.CanFire, emptyValue: false, vehicle);

        // Cars see from 8192 units above their origin; helicopters from the origin itself.
        Vector3d eyePosition = heli
            ? transform.Position
            : transform.Position + new Vector3d(0, 0, 8192);
        Matrix3f orientation = heli ? transform.Orientation * HeliEyeTilt : transform.Orientation;
        var eye = new AiEyeSnapshot(
            eyePosition,
            orientation,
            new AiSnapshotCone(
                vehicleCar.ViewConeAlpha * 0.017453292,
                vehicleCar.ViewConeGamma * 0.017453292,
                vehicleCar.ViewConeLength * 4096d),
            default,
            false);

        // A dedicated sight target takes precedence; the combat target is used only when it yields
        // null.
        Vector3d? aimed = VehicleSightTarget?.Invoke() ?? VehicleCombatTarget?.Invoke();

        // The previous simulation tick is passed, and `NextVisionPhase` is given so the vision can
        // draw new phases from the shared counter.
        vision.Tick(
            _context.SimulationTick - 1,
            seeder,
            ref eye,
            aimed,
            point => VehicleCombatLineOfSight?.Invoke(vehicle, eyePosition, point) ?? true,
            NextVisionPhase);
    }

    // `radians(-90)` about the body's X axis.
    private static Matrix3f HeliTilt()
    {
        // At -pi/2 the sine is -1 and the cosine a float near 0, so Y and Z swap with a sign
        // change.
        const float Angle = -MathF.PI / 2;
        float sinAngle = (float)Math.Sin(Angle), cosAngle = (float)Math.Cos(Angle);

        return new Matrix3f(1, 0, 0, 0, cosAngle, -sinAngle, 0, sinAngle, cosAngle);
    }

    /// <summary>
    /// Hands out the counter's low two bits and advances it modulo 4: from 6 it returns 2 and
    /// leaves 3, then returns 3 and leaves 0.
    /// </summary>
    internal int NextVisionPhase()
    {
        int phase = _visionCounter & 3;
        _visionCounter = (_visionCounter + 1) & 3;
        return phase;
    }

    // Binds each placed gun-mount model to the next matching gun of its owner.
    public void BindVehicleGunPlacements(WorldScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Rebinding starts from scratch, so placements from a previous scene are no longer
        // claimed.
        _gunPlacements.Clear();

        // Only the first placement's owner is notified, and only when the scene has any
        // placements.
        GameTask? firstOwner = scene.Placements.Count > 0 ? scene.Placements[0].Owner : null;
        firstOwner?.PlacementsChanged();

        // Tracks per owner the first gun index not yet bound, so each gun binds to at most one
        // placement.
        var nextGun = new Dictionary<GameTask, int>();
        foreach (WorldPlacement placement in scene.Placements)
        {
            if (!string.Equals(placement.MagicTaskTypeName, GunMountTaskTypeName, StringComparison.Ordinal)
                || !_armaments.TryGetValue(placement.Owner, out VehicleArmament? armament))
            {
                continue;
            }

            // The search resumes after the last bound gun: guns A, B, A with placements A, A bind
            // indices 0 and 2; a placement with no later match stays unbound.
            for (int index = nextGun.GetValueOrDefault(placement.Owner); index < armament.Guns.Count; index++)
            {
                // Model names are compared case-insensitively.
                if (string.Equals(armament.Guns[index].Gun.Model, placement.Instance.Name, StringComparison.OrdinalIgnoreCase))
                {
                    _gunPlacements[placement] = (placement.Owner, index);
                    nextGun[placement.Owner] = index + 1;
                    break;
                }
            }
        }
    }

    public IEnumerable<VehicleGunVisual> VehicleGunVisuals()
    {
        foreach (KeyValuePair<GameTask, VehicleArmament> entry in _armaments)
        {
            (GameTask vehicle, VehicleArmament armament) = entry;
            if (!ConditionalContainerGate.IsTaskActive(vehicle)
                || _context.Destructibles?.IsDestroyed(vehicle) == true)
            {
                continue;
            }

            for (int index = 0; index < armament.Guns.Count; index++)
            {
                // Visuals are posed from the live transform on each call rather than from the pose
                // cached at seating.
                if (TryGetVehicleGunWeapon(vehicle, armament, index, out Vector3d position, out Matrix3f orientation))
                {
                    VehicleGunState gun = armament.Guns[index];
                    yield return new VehicleGunVisual(
                        vehicle, index, gun.Gun.Mount.WeaponModel, position, orientation,
                        gun.RoundsFiredThisTick > 0, gun.ShotSequence);
                }
            }
        }
    }

    // A gun's mount pose, off its parent gun's mount or the carrier's live pose.
    private bool TryGetVehicleGunMount(
        GameTask vehicle,
        VehicleArmament armament,
        int index,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Only parents with a lower index are followed, so the recursion always reaches a root;
        // any other parent value falls back to the carrier.
        VehicleGun gun = armament.Guns[index].Gun;
        Vector3d parentPosition;
        Matrix3f parentOrientation;
        if (gun.Parent >= 0 && gun.Parent < index)
        {
            if (!TryGetVehicleGunMount(vehicle, armament, gun.Parent, out parentPosition, out parentOrientation))
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
        }
        else if (_context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform))
        {
            // The derived pose is refreshed before its position and orientation are read.
            CutscenePoses.UpdateDerivedPose(transform);
            parentPosition = transform.Position;
            parentOrientation = transform.Orientation;
        }
        else
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        (position, orientation) = PoseVehicleGunMount(armament.Guns[index], parentPosition, parentOrientation);
        return true;
    }

    // One gun's aiming step: its turret servos toward the aim in the carrier's frame, and
    // while the turret is on target a cooled, loaded gun lets off one round from its muzzle
    // along the barrel at the world aim. Negative ammunition never runs out.
    private static VehicleCombatShot? FireVehicleGun(GameTask vehicle, VehicleGunState gun, Vector3d? localAim, Vector3d? aim)
    {
        // The turret steps toward the local aim and reports whether it is on target; losing hold
        // resets the per-pull round count.
        gun.Hold = gun.Turret.Tick(localAim);
        if (!gun.Hold)
        {
            gun.RoundsThisPull = 0;
        }

        // A shot needs hold, a world aim, a finished cooldown and non-zero ammunition.
        if (!gun.Hold || aim is not { } target || gun.Cooldown > 0 || gun.Ammunition == 0)
        {
            return null;
        }

        // Only positive counts are spent, so a negative count never reaches 0.
        if (gun.Ammunition > 0)
        {
            gun.Ammunition--;
        }

        WeaponType weapon = gun.Gun.Weapon;
        // Firing restarts the cooldown at the weapon's ticks per round.
        gun.Cooldown = GunTiming.TicksPerRound(weapon.RoundsPerMinute);
        gun.RoundsThisPull++;
        // The transposed weapon orientation takes the muzzle vertex and the barrel's Y axis from
        // weapon to world space.
        Matrix3f toWorld = gun.WeaponOrientation.Transposed();
        Vector3f muzzle = toWorld.Transform(gun.Gun.MuzzleVertex);
        return new VehicleCombatShot(
            gun.WeaponPosition + new Vector3d(muzzle.X, muzzle.Y, muzzle.Z),
            target,
            toWorld.Transform(Vector3f.UnitY),
            MissileFlight.TypeForLauncher(weapon),
            MissileFlight.LaunchSpeedMetresPerSecond(weapon),
            weapon.Projectile.Text)
        {
            Owner = vehicle,
            WeaponScriptId = weapon.ScriptId,
            IsHitscan = gun.Gun.IsHitscan
        };
    }

    /// <summary>
    /// Poses guns in index order, so a parent with a lower index is already seated when its child
    /// reads its mount pose.
    /// </summary>
    private static void SeatVehicleGuns(VehicleArmament armament, TaskTransformState transform)
    {
        for (int index = 0; index < armament.Guns.Count; index++)
        {
            VehicleGunState gun = armament.Guns[index];
            int parent = gun.Gun.Parent;
            (Vector3d mountPosition, Matrix3f mountOrientation) = parent < 0 || parent >= index
                ? PoseVehicleGunMount(gun, transform.Position, transform.Orientation)
                : PoseVehicleGunMount(gun, armament.Guns[parent].MountPosition, armament.Guns[parent].MountOrientation);
            gun.MountPosition = mountPosition;
            gun.MountOrientation = mountOrientation;
            (gun.WeaponPosition, gun.WeaponOrientation) =
                PoseVehicleGunWeapon(gun, mountPosition, mountOrientation, transform.Orientation);
        }

        // Once set, later ticks reseat only at their chosen points rather than on entry.
        armament.Seated = true;
    }

    private static (Vector3d Position, Matrix3f Orientation) PoseVehicleGunMount(
        VehicleGunState gun,
        Vector3d parentPosition,
        Matrix3f parentOrientation)
    {
        // The attachment offset is carried into world space through the transposed parent
        // orientation, and the turret yaw is applied about Z after the attachment orientation.
        Vector3f attachment = gun.Gun.AttachmentPosition;
        return (
            parentPosition + parentOrientation.Transposed().Transform(new Vector3d(attachment.X, attachment.Y, attachment.Z)),
            parentOrientation * gun.Gun.AttachmentOrientation * Matrix3f.RotationZ(gun.Turret.Yaw));
    }

    private static (Vector3d Position, Matrix3f Orientation) PoseVehicleGunWeapon(
        VehicleGunState gun,
        Vector3d mountPosition,
        Matrix3f mountOrientation,
        Matrix3f vehicleOrientation)
    {
        Vector3f vertex = gun.Gun.WeaponVertex;
        // The weapon's orientation is built from the vehicle's orientation and the turret angles,
        // with spin about Y added only when non-zero; its position still follows the mount.
        Matrix3f orientation = vehicleOrientation * Matrix3f.FromEngineEulerAngles(gun.Turret.Pitch, 0f, gun.Turret.Yaw);
        if (gun.Turret.Spin != 0f)
        {
            orientation *= Matrix3f.RotationY(gun.Turret.Spin);
        }

        return (
            mountPosition + mountOrientation.Transposed().Transform(new Vector3d(vertex.X, vertex.Y, vertex.Z)),
            orientation);
    }

    private bool TryGetVehicleGunWeapon(
        GameTask vehicle,
        VehicleArmament armament,
        int index,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Fails when the mount chain or the carrier's transform is missing, leaving a zero
        // position and identity orientation.
        if (!TryGetVehicleGunMount(vehicle, armament, index, out Vector3d mountPosition, out Matrix3f mountOrientation)
            || !_context.TaskTransforms.TryGetValue(vehicle, out TaskTransformState? transform))
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        (position, orientation) = PoseVehicleGunWeapon(armament.Guns[index], mountPosition, mountOrientation, transform.Orientation);
        return true;
    }

    /// <summary>
    /// True only for placements bound by the latest `BindVehicleGunPlacements`.
    /// </summary>
    public bool ClaimsGun(WorldPlacement placement)
    {
        return _gunPlacements.ContainsKey(placement);
    }

    // The bound gun mount's pose for drawing, its position in metres.
    public bool TryGetGunMountDraw(WorldPlacement placement, out Vector3d position, out Matrix3f orientation)
    {
        // Fails when the placement is unbound, its owner no longer has an armament, or the mount
        // chain cannot be posed.
        if (_gunPlacements.TryGetValue(placement, out (GameTask Vehicle, int GunIndex) gun)
            && _armaments.TryGetValue(gun.Vehicle, out VehicleArmament? armament)
            && TryGetVehicleGunMount(gun.Vehicle, armament, gun.GunIndex, out Vector3d mountPosition, out orientation))
        {
            position = mountPosition / 4096d;
            return true;
        }

        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }
}
