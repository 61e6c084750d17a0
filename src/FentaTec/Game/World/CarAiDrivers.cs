using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

// The `CarAI` container (0x00441BB2): resolve each case-5 car's graph and
// patrol route, then run `CarPassAIRoutine` once a walk packet.
internal sealed class CarAiDrivers
{
    // CarPassAIRoutine's node-arrival threshold, 12 288² fixed units — the
    // same fixed-point scale as the graph coordinates.
    private const double CarAiArrivalSquared = 150_994_944d;
    /// <summary>
    /// Node distance beyond which route speed is eased by the heading alone rather than by the turn
    /// at the node, in the same squared fixed units.
    /// </summary>
    private const double CarAiLookAheadSquared = 1_677_721_600d;
    /// <summary>
    /// The wider look-ahead used while chasing, so the turn toward the chased node starts shaping
    /// speed from farther out.
    /// </summary>
    private const double CarAiChaseLookAheadSquared = 3_288_334_336d;

    private readonly LevelMotionContext _context;
    private readonly VehicleBodies _bodies;
    private readonly VehicleArmaments _armament;
    private readonly List<CarAiState> _carAis;

    /// <summary>
    /// Scales command times squared distance into a ramp for a closing stop: at the arrival
    /// distance, 150 994 944 times this is 0.09, so 20 km/h becomes about 1.8 km/h.
    /// </summary>
    private const double CarAiRampScale = 5.960464477539063e-10;

    public CarAiDrivers(
        LevelMotionContext context,
        VehicleBodies bodies,
        VehicleArmaments armament,
        List<CarAiState> carAis)
    {
        _context = context;
        _bodies = bodies;
        _armament = armament;
        _carAis = carAis;
    }

    // Resolve each case-5 `CarAI`'s graph (+0x70) and patrol route.
    public void ConfigureCarAi(IReadOnlyDictionary<int, GraphFile> graphs)
    {
        ArgumentNullException.ThrowIfNull(graphs);
        // Detach the old drivers first so a task dropped from this pass keeps no stale driver.
        foreach (var previous in _carAis)
        {
            if (previous.Task is CarAiTask previousTask) previousTask.Driver = null;
        }
        _carAis.Clear();
        var registry = AiPatrolPathRegistry.Build(_context.Root);
        foreach (var task in _context.Root.Descendants())
        {
            // Only tasks with car, graph and route ids set are driven; any missing id skips the
            // task.
            if (task is not CarAiTask carAi ||
                carAi.CarId is not { } carId ||
                carAi.GraphId is not { } graphId ||
                carAi.RouteId is not { } routeId)
                continue;
            // Negative ids, a car with no transform, an unknown graph or an unregistered route
            // also skip, so every kept state has all its inputs.
            if (graphId < 0 || routeId < 0 ||
                _context.Root.Tree.FromId(carId) is not DeclaredTask car ||
                !_context.TaskTransforms.TryGetValue(car, out var transform) ||
                !graphs.TryGetValue(graphId, out var graph) ||
                registry.Find(routeId) is not { } route)
                continue;
            var state = new CarAiState(carAi, car, transform, graph, AiPatrolRoute.Start(route));
            _carAis.Add(state);
            carAi.Driver = state;
        }
    }

    // Called from the `walk` opcodes on a car body's task (one task serves both).
    internal void RunFromWalk(CarAiState state) => TickCarAi(state);

    // The next-hop node (+0x130) of the car task's CarPassAI — the live
    // input CarPassAIRoutine turns the heading toward.
    public int? CarAiTargetNode(GameTask car)
    {
        // Returns null for a car with no configured driver or no next hop yet.
        var state = _carAis.Find(s => ReferenceEquals(s.Car, car));
        return state?.TargetNode?.Id;
    }

