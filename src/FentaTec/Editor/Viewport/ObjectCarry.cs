using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// Scripted state's "MOVE CONTENTS (WITH PARENT)": when a selected object
/// moves, what's standing on it moves too.
/// </summary>
internal static class ObjectCarry
{
	/// <summary>
	/// How far beyond a box's sides and below its bottom a standing point
	/// still counts as on it.
	/// </summary>
	private const double ReachMetres = 0.5;

	/// <summary>How far above a box's top a standing point still counts as on it.</summary>
	private const double StandMetres = 2.0;

	/// <summary>
	/// What the move carries besides what's selected: the moving tasks'
	/// positioned descendants, and whatever stands on a moving object's boxes.
	/// Empty with the option off or nothing moving.
	/// </summary>
	public static IReadOnlyList<MissionTask> Carried(
		MissionDocument document, LiveWorldLink live, IReadOnlyCollection<MissionTask> moving)
	{
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(live);
		ArgumentNullException.ThrowIfNull(moving);

		if (!EditorCVars.MoveContents.Value || moving.Count == 0)
		{
			return Array.Empty<MissionTask>();
		}

		// Reference equality: tasks are matched by identity, not by any value equality they may
		// define.
		HashSet<MissionTask> already = new(moving, ReferenceEqualityComparer.Instance);
		HashSet<MissionTask> excluded = new(ReferenceEqualityComparer.Instance);
		List<MissionTask> carried = new();
		List<BoxGizmo.Box> determining = new();

		// Largest is the biggest footprint, Half.X * Half.Y, among the moving boxes; it bounds
		// what may be carried below.
		double largest = 0;
		foreach (MissionTask task in moving)
		{
			// A moving task's ancestors are never carried along with it.
			for (MissionTask parent = task.Parent; parent is not null; parent = parent.Parent)
			{
				excluded.Add(parent);
			}

			// A moving task's positioned descendants move with it.
			foreach (MissionTask child in task.SelfAndSubtree().Skip(1))
			{
				// already.Add both tests and records, so a descendant shared by two moving tasks
				// is carried once.
				if (TaskPresentation.Position(child) is not null &&
					!MissionGraphs.IsGraph(child) &&
					already.Add(child))
				{
					carried.Add(child);
				}
			}

			foreach (BoxGizmo.Box box in live.Boxes(task))
			{
				determining.Add(box);
				largest = Math.Max(largest, box.Half.X * box.Half.Y);
			}
		}

		// With no live boxes nothing can stand on the move, so only descendants are carried.
		if (determining.Count == 0)
		{
			return carried;
		}

		foreach (MissionTask task in document.EnumerateTasks())
		{
			if (already.Contains(task) || excluded.Contains(task) || MissionGraphs.IsGraph(task))
			{
				continue;
			}

			Vector3d? at = TaskPresentation.PositionMetres(task);
			if (at is null)
			{
				continue;
			}

			bool onTop = determining.Any(box => Holds(box, at.Value));
			if (onTop)
			{
				// Nothing at least as large as the largest moving box is
				// carried by it.
				if (live.Boxes(task).Any(own => own.Half.X * own.Half.Y >= largest))
				{
					continue;
				}

				// A task resting on another large live object outside the
				// move stays where it is.
				if (HeldByAnother(document, live, task, at.Value, already, largest))
				{
					continue;
				}

				already.Add(task);
				carried.Add(task);

				// A taken task carries its children as any moving object does.
				foreach (MissionTask child in task.SelfAndSubtree().Skip(1))
				{
					// Unlike the first descendant pass, graph tasks are not filtered out here.
					if (TaskPresentation.Position(child) is not null && already.Add(child))
					{
						carried.Add(child);
					}
				}
			}
		}

		return carried;
	}

	/// <summary>
	/// Positions and facings captured before a turn, for Turn to rotate from; Orientation is null
	/// for tasks with no orientation parameter.
	/// </summary>
	public static IReadOnlyList<(MissionTask Task, Vector3d? Position, Matrix3f? Orientation)> Snapshot(
		IEnumerable<MissionTask> carried) =>
		new List<(MissionTask, Vector3d?, Matrix3f?)>(carried.Select(
			t => (t, TaskPresentation.PositionMetres(t),
				TaskPresentation.Orientation(t) is not null ? TaskPresentation.OrientationMatrix(t) : (Matrix3f?)null)));

	/// <summary>
	/// The commands that turn what was carried with what was turned: each
	/// position about the pivot, each facing composed with the turn.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<FentaTec.Editor.Core.Commands.IEditorCommand> Turn(
		MissionDocument document,
		System.Collections.Generic.IEnumerable<(MissionTask Task, Vector3d? Position, Matrix3f? Orientation)> snapshot,
		Vector3d pivot,
		Matrix3f turn)
	{
		foreach ((MissionTask task, Vector3d? before, Matrix3f? facing) in snapshot)
		{
			MissionParameter? position = TaskPresentation.Position(task);
			if (position is not null && before is not null)
			{
				// Rotation about the pivot: the offset is turned, then added back.
				Vector3d after = pivot + turn.Transform(before.Value - pivot);
				yield return SetParameterCommand.Numbers(document, task, position.Name,
					WorldUnits.FromMetres(after.X),
					WorldUnits.FromMetres(after.Y),
					WorldUnits.FromMetres(after.Z));
			}

			MissionParameter? orientation = TaskPresentation.Orientation(task);
			if (orientation is not null && facing is not null)
			{
				// The facing composed with the transposed turn, written back
				// as the engine's Euler angles; tasks that only turn about
				// up keep just the last angle.
				Vector3f expression = (facing.Value * turn.Transposed()).ToEngineEulerAngles();
				yield return TaskPresentation.TurnsAboutUpOnly(task)
					? SetParameterCommand.Numbers(document, task, orientation.Name, expression.Z)
					: SetParameterCommand.Numbers(document, task, orientation.Name,
						expression.X, expression.Y, expression.Z);
			}
		}
	}

	/// <summary>
	/// Whether the point is also held by a box of a live task outside the
	/// move that is nearly as large as the largest moving box, so the
	/// candidate rests on that rather than on what moves.
	/// </summary>
	private static bool HeldByAnother(
		MissionDocument document,
		LiveWorldLink live,
		MissionTask candidate,
		Vector3d at,
		HashSet<MissionTask> moving,
		double largest)
	{
		foreach (MissionTask other in document.EnumerateTasks())
		{
			if (other == candidate || moving.Contains(other) || !live.IsLive(other))
			{
				continue;
			}

			foreach (BoxGizmo.Box box in live.Boxes(other))
			{
				// The 0.9 factor lets a slightly smaller box than the largest moving one still
				// hold the point.
				if (box.Half.X * box.Half.Y >= largest * 0.9 && Holds(box, at))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Whether a point stands on a box: within the box's lateral extent plus
	/// the reach, no further below its bottom than the reach, and no higher
	/// above its top than the stand height. Where the box is turned, its
	/// local bounds are where the point falls — see
	/// <see cref="BoxGizmo.Box.Orientation"/>.
	/// </summary>
	private static bool Holds(BoxGizmo.Box box, Vector3d point)
	{
		// Orientation maps the world offset into the box's local axes, where Half bounds it on
		// each axis.
		Vector3d local = box.Orientation.Transform(point - box.Centre);
		return Math.Abs(local.X) <= box.Half.X + ReachMetres &&
			Math.Abs(local.Y) <= box.Half.Y + ReachMetres &&
			local.Z >= -box.Half.Z - ReachMetres &&
			local.Z <= box.Half.Z + StandMetres;
	}
}
