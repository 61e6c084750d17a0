namespace FentaTec.Game.Igi2.Vehicles;

using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

/// <summary>
/// The driver of a drivable vehicle (<c>CarAI</c>).
/// </summary>
/// <remarks>
/// It chases down enemies it sees, follows a patrol path otherwise, and stops the vehicle while it is dead or not
/// driving; the course is planned on the vehicle's own graph.
/// </remarks>
public sealed class Igi2CarAiTask : Igi2Task, IIgi2PlacedTask, ISavedState
{
	/// <summary>
	/// The script name of the driver.
	/// </summary>
	public const string TypeName = "CarAI";

	/// <summary>
	/// How long a vehicle keeps chasing a target it can no longer see.
	/// </summary>
	public const int DetectionTicks = 600;

	/// <summary>
	/// Full lock, in radians.
	/// </summary>
	public const double FullLock = 0.1745329350233078;

	private static readonly TaskParameter[] GeneratedScriptParameters =
	[
		new("Position", ScriptParamType.Real64x3),
		new("Orientation", ScriptParamType.Real32x3),
		new("Driver Model", ScriptParamType.VarString),
		new("Driving animation", ScriptParamType.VarString),
		new("Idle animation", ScriptParamType.VarString),
		new("Death animation", ScriptParamType.VarString),
		new("Driving expression", ScriptParamType.LevelExpression),
		new("AI Type", ScriptParamType.VarString),
		new("Graph ID", ScriptParamType.Int32),
		new("Route ID", ScriptParamType.Int32),
	];

	private readonly Igi2PatrolControl _patrol = new();

	private Igi2AiPathSearch? _search;
	private Igi2AiGraph? _graph;
	private Igi2CarTask? _car;
	private LevelExpression? _driving;
	private Igi2AiGraphNode? _targetNode;
	private Igi2Human? _detected;
	private byte _isDead;
	private bool _isRouteStarted;
	private bool _isDriving = true;
	private bool _isCombat;
	private int _time;
	private int _detectionCountdown;
	private int _commandDelay;
	private float _commandSpeed;
	private int _pathIndex;
	private int _startNode = -1;
	private int _edgeNode0 = -1;
	private int _edgeNode1 = -1;
	private int _destNode = -1;

	/// <summary>
	/// Gets or sets the world position.
	/// </summary>
	[ScriptParam(ScriptParamType.Real64x3, "Position")]
	public Vector3d Position { get; set; }

	/// <summary>
	/// Gets or sets the orientation.
	/// </summary>
	[ScriptParam(ScriptParamType.Real32x3, "Orientation")]
	public Vector3f Orientation { get; set; }