    // `CarPassAIRoutine`: arrive-then-advance on the car's own transform.
    private void TickCarAi(CarAiState state)
    {
        // A destroyed car stops and doesn't drive.
        var combatTarget = _armament.VehicleCombatTarget?.Invoke();
        // The destroyed check comes after the combat target is read, but it returns before any
        // command, reset or drive step runs.
        if (_context.Destructibles?.IsDestroyed(state.Car) == true)
        {
            state.Stopped = true;
            return;
        }

        // 377932: the case-5 gate — the enclosing group's isDisabled.
        if (!ConditionalContainerGate.IsTaskActive(state.Task) || state.Route is null)
        {
            return;
        }

        // 3779C6: `VehicleDamageAIRoutine`'s retained chase. While the car's
        // vision sees the target the chase is held; each miss counts the
        // retention down, and at zero the chase drops. While held, the car
        // heads for the graph node nearest the target.
        var chaseTarget = ChaseTarget(state, combatTarget);
        if (chaseTarget is { } chased)
        {
            var node = NearestNode(state.Graph, chased);
            // With no node, or already at the node nearest the target, the car holds still but
            // still steers toward the target.
            if (node is null || CarAiArrived(state, node))
            {
                state.CommandSpeedKmh = 0f;
                state.Halt = 1f;
            }
            else
            {
                state.TargetNode = CarAiNextHop(state, state.Transform.Position, node.Id);
                // Chase travel speed, 20 km/h.
                state.CommandSpeedKmh = 2000f / 100f;
                state.Halt = 0f;
            }
            SteerCarAiChase(state, chased);
        }
        else if (!state.Stopped && state.Route.Current is { } command)
        {
            switch (command.Kind)
            {
                case AiPatrolCommandKind.Walk:
                case AiPatrolCommandKind.Run:
                    {
                        var node = state.Graph.NodeAt(command.Operand);
                        if (node is null || CarAiArrived(state, node))
                        {
                            state.Route.Advance();
                        }
                        else
                        {
                            state.TargetNode = CarAiNextHop(state, state.Transform.Position, node.Id);
                            state.CommandSpeedKmh = state.RouteSpeedKmh;
                            state.Halt = 0f;
                            SteerCarAiRoute(state);
                        }
                        break;
                    }

                case AiPatrolCommandKind.Wait:
                    state.CommandSpeedKmh = 0f;
                    state.Halt = 1f;
                    state.Throttle = 0f;
                    state.Brake = 1f;
                    // Post-increment compares the old count, so a wait of N holds for N + 2
                    // packets before advancing.
                    if (state.WaitTicks++ > command.Operand)
                    {
                        state.Route.Advance();
                        // Reset so the next wait command counts from zero.
                        state.WaitTicks = 0;
                    }
                    break;

                case AiPatrolCommandKind.End:
                // Stop and Complete never advance, so the car stays parked on them.
                case AiPatrolCommandKind.Quit:
                    state.CommandSpeedKmh = 0f;
                    state.Halt = 1f;
                    state.Brake = 1f;
                    state.DesiredSpeedKmh = 0f;
                    state.Steering = 0f;
                    break;

                case AiPatrolCommandKind.SetSpeed:
                    // Speed only sets the route speed and advances at once; it moves nothing on
                    // its own.
                    state.RouteSpeedKmh = command.Operand;
                    state.Halt = 0f;
                    state.Route.Advance();
                    break;

                // Unknown command kinds are skipped so the route can't stall on them.
                default:
                    state.Route.Advance();
                    break;
            }
        }
        else
        {
            state.Halt = 1f;
            state.Brake = 1f;
            state.Steering = 0f;
        }

        // 37837C: the first packet after re-enable parks the car at its
        // original pose and original speed through `sceneActor::CarReset`; only
        // later packets drive (`simulateVehicleDynamics`).
        if (state.Packets++ == 0)
        {
            state.Transform.Thrust = state.Transform.OriginalThrust;
            state.Transform.TargetThrust = state.Transform.OriginalThrust;
            state.Transform.CarMotion.Reset();
            _bodies.ResetRetailBody(state.Car, state.Transform);
            return;
        }

        // The drive replaces the autonomous chassis packet.
        _bodies.DriveCar(
            state.Car,
            state.Transform,
            simulationOrder: 0,
            channel0: state.Steering,
            channel1: state.Throttle,
            // A clear brake mask is sent as -1.
            channel3: state.Brake == 0 ? -1f : state.Brake);
        // The collision index takes the position divided by 4096, while destructibles take the raw
        // fixed-point position.
        _context.CollisionIndex?.UpdateTransform(
            state.Car,
            state.Transform.Position / 4096d,
            state.Transform.Orientation);
        _context.Destructibles?.UpdatePosition(
            state.Car,
            state.Transform.Position,
            state.Transform.Orientation);
    }

