/*
 * Builds lookup tables that tie scene placements to helicopter rocket pods and sliding doors and
 * to plane gear, hatch, rudder and canopy parts, then drives those parts and reports their poses.
 * Configure has to run first, and only after the owners' transforms are in the context's
 * TaskTransforms, because heli parts whose owner has no transform are skipped. Made and Remake
 * create pods and doors, and pods are created only while Random is set. TickDoor sets the first
 * door's open flag from the owner's "Open door" expression, and Run advances the doors and lets
 * each pod fire rockets through the armament. The draw code reads door displacement and plane part
 * poses back by placement.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// Heli openers: the cargo ramp from c_TaskHeliDoor and the side rocket pods from c_TaskRocketPod.
/// Both descend from c_TaskMagicHandler and are born at MAKE, owned by the heli, driven by its
/// script, and scanned by the player's homing seeker (c_MissileRadar::PartIsDefinatelyOpen /
/// PartSees).
/// </summary>
internal sealed class CutsceneVehicleParts
{
    /// <summary>
    /// Both constants are compared twice: against the placement's magic type name and against the
    /// type name resolved from its definition.
    /// </summary>
    private const string RocketPodTaskTypeName = "TASKTYPE_ROCKETPOD";
    private const string HeliDoorTaskTypeName = "TASKTYPE_HELIDOOR";

    private readonly CutsceneContext _context;
    private readonly CutsceneVehicleArmament _armament;
    /// <summary>
    /// Groups pods and doors per heli by reference, in placement order; TickDoor drives only the
    /// first door in the list.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<GameTask, HeliParts> _byVehicle =
        new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by placement so that Made can create one pod on its own.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
            WorldPlacement, RocketPod> _pods =
        new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by placement so that TryGetDoorSlide can find a door's displacement for drawing.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
            WorldPlacement, SlidingDoor> _doors =
        new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Each plane part stores its kind and an index counted per owner in placement order; at draw
    /// time the index selects an entry of the owner's RetailPlane Gears or Rudders list.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<WorldPlacement, (PlanePartKind Kind, int Index)> _planeParts =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Retail's magic_models.cfg model for c_RocketPodWeapon::Create.</summary>
    public const string RocketModel = "700_10_1";

    /// <summary>
    /// While this is null, pods are neither created nor run, but doors still open and slide.
    /// </summary>
    public IgiRandom? Random { get; set; }

    public CutsceneVehicleParts(CutsceneContext context, CutsceneVehicleArmament armament) =>
        (_context, _armament) = (context, armament);

    public void Configure(
        WorldScene scene, System.Func<string, MagicObjectDefinition?> magic,
        System.Func<MagicObjectDefinition, string> taskTypeName)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(taskTypeName);
        // Clearing all four tables makes each call a full rebuild, so parts from an earlier scene
        // are dropped.
        _byVehicle.Clear();
        _pods.Clear();
        _doors.Clear();
        _planeParts.Clear();
        // These counters belong to this call only; three gear placements on one plane get indices
        // 0, 1 and 2.
        var gearsByHandler = new System.Collections.Generic.Dictionary<GameTask, int>(
            ReferenceEqualityComparer.Instance);
        var ruddersByHandler = new System.Collections.Generic.Dictionary<GameTask, int>(
            ReferenceEqualityComparer.Instance);

        foreach (var placement in scene.Placements)
        {
            // Placements owned by a plane never reach the heli checks, even when their type is not
            // one of the four parts, because the branch ends in continue.
            if (string.Equals(
                    placement.Owner.Type.Name, "Plane", StringComparison.Ordinal))
            {
                if (placement.MagicTaskTypeName == "TASKTYPE_GEAR")
                {
                    var index = gearsByHandler.GetValueOrDefault(placement.Owner);
                    gearsByHandler[placement.Owner] = index + 1;
                    _planeParts[placement] =
                        (PlanePartKind.Gear, index);
                    // Signalled after each new entry in _planeParts, which ClaimsPart reads.
                    PlacementClaims.Changed();
                }
                else if (placement.MagicTaskTypeName == "TASKTYPE_HATCH")
                {
                    _planeParts[placement] = (PlanePartKind.Hatch, 0);
                    PlacementClaims.Changed();
                }
                else if (placement.MagicTaskTypeName == "TASKTYPE_RUDDER")
                {
                    var index = ruddersByHandler.GetValueOrDefault(placement.Owner);
                    ruddersByHandler[placement.Owner] = index + 1;
                    _planeParts[placement] =
                        (PlanePartKind.Rudder, index);
                    PlacementClaims.Changed();
                }
                else if (placement.MagicTaskTypeName == "TASKTYPE_COCKPITSHIELD")
                {
                    _planeParts[placement] = (PlanePartKind.Canopy, 0);
                    PlacementClaims.Changed();
                }
                continue;
            }
            // A placement is skipped unless its type is rocket pod or heli door, its owner's type
            // is named Heli, the owner has a transform, and magic returns a definition for the
            // instance name.
            if (placement.MagicTaskTypeName is not RocketPodTaskTypeName and not HeliDoorTaskTypeName
                || !string.Equals(placement.Owner.Type.Name, "Heli", StringComparison.Ordinal)
                || !_context.TaskTransforms.TryGetValue(
                    placement.Owner, out var transform)
                || magic(placement.Instance.Name) is not { } definition)
                continue;
            // The entry is made before the definition's type is checked, so a heli can end up with
            // empty pod and door lists.
            if (!_byVehicle.TryGetValue(placement.Owner, out var parts))
                _byVehicle[placement.Owner] = parts = new HeliParts();
            // A pod needs a positive delay; when the delay is missing or zero, the placement is
            // not registered at all.
            if (taskTypeName(definition) == RocketPodTaskTypeName
                && definition.RocketPodDelayTicks is { } confirmedDelayTicks
                && confirmedDelayTicks > 0)
            {
                // The position is scaled by 4096 into the units of OriginPosition, then offset and
                // rotated by the authored orientation into the heli's local frame; the transposed
                // authored orientation makes the pod's orientation relative to the heli in the
                // same way.
                var positionUnits = placement.Position * 4096d;
                var pod = new RocketPod(
                    transform.AuthoredOrientation.Transform(
                        positionUnits - transform.OriginPosition),
                    transform.AuthoredOrientation.Transposed() * placement.Orientation,
                    confirmedDelayTicks);
                parts.Pods.Add(pod);
                _pods[placement] = pod;
            }
            else if (taskTypeName(definition) == HeliDoorTaskTypeName
                && definition.HeliDoor is { } window)
            {
                var door = new SlidingDoor(window);
                parts.Doors.Add(door);
                _doors[placement] = door;
            }
        }
    }

    /// <summary>
    /// Only the pod for this placement is created; doors are created by Remake.
    /// </summary>
    public void Made(WorldPlacement placement)
    {
        if (_pods.TryGetValue(placement, out var pod) && Random is { } random)
            pod.Create(random);
    }

    public void TickDoor(GameTask heli)
    {
        // When this returns early, or when the expression below is empty, the door keeps its
        // previous IsOpen value.
        if (!_byVehicle.TryGetValue(heli, out var parts) || parts.Doors.Count == 0
            || heli is not DeclaredTask declared)
            return;
        var expression = DeclaredTaskValues.TextOrEmpty(declared, "Open door");
        if (expression.Length == 0)
            return;
        parts.Doors[0].IsOpen = _context.Expressions.EvaluateCondition(
            expression, false, heli);
    }

    /// <summary>Retail MAKE: `door_pos[0].Create(); ... door_pos[1].Create();`</summary>
    public void Remake(GameTask heli)
    {
        // Every door is created first, and then every pod if Random is set.
        if (!_byVehicle.TryGetValue(heli, out var parts)) return;
        for (int i = 0; i < parts.Doors.Count; i++) parts.Doors[i].Create();
        if (Random is { } random)
            for (int i = 0; i < parts.Pods.Count; i++) parts.Pods[i].Create(random);
    }

    public void Run(GameTask heli, CutsceneTransformState transform)
    {
        if (!_byVehicle.TryGetValue(heli, out var parts)) return;
        // Doors advance even when there is no Random or no pods.
        for (int i = 0; i < parts.Doors.Count; i++) parts.Doors[i].Run();
        if (Random is not { } random || parts.Pods.Count == 0) return;
        // The hostiles are collected once per call, so every pod sees the same list.
        var hostiles = _armament.EnemiesSeenBy(heli).ToArray();
        foreach (var pod in parts.Pods)
        {
            // Each pod's launch pose is recomputed from the heli's current position and
            // orientation on every call.
            var (origin, orientation) = pod.Pose(transform.Position, transform.Orientation);
            // Each launch fires a HindHelicopter missile owned by the heli, aimed along the launch
            // orientation's transposed UnitY, with the launch speed and RocketModel.
            pod.Run(random, origin, orientation, transform.Speed, hostiles,
                (from, to) => _armament.PartSees(heli, from, to),
                launch => _armament.FireRocket(heli,
                    new VehicleCombatShot(
                        launch.Origin, launch.Target,
                        launch.Orientation.Transposed().Transform(Vector3f.UnitY),
                        MissileType.HindHelicopter, launch.SpeedMetresPerSecond, RocketModel) { Owner = heli }));
        }
    }

    /// <summary>Door displacement in the car's basis, in retail units, for DrawObject's transient unit-translation path.</summary>
    public bool TryGetDoorSlide(WorldPlacement placement, out Vector3d slide)
    {
        if (_doors.TryGetValue(placement, out var door))
        {
            // The displacement is left unscaled; the caller divides it by 4096 and rotates it into
            // the car's basis.
            slide = door.Displacement;
            return true;
        }
        slide = default;
        return false;
    }

    /// <summary>
    /// Only plane parts count here; heli pods and doors are not claimed by this check.
    /// </summary>
    public bool ClaimsPart(WorldPlacement placement) => _planeParts.ContainsKey(placement);

    public bool TryGetPlanePartDraw(
        WorldPlacement placement, out Vector3d position, out Matrix3f orientation)
    {
        orientation = Matrix3f.Identity;
        RetailPlanePart? source = null;
        // source stays null when the placement is unregistered, the owner has no transform or
        // RetailPlane, or the index is past the end of Gears or Rudders; Canopy falls to the
        // default arm and reads Shield.
        if (_planeParts.TryGetValue(placement, out var handle)
            && _context.TaskTransforms.TryGetValue(placement.Owner, out var transform)
            && transform.RetailPlane is { } body)
            source = handle.Kind switch
            {
                PlanePartKind.Gear => handle.Index < body.Gears.Count
                    ? body.Gears[handle.Index] : null,
                PlanePartKind.Hatch => body.Hatch,
                PlanePartKind.Rudder => handle.Index < body.Rudders.Count
                    ? body.Rudders[handle.Index] : null,
                _ => body.Shield
            };
        if (source is null)
        {
            position = default;
            return false;
        }
        // The first three entries of World are scaled down by 4096 into draw units.
        position = new Vector3d(source.World[0], source.World[1], source.World[2])
            / 4096d;
        orientation = source.DrawOrientation;
        return true;
    }

    private enum PlanePartKind
    {
        Gear,
        Hatch,
        Canopy,
        Rudder
    }

    private sealed class HeliParts
    {
        public List<RocketPod> Pods { get; } = [];
        public List<SlidingDoor> Doors { get; } = [];
    }
}