	/// <summary>
	/// Gets or sets the model of the driver.
	/// </summary>
	[ScriptParam(ScriptParamType.VarString, "Driver Model")]
	public string DriverModel { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the animation played while driving.
	/// </summary>
	[ScriptParam(ScriptParamType.VarString, "Driving animation")]
	public string DrivingAnimation { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the animation played while the vehicle is empty.
	/// </summary>
	[ScriptParam(ScriptParamType.VarString, "Idle animation")]
	public string IdleAnimation { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the animation played when the vehicle is destroyed.
	/// </summary>
	[ScriptParam(ScriptParamType.VarString, "Death animation")]
	public string DeathAnimation { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the level expression deciding whether the vehicle is driving.
	/// </summary>
	[ScriptParam(ScriptParamType.LevelExpression, "Driving expression")]
	public string DrivingExpression { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the driving behaviour.
	/// </summary>
	[ScriptParam(ScriptParamType.VarString, "AI Type")]
	public string AiType { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the id of the AI graph the vehicle drives on.
	/// </summary>
	[ScriptParam(ScriptParamType.Int32, "Graph ID")]
	public int GraphId { get; set; } = -1;

	/// <summary>
	/// Gets or sets the id of the patrol path it follows while not in combat.
	/// </summary>
	[ScriptParam(ScriptParamType.Int32, "Route ID")]
	public int RouteId { get; set; } = -1;

	/// <summary>
	/// Gets the vehicle this driver drives.
	/// </summary>
	public Igi2CarTask? Car => _car;

	/// <summary>
	/// Gets a value indicating whether the vehicle has been destroyed.
	/// </summary>
	public bool IsDead => _isDead != 0;

	/// <summary>
	/// Gets a value indicating whether the vehicle is being driven rather than stopped.
	/// </summary>
	public bool IsDriving => _isDriving;

	/// <summary>
	/// Gets the wanted engine thrust, in <c>[0, 1]</c>.
	/// </summary>
	public float WantedThrust { get; private set; }

	/// <summary>
	/// Gets the wanted steering, in <c>[-1, 1]</c>.
	/// </summary>
	public float WantedGamma { get; private set; }

	/// <summary>
	/// Gets the wanted braking, in <c>[0, 1]</c>.
	/// </summary>
	public float WantedBreak { get; private set; }

	/// <summary>
	/// Gets the wanted speed.
	/// </summary>
	public float WantedSpeed { get; private set; }

	/// <summary>
	/// Gets the speed the vehicle is asked to hold.
	/// </summary>
	public float TargetSpeed { get; private set; }

	/// <summary>
	/// Gets the braking requested by the command being obeyed.
	/// </summary>
	public float TargetBreak { get; private set; }

	/// <summary>
	/// Gets the node the vehicle is driving towards, if any.
	/// </summary>
	public Igi2AiGraphNode? TargetNode => _targetNode;

	/// <summary>
	/// Gets the enemy currently being chased, if any.
	/// </summary>
	public Igi2Human? DetectedHuman => _detected;

	/// <summary>
	/// Gets the patrol state machine.
	/// </summary>
	public Igi2PatrolControl Patrol => _patrol;

	/// <summary>
	/// Gets or sets the shared world state; see <see cref="Igi2AiWorld"/>.
	/// </summary>
	public Igi2AiWorld? World { get; set; }

	/// <inheritdoc />
	protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

	/// <summary>
	/// Binds the vehicle, its graph and its path search.
	/// </summary>
	/// <param name="world">The shared AI world.</param>
	public void Prepare(Igi2AiWorld world)
	{
		ArgumentNullException.ThrowIfNull(world);
		World = world;
		_search = new Igi2AiPathSearch(world.SearchPool);
		_car = null;
		for (var task = Parent; task is not null; task = task.Parent)
		{
			if (task is Igi2CarTask car)
			{
				_car = car;
				break;
			}
		}

		// Graph stays null when there is no graph table or the id is unknown, and Run then does
		// nothing.
		_graph = world.Graphs?.Graph(GraphId);
		// The vehicle starts out idle: no steering or thrust, and -1 in the brake slot, which Run
		// also sends for zero braking.
		_car?.Drive(0, [0f, 0f, 0f, -1f], 0);
	}

	/// <summary>
	/// Advances the vehicle's steering, gear and path by one step.
	/// </summary>
	/// <param name="level">The level.</param>
	public override void Run(Igi2LevelRun level)
	{
		ArgumentNullException.ThrowIfNull(level);
		// Children run first, before this step reads the vehicle's state.
		level.RunChildren(this);
		// The patrol is started once, on the first Run; ReadState sets the same flag after
		// restoring it so a loaded patrol is not restarted.
		if (!_isRouteStarted && RouteId != -1)
		{
			_patrol.Init(World?.PatrolPath(RouteId), 0);
			_isRouteStarted = true;
		}

		var isCombat = _isCombat = IsCombat();
		var car = _car;
		// Without a vehicle or graph, or with no patrol path while out of combat, nothing is sent
		// to the vehicle this step.
		if (car is null || _graph is null || (!isCombat && _patrol.Path is null))
		{
			return;
		}

		if (_isDead == 0)
		{
			// The expression is built lazily on first use and then reused; an empty one counts as
			// always driving.
			_driving ??= Igi2LevelExpressions.Create(DrivingExpression, Name, level.Natives);
			_isDriving = _driving.IsEmpty || LevelExpression.Truncate(level.Evaluate(_driving)) != 0;
		}

		// A dead vehicle keeps its last driving flag but is stopped regardless.
		if (_isDead != 0 || !_isDriving)
		{
			Stop();
		}
		else
		{
			switch (Steer(isCombat))
			{
				case Igi2CarAiStep.Stop:
					Stop();
					break;
				case Igi2CarAiStep.Skip:
					// Skip returns before the drive call, so the vehicle keeps whatever it was
					// last sent and the step counter does not advance.
					return;
			}
		}

		// Post-increment: the first step sends time 0, and the counter is also the fallback tick
		// when there is no level flow.
		var time = _time++;
		car.Drive(
			time,
			[WantedGamma, WantedThrust, 0f, WantedBreak == 0f ? -1f : WantedBreak],
			level.LevelFlow?.Tick ?? time);
	}

	/// <summary>
	/// Publishes <c>isDead</c> to the level scripts.
	/// </summary>
	protected override void OnExportVars(ScriptVarRegistry variables)
	{
		ArgumentNullException.ThrowIfNull(variables);
		variables.BindInt(this, "isDead", () => _isDead, value => _isDead = (byte)value, 1);
	}

	/// <inheritdoc />
	protected override void BindScriptParameters(ScriptArgumentReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		Position = reader.ReadReal64x3();
		Orientation = reader.ReadReal32x9();
		DriverModel = reader.ReadString();
		DrivingAnimation = reader.ReadString();
		IdleAnimation = reader.ReadString();
		DeathAnimation = reader.ReadString();
		DrivingExpression = reader.ReadString();
		AiType = reader.ReadString();
		GraphId = reader.ReadInt32();
		RouteId = reader.ReadInt32();
	}

	/// <inheritdoc />
	public override bool TryGetScriptValue(string name, out object value)
	{
		switch (name)
		{
			case "Position":
				value = Position;
				return true;
			case "Orientation":
				value = Orientation;
				return true;
			case "Driver Model":
				value = DriverModel;
				return true;
			case "Driving animation":
				value = DrivingAnimation;
				return true;
			case "Idle animation":
				value = IdleAnimation;
				return true;
			case "Death animation":
				value = DeathAnimation;
				return true;
			case "Driving expression":
				value = DrivingExpression;
				return true;
			case "AI Type":
				value = AiType;
				return true;
			case "Graph ID":
				value = GraphId;
				return true;
			case "Route ID":
				value = RouteId;
				return true;
			default:
				return base.TryGetScriptValue(name, out value);
		}
	}

	/// <inheritdoc />
	public override bool TrySetScriptValue(string name, object value)
	{
		switch (name)
		{
			case "Position" when value is Vector3d position:
				Position = position;
				return true;
			case "Orientation" when value is Vector3f orientation:
				Orientation = orientation;
				return true;
			case "Driver Model" when value is string driverModel:
				DriverModel = driverModel;
				return true;
			case "Driving animation" when value is string drivingAnimation:
				DrivingAnimation = drivingAnimation;
				return true;
			case "Idle animation" when value is string idleAnimation:
				IdleAnimation = idleAnimation;
				return true;
			case "Death animation" when value is string deathAnimation:
				DeathAnimation = deathAnimation;
				return true;
			case "Driving expression" when value is string drivingExpression:
				DrivingExpression = drivingExpression;
				return true;
			case "AI Type" when value is string aiType:
				AiType = aiType;
				return true;
			case "Graph ID" when value is int graphId:
				GraphId = graphId;
				return true;
			case "Route ID" when value is int routeId:
				RouteId = routeId;
				return true;
			case "Position" or "Orientation" or "Driver Model" or "Driving animation" or "Idle animation"
				or "Death animation" or "Driving expression" or "AI Type" or "Graph ID" or "Route ID":
				return false;
			default:
				return base.TrySetScriptValue(name, value);
		}
	}

	private Igi2CarAiStep Steer(bool isCombat)
	{
		if (isCombat)
		{
			var node = _targetNode;
			// A new target node is only chosen once there is none or the current one has been
			// reached, so the course is not re-planned every step.
			if (node is null || IsOnNode(node.Id))
			{
				var detected = _detected;
				if (detected is not null
					&& _graph!.ClosestNode(detected.Position, allowVehicleNodes: false, out var closest) != 0
					&& closest is not null)
				{
					_targetNode = closest;
					MakePath(closest.Id);
				}

				node = _targetNode;
			}

			var close = node is not null && IsOnNode(node.Id);
			TargetSpeed = close ? 0f : 15f;
			TargetBreak = close ? 1f : 0f;
			UpdateCombat();
			return Igi2CarAiStep.Drive;
		}

		var patrol = _patrol.Current;
		if (patrol is null)
		{
			return Igi2CarAiStep.Stop;
		}

		switch (patrol.Command)
		{
			case Igi2PatrolCommand.WalkTo:
			case Igi2PatrolCommand.RunTo:
				if (IsOnNode(patrol.Parameter))
				{
					_patrol.StepForward();
					return Igi2CarAiStep.Drive;
				}

				_targetNode = _graph!.NodeAt(patrol.Parameter);
				if (_targetNode is null)
				{
					return Igi2CarAiStep.Skip;
				}

				MakePath(_targetNode.Id);
				TargetSpeed = _commandSpeed;
				TargetBreak = 0f;
				UpdatePatrol();
				return Igi2CarAiStep.Drive;
			case Igi2PatrolCommand.Delay:
				TargetSpeed = 0f;
				TargetBreak = 1f;
				// Post-increment with a strict compare waits Parameter + 2 steps before moving on;
				// for example 3 gives five steps.
				if (_commandDelay++ > patrol.Parameter)
				{
					_patrol.StepForward();
					_commandDelay = 0;
				}

				return Igi2CarAiStep.Drive;
			case Igi2PatrolCommand.End:
			case Igi2PatrolCommand.Quit:
				return Igi2CarAiStep.Stop;
			case Igi2PatrolCommand.SetSpeed:
				TargetBreak = 0f;
				_commandSpeed = patrol.Parameter;
				_patrol.StepForward();
				return Igi2CarAiStep.Drive;
			case Igi2PatrolCommand.WaitForExpression:
				// Anything but a true result, including no world, stops the vehicle and retries
				// the command next step.
				if (World?.EvaluateCommand(patrol) is not true)
				{
					return Igi2CarAiStep.Stop;
				}

				break;
		}

		_patrol.StepForward();
		return Igi2CarAiStep.Drive;
	}

	private void Stop()
	{
		TargetSpeed = 0f;
		TargetBreak = 1f;
		WantedBreak = 1f;
		WantedSpeed = 0f;
		WantedGamma = 0f;
	}

	private bool IsCombat()
	{
		var car = _car;
		if (car is null)
		{
			return false;
		}

		// Losing fire or a dead target drops combat at once, without the countdown.
		if (!car.IsFire || _detected is { IsDead: true })
		{
			_detected = null;
			_detectionCountdown = 0;
			return false;
		}

		if (car.Detection is { } detection)
		{
			foreach (var item in detection.Enemies)
			{
				// An enemy counts only when fully visible in at least one of the three slots.
				if (!item.FullVisible[0] && !item.FullVisible[1] && !item.FullVisible[2])
				{
					continue;
				}

				if (item.Target is not Igi2Human human)
				{
					continue;
				}

				_detectionCountdown = DetectionTicks;
				_detected = human;
				return true;
			}
		}

		// After losing sight the vehicle stays in combat for up to 600 more steps.
		if (_detectionCountdown != 0)
		{
			_detectionCountdown--;
			return true;
		}

		_detected = null;
		return false;
	}

	private bool IsOnNode(int nodeId)
	{
		if (_graph?.NodeAt(nodeId) is not { } node || _car is not { } car)
		{
			return false;
		}

		var current = car.CurrentPosition;
		var x = (float)(node.Position.X - current.X);
		var y = (float)(node.Position.Y - current.Y);
		var z = node.Position.Z - current.Z;
		// In combat the test is a sphere of radius 12288; otherwise a box 24576 wide by 65536 long
		// along the vehicle's axes, so a node ahead or behind registers sooner than one beside it.
		if (_isCombat)
		{
			return Math.Sqrt((double)x * x + (double)y * y + z * z) < 12288d;
		}

		// Forward and lateral distance, from the vehicle's own axes.
		var orientation = car.CurrentOrientation;
		var longitudinal = (float)(z * orientation[6] + (double)y * orientation[3] + (double)x * orientation[0]);
		var lateral = z * orientation[7] + (double)y * orientation[4] + (double)x * orientation[1];
		return lateral < 12288d && lateral > -12288d && longitudinal < 32768d && longitudinal > -32768d;
	}

	/// <summary>
	/// Plans a course to <paramref name="endNode"/>, keeping the current course when it already leads there.
	/// </summary>
	/// <returns>Whether there is a usable course, new or kept.</returns>
	private bool MakePath(int endNode)
	{
		if (_graph is not { } graph || _search is not { } search || _car is not { } car)
		{
			return false;
		}

		var sourceNode = _edgeNode0;
		if (sourceNode == -1)
		{
			// Not on an edge of a course yet, so the search starts from the closest node.
			graph.ClosestNode(car.CurrentPosition, allowVehicleNodes: false, out var closest);
			sourceNode = closest?.Id ?? -1;
		}

		// The course already planned to this node is kept.
		if (search.GraphId == graph.Id
			&& search.SourceNodeId == _startNode
			&& search.DestNodeId == endNode
			&& search.CurrentPath.Count > 0)
		{
			return true;
		}

		if (_edgeNode0 != -1
			&& graph.NodeAt(endNode) is { } target
			&& graph.NodeAt(_edgeNode0) is { } edge0
			&& graph.NodeAt(_edgeNode1) is { } edge1)
		{
			// The search starts from whichever end of the current edge is nearer the target.
			var forwardX = (float)(target.Position.X - edge1.Position.X);
			var forwardY = (float)(target.Position.Y - edge1.Position.Y);
			var forwardZ = (float)(target.Position.Z - edge1.Position.Z);
			var far = Math.Sqrt((double)forwardX * forwardX + (double)forwardY * forwardY + (double)forwardZ * forwardZ);
			var facing = target.Position - edge0.Position;
			var near = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y + facing.Z * facing.Z);
			sourceNode = far <= near ? edge1.Id : edge0.Id;
		}

		// On failure the previous course fields are left as they were.
		if (!search.CreatePath(graph, sourceNode, endNode, uint.MaxValue))
		{
			return false;
		}

		_startNode = sourceNode;
		_pathIndex = 0;
		_edgeNode0 = sourceNode;
		_edgeNode1 = sourceNode;
		_destNode = endNode;
		return true;
	}

	/// <summary>
	/// The next node along the course worth steering at, advancing along it as the vehicle reaches each one.
	/// </summary>
	/// <remarks>
	/// Returns the position unchanged when there is no course, so the caller can hand the steering a direction of zero
	/// and let it drift rather than go to the origin.
	/// </remarks>
	private Vector3d PositionFromPath(Vector3d current)
	{
		if (_graph is not { } graph
			|| _search is not { } search
			|| search.GraphId != graph.Id
			|| search.SourceNodeId != _startNode
			|| search.DestNodeId != _destNode
			|| search.CurrentPath.Count == 0)
		{
			return current;
		}

		var path = search.CurrentPath;
		// The index is clamped so reading stays in range once the last node has been passed.
		var index = Math.Min(_pathIndex, path.Count - 1);
		var node = path[index];
		var position = graph.NodeAt(node.NodeId)?.Position ?? default;
		// The index only advances while below the count, so it stops one past the end and the last
		// node keeps being returned.
		if (IsOnNode(node.NodeId) && _pathIndex < path.Count)
		{
			// The road beyond this node is remembered as the two ends of the next edge, so that a re-plan when the
			// vehicle reaches the node walks back along the right one; see `MakePath`.
			_edgeNode0 = node.NodeId;
			_edgeNode1 = index + 1 < path.Count ? path[index + 1].NodeId : node.NodeId;
			_pathIndex++;
		}

		return position;
	}

	private void UpdatePatrol()
	{
		var car = _car;
		WantedSpeed = WantedSpeedPatrol();
		FindWantedThrust();
		var gamma = GammaTo(PositionFromPath(car!.CurrentPosition) - car.CurrentPosition);
		WantedGamma = SteerFor(gamma);
		// Steering is scaled by 0.2 + 0.8 * (1 - thrust): full thrust keeps a fifth of it, zero
		// thrust all of it.
		WantedGamma = ((((X87Single)1d - (X87Single)WantedThrust) * (X87Single)0.800000011920929
			+ (X87Single)0.20000000298023224) * (X87Single)WantedGamma).F;
	}

	private void UpdateCombat()
	{
		var car = _car!;
		var empty = TargetSpeed == 0f;
		var next = PositionFromPath(car.CurrentPosition);

		// A stopped vehicle turns towards the detected human; otherwise it steers along its course.
		var path = empty && _detected is { } detected
			? detected.Position - car.CurrentPosition
			: next - car.CurrentPosition;
		var gamma = GammaTo(path);
		WantedGamma = SteerFor(gamma);
		WantedSpeed = empty
			? (Math.Abs(gamma) <= FullLock ? Math.Abs(gamma) * 28.647888f : 5f)
			: WantedSpeedCombat();
		FindWantedThrust();

		// A stopped vehicle that is still turning hard is not held by its brake.
		WantedBreak = empty && Math.Abs(gamma) > FullLock ? 0f : TargetBreak;
	}

	/// <summary>
	/// The wheel's angle for a bearing, at a fixed rate and clamped to <c>[-1, 1]</c>.
	/// </summary>
	private static float SteerFor(float gamma)
	{
		if (gamma > FullLock)
		{
			return -1f;
		}

		// -1.9099 is about -1 / (3 * FullLock), so full lock maps to about -1/3, not -1, and the
		// jump to ±1 comes only beyond it.
		return gamma < -FullLock ? 1f : ((X87Single)gamma * (X87Single)(-1.909859299659729)).F;
	}

	private float GammaTo(Vector3d d)
	{
		var orientation = _car!.CurrentOrientation;
		var forward = d.Z * orientation[6] + d.Y * orientation[3] + d.X * orientation[0];
		var right = d.Z * orientation[7] + d.Y * orientation[4] + d.X * orientation[1];
		return Igi2Pose.CalcGamma(forward, right);
	}

	private float WantedSpeedPatrol()
	{
		return SpeedFor(
			1.6777216E+09,
			(angle, speed) => speed < 5f ? speed : null,
			Corner);
	}

	private float WantedSpeedCombat()
	{
		return SpeedFor(
			6.7108864E+09,
			(angle, speed) =>
				speed < 5f
					? speed
					: angle >= 0.17453293005625406
						? 5f
						: (float)((1.3962634354829788 - angle) * 0.7161972265313185 * (speed - 5d) + 5d),
			Corner);
	}

	private static float Corner(double angle, float speed)
	{
		// Speed falls linearly from the target at angle 0 to 5 at a right angle; for example
		// target 15 at 45 degrees gives 10.
		return (float)((1.5707963705062866 - angle) * 0.6366197546520227 * (speed - 5d) + 5d);
	}

	/// <summary>
	/// The speed the vehicle should start to hold with, from how sharply the road bends where the vehicle is.
	/// </summary>
	/// <param name="nearSquared">The squared distance inside which <paramref name="near"/> applies.</param>
	/// <param name="near">The speed close to the next node, or <see langword="null"/> to use <paramref name="far"/>.</param>
	/// <param name="far">The speed further along the bend, from how sharply it turns.</param>
	private float SpeedFor(
		double nearSquared,
		Func<double, float, float?> near,
		Func<double, float, float> far)
	{
		var car = _car!;
		var current = car.CurrentPosition;
		var next = PositionFromPath(current) - current;
		// Beyond the near radius the bearing to the next node decides; inside it, the angle
		// between two reads of the path position.
		if (next.Y * next.Y + next.Z * next.Z + next.X * next.X > nearSquared)
		{
			var angle = Math.Abs(GammaTo(next));
			return far(angle >= 1.5707963705062866 ? 1.5707963705062866 : angle, TargetSpeed);
		}

		// PositionFromPath may have advanced to the next node during the first call, so this
		// second call can return a different point.
		var heading = PositionFromPath(car.CurrentPosition) - current;
		var between = Angle(next, heading);
		var speed = near(between, TargetSpeed);
		return speed ?? far(between, TargetSpeed);
	}

	private void FindWantedThrust()
	{
		var car = _car!;
		var orientation = car.CurrentOrientation;
		var velocity = car.Body?.Body.Velocity ?? default;
		var speed = (X87Single)orientation[7] * (X87Single)velocity.Z
			+ (X87Single)orientation[4] * (X87Single)velocity.Y
			+ (X87Single)orientation[1] * (X87Single)velocity.X;
		// 0.0263671875 is 27/1024, scaling body velocity into the units of WantedSpeed.
		var error = (X87Single)WantedSpeed - speed * (X87Single)0.0263671875;
		var thrust = ((X87Single)car.RealThrust + error * (X87Single)0.009999999776482582).F;
		WantedThrust = thrust < 0f ? 0f : thrust > 1f ? 1f : thrust;
		// Brakes are applied when a stop is asked for or when the vehicle is more than 3 units too
		// fast.
		WantedBreak = TargetBreak == 0f && error.Value >= -3d ? 0f : 1f;
	}

	private static double Angle(Vector3d a, Vector3d b)
	{
		if (a is { X: 0d, Y: 0d, Z: 0d } || b is { X: 0d, Y: 0d, Z: 0d })
		{
			return 0d;
		}

		var dot = a.X * b.X + a.Z * b.Z + a.Y * b.Y;
		var lengths = Math.Sqrt(a.Y * a.Y + a.Z * a.Z + a.X * a.X) * Math.Sqrt(b.Y * b.Y + b.Z * b.Z + b.X * b.X);
		var cos = dot / lengths;
		// The cosine is clamped against rounding, so Acos never sees a value outside [-1, 1].
		return cos >= 1d ? 0d : cos > -1d ? Math.Acos(cos) : 3.1415926535897944;
	}

	/// <inheritdoc />
	public void WriteState(StateWriter writer)
	{
		ArgumentNullException.ThrowIfNull(writer);
		writer.Int(_patrol.Current?.Id ?? -1);
		writer.Int(_patrol.LastEnd?.Id ?? -1);
		writer.Bool(_isDead != 0);
		// A fixed zero keeps the saved layout; ReadState reads and discards it, so the order of
		// fields here must match ReadState.
		writer.Real(0f);
		writer.Int(_time);
		writer.Int(_pathIndex);
		writer.Int(_startNode);
		writer.Int(_edgeNode0);
		writer.Int(_edgeNode1);
		writer.Int(_destNode);
		writer.Real(_commandSpeed);
	}

	/// <inheritdoc />
	public void ReadState(StateReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		var currentId = reader.Int();
		var lastEndId = reader.Int();
		_isDead = (byte)(reader.Bool() ? 1 : 0);
		reader.Real();
		_time = reader.Int();
		_pathIndex = reader.Int();
		_startNode = reader.Int();
		_edgeNode0 = reader.Int();
		_edgeNode1 = reader.Int();
		_destNode = reader.Int();
		_commandSpeed = reader.Real();
		// The patrol is only restored when the route resolves at load time; otherwise Run starts
		// it afresh.
		if (RouteId != -1 && World?.PatrolPath(RouteId) is { } path)
		{
			_patrol.Restore(path, currentId, lastEndId);
			_isRouteStarted = true;
		}
	}
}
