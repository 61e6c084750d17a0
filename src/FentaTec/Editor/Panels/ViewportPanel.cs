using System.Globalization;
using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Terrain;
using FentaTec.Editor.Viewport;
using FentaTec.Formats.Ai;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Kit;

namespace FentaTec.Editor.Panels;

/// <summary>The viewport: the open mission's world, or a list of missions when none is open.</summary>
internal sealed partial class ViewportPanel : EditorElement, IDropTarget
{
	/// <summary>The longest a cursor ray is followed when checking what lies under it, in metres.</summary>
	private const double PickReachMetres = 5000;

	/// <summary>How close to the ground a drop point must be to be settled onto it, in metres.</summary>
	private const double OnGroundMetres = 0.25;

	/// <summary>Samples taken along each side of a dropped model's footprint.</summary>
	private const int FootprintSamples = 5;

	private static readonly KeyCode[] FlightKeys = [KeyCode.W, KeyCode.S, KeyCode.D, KeyCode.A, KeyCode.E, KeyCode.Q];

	private readonly IEditorHost _host;
	private readonly MissionWorkspace _workspace;
	private readonly LiveWorldLink _live;
	private readonly TerrainTool _terrain;
	private readonly TranslateGizmo _gizmo = new();
	private readonly RotateGizmo _rotate = new();
	private readonly GraphOverlay _graph = new();
	private readonly BoxGizmo _box = new();
	private readonly EditorCamera _camera = new();

	/// <summary>The task whose graph was last shown; a different one drops the picked node.</summary>
	private MissionTask? _graphTask;

	/// <summary>The last ground height the grid was laid at.</summary>
	private double? _gridHeight;

	/// <summary>The task under the cursor, if any.</summary>
	private MissionTask? _hovered;

	/// <summary>Where a drop would land the model being dragged.</summary>
	private Vector3d? _dropAt;

	/// <summary>Where the pointer of the drag under way last was.</summary>
	private UiVec2? _dropPointer;

	/// <summary>The pointer position <see cref="_dropAt"/> was worked out for.</summary>
	private UiVec2? _dropFoundFor;

	/// <summary>The model being dragged over the viewport, shown in the world before it is dropped.</summary>
	private DragGhost? _ghost;

	/// <summary>Where each selected task stood when the current translation drag began.</summary>
	private readonly Dictionary<MissionTask, Vector3d> _moveStarts = new(ReferenceEqualityComparer.Instance);

	/// <summary>What rides on the object being turned, as it stood when the turn began.</summary>
	private IReadOnlyList<(MissionTask Task, Vector3d? Position, Matrix3f? Orientation)> _turnCarried
		= Array.Empty<(MissionTask, Vector3d?, Matrix3f?)>();
	private readonly OrientationGizmo _orientation = new();

	/// <summary>The mission row under the cursor on the start page; <c>-1</c> for none.</summary>
	private int _hoveredMission = -1;
	private readonly Dictionary<string, (PlacementKey Key, Vector3d At)> _ghosts =
		new(StringComparer.OrdinalIgnoreCase);

	public ViewportPanel(
		EditorTheme theme,
		IEditorHost host,
		MissionWorkspace workspace,
		LiveWorldLink live,
		TerrainTool terrain)
		: base(theme)
	{
		_host = host;
		_workspace = workspace;
		_live = live;
		_terrain = terrain;
	}

	/// <summary>Whether the brush is what the pointer does here, rather than the gizmos.</summary>
	private bool Sculpting => Tool == ViewportTool.Terrain && _terrain.IsAvailable;

	/// <summary>Raised for Ctrl+D: a gesture, so what is chosen and how must come from the shell.</summary>
	public event Action? DuplicateRequested;

	/// <summary>Whether the cursor is driving the camera — keys then belong to it, not the app.</summary>
	public bool IsFlying => _camera.Drag != CameraDrag.None;

	/// <summary>
	/// The local-space rotation the gizmo's arrows point along — the task's own facing, so "forward"
	/// is the way the machine points. The identity (world space) otherwise.
	/// </summary>
	private Matrix3f GizmoFrame
		=> EditorCVars.LocalSpace.Value && _graph.PickedNode is null
			&& _workspace.Selection.Primary is { } task
				? TaskPresentation.OrientationMatrix(task)
				: Matrix3f.Identity;

	/// <summary>Whether the in-world tools are meant to be seen; they stay out of the way otherwise.</summary>
	private static bool ShowGizmos => EditorCVars.ShowGizmos.Value;

	/// <summary>Hands the Snapping section's values to the gizmos, and the camera settings to the camera.</summary>
	private void ApplySnapSettings()
	{
		// A step of zero turns snapping off for both move and resize.
		var step = EditorCVars.GridSnap.Value ? EditorCVars.GridStep.Value : 0.0;
		_gizmo.Snap = step;
		_box.Snap = step;
		_rotate.SnapDegrees = EditorCVars.AngleSnap.Value ? EditorCVars.AngleStep.Value : 0.0;
		// Some machines turn about the world's up alone, whatever the slab lies at.
		_rotate.UpOnly = _workspace.Selection.Primary is { } turning && TaskPresentation.TurnsAboutUpOnly(turning);
		_camera.SensitivityScale = EditorCVars.MouseSensitivity.Value;
		_camera.FlySmoothing = EditorCVars.CameraSmoothing.Value;
		_camera.InvertPan = EditorCVars.InvertPan.Value;
		GizmoSize.Scale = EditorCVars.GizmoScale.Value * Theme.Scale;
	}

	/// <summary>The active tool, which decides what a click on an object does.</summary>
	public ViewportTool Tool { get; set; }

	/// <summary>
	/// The selected volume's box, at the spot its task is placed and turned as the task is.
	/// <see langword="null"/> when there is nothing to resize.
	/// </summary>
	private BoxGizmo.Box? SelectedBox
	{
		get
		{
			if (_workspace.Selection.Primary is not { } task
				|| TaskVolume.Of(task) is not { } volume
				|| volume.HalfMetres() is not { } half
				|| TaskPresentation.PositionMetres(task) is not { } centre)
			{
				return null;
			}

			return new BoxGizmo.Box(centre, TaskPresentation.OrientationMatrix(task), half);
		}
	}

	/// <summary>Whether the resize tool is what the pointer does: the selected task's volume is edited by its handles rather than moved.</summary>
	private bool Resizing => Tool == ViewportTool.Scale && _graph.PickedNode is null;

	private bool Rotating => Tool == ViewportTool.Rotate
		&& _graph.PickedNode is null
		&& _workspace.Selection.Primary is { } task
		&& TaskPresentation.Orientation(task) is not null;

