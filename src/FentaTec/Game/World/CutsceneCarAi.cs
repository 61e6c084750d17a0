/*
 * Drives cutscene cars either along patrol routes on a node graph or toward a combat target.
 * ConfigureCarAi scans the task tree, builds one CarAiState per usable CarAI task and binds
 * TickCarAi to the level walker. Each tick chooses between chasing, running the current route
 * command or standing still, and picks a TargetNode through the graph's route table. It then
 * derives desired speed, throttle, brake and steering, drives the vehicle body, and pushes the new
 * pose to the collision index and the destructible registry. The state list and the context maps
 * are shared with the caller.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

internal sealed class CutsceneCarAi
{
    /// <summary>
    /// These thresholds are compared against squared distances, so no square root is taken; the
    /// chase look-ahead is exactly 1.96 times the route look-ahead in squared units.
    /// </summary>
    private const double CarAiArrivalSquared = 1.50994944e8;
    private const double CarAiLookAheadSquared = 1.6777216e9;
    private const double CarAiChaseLookAheadSquared = 3.288334336e9;
    /// <summary>
    /// Atan2(+0, -0) yields +π, and the reciprocal and degree values below are built from it;
    /// RetailAcos uses Math.PI for its clamp instead.
    /// </summary>
    private static readonly double RetailPi = Math.Atan2(0d, -0d);
    private static readonly double RetailInversePi = 1d / RetailPi;
    private static readonly double Retail170Degrees = ((X87)RetailPi / (X87)180d * (X87)170d).Value;
    private static readonly double RetailInverse170Degrees = 1d / Retail170Degrees;
    private static readonly double Retail10Degrees = ((X87)RetailPi / (X87)180d * (X87)10d).Value;
    /// <summary>
    /// This equals 1 / 1.6777216e9, the reciprocal of the route look-ahead, so command × d² × scale
    /// rises from 0 at the node to the full command at the route look-ahead radius.
    /// </summary>
    private const double CarAiRampScale = 5.960464477539063e-10;

    private readonly CutsceneContext _context;
    private readonly LevelUpdateWalker _walker;
    private readonly CutsceneVehicleBodies _bodies;
    private readonly CutsceneVehicleArmament _armament;
    /// <summary>
    /// The caller supplies this list and ConfigureCarAi rebuilds it; the states it holds are the
    /// same objects the bound tick closures mutate.
    /// </summary>
    private readonly System.Collections.Generic.List<CarAiState> _carAis;

    public CutsceneCarAi(
        CutsceneContext context,
        LevelUpdateWalker walker,
        CutsceneVehicleBodies bodies,
        CutsceneVehicleArmament armament,
        System.Collections.Generic.List<CarAiState> carAis)
    {
        _context = context;
        _walker = walker;
        _bodies = bodies;
        _armament = armament;
        _carAis = carAis;
    }

    /// <summary>
    /// Call this after cars have been placed, because a CarAI task is skipped unless its car
    /// already has an entry in TaskTransforms (see CutsceneContext.Remember).
    /// </summary>
    public void ConfigureCarAi(System.Collections.Generic.IReadOnlyDictionary<int, GraphFile> graphs)
    {
        ArgumentNullException.ThrowIfNull(graphs);
        _carAis.Clear();
        AiPatrolPathRegistry paths = AiPatrolPathRegistry.Build(_context.Root);
        foreach (GameTask task in _context.Root.Descendants())
        {
            // A missing key, a non-int value, a negative graph or route id, an unresolved or
            // unplaced car, or an unknown graph each skips the task without a diagnostic.
            if (task is not DeclaredTask declared
                || !string.Equals(task.Type.Name, "CarAI", StringComparison.Ordinal)
                || !declared.TryGetValue("Car ID", out object? carValue)
                || !declared.TryGetValue("Graph ID", out object? graphValue)
                || !declared.TryGetValue("Route ID", out object? routeValue)
                || carValue is not int carId
                || graphValue is not int graphId
                || routeValue is not int routeId
                || graphId < 0
                || routeId < 0
                || _context.Root.Tree.FromId(carId) is not DeclaredTask car
                || !_context.TaskTransforms.TryGetValue(car, out CutsceneTransformState transform)
                || !graphs.TryGetValue(graphId, out GraphFile? graph))
            {
                continue;
            }

            AiPatrolPath? path = paths.Find(routeId);
            // A route id with no patrol path in the registry is skipped the same way.
            if (path is null)
            {
                continue;
            }

            AiPatrolRoute route = AiPatrolRoute.Start(path, 0);
            CarAiState state = new(
                declared,
                car,
                transform,
                graph,
                route);
            _carAis.Add(state);
            // The closure captures this state instance, so each walker tick advances only that
            // car's AI.
            _walker.Bind(
                task: declared,
                tick: _ => TickCarAi(state));
        }
    }

    /// <summary>
    /// Returns the target node id of the first state whose car is the same object; returns null
    /// when the car has no AI or no target node yet.
    /// </summary>
    public int? CarAiTargetNode(GameTask car)
    {
        CarAiState? found = _carAis.Find(state => ReferenceEquals(state.Car, car));
        return found?.TargetNode?.Id;
    }

    // ------------------------------------------------------------------
    // CarAI drive step
    // ------------------------------------------------------------------

    private void TickCarAi(CarAiState state)
    {
        Vector3d? target = _armament.VehicleCombatTarget?.Invoke();
        // A destroyed car is latched as Stopped and gets no further drive or pose updates; nothing
        // in this class clears Stopped.
        if (_context.Destructibles?.IsDestroyed(state.Car) == true)
        {
            state.Stopped = true;
            return;
        }

        // Inactive tasks return before the packet counter, so the first-packet reset happens on
        // the first active tick, not the first bound tick.
        if (!ConditionalContainerGate.IsTaskActive(state.Task) || state.Route is null)
        {
            return;
        }

        // Chasing takes priority over the route; the current route command is left untouched and
        // resumes once the chase is dropped.
        Vector3d? chased = ChaseTarget(state, target);
        if (chased is not null)
        {
            // The car aims for the graph node nearest the target; within the arrival radius of
            // that node it halts and only turns through SteerCarAiChase.
            GraphNode? targetNearest = NearestNode(state.Graph, chased.GetValueOrDefault());
            if (targetNearest is null || CarAiArrived(state, targetNearest))
            {
                state.CommandSpeedKmh = 0f;
                state.Halt = 1f;
            }
            else
            {
                // The chase uses a fixed 20 km/h command, which CarAiChaseSpeed may then lower.
                state.TargetNode = CarAiNextHop(state, state.Transform.Position, targetNearest.Id);
                state.CommandSpeedKmh = 20f;
                state.Halt = 0f;
            }

            SteerCarAiChase(state, chased.GetValueOrDefault());
        }
        else if (!state.Stopped && state.Route.Current is { } command)
        {
            // The route dispatcher runs one command step per tick.
            switch (command.Kind)
            {
                case AiPatrolCommandKind.WalkTo:
                case AiPatrolCommandKind.RunTo:
                    // Operand is a node id; an unknown node or a node already reached advances the
                    // route on this tick without steering, so the previous steering and throttle
                    // stay in place.
                    GraphNode? walkTarget = state.Graph.NodeAt(command.Operand);
                    if (walkTarget is null || CarAiArrived(state, walkTarget))
                    {
                        state.Route.Advance();
                        break;
                    }
                    state.TargetNode = CarAiNextHop(state, state.Transform.Position, walkTarget.Id);
                    state.CommandSpeedKmh = state.RouteSpeedKmh;
                    state.Halt = 0f;
                    SteerCarAiRoute(state);
                    break;
                case AiPatrolCommandKind.Delay:
                    state.CommandSpeedKmh = 0f;
                    state.Halt = 1f;
                    state.Throttle = 0f;
                    state.Brake = 1f;
                    // The post-increment makes a delay last Operand + 2 ticks: with Operand 2 the
                    // test sees 0, 1, 2 and 3, and the route advances on the fourth tick.
                    if (state.WaitTicks++ > command.Operand)
                    {
                        state.Route.Advance();
                        state.WaitTicks = 0;
                    }
                    break;
                // End and Quit do not advance, so the car stays parked on this command.
                case AiPatrolCommandKind.End:
                case AiPatrolCommandKind.Quit:
                    state.CommandSpeedKmh = 0f;
                    state.Halt = 1f;
                    state.Brake = 1f;
                    state.DesiredSpeedKmh = 0f;
                    state.Steering = 0f;
                    break;
                // SetSpeed only stores the speed and advances; the speed takes effect on the next
                // WalkTo or RunTo tick.
                case AiPatrolCommandKind.SetSpeed:
                    state.RouteSpeedKmh = command.Operand;
                    state.Halt = 0f;
                    state.Route.Advance();
                    break;
                default:
                    state.Route.Advance();
                    break;
            }
        }
        else
        {
            // This branch is reached when the car is Stopped or the route has no current command.
            state.Halt = 1f;
            state.Brake = 1f;
            state.Steering = 0f;
        }

        // Packets are counted only on active ticks; the first one resets thrust, motion and body
        // instead of driving, and also skips the collision and destructible updates.
        if (state.Packets++ == 0)
        {
            // RunCarAI's first packet starts from the already-warmed car state;
            // CarBody then applies thrust/brake and integrates on every packet.
            state.Transform.Thrust = state.Transform.OriginalThrust;
            state.Transform.TargetThrust = state.Transform.OriginalThrust;
            state.Transform.CarMotion.Reset();
            _bodies.ResetRetailBody(state.Car, state.Transform);
            return;
        }
        else
        {
            // A zero brake is passed to the body as -1; any other brake value is passed unchanged.
            _bodies.DriveCar(
                state.Car,
                state.Transform,
                humanMode: 0,
                steering: state.Steering,
                throttle: state.Throttle,
                brakes: state.Brake == 0f ? -1f : state.Brake);
        }
        // The collision index receives the position divided by 4096, while the destructible
        // registry receives it unscaled.
        _context.CollisionIndex?.UpdateTransform(
            state.Car,
            state.Transform.Position / 4096d,
            state.Transform.Orientation);
        _context.Destructibles?.UpdatePosition(
            state.Car,
            state.Transform.Position,
            state.Transform.Orientation);
    }

    /// <summary>
    /// A chase needs a vision entry that can fire and a non-null target. Seeing the target holds
    /// the chase for 600 further unseen ticks, and the 601st consecutive unseen tick drops it. The
    /// returned point is the current target each tick, not where it was last seen.
    /// </summary>
    private Vector3d? ChaseTarget(CarAiState state, Vector3d? target)
    {
        if (!_armament.TryGetVision(state.Car, out VehicleVision? vision) || !vision.CanFire || target is null)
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

        return state.ChaseHeld ? target : null;
    }

    /// <summary>
    /// Compares the full 3D squared distance between car and node with the arrival threshold.
    /// </summary>
    private static bool CarAiArrived(CarAiState state, GraphNode node)
    {
        Vector3d position = state.Transform.Position;
        X87 dx = (X87)node.Position.X - (X87)position.X;
        X87 dy = (X87)node.Position.Y - (X87)position.Y;
        X87 dz = (X87)node.Position.Z - (X87)position.Z;
        double d2 = (dx * dx + dy * dy + dz * dz).Value;
        return d2 < CarAiArrivalSquared;
    }

    /// <summary>
    /// Looks up the route table from the node nearest the car. It falls back to that nearest node
    /// when it is already the destination, when there is no table or when no step exists; the
    /// result is null when no nearest node exists or the step id names no node.
    /// </summary>
    private static GraphNode? CarAiNextHop(CarAiState state, Vector3d from, int destinationId)
    {
        GraphNode? nearest = NearestNode(state.Graph, from);
        if (nearest is not { } start || start.Id == destinationId)
        {
            return nearest;
        }

        if (state.Graph.RouteTable?.TryGetStep(start.Id, destinationId, out int hop, out _) != true)
        {
            return nearest;
        }

        return state.Graph.NodeAt(hop);
    }

    /// <summary>
    /// Works like CarAiNextHop but yields a position: the nearest node's own position when it is
    /// the destination, the next step's position when the table has one, and otherwise the input
    /// point itself.
    /// </summary>
    private static Vector3d CarAiResolveToward(CarAiState state, Vector3d from, int destinationId)
    {
        GraphNode? node = NearestNode(state.Graph, from);
        if (node is null)
        {
            return from;
        }

        if (node.Id == destinationId)
        {
            return node.Position;
        }

        if (state.Graph.RouteTable?.TryGetStep(node.Id, destinationId, out int next, out _) == true
            && state.Graph.NodeAt(next) is { } following)
        {
            return following.Position;
        }

        return from;
    }

    private static GraphNode? NearestNode(GraphFile graph, Vector3d at)
    {
        GraphNearestNode.Find(graph, at, out GraphNode? nearest, out _);
        return nearest;
    }

    /// <summary>
    /// Returns a signed angle in radians, in [-π, π], between the car's local +Z axis and a
    /// world-space direction, measured in the car's local X–Z plane. Zero means along +Z, and the
    /// result is negative when the direction lies on the car's +X side.
    /// </summary>
    private static double CarAiHeading(CarAiState state, double dx, double dy, double dz)
    {
        Matrix3f m = state.Transform.Orientation;
        // Dot products with the first and second columns of the orientation give the local X and Z
        // components; the remaining component is dropped.
        double carX = ((X87)m.M31 * (X87)dz + (X87)m.M21 * (X87)dy + (X87)m.M11 * (X87)dx).Value;
        double carZ = ((X87)m.M32 * (X87)dz + (X87)m.M22 * (X87)dy + (X87)m.M12 * (X87)dx).Value;
        // A zero delta, or a direction purely along the dropped axis, counts as heading 0.
        if (carX == 0d && carZ == 0d)
        {
            return 0d;
        }

        X87 invLen = (X87)1d
                   / X87.Sqrt((X87)carX * (X87)carX + (X87)carZ * (X87)carZ + (X87)0d * (X87)0d);

        double x = (invLen * (X87)carX).Value;
        double z = (invLen * (X87)carZ).Value;
        // The clamp keeps rounding from pushing the value outside the acos domain.
        z = z < -1d ? -1d : z > 1d ? 1d : z;

        double theta = RetailAcos(z);
        return x > 0d ? -theta : theta;
    }

    private static double CarAiHeadingTo(CarAiState state, Vector3d point)
        => CarAiHeading(state,
            X87.Add(point.X, -state.Transform.Position.X),
            X87.Add(point.Y, -state.Transform.Position.Y),
            X87.Add(point.Z, -state.Transform.Position.Z));

    /// <summary>
    /// Computes acos through Atan2, with inputs at or beyond ±1 mapped straight to 0 and π; for
    /// example, c = 0 gives atan2(1, 0) = π/2.
    /// </summary>
    private static double RetailAcos(double c)
        => c >= 1d ? 0d : c <= -1d ? Math.PI : Math.Atan2(Math.Sqrt((1.0 + c) * (1.0 - c)), c);

    /// <summary>
    /// Steering takes the opposite sign of the heading: beyond about ±0.1745 rad it saturates at
    /// ∓1, and inside that band it is linear, so a heading of 0.1 gives -0.19.
    /// </summary>
    private static float CarAiSteering(double heading)
    {
        float h = X87.ToFloat(heading);
        return heading > 0.1745329350233078
            ? -1f
            : h < -0.17453294f
                ? 1f
                : ((X87)h * (X87)(-1.9098593f)).F;
    }

    /// <summary>
    /// Speed, throttle and steering are computed in that order because the steering scale reads the
    /// throttle just computed.
    /// </summary>
    private static void SteerCarAiRoute(CarAiState state)
    {
        state.DesiredSpeedKmh = X87.ToFloat(CarAiRouteSpeed(state));
        CarAiThrottle(state);
        double heading = state.TargetNode is { } target
            ? CarAiHeadingTo(state, target.Position)
            : 0d;
        // Steering authority shrinks as throttle grows: full at throttle 0, 0.525 at throttle 0.5
        // and 0.05 at full throttle.
        state.Steering = (
            (((X87)1f - (X87)state.Throttle) * (X87)0.95f
             + (X87)0.05f)
            * (X87)CarAiSteering(heading)).F;
    }

    private static void SteerCarAiChase(CarAiState state, Vector3d chased)
    {
        // When halted, the car aims straight at the chased point; otherwise it aims at its next
        // graph hop.
        bool halted = state.CommandSpeedKmh == 0f;
        Vector3d goal = (!halted && state.TargetNode is { } node) ? node.Position : chased;
        double heading = CarAiHeadingTo(state, goal);
        state.Steering = CarAiSteering(heading);
        float steeringLevel = MathF.Abs(X87.ToFloat(heading));
        // A halted car creeps to rotate toward the target: 5 km/h when more than 0.1745 rad off,
        // otherwise heading × 28.647888, which is about 5 at that edge and 0 when aligned.
        state.DesiredSpeedKmh = !halted
            ? X87.ToFloat(CarAiChaseSpeed(state, chased))
            : steeringLevel > 0.17453294f
                ? 5f
                : ((X87)steeringLevel * (X87)28.647888f).F;
        CarAiThrottle(state);
        // This overrides the brake set by CarAiThrottle: the brake is released during the halted
        // creep beyond 0.1745 rad, and otherwise it follows Halt.
        state.Brake = halted && steeringLevel > 0.17453294f ? 0f : state.Halt;
    }

    /// <summary>RunCarAI's ordinary longitudinal reference: throttle remains in [0,1].</summary>
    private static void CarAiThrottle(CarAiState state)
    {
        // Adds a proportional step on the speed error to the current thrust and clamps the result
        // to [0, 1]. For example, desired 20, scaled speed 10 and thrust 0.3 give error 10 and
        // throttle 0.4.
        X87 error = (X87)state.DesiredSpeedKmh - (X87)state.Transform.Speed * (X87)0.026367188f;
        X87 throttle = (X87)state.Transform.Thrust + error * (X87)0.01f;
        state.Throttle = throttle.Value < 0d ? 0f
                       : throttle.Value > 1d ? 1f : throttle.F;
        // Brakes fully when halted or when the car is more than 5 km/h over the desired speed.
        state.Brake = state.Halt != 0f || error.Value < -5d ? 1f : 0f;
    }

    /// <summary>
    /// Retail's ComputeCarAISpeed model: a 5 kph floor that eases vehicles near the
    /// route node and scales them by the remaining heading to the next different
    /// route node.
    /// </summary>
    private static double CarAiRouteSpeed(CarAiState state)
    {
        float command = state.CommandSpeedKmh;
        GraphNode? node = state.TargetNode;
        if (node is null)
        {
            return command;
        }

        Vector3d from = state.Transform.Position;
        double dx = X87.Add(from.X, -node.Position.X);
        double dy = X87.Add(from.Y, -node.Position.Y);
        double dz = X87.Add(from.Z, -node.Position.Z);
        double d2 = ((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz).Value;
        // Beyond the look-ahead radius only the heading toward the target node counts: facing it
        // gives the full command, and facing directly away gives 5.
        if (d2 > CarAiLookAheadSquared)
        {
            return CarAiEase(command, Math.Abs(CarAiHeading(state, -dx, -dy, -dz)));
        }

        // Inside the look-ahead, the speed depends on the angle at the target node between the car
        // and an onward point; the current command's operand names the node the car is heading
        // for.
        if (state.Route?.Current is not { } step
            || state.Graph.NodeAt(step.Operand) is not { } stepNode)
        {
            return command;
        }

        double turn;
        // While the car is still on an intermediate hop, the onward point comes from the next hop
        // from the target node toward the node nearest the route's destination.
        if (stepNode.Id != node.Id)
        {
            if (NearestNode(state.Graph, stepNode.Position) is not { } beyond
                || CarAiNextHop(state, node.Position, beyond.Id) is not { } beyondNext)
            {
                return command;
            }

            turn = CarAiAngleBetween(
                dx, dy, dz,
                CarAiResolveToward(state, beyondNext.Position, beyondNext.Id),
                node.Position);
        }
        else
        {
            // Once the target node is the command's node, the onward point comes from the
            // following command if that command is another move.
            if (state.Route.Next is not { } following)
            {
                return command;
            }

            if (following.Kind is AiPatrolCommandKind.WalkTo or AiPatrolCommandKind.RunTo)
            {
                if (state.Graph.NodeAt(following.Operand) is not { } followingNode)
                {
                    return command;
                }

                turn = CarAiAngleBetween(
                    dx, dy, dz,
                    CarAiResolveToward(state, followingNode.Position, followingNode.Id),
                    node.Position);
            }
            else if (following.Kind is AiPatrolCommandKind.End or AiPatrolCommandKind.Quit)
            {
                // Before End or Quit the speed ramps linearly in d²; for example, command 20 at
                // half the look-ahead radius (d² a quarter of the threshold) gives 5.
                return ((X87)command * (X87)d2 * (X87)CarAiRampScale).Value;
            }
            else
            {
                return command;
            }
        }

        // Commands below 5 are returned uneased; otherwise, with command 20, an angle of 0 keeps
        // 20 and an angle of π gives 5.
        return command < 5f
            ? command
            : CarAiEase(command, turn);
    }

    /// <summary>
    /// Mirrors CarAiRouteSpeed but uses the larger chase look-ahead and a cut-off at
    /// Retail10Degrees.
    /// </summary>
    private static double CarAiChaseSpeed(CarAiState state, Vector3d chased)
    {
        float command = state.CommandSpeedKmh;
        GraphNode? target = state.TargetNode;
        if (target is null)
        {
            return command;
        }

        Vector3d from = state.Transform.Position;
        double dx = X87.Add(from.X, -target.Position.X);
        double dy = X87.Add(from.Y, -target.Position.Y);
        double dz = X87.Add(from.Z, -target.Position.Z);
        double chaseD2 = ((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz).Value;
        if (chaseD2 > CarAiChaseLookAheadSquared)
        {
            return CarAiEase(command, Math.Abs(CarAiHeading(state, -dx, -dy, -dz)));
        }

        GraphNode? node = NearestNode(state.Graph, chased);
        if (node is null)
        {
            return command;
        }
        // When the target node is also the node nearest the chased point, the ramp can exceed the
        // command, reaching 1.96 × command at the chase look-ahead radius.
        if (node.Id == target.Id)
        {
            return ((X87)command * (X87)chaseD2 * (X87)CarAiRampScale).Value;
        }

        // The onward point is the route-table step from the target node toward the node nearest
        // the chased point, or that node itself when no step exists.
        Vector3d peakNext = state.Graph.RouteTable?.TryGetStep(target.Id, node.Id, out int next, out _) == true
            && state.Graph.NodeAt(next) is { } peak
                ? peak.Position
                : node.Position;
        double turn = CarAiAngleBetween(dx, dy, dz, peakNext, target.Position);
        // Angles under 10° give a speed that falls from the full command at 0 to (command − 5) ×
        // 160/170 + 5 just below 10°; any larger angle gives 5.
        return command < 5f
            ? command
            : turn < Retail10Degrees
                ? (((X87)command - (X87)5f) * ((X87)Retail170Degrees - (X87)turn)
                   * (X87)RetailInverse170Degrees + (X87)5d).Value
                : 5d;
    }

    /// <summary>
    /// The result is linear in the angle: (command − 5) × (π − turn)/π + 5, so command 20 gives 20
    /// at 0, 12.5 at π/2 and 5 at π.
    /// </summary>
    private static double CarAiEase(float command, double turn)
        => (((X87)command - (X87)5f) * ((X87)RetailPi - (X87)turn) * (X87)RetailInversePi
           + (X87)5d).Value;

    /// <summary>
    /// CalculateAngle returns zero if either of its two vectors is zero.
    /// </summary>
    private static double CarAiAngleBetween(
        double ax, double ay, double az,
        Vector3d beyond,
        Vector3d node)
    {
        // Vector b runs from the node to the onward point; in every caller, vector a runs from the
        // node to the car.
        double bx = X87.Add(beyond.X, -node.X);
        double by = X87.Add(beyond.Y, -node.Y);
        double bz = X87.Add(beyond.Z, -node.Z);
        if (ax == 0.0 && ay == 0.0 && az == 0.0
            || bx == 0.0 && by == 0.0 && bz == 0.0)
        {
            return 0.0;
        }

        double dot = ((X87)az * (X87)bz + (X87)ay * (X87)by + (X87)ax * (X87)bx).Value;
        double currentLength = X87.Sqrt((X87)ax * (X87)ax + (X87)ay * (X87)ay + (X87)az * (X87)az).Value;
        X87 beyondLength = X87.Sqrt((X87)bx * (X87)bx + (X87)by * (X87)by + (X87)bz * (X87)bz);
        double c = ((X87)dot / (beyondLength * (X87)currentLength)).Value;
        // Writing the test as !(c < 1) also sends a NaN cosine to 0.
        return !(c < 1d) ? 0d
             : c <= -1d ? RetailPi
             : RetailAcos(c);
    }
}