    // VehicleDamageAIRoutine's target: the combat target while the car's
    // vision can fire and the chase is held.
    private Vector3d? ChaseTarget(CarAiState state, Vector3d? target)
    {
        VehicleVision? vision = null;
        // No vision, a vision that can't fire, or no target clears the latch and the retention
        // outright, with no countdown.
        if (!_armament.TryGetVision(state.Car, out vision) ||
            !vision.CanFire ||
            target is null)
        {
            state.ChaseHeld = false;
            state.ChaseRetention = 0;
            return null;
        }

        if (vision.Sees)
        {
            state.ChaseHeld = true;
            state.ChaseRetention = 600;
        }
        else if (state.ChaseRetention > 0)
        {
            state.ChaseRetention--;
        }
        else
        {
            state.ChaseHeld = false;
        }
        // With 600 retention a sighting keeps the chase for 600 missed packets and drops it on the
        // 601st.
        return state.ChaseHeld ? target : null;
    }

    // CarPassAIRoutine's arrival test: the squared XYZ distance to the node
    // (sub_401FB4) against 12288².
    private static bool CarAiArrived(CarAiState state, GraphNode node)
    {
        var position = state.Transform.Position;
        var dx = (X87)node.Position.X - (X87)position.X;
        var dy = (X87)node.Position.Y - (X87)position.Y;
        var dz = (X87)node.Position.Z - (X87)position.Z;
        // Arrived means strictly inside 12 288 units of the node.
        return (dx * dx + dy * dy + dz * dz).Value < CarAiArrivalSquared;
    }

    // The graph node the car should steer toward: its nearest node, then the
    // precomputed next hop for the configured destination.
    private static GraphNode? CarAiNextHop(CarAiState state, Vector3d from, int destinationId)
    {
        var nearest = NearestNode(state.Graph, from);
        // Being at the destination's nearest node, or having no nearest node, steers to that node
        // itself.
        if (nearest is null || nearest.Id == destinationId)
        {
            return nearest;
        }

        if (state.Graph.RouteTable?.TryGetStep(nearest.Id, destinationId, out var next, out _) == true)
        {
            return state.Graph.NodeAt(next);
        }
        // Without a route table or a step, fall back to the nearest node.
        return nearest;
    }

    // `aiGetNodeTowardsOtherNode`'s terminal target for the car's own loop:
    // the next hop toward the destination node.
    private static Vector3d CarAiResolveToward(CarAiState state, Vector3d from, int destinationId)
    {
        var nearest = NearestNode(state.Graph, from);
        if (nearest is null)
        {
            // With no node or no step the result is the start point itself, which
            // CarAiAngleBetween treats as a zero vector.
            return from;
        }
        if (nearest.Id == destinationId)
        {
            return nearest.Position;
        }

        if (state.Graph.RouteTable?.TryGetStep(nearest.Id, destinationId, out var next, out _) == true &&
            state.Graph.NodeAt(next) is { } hop)
        {
            return hop.Position;
        }
        return from;
    }

    // sub_401F28: the graph node nearest a position.
    private static GraphNode? NearestNode(GraphFile graph, Vector3d at)
    {
        GraphNearestNode.Find(graph, at, out var nearest, out _);
        return nearest;
    }