	/// <summary>The placement graph worth showing in the viewport, and the task it is worn by.</summary>
	private (MissionTask Task, GraphDocument Graph)? ShownGraph
	{
		get
		{
			// A different task means whatever node was picked is off its graph — and a leftover
			// indicator then marked nothing at all.
			if (!ReferenceEquals(_workspace.Selection.Primary, _graphTask))
			{
				_graphTask = _workspace.Selection.Primary;
				_graph.Unpick();
			}

			return _workspace.Selection.Primary is { } task
				&& _workspace.Mission is { } mission
				&& _workspace.Graphs.Get(mission, task) is { } graph
					? (task, graph)
					: null;
		}
	}

	/// <summary>
	/// Where the gizmos sit: the last node picked on the object's graph; for a graph object, the point
	/// in the world that graph's links are measured from; else the selected task's position.
	/// </summary>
	private Vector3d? GizmoOrigin
	{
		get
		{
			if (ShownGraph is { } shown
				&& _graph.PickedPosition(shown.Task, shown.Graph) is { } pickedNode)
			{
				return pickedNode;
			}

			// A graph's gizmo sits at the origin its links are measured from, and only when the
			// task has a position at all.
			return _workspace.Selection.Primary is { } held
				? MissionGraphs.IsGraph(held) && TaskPresentation.PositionMetres(held) is not null
					? MissionGraphs.OriginMetres(held)
					: TaskPresentation.PositionMetres(held)
				: null;
		}
	}

	public override bool Focusable => true;

	private bool ShowsWorld => _workspace.Mission is not null && _host.Camera is not null;

	/// <summary>The projection this frame's world is drawn with.</summary>
	private ViewportProjector Projector => new(_host.View);

	/// <summary>Eases the camera to the task's spot, backing off far enough to see its whole slab rather than its middle.</summary>
	public void Frame(MissionTask task)
	{
		if (_host.Camera is { } camera
			&& TaskPresentation.PositionMetres(task) is { } focus)
		{
			var distance = _live.RadiusMetres(task) ?? 2;

			// A slab whose box runs past the task's own radius — a patrol's span, say — is what the
			// author is shown, so it is what the camera aims at too.
			var volumes = _live.Boxes(task).ToArray();
			if (volumes.Length != 0)
			{
				// Averaging the centres frames a volume that is deliberately off its own point
				// rather than the task.
				var lookAt = Vector3d.Zero;
				foreach (var box in volumes)
				{
					lookAt += box.Centre;
				}

				focus = lookAt / volumes.Length;
				// The distance grows to the largest box's half-diagonal, so the whole box fits.
				distance = Math.Max(distance, volumes.Max(static b => b.Half.Length));
			}

			// A graph's reach is wherever its points actually lie — what the camera should look at,
			// not the 2m a single point is drawn with.
			if (_workspace.Mission is { } mission
				&& _workspace.Graphs.Get(mission, task) is { } graph
				&& MissionGraphs.BoundsMetres(task, graph) is var (centre, radius))
			{
				focus = centre;
				distance = radius;
			}

			_camera.Focus(camera, focus, distance);
		}
	}

	/// <summary>
	/// Turns the camera to look past <paramref name="player"/> to <paramref name="ahead"/>, used to
	/// put the world in the player's direction of travel. With no <paramref name="ahead"/>, the
	/// camera's own heading is kept.
	/// </summary>
	public void LookOver(Vector3d player, Vector3d? ahead)
	{
		if (_host.Camera is not { } camera)
		{
			return;
		}

		var direction = ahead is { } target ? target - player : EditorCamera.Axes(camera.Yaw, 0f).Forward;
		direction = new Vector3d(direction.X, direction.Y, 0);
		// A direction with no horizontal length, as when looking straight down, falls back to +Y
		// so the division never runs on zero.
		direction = direction.Length > 1e-6 ? direction / direction.Length : new Vector3d(0, 1, 0);

		// Aim at a point ahead of the player rather than AT the player: aiming at the player puts
		// them dead on the crosshair, and Orbit/Dolly then turn and zoom about that point — owning
		// you instead of letting you look around.
		var aim = player + direction * 8 + new Vector3d(0, 0, 1);
		// The camera stands 14 m behind and 7 m above the player, aiming 8 m ahead and 1 m up.
		_camera.Place(camera, player - direction * 14 + new Vector3d(0, 0, 7), aim);
	}

	public void PickAtCentre() => Pick(WorldRect.Center, false);

	/// <summary>
	/// Sculpts a split second of the brush at the centre of the view, with no cursor involved —
	/// only the live ground under the middle of the picture.
	/// </summary>
	public bool SculptAtCentre(double seconds, bool inverted = false)
	{
		if (!_terrain.Begin(Projector, WorldRect.Center, inverted))
		{
			return false;
		}

		// The brush is ticked in slices of at most 0.1 s; 0.25 s runs as 0.1, 0.1 and 0.05.
		for (var left = seconds; left > 0; left -= 0.1)
		{
			_terrain.Tick((float)Math.Min(0.1, left));
		}

		_terrain.End();
		return true;
	}

	/// <summary>Moves the camera from whatever the mouse and keyboard are doing. Safe to call every frame.</summary>
	public void UpdateCamera(float elapsedSeconds)
	{
		if (_host.Camera is not { } camera)
		{
			return;
		}

		// A drag ends once the button that started it is no longer held.
		var held = _camera.Drag switch
		{
			CameraDrag.Look => MouseButton.Right,
			CameraDrag.Pan => MouseButton.Middle,
			CameraDrag.Orbit => MouseButton.Left,
			_ => (MouseButton?)null,
		};
		// The cursor is released with the drag, or it would stay locked after the button comes up.
		if (held is { } button && !_host.Input.Mouse.IsDown(button))
		{
			_camera.End();
			_host.CursorLocked = false;
		}
		else if (held is not null)
		{
			// Held in place during a drag so the pointer stops about where it was grabbed.
			_host.CursorLocked = true;
		}

		_camera.Update(camera, _host.Input, elapsedSeconds);
	}

	/// <summary>
	/// Where a point under the cursor is: the nearer of the level's models and the terrain's own
	/// triangles. The task a drag is holding is left out, so the thing being dragged never hits itself.
	/// </summary>
	private Vector3d? SurfaceUnder(UiVec2 point, MissionTask? moving)
	{
		var projector = Projector;
		if (!projector.TryRay(point, out var direction))
		{
			return default;
		}

		var nearest = double.MaxValue;
		if (_live.Pick(projector.Eye, direction, PickReachMetres, out var hit, moving) is not null)
		{
			nearest = hit;
		}

		var groundPoint = default(Vector3d);
		if (_host.Terrain is { } ground
			&& TerrainHeightGrids.TryRaycast(ground, projector.Eye, direction, PickReachMetres, out groundPoint))
		{
			nearest = Math.Min(nearest, (groundPoint - projector.Eye).Length);
		}

		// Both the model hit and the terrain hit are distances along the same ray, so the smaller
		// one is the nearer surface.
		return nearest < double.MaxValue ? projector.Eye + direction * nearest : default;
	}

	/// <summary>
	/// The world point a mouse action lands on: along the camera's aim, at the pivot re-seated on
	/// whatever it aims at, and no further than 60 metres out.
	/// </summary>
	public Vector3d? PlacementPoint()
	{
		if (_host.Camera is not { } camera)
		{
			return default;
		}

		AimPivot();

		// The distance is capped at 60 m, so a far pivot does not put the placement point far
		// away.
		return camera.Position + EditorCamera.Axes(camera.Yaw, camera.Pitch).Forward * Math.Min(_camera.PivotDistance, 60);
	}

	/// <summary>
	/// Re-seats the camera's pivot on whatever it aims at — the model under the crosshair, else the
	/// ground — so a turn or a zoom lands on it instead of on a point left holding a distance from an
	/// object it was never aimed at. Left alone when it aims at nothing, so a stray click on empty sky
	/// does not strand the pivot far out.
	/// </summary>
	private void AimPivot()
	{
		var projector = Projector;
		if (!projector.TryRay(WorldRect.Center, out var direction))
		{
			return;
		}

		var nearest = double.MaxValue;
		if (_live.Pick(projector.Eye, direction, PickReachMetres, out var hit) is not null)
		{
			nearest = hit;
		}

		var point = default(Vector3d);
		if (_host.Terrain is { } ground
			&& TerrainHeightGrids.TryRaycast(ground, projector.Eye, direction, PickReachMetres, out point))
		{
			nearest = Math.Min(nearest, (point - projector.Eye).Length);
		}

		if (nearest < double.MaxValue)
		{
			// The pivot is kept at least 0.5 m out, so a zoom or orbit never pivots inside the
			// eye.
			_camera.PivotDistance = Math.Max(0.5, nearest);
		}
	}

	protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

	/// <summary>The strip laid over the picture's top edge — the editor's toolbar.</summary>
	public Toolbar? Overlay
	{
		get;
		set
		{
			// The old toolbar is detached before the new one is added, so setting the same strip
			// twice never leaves two children.
			if (Overlay is not null)
			{
				RemoveChild(Overlay);
			}

			field = value;
			if (value is not null)
			{
				AddChild(value);
			}
		}
	}

	/// <summary>The part of the bounds the world is laid into, below any overlay.</summary>
	public UiRect WorldRect => Overlay is { Visibility: not Visibility.Collapsed } && ShowsWorld
		? UiRect.FromEdges(
				Bounds.X,
				Bounds.Y + Theme.ToolbarHeight,
				Bounds.Right,
				Bounds.Bottom)
		: Bounds;

	protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
	{
		if (Overlay is { } strip)
		{
			strip.Visibility = ShowsWorld ? Visibility.Visible : Visibility.Collapsed;
			strip.Place(context, new UiRect(contentRect.X, contentRect.Y, contentRect.Width, Theme.ToolbarHeight));
		}
	}

	protected internal override bool OnPointerDown(in PointerEvent e)
	{
		if (!ShowsWorld)
		{
			if (e.Button == MouseButton.Left && MissionAt(e.Position) is { } index)
			{
				_host.OpenMission(_host.Missions[index].Id);
			}

			return false;
		}

		// The orientation compass answers first, over the corner of the view: a click on an axis
		// turns the camera along it; anywhere else on it, a drag orbits.
		if (e.Button == MouseButton.Left
			&& _host.Camera is { } cam
			&& OrientationArea is var area
			&& area.Contains(e.Position))
		{
			Focus();
			AimPivot();
			var dot = OrientationGizmo.DotAt(area, cam.Yaw, cam.Pitch, e.Position);
			if (dot >= 0)
			{
				_camera.LookAlong(cam, OrientationGizmo.LookFor(dot));
				// A click is one turn, not a drag — keep the cursor free.
				return true;
			}

			_camera.Begin(CameraDrag.Orbit);
			return true;
		}

		// A right click is offered to the patrol tool's menu before it starts a look.
		if (PatrolMenu(in e))
		{
			return true;
		}

		if (e.Button is MouseButton.Right or MouseButton.Middle
			|| (e.Button == MouseButton.Left && e.Alt))
		{
			Focus();

			// Look rides straight past the object instead of turning about it; pan and orbit aim the
			// pivot they move about first — so what is under the crosshair stays put and the turn never
			// flings the camera to a pivot the object was never aimed at.
			if (e.Button != MouseButton.Right)
			{
				AimPivot();
			}

			_camera.Begin(e.Button switch
			{
				MouseButton.Right => CameraDrag.Look,
				MouseButton.Middle => CameraDrag.Pan,
				_ => CameraDrag.Orbit,
			});
			return true;
		}

		if (e.Button != MouseButton.Left)
		{
			return false;
		}

		Focus();

		if (Sculpting)
		{
			return _terrain.Begin(Projector, e.Position, e.Shift);
		}

		// The patrol path's own gesture.
		if (PatrolPress(in e))
		{
			return true;
		}

		// Under the resize tool, the selected volume's handles are tested first.
		if (Resizing && SelectedBox is { } selectedBox && _box.Begin(Projector, selectedBox, e.Position))
		{
			return true;
		}

		ApplySnapSettings();

		if (ShowGizmos
			&& _workspace.Selection.Primary is { } selected
			&& GizmoOrigin is { } origin
			&& !Resizing)
		{
			// The move gizmo may slide the task along the surface under the cursor; a graph node is
			// moved freely.
			var frame = GizmoFrame;
			var turnBody = Rotating;
			var turnFrame = TaskPresentation.OrientationMatrix(selected);
			var sized = turnBody
				? _rotate.Begin(Projector, origin, frame, turnFrame, e.Position)
				: _gizmo.Begin(
					Projector,
					origin,
					frame,
					e.Position,
					_graph.PickedNode is null
						? point => SurfaceUnder(point, selected)
						: null);
			if (sized)
			{
				// Shift takes a copy instead of moving the original.
				if (e.Shift && _gizmo.IsDragging && _graph.PickedNode is null)
				{
					DuplicateRequested?.Invoke();
				}

				// Start positions are taken fresh at each press so moves are applied as offsets
				// from where each task stood, not added up frame by frame.
				_moveStarts.Clear();

				foreach (var task in _workspace.Selection.Items)
				{
					if (TaskPresentation.PositionMetres(task) is { } taskStart)
					{
						_moveStarts[task] = taskStart;
					}
				}

				// Whatever rides on the selection moves with it, unless a graph node is what is held.
				var dependents = _workspace.Document is { } document && _graph.PickedNode is null
					? ObjectCarry.Carried(
						document, _live,
						_workspace.Selection.Items.ToArray())
					: Array.Empty<MissionTask>();
				foreach (var task in dependents)
				{
					if (TaskPresentation.PositionMetres(task) is { } taskStart)
					{
						// TryAdd keeps a selected task's own start when it also rides on another
						// selected task, so it is not listed twice.
						_moveStarts.TryAdd(task, taskStart);
					}
				}

				_turnCarried = turnBody
					? ObjectCarry.Snapshot(dependents)
					: Array.Empty<(MissionTask, Vector3d?, Matrix3f?)>();

				return true;
			}
		}

		// Ctrl+click on another node of the shown graph links the picked node to it, or unlinks them.
		if (ShownGraph is { } shown
			&& e.Control
			&& _graph.PickedNode is { } fromNode
			&& GraphOverlay.NodeAt(Projector, shown.Task, shown.Graph, e.Position, Theme.Px(10))
				is { } toNode
				&& toNode != fromNode)
		{
			if (_workspace.Graphs.ToggleLink(shown.Task, fromNode, toNode) is { } command)
			{
				_workspace.Execute(command);
			}

			_graph.Pick(toNode);
			return true;
		}

		if (!e.Control && ShownGraph is { } picked && _graph.Pick(Projector, picked.Task, picked.Graph, e.Position, Theme.Px(10)))
		{
			return true;
		}

		Pick(e.Position, e.Control);
		return true;
	}