    // sub_402110: the heading toward a displacement in the body frame:
    // rotate, normalise, `acos`, then a positive cross product negates the
    // heading. The NaN branches are left unbuilt.
    private static double CarAiHeading(CarAiState state, double dx, double dy, double dz)
    {
        var m = state.Transform.Orientation;
        var lx = ((X87)m.M31 * (X87)dz + (X87)m.M21 * (X87)dy + (X87)m.M11 * (X87)dx).Value;
        var ly = ((X87)m.M32 * (X87)dz + (X87)m.M22 * (X87)dy + (X87)m.M12 * (X87)dx).Value;
        // A displacement straight along the body's third axis, or none, gives a zero heading.
        if (lx == 0d && ly == 0d) return 0d;

        var invLength = (X87)1d / X87.Sqrt((X87)lx * (X87)lx + (X87)ly * (X87)ly + (X87)0d * (X87)0d);
        var cross = (invLength * (X87)lx).Value;
        var cos = (invLength * (X87)ly).Value;
        // Rounding can push the cosine just outside ±1; clamp before acos.
        cos = cos < -1.0 ? -1.0 : cos > 1.0 ? 1.0 : cos;
        var angle = RetailAcos(cos);
        return cross > 0d ? -angle : angle;
    }

    private static double CarAiHeadingTo(CarAiState state, Vector3d point)
    {
        var position = state.Transform.Position;
        return CarAiHeading(state,
            X87.Add(point.X, -position.X), X87.Add(point.Y, -position.Y), X87.Add(point.Z, -position.Z));
    }

    private static double RetailAcos(double c)
    {
        if (c >= 1.0) return 0.0;
        if (c <= -1.0) return 3.141592653589793;
        // acos through atan2, exact at the ends and steady near ±1.
        return Math.Atan2(Math.Sqrt((1.0 + c) * (1.0 - c)), c);
    }

    // CarPassAIRoutine's heading-proportional steering:
    // clamp(heading * -1.9098593, -1, 1) as f32.
    private static float CarAiSteering(double heading)
    {
        var f = X87.ToFloat(heading);
        // Past about 10 degrees either way steering saturates; inside it, -1.9098593 maps 10
        // degrees (0.1745 rad) to exactly ∓1.
        if (heading > 0.1745329350233078)
        {
            return -1f;
        }
        if (f < -0.17453294f)
        {
            return 1f;
        }
        return ((X87)f * (X87)(-1.9098593f)).F;
    }

    // CarPassAIRoutine's heading+speed block for a destination edge
    // (2016EA): desired speed from the route speed, the throttle eased
    // toward it, steering heading-proportional and damped by the throttle.
    private static void SteerCarAiRoute(CarAiState state)
    {
        state.DesiredSpeedKmh = X87.ToFloat(CarAiRouteSpeed(state));
        CarAiThrottle(state);
        var heading = state.TargetNode is { } node ? CarAiHeadingTo(state, node.Position) : 0d;
        // Steering shrinks as throttle rises: full throttle keeps 5%, zero throttle keeps 100%.
        state.Steering = ((((X87)1f - (X87)state.Throttle) * (X87)0.95f + (X87)0.05f) *
            (X87)CarAiSteering(heading)).F;
    }

    // VehicleDamageAIRoutine's transient chase heading. With no command lane
    // the car steers straight at the chased target, blocking when stopped and
    // rotating at its own small chase speed otherwise.
    private static void SteerCarAiChase(CarAiState state, Vector3d chased)
    {
        var noCommandLane = state.CommandSpeedKmh == 0f;
        // A zero command speed means the car is holding at the chased node, so it faces the target
        // itself.
        var steerTarget = noCommandLane ? chased : state.TargetNode?.Position ?? chased;
        var heading = CarAiHeadingTo(state, steerTarget);
        state.Steering = CarAiSteering(heading);

        var magnitude = Math.Abs(X87.ToFloat(heading));
        state.DesiredSpeedKmh = noCommandLane
            ? magnitude > 0.17453294f ? 5f : ((X87)magnitude * (X87)28.647888f).F
            : X87.ToFloat(CarAiChaseSpeed(state, chased));
        CarAiThrottle(state);
        // In the rotate-only branch large headings release the brake; all
        // else keeps the halt as the brake.
        state.Brake = noCommandLane && magnitude > 0.17453294f ? 0f : state.Halt;
    }