	protected internal override void OnPointerMove(in PointerEvent e)
	{
		if (!ShowsWorld)
		{
			_hoveredMission = MissionAt(e.Position) ?? -1;
			return;
		}

		if (Sculpting)
		{
			_terrain.Hover(Projector, e.Position);
			return;
		}

		if (PatrolDrag(in e))
		{
			return;
		}

		// The corner compass lights the axis under the cursor.
		if (_host.Camera is { } cam)
		{
			_orientation.Hover(OrientationArea, cam.Yaw, cam.Pitch, e.Position);
		}

		var flying = IsFlying || _gizmo.IsDragging || _rotate.IsDragging || _box.IsDragging;

		// The nearest object under the point, unless the camera or a gizmo is being dragged.
		MissionTask? pickFrom(UiVec2 point)
		{
			// Hover picking is skipped while the camera or a gizmo is dragged, so the highlight
			// does not flicker across what the drag passes over.
			if (!flying && Projector.TryRay(point, out var ray))
			{
				var projector = Projector;
				return _live.Pick(projector.Eye, ray, PickReachMetres, out _);
			}

			return null;
		}

		_hovered = pickFrom(e.Position);

		// Nothing below applies without a selection to hold the gizmos.
		if (_workspace.Selection.Primary is not { } moving || GizmoOrigin is not { } origin)
		{
			return;
		}

		// A picked graph node is what the move gizmo drags.
		if (_gizmo.IsDragging
			&& _graph.PickedNode is { } node
			&& ShownGraph is { } shown)
		{
			if (_workspace.Graphs.MoveNode(shown.Task, node, MissionGraphs.ToLocalUnits(shown.Task, _gizmo.Drag(Projector, e.Position, e.Control))) is { } moved)
			{
				_workspace.Execute(moved);
			}
		}
		else if (_box.IsDragging
			&& _workspace.Document is { } volumeDocument
			&& TaskVolume.Of(moving) is { } target
			&& TaskPresentation.Position(moving) is { } point)
		{
			// The new size and the centre that goes with it, as one undo step.
			var (centre, half) = _box.Drag(e.Position, e.Shift);
			// Size and centre go in one composite because a box resized from one face shifts its
			// centre too.
			_workspace.Execute(new CompositeCommand(
				"Resize",
				[
					SetParameterCommand.Numbers(
						volumeDocument, moving, target.Parameter.Name, target.Stored(half)),
					SetParameterCommand.Numbers(
						volumeDocument,
						moving,
						point.Name,
						WorldUnits.FromMetres(centre.X),
						WorldUnits.FromMetres(centre.Y),
						WorldUnits.FromMetres(centre.Z)),
				]));
		}
		else if (_rotate.IsDragging
			&& _workspace.Document is { } orientationDocument
			&& TaskPresentation.Orientation(moving) is { } orientation)
		{
			// The gizmo's turn, as the engine's euler angles.
			var angle = _rotate.Drag(e.Position).ToEngineEulerAngles();
			SetParameterCommand turn = TaskPresentation.TurnsAboutUpOnly(moving)
				// A machine that turns about the world's up keeps only its heading.
				? SetParameterCommand.Numbers(
					orientationDocument, moving, orientation.Name, angle.Z)
				// Anything else takes all three angles.
				: SetParameterCommand.Numbers(
					orientationDocument, moving, orientation.Name,
					angle.X, angle.Y, angle.Z);

			// Whatever rides on the turned object turns with it about the gizmo's origin, in the same
			// undo step.
			var carried = _turnCarried.Count != 0
				? new CompositeCommand(
					turn.Name,
					[turn, .. ObjectCarry.Turn(orientationDocument, _turnCarried, origin, _rotate.WorldTurn)])
				: (IEditorCommand)turn;

			_workspace.Execute(carried);
		}
		else if (_gizmo.IsDragging
			&& _workspace.Document is { } dragDocument
			&& TaskPresentation.Position(moving) is not null)
		{
			var position = _gizmo.Drag(Projector, e.Position, e.Control);
			// Every task moves by the held task's offset from its start; a held task without a
			// start leaves the others where they began.
			var delta = _moveStarts.TryGetValue(moving, out var start) ? position - start : Vector3d.Zero;
			var moves = new List<IEditorCommand>();
			foreach (var (task, taskStart) in _moveStarts)
			{
				if (TaskPresentation.Position(task) is not { } parameter)
				{
					continue;
				}

				// The held task takes the gizmo's position directly, so snapping applied to it is
				// not lost through the offset arithmetic.
				var next = ReferenceEquals(task, moving) ? position : taskStart + delta;
				if (MissionGraphs.IsGraph(task))
				{
					// A graph's position is stored as the offset that puts its origin there.
					next = MissionGraphs.OffsetForOrigin(task, next) / WorldUnits.MetreSize;
				}

				moves.Add(SetParameterCommand.Numbers(
					dragDocument,
					task,
					parameter.Name,
					WorldUnits.FromMetres(next.X),
					WorldUnits.FromMetres(next.Y),
					WorldUnits.FromMetres(next.Z)));
			}

			// A single move is executed bare, so it carries its own name in the history rather
			// than a wrapper's.
			_workspace.Execute(moves.Count == 1
				? moves[0]
				: new CompositeCommand("Move", moves));
		}
		else if (Resizing && SelectedBox is { } hoveredBox)
		{
			_box.Hover(Projector, in hoveredBox, e.Position);
		}
		else if (Rotating)
		{
			_rotate.Hover(Projector, origin, GizmoFrame, e.Position);
		}
		else
		{
			_gizmo.Hover(Projector, origin, GizmoFrame, e.Position);
		}
	}

	protected internal override void OnPointerOverChanged(bool over)
	{
		if (!over)
		{
			_hovered = null;
		}
	}

	protected internal override void OnPointerUp(in PointerEvent e)
	{
		// Ending the brush and the patrol drag unconditionally is done on every release, whichever
		// gesture was under way.
		_terrain.End();
		Patrol?.Release();
		if (_gizmo.IsDragging || _rotate.IsDragging || _box.IsDragging)
		{
			_gizmo.End();
			_rotate.End();
			_box.End();

			// Each drag is its own undo entry; consecutive position-mutates within a gesture already
			// merge by name in the history.
			_workspace.History.BreakMerge();
		}
	}

	protected internal override void OnCaptureLost()
	{
		_terrain.Cancel();
		if (_gizmo.IsDragging || _rotate.IsDragging || _box.IsDragging)
		{
			_gizmo.End();
			_rotate.End();
			_box.End();
			// A lost capture mid-drag rolls back the last history entry, which holds the gesture's
			// edits merged under one name, so the object returns to where it started.
			_workspace.History.Undo();
		}
	}

	protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
	{
		if (!ShowsWorld || _host.Camera is not { } camera)
		{
			return false;
		}

		// While looking around, the wheel changes the fly speed instead of dollying.
		if (_camera.Drag == CameraDrag.Look)
		{
			_camera.ChangeSpeed(camera, notches);
		}
		else
		{
			// The pivot re-seated on what the view aims at, then the eye pulled toward or away from it.
			AimPivot();
			_camera.Dolly(camera, notches);
		}
		return true;
	}

	protected internal override bool OnKeyDown(in KeyEvent e)
	{
		// Flight keys are only swallowed while a camera drag is held; otherwise they reach the app
		// as usual.
		if (IsFlying && Array.IndexOf(FlightKeys, e.Key) >= 0)
		{
			// Taken whole — the cursor may be over a field, and WASD typed into it would land in
			// that field rather than anywhere the camera looks.
			return true;
		}

		// The patrol path's own keys, while it is being drawn.
		if (PatrolKey(in e))
		{
			return true;
		}

		// The brackets resize the brush while sculpting.
		if (Sculpting && e.Modifiers == KeyModifiers.None
			&& e.Key is KeyCode.LeftBracket or KeyCode.RightBracket)
		{
			_terrain.Resize(e.Key == KeyCode.RightBracket);
			return true;
		}

		if (e.Key == KeyCode.F && e.Modifiers == KeyModifiers.None
			&& _workspace.Selection.Primary is { } task)
		{
			Frame(task);
			return true;
		}

		return false;
	}