    // The throttle: thrust eases toward the desired speed against the
    // measured speed, and the car brakes while halted or well over speed.
    private static void CarAiThrottle(CarAiState state)
    {
        // Measured speed is scaled by 0.026367188 into km/h before comparing.
        var error = (X87)state.DesiredSpeedKmh - (X87)state.Transform.Speed * (X87)0.026367188f;
        // Thrust moves 1% of the error per packet: 10 km/h under speed adds 0.1.
        var thrust = (X87)state.Transform.Thrust + error * (X87)0.01f;
        state.Throttle = thrust.Value switch
        {
            < 0.0 => 0f,
            > 1.0 => 1f,
            _ => thrust.F,
        };

        // Brake when halted or more than 5 km/h over the desired speed.
        state.Brake = state.Halt != 0f || error.Value < -5.0 ? 1f : 0f;
    }

    // CarPassAIRoutine's desired speed along the route: eased by the heading
    // while the target node is far, otherwise by the turn toward what lies
    // beyond it; a closing stop ramps down with the squared distance.
    private static double CarAiRouteSpeed(CarAiState state)
    {
        var command = state.CommandSpeedKmh;
        if (state.TargetNode is not { } target)
        {
            return command;
        }

        var position = state.Transform.Position;
        var targetPosition = target.Position;
        var dx = X87.Add(position.X, -targetPosition.X);
        var dy = X87.Add(position.Y, -targetPosition.Y);
        var dz = X87.Add(position.Z, -targetPosition.Z);
        var distanceSquared = ((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz).Value;
        if (distanceSquared > CarAiLookAheadSquared)
        {
            // Far from the node, ease by how far the heading is off: facing it gives the full
            // command, facing away gives 5 km/h.
            return CarAiEase(command, Math.Abs(CarAiHeading(state, -dx, -dy, -dz)));
        }

        if (state.Route?.Current is not { } current ||
            state.Graph.NodeAt(current.Operand) is not { } destination)
        {
            return command;
        }

        double turn;
        if (destination.Id != target.Id)
        {
            var hop = NearestNode(state.Graph, destination.Position) is { } nearest
                ? CarAiNextHop(state, targetPosition, nearest.Id)
                : null;
            if (hop is null)
            {
                return command;
            }
            turn = CarAiAngleBetween(dx, dy, dz, CarAiResolveToward(state, hop.Position, hop.Id), targetPosition);
        }
        else
        {
            if (state.Route.Next is not { } following)
            {
                return command;
            }

            if (following.Kind is AiPatrolCommandKind.Walk or AiPatrolCommandKind.Run)
            {
                if (state.Graph.NodeAt(following.Operand) is not { } followingNode)
                {
                    return command;
                }
                turn = CarAiAngleBetween(dx, dy, dz,
                    CarAiResolveToward(state, followingNode.Position, followingNode.Id), targetPosition);
            }
            else if (following.Kind is AiPatrolCommandKind.End or AiPatrolCommandKind.Quit)
            {
                // The next command halts, so speed falls with the squared distance to the final
                // node.
                return ((X87)command * (X87)distanceSquared * (X87)CarAiRampScale).Value;
            }
            else
            {
                return command;
            }
        }

        // Commands under 5 km/h are kept, since the easing floors at 5 and would raise them.
        return command < 5f ? command : CarAiEase(command, turn);
    }

    // VehicleDamageAIRoutine's transition from its own desired speed toward
    // the CarPassAIRoutine arrival command.
    private static double CarAiChaseSpeed(CarAiState state, Vector3d chased)
    {
        var command = state.CommandSpeedKmh;
        if (state.TargetNode is not { } target)
        {
            return command;
        }

        var position = state.Transform.Position;
        var targetPosition = target.Position;
        var dx = X87.Add(position.X, -targetPosition.X);
        var dy = X87.Add(position.Y, -targetPosition.Y);
        var dz = X87.Add(position.Z, -targetPosition.Z);
        var distanceSquared = ((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz).Value;
        if (distanceSquared > CarAiChaseLookAheadSquared)
        {
            return CarAiEase(command, Math.Abs(CarAiHeading(state, -dx, -dy, -dz)));
        }

        var chasedNode = NearestNode(state.Graph, chased);
        if (chasedNode is null)
        {
            return command;
        }

        // The chase ends at this node, so ramp down as for a stop.
        if (chasedNode.Id == target.Id)
        {
            return ((X87)command * (X87)distanceSquared * (X87)CarAiRampScale).Value;
        }

        double turn;
        if (state.Graph.RouteTable?.TryGetStep(target.Id, chasedNode.Id, out var next, out _) == true &&
            state.Graph.NodeAt(next) is { } hop)
        {
            turn = CarAiAngleBetween(dx, dy, dz, hop.Position, targetPosition);
        }
        else
        {
            turn = CarAiAngleBetween(dx, dy, dz, chasedNode.Position, targetPosition);
        }

        if (command < 5f)
        {
            return command;
        }
        return turn < Retail10Degrees
            ? (((X87)command - (X87)5f) * ((X87)Retail170Degrees - (X87)turn) * (X87)RetailInverse170Degrees + (X87)5d).Value
            : 5.0;
    }

    // The `((command - 5) * (π - turn)) / π + 5` easing, evaluated in
    // extended precision.
    private static double CarAiEase(float command, double turn) =>
        (((X87)command - (X87)5f) * ((X87)RetailPi - (X87)turn) * (X87)RetailInversePi + (X87)5d).Value;

    // GetAnAngleBetweenTwoPoints (0x00498B10): the angle between the given
    // displacement and the node-to-beyond direction; a zero vector gives
    // zero.
    private static double CarAiAngleBetween(
        double ax, double ay, double az, Vector3d beyond, Vector3d node)
    {
        var vx = X87.Add(beyond.X, -node.X);
        var vy = X87.Add(beyond.Y, -node.Y);
        var vz = X87.Add(beyond.Z, -node.Z);
        // Either vector being zero yields 0 before the division can produce NaN.
        if ((ax == 0d && ay == 0d && az == 0d) || (vx == 0d && vy == 0d && vz == 0d)) return 0;

        var dot = ((X87)az * (X87)vz + (X87)ay * (X87)vy + (X87)ax * (X87)vx).Value;
        var magnitude = X87.Sqrt((X87)ax * (X87)ax + (X87)ay * (X87)ay + (X87)az * (X87)az).Value;
        var cos = ((X87)dot / (X87.Sqrt((X87)vx * (X87)vx + (X87)vy * (X87)vy + (X87)vz * (X87)vz) * (X87)magnitude)).Value;
        // Cosines rounded past ±1 map to 0 or π instead of reaching acos.
        return cos < 1.0 ? (cos <= -1.0 ? RetailPi : RetailAcos(cos)) : 0.0;
    }

    // The values CutsceneCarAi holds: π as Atan2(+0, -0) gives it, the angles through X87 as π / 180 * degrees.
    private static readonly double RetailPi = Math.Atan2(0d, -0d);
    private static readonly double RetailInversePi = 1d / RetailPi;
    private static readonly double Retail170Degrees = ((X87)RetailPi / (X87)180d * (X87)170d).Value;
    private static readonly double RetailInverse170Degrees = 1d / Retail170Degrees;
    private static readonly double Retail10Degrees = ((X87)RetailPi / (X87)180d * (X87)10d).Value;
}