	protected override void OnDraw(UiPainter painter)
	{
		if (!ShowsWorld)
		{
			DrawStartPage(painter);
			return;
		}

		painter.PushClip(Bounds);

		ApplySnapSettings();
		DrawGrid(painter);
		DrawDropMarker(painter);

		if (_host.Camera is { } cam)
		{
			var compassHovered = IsPointerOver
				&& OrientationArea.Contains(Root?.PointerPosition ?? default);
			_orientation.Draw(painter, Theme, OrientationArea, cam.Yaw, cam.Pitch, compassHovered);
		}

		if (!ShowGizmos)
		{
			// With the in-world tools hidden, only the chips are drawn.
			DrawChips(painter);
			painter.PopClip();
			return;
		}

		// The shown graph's nodes and links, under the gizmos.
		if (ShownGraph is { } graphy)
		{
			_graph.Draw(painter, Theme, Projector, graphy.Task, graphy.Graph);
		}

		if (Sculpting)
		{
			_terrain.Draw(painter, Theme, Projector);
		}

		// The patrol path, only while its own tool is taking input.
		DrawPatrol(painter);

		if (SelectedBox is { } box && _graph.PickedNode is null)
		{
			_box.Draw(painter, Theme, Projector, in box, Resizing);
		}

		if (_workspace.Selection.Primary is { } primary && GizmoOrigin is { } handleOrigin && !Resizing && !Sculpting)
		{
			var frame = GizmoFrame;
			if (Rotating)
			{
				_rotate.Draw(painter, Theme, Projector, handleOrigin, frame);
			}
			else
			{
				_gizmo.Draw(painter, Theme, Projector, handleOrigin, frame);

				// Under the rotate tool, an object with nothing to turn says so where the rings would
				// have been.
				if (Tool == ViewportTool.Rotate && _graph.PickedNode is null)
				{
					if (Projector.TryProject(handleOrigin, out var anchor))
					{
						var label = Theme.SmallFont.MeasureWidth(
							"This object has no orientation to turn", Theme.SmallTextSize) + Theme.Px(12);
						var note = new UiRect(MathF.Round(anchor.X - label * 0.5f), MathF.Round(anchor.Y + Theme.Px(40)), label, Theme.ControlHeight);
						EditorDraw.Fill(painter, Theme, note, Bgra32.FromRgba(0, 0, 0, 170));
						painter.DrawText(Theme.SmallFont,
							"This object has no orientation to turn",
							new UiVec2(note.X + Theme.Px(6), MathF.Round(note.Y + (note.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f)),
							Theme.SmallTextSize,
							Theme.Text,
							UiBlend.Blend);
					}
				}
			}
		}

		DrawOutlines(painter);
		DrawChips(painter);
		painter.PopClip();

		if (IsFocused)
		{
			EditorDraw.Frame(painter, Theme, Bounds, Bgra32.Transparent, Theme.Accent.WithAlpha(120));
		}
	}

	/// <summary>Picks whatever a click landed on — level geometry first, then the tasks as markers.</summary>
	private void Pick(UiVec2 point, bool toggle)
	{
		var projector = Projector;

		// A task marker near the click wins over the level's geometry only when it stands in front of it.
		var nearest = double.MaxValue;
		MissionTask? hit = null;
		if (projector.TryRay(point, out var ray)
			&& _live.Pick(projector.Eye, ray, PickReachMetres, out nearest) is { } live)
		{
			hit = live;
		}

		var reach = Theme.Px(14);
		foreach (var task in _workspace.Document?.EnumerateTasks() ?? [])
		{
			if (TaskPresentation.PositionMetres(task) is not { } position
				|| !projector.TryProject(position, out var projected))
			{
				continue;
			}

			var distance = UiVec2.Distance(projected, point);
			if (distance >= reach)
			{
				continue;
			}

			// A marker counts only when it is nearer the eye than the geometry hit, so a task
			// behind a wall cannot be picked through it.
			if ((position - projector.Eye).Length >= nearest)
			{
				continue;
			}

			// Shrinking the reach to each accepted distance makes the marker nearest the click on
			// screen win.
			reach = distance;
			hit = task;
		}

		// Ctrl with nothing under the click clears the selection through Set, as a plain click
		// does.
		if (toggle && hit is not null)
		{
			_workspace.Selection.Toggle(hit);
		}
		else
		{
			_workspace.Selection.Set(hit);
		}
	}

	/// <summary>Where the orientation compass sits, in a corner of the picture.</summary>
	private UiRect OrientationArea => OrientationGizmo.Area(WorldRect, Theme);

	/// <summary>
	/// Lays a ground grid at the level of the ground under the camera, so the projection has a surface
	/// to be read against — an unmeasured level has nothing else to show where it stands.
	/// </summary>
	private void DrawGrid(UiPainter painter)
	{
		if (!EditorCVars.ShowGrid.Value || _host.Camera is null)
		{
			return;
		}

		// Where there is no ground under the camera, the grid keeps the last height found.
		if (GroundUnderEye() is { } found)
		{
			_gridHeight = found;
		}

		if (_gridHeight is double height)
		{
			ViewportGrid.Draw(painter, Theme, Projector, height, EditorCVars.GridStep.Value);
		}
	}

	private double? GroundUnderEye()
	{
		// The ground under the eye: the level's height field, or a model straight below where that
		// stands higher.
		var eye = Projector.Eye;
		double? metres = null;
		var drop = default(TerrainGround);
		if (_host.Ground is { } field
			&& field.TryDrop(
				WorldUnits.FromMetres(eye.X),
				WorldUnits.FromMetres(eye.Y),
				WorldUnits.FromMetres(eye.Z),
				WorldUnits.FromMetres(PickReachMetres),
				false,
				out drop))
		{
			metres = WorldUnits.ToMetres(drop.Height);
		}

		// The downward pick reports a distance, so eye.Z minus it is the model's top; it wins only
		// when higher than the height field.
		if (_live.Pick(eye, new Vector3d(0, 0, -1), PickReachMetres, out var above) is not null
			&& (metres is not { } existing || eye.Z - above > existing))
		{
			metres = eye.Z - above;
		}

		return metres;
	}

	/// <summary>
	/// Outlines each selected task's boxes, or marks its point and name where it has none; the task
	/// under the cursor is outlined too.
	/// </summary>
	private void DrawOutlines(UiPainter painter)
	{
		var projector = Projector;
		var accent = Theme.Accent.WithAlpha(200);
		foreach (var task in _workspace.Selection.Items)
		{
			var portrayed = false;
			foreach (var box in _live.Boxes(task))
			{
				BoxGizmo.DrawEdges(painter, Theme, in projector, in box, accent);
				portrayed = true;
			}

			if (!portrayed && TaskPresentation.PositionMetres(task) is { } point
				&& projector.TryProject(point, out var projected))
			{
				// A task with no box is marked at its point, with its name.
				painter.FillDiamond(projected, Theme.Px(12), Theme.Accent);
				painter.FillDiamond(projected, Theme.Px(6), Bgra32.White);
				var band = new UiRect(projected.X + Theme.Px(10), projected.Y - Theme.Px(22), Theme.Px(220), Theme.RowHeight);
				EditorDraw.Label(painter, Theme, TaskPresentation.Name(task), band, Theme.Text, strong: true);
			}
		}

		// The task under the cursor, in a colour that stands apart from the selection — pulsed, since
		// a colour alone invites a second glance.
		if (_hovered is not null && !_workspace.Selection.Contains(_hovered) && !Sculpting)
		{
			// The pulse swings between 0 and 1 about 1.3 times a second, so alpha runs from 90 to
			// 200.
			var pulse = 0.5 + 0.5 * Math.Sin(Environment.TickCount64 / 1000.0 * 8);
			var gold = Bgra32.FromRgb(0xFF, 0xDE, 0x5A).WithAlpha((byte)(90 + 110 * pulse));
			foreach (var box in _live.Boxes(_hovered))
			{
				BoxGizmo.DrawEdges(painter, Theme, in projector, in box, gold);
			}
		}
	}

	/// <summary>Chips in the view's own corners, drawn after the overlay so they sit above both.</summary>
	private void DrawChips(UiPainter painter)
	{
		var title = _workspace.Mission is null ? string.Empty : $"{_host.Title.DisplayName}  •  {_workspace.MissionName}";
		var titleRect = new UiRect(
			WorldRect.X + Theme.Px(10),
			WorldRect.Y + Theme.Px(10),
			Theme.Font.MeasureWidth(title, Theme.TextSize) + Theme.Px(20),
			Theme.ControlHeight);
		EditorDraw.Fill(painter, Theme, titleRect, Theme.Background.WithAlpha(170));
		EditorDraw.Label(painter, Theme, title, titleRect.Deflate(new Thickness(Theme.Px(10), 0)), Theme.Text);

		if (_host.Camera is { } camera)
		{
			var speed = string.Create(CultureInfo.InvariantCulture, $"Camera {camera.Speed:0.#} m/s");
			var width = Theme.SmallFont.MeasureWidth(speed, Theme.SmallTextSize) + Theme.Px(16);
			var rect = new UiRect(WorldRect.Right - width - Theme.Px(10), WorldRect.Y + Theme.Px(10), width, Theme.ControlHeight);
			EditorDraw.Fill(painter, Theme, rect, Theme.Background.WithAlpha(170));
			painter.DrawText(
				Theme.SmallFont,
				speed,
				new UiVec2(rect.X + Theme.Px(8), MathF.Round(rect.Y + (rect.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f)),
				Theme.SmallTextSize,
				_camera.SecondsSinceSpeedChange < 1.5 ? Theme.Accent : Theme.TextMuted);
		}

		if (_host.IsWarmingUp)
		{
			EditorDraw.Label(
				painter,
				Theme,
				"Loading…",
				new UiRect(Bounds.Center.X - Theme.Px(30), Bounds.Center.Y, Theme.Px(80), Theme.RowHeight),
				Theme.TextMuted);
		}
	}

	/// <summary>The list of missions the host offers, centred — the whole page when nothing is open.</summary>
	private UiRect StartList
	{
		get
		{
			var width = MathF.Min(Theme.Px(520), Bounds.Width - Theme.Px(40));
			var top = Bounds.Y + MathF.Max(Theme.Px(40), Bounds.Height * 0.18f);
			return new UiRect(
				MathF.Round(Bounds.Center.X - width * 0.5f),
				top + Theme.Px(70),
				width,
				Bounds.Bottom - top - Theme.Px(100));
		}
	}

	private int? MissionAt(UiVec2 point)
	{
		var list = StartList;
		if (!list.Contains(point))
		{
			return null;
		}

		// Rows are RowHeight plus a 6 px gap apart, matching DrawStartPage's pitch; a point in the
		// gap counts as the row above.
		var row = (int)((point.Y - list.Y) / (Theme.RowHeight + Theme.Px(6)));
		// A point below the last mission yields no row.
		return row < 0 || row >= _host.Missions.Count ? null : row;
	}

	private void DrawStartPage(UiPainter painter)
	{
		painter.FillRect(Bounds, Theme.Background, UiBlend.Blend);

		var list = StartList;
		var heading = list.Y - Theme.Px(70);
		EditorDraw.Label(painter, Theme, $"Open a {_host.Title.DisplayName} mission",
			new UiRect(list.X, heading, list.Width, Theme.Px(30)), Theme.Text, strong: true);
		EditorDraw.Label(painter, Theme, "Edits are saved to a project of their own; the game's files are never changed.",
			new UiRect(list.X, heading + Theme.Px(28), list.Width, Theme.RowHeight), Theme.TextMuted);
		painter.PushClip(list);
		var pitch = Theme.RowHeight + Theme.Px(6);

		for (var index = 0; index < _host.Missions.Count; index++)
		{
			var descriptor = _host.Missions[index];
			var row = new UiRect(list.X, list.Y + index * pitch, list.Width, pitch - Theme.Px(4));
			EditorDraw.Fill(painter, Theme, row, index == _hoveredMission ? Theme.Selection : Theme.Panel);
			EditorDraw.Icon(painter, Theme, KitIcon.MissionList, new UiRect(row.X + Theme.Px(8), row.Y, Theme.IconSize, row.Height));
			EditorDraw.Label(
				painter,
				Theme,
				string.Create(CultureInfo.InvariantCulture, $"{descriptor.Id}.  {_host.MissionName(descriptor)}"),
				new UiRect(row.X + Theme.Px(32), row.Y, row.Width - Theme.Px(40), row.Height),
				Theme.Text);
		}

		painter.PopClip();
	}

	/// <summary>
	/// The asset browser's content dropped into the world: placed where the marker shows, once the
	/// mission asks.
	/// </summary>
	public event Action<ContentNode, Vector3d>? ModelDropped;

	public bool CanDrop(DragDropData drag)
		=> drag.Payload is ContentNode { Extension: ".mef", IsFolder: false } && _workspace.Document is not null
			&& WorldRect.Contains(Root?.PointerPosition ?? default);

	public void DragOver(DragDropData drag, UiVec2 point)
	{
		_dropPointer = point;
		// A new ghost is made only when the payload changes; repeated DragOver calls for the same
		// node keep the spawned one.
		if (drag.Payload is ContentNode node && !ReferenceEquals(_ghost?.Node, node))
		{
			EndGhost();
			_ghost = new DragGhost(node, Path.GetFileNameWithoutExtension(node.Name), Footprint.Read(_host, node));
		}
	}

	public void Drop(DragDropData drag, UiVec2 point)
	{
		// A drop at a point the marker was not worked out for, with a different payload, rebuilds
		// the ghost so Standing reads that model's footprint.
		if (_dropFoundFor != point && drag.Payload is ContentNode movedBack
			&& !ReferenceEquals(_ghost?.Node, movedBack))
		{
			_ghost = new DragGhost(movedBack, Path.GetFileNameWithoutExtension(movedBack.Name), Footprint.Read(_host, movedBack));
		}

		// The cached spot from the last drawn marker is used when there is one, so the drop lands
		// exactly where the marker showed.
		var where = _dropAt ?? Standing(point);
		// The ghost is put away before the event is raised, so the committed model replaces it
		// rather than appearing beside it.
		EndGhost();
		_dropAt = null;
		_dropPointer = null;
		_dropFoundFor = null;
		if (drag.Payload is ContentNode node && where is { } spot)
		{
			ModelDropped?.Invoke(node, spot);
		}
	}

	/// <summary>A drag injected by a script step, held until its drop step arrives; see <see cref="ScriptDrag"/>.</summary>
	private (DragDropData Drag, UiVec2 At)? _scriptedDrag;

	/// <summary>
	/// Lets a script do what the mouse does here — drag <paramref name="file"/> to <paramref name="fraction"/>
	/// of the world rect, and drop it — since neither the host nor the platform gives it a pointer to
	/// drive. Goes through <see cref="DragOver"/> / <see cref="Drop"/> itself, so the ghost, the drop
	/// point's <see cref="Standing"/> reading and the <see cref="ModelDropped"/> delegate are the same
	/// path a real drag takes. A <see langword="null"/> <paramref name="file"/> cancels the injected
	/// drag; passing <paramref name="drop"/> only releases the one already held.
	/// </summary>
	internal void ScriptDrag(ContentNode? file, UiVec2 fraction, bool drop = false)
	{
		if (file is null)
		{
			_scriptedDrag = null;
			return;
		}

		var rect = WorldRect;
		var point = new UiVec2(rect.X + rect.Width * fraction.X, rect.Y + rect.Height * fraction.Y);
		var scripted = new DragDropData(file, file.Name);
		if (drop)
		{
			// The held drag is cleared before dropping, so DrawDropMarker stops treating it as
			// under way.
			_scriptedDrag = null;
			Drop(scripted, point);
		}
		else
		{
			_scriptedDrag = (scripted, point);
			DragOver(scripted, point);
		}
	}

	/// <summary>
	/// Where a drop at the screen point <paramref name="point"/> lands: the surface under it, else a
	/// spot along its ray, lifted onto the ground where that lies below it.
	/// </summary>
	private Vector3d? DropPoint(UiVec2 point)
	{
		var surface = SurfaceUnder(point, null)
			?? (Projector.TryRay(point, out var direction)
				? Projector.Eye + direction * Math.Min(_camera.PivotDistance, 30)
				: (Vector3d?)null);
		if (surface is { } fallback && GroundAt(fallback.X, fallback.Y, fallback.Z) is { } under
			&& fallback.Z < under)
		{
			// A point below the ground is lifted onto it.
			return new Vector3d(fallback.X, fallback.Y, under);
		}

		return surface;
	}

	/// <summary>
	/// Where a drop of the current model lands: the drop point, settled onto the lowest ground under
	/// its footprint when it is on the ground, and raised by the footprint's floor so the model's
	/// bottom rests there.
	/// </summary>
	private Vector3d? Standing(UiVec2 point)
	{
		if (DropPoint(point) is not { } where)
		{
			return null;
		}

		if (_ghost?.Footprint is not { } footprint)
		{
			return where;
		}

		var rest = where.Z;
		if (GroundAt(where.X, where.Y, where.Z) is { } under
			&& Math.Abs(where.Z - under) <= OnGroundMetres)
		{
			// A grid of samples across the footprint (not the centre alone — an L- or C-shaped
			// footprint's centre can fall in its own notch) so the lowest thing the model stands on
			// sets the rest.
			for (var across = 0; across < FootprintSamples; across++)
			{
				for (var along = 0; along < FootprintSamples; along++)
				{
					// With 5 samples, along runs 0 to 4, so the fractions are 0, 0.25, 0.5, 0.75
					// and 1 of the footprint's span, edges included.
					var x = where.X + footprint.MinX + (footprint.MaxX - footprint.MinX) * along / (FootprintSamples - 1.0);
					var y = where.Y + footprint.MinY + (footprint.MaxY - footprint.MinY) * across / (FootprintSamples - 1.0);
					if (GroundAt(x, y, where.Z) is { } height)
					{
						rest = Math.Min(rest, height);
					}
				}
			}
		}

		// Subtracting MinZ lifts the origin so the footprint's floor sits on the rest height; with
		// MinZ of -0.4 and rest at 10, the origin lands at 10.4.
		return new Vector3d(where.X, where.Y, rest - footprint.MinZ);
	}

	/// <summary>The terrain's height at a point, if it has one there.</summary>
	private double? GroundAt(double x, double y, double nearZ)
	{
		// Cast straight down from above the point.
		var hit = default(Vector3d);
		if (_host.Terrain is { } ground
			&& TerrainHeightGrids.TryRaycast(ground, new Vector3d(x, y, nearZ + 200), new Vector3d(0, 0, -1), 400, out hit))
		{
			return hit.Z;
		}

		return null;
	}

	private sealed class DragGhost(ContentNode node, string model, Footprint footprint)
	{
		public ContentNode Node
		{
			get;
		} = node;

		public string Model
		{
			get;
		} = model;

		public Footprint Footprint
		{
			get;
		} = footprint;

		public PlacementKey? Key
		{
			get;
			set;
		}

		public Vector3d Spawned
		{
			get;
			set;
		}

		public bool Failed
		{
			get;
			set;
		}
	}

	/// <summary>
	/// A marker where a drop would land the model, worked out again whenever the pointer of a model
	/// drag over the viewport moves.
	/// </summary>
	private void DrawDropMarker(UiPainter painter)
	{
		var drag = Root?.Dragging
			?? (_scriptedDrag is { } scripted ? scripted.Drag : null);
		var pointer = _scriptedDrag is { } held ? held.At : Root?.PointerPosition ?? default;

		if (drag is null
			|| !WorldRect.Contains(pointer)
			|| drag.Payload is not ContentNode { Extension: ".mef", IsFolder: false }
			|| _workspace.Document is null)
		{
			// A drag that ended, or one aimed elsewhere: nothing is waiting here.
			EndGhost();
			_dropAt = null;
			_dropPointer = null;
			_dropFoundFor = null;
			return;
		}

		// The walk under the pointer is paid once per place the pointer reaches, not on every frame
		// between.
		if (_dropPointer is { } at && at != _dropFoundFor)
		{
			_dropAt = Standing(at);
			_dropFoundFor = at;
			MoveGhost();
		}

		if (_dropAt is { } spot
			&& Projector.TryProject(spot + new Vector3d(0, 0, _ghost?.Footprint?.MinZ ?? 0), out var anchor))
		{
			painter.FillArc(anchor, Theme.Px(9), Theme.Px(11), 0, MathF.PI * 2, Theme.Accent);
			painter.FillDot(anchor, Theme.Px(3), Bgra32.White);
		}
	}

	/// <summary>
	/// Puts the dragged model where the marker is, without committing it: it spawns once, where the
	/// marker first is, and every later move of the drag shifts it — the marker's target does not have
	/// to reach the runtime one command at a time the way a committed move's would.
	/// </summary>
	private void MoveGhost()
	{
		if (_ghost is not { } ghost || _dropAt is not { } spot)
		{
			return;
		}

		if (ghost.Key is null && !ghost.Failed)
		{
			// The cached key is reused only while a placement with that key is still listed by the
			// host; a ghost removed from the world makes this drag spawn a fresh one.
			if (_ghosts.TryGetValue(ghost.Model, out var kept) && _host.Placements.Any(p => PlacementKey.Of(p) == kept.Key))
			{
				// A ghost of this model spawned by an earlier drag is still in the world, so it is
				// taken again rather than spawning another.
				ghost.Key = kept.Key;
				ghost.Spawned = kept.At;
			}
			else
			{
				ghost.Key = _host.SpawnPlacement(ghost.Model, spot, Matrix3f.Identity);
				ghost.Spawned = spot;
				// A spawn that returns no key marks the ghost failed, so later pointer moves do
				// not keep retrying it for the same drag.
				ghost.Failed = ghost.Key is null;
				if (ghost.Key is { } fresh)
				{
					_ghosts[ghost.Model] = (fresh, spot);
				}
				// The first move only spawns the ghost at the marker, so there is no pose to shift
				// yet; later moves fall through to the offset below.
				return;
			}
		}

		if (ghost.Key is { } key)
		{
			_host.SetPlacementHidden(key, false);
			// The pose is given as the spawn point plus an offset, so a ghost reused from an
			// earlier drag keeps its original spawn point and only the offset changes.
			_host.SetPlacementPose(key, new EditorPose(ghost.Spawned, spot - ghost.Spawned, Matrix3f.Identity));
		}
	}

	/// <summary>Puts a not-dropped ghost back, so the next drag over the viewport starts clean.</summary>
	private void EndGhost()
	{
		// The placement is hidden rather than removed, so it stays in the world and the next drag
		// of the same model can take it back through the cached key.
		if (_ghost?.Key is { } key)
		{
			_host.SetPlacementHidden(key, true);
		}

		_ghost = null;
	}

	// The viewport is the patrol path's work surface: these are the tool's own gestures.
	/// <summary>The patrol path editing tool, or <see langword="null"/> when there is none.</summary>
	public PatrolTool? Patrol
	{
		get;
		set;
	}

	/// <summary>Whether the patrol tool is both selected and drawing, so its keys and clicks are its own.</summary>
	private bool Patrolling => Tool == ViewportTool.Patrol && Patrol is { Soldier: not null };

	private bool PatrolPress(in PointerEvent e)
		=> Patrolling && Patrol!.Press(Projector, e.Position, Theme);

	/// <summary>A right click over the viewport, offered to the patrol tool's menu before a look begins.</summary>
	private bool PatrolMenu(in PointerEvent e)
		=> e.Button == MouseButton.Right && Patrolling && Root is { } root
			&& Patrol!.OpenMenu(root, Projector, e.Position, Theme);

	private bool PatrolDrag(in PointerEvent e) => Patrolling && Patrol!.Drag(Projector, e.Position);

	private bool PatrolKey(in KeyEvent e)
	{
		if (!Patrolling || e.Modifiers != KeyModifiers.None)
		{
			return false;
		}

		switch (e.Key)
		{
			case KeyCode.Delete:
			case KeyCode.Backspace:
				Patrol!.RemoveWaypoint(Patrol.Selected);
				return true;
			case KeyCode.Escape:
				Patrol!.End();
				// Escape hands the viewport back to the move tool after the patrol tool ends.
				Tool = ViewportTool.Move;
				return true;
		}

		return false;
	}

	/// <summary>The path and its soldier, over the world and under the tool chips.</summary>
	private void DrawPatrol(UiPainter painter)
	{
		if (!Patrolling)
		{
			return;
		}

		Patrol!.Draw(painter, Theme, Projector);

		// The tool's short keymap line, over the viewport's foot.
		var rect = WorldRect;
		var hint = Patrol.Hint;
		var width = Theme.SmallFont.MeasureWidth(hint, Theme.SmallTextSize) + Theme.Px(20);
		var band = new UiRect(
			rect.X + (rect.Width - width) / 2,
			rect.Bottom - Theme.Px(44),
			width,
			Theme.Px(24));
		EditorDraw.Fill(painter, Theme, band, Theme.Panel.WithAlpha(225), Theme.Px(4));
		painter.DrawText(
			Theme.SmallFont,
			hint,
			new UiVec2(band.X + Theme.Px(10), band.Y + Theme.Px(5)),
			Theme.SmallTextSize,
			Theme.Text);
	}
}
