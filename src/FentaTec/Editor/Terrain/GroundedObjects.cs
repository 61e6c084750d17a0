using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Viewport;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>The objects standing on the ground when a stroke begins. They are captured once,
/// so the stroke can keep clear of their footprints and carry them along as the ground moves.</summary>
internal sealed class GroundedObjects
{
    /// <summary>How far above or below the ground a centre can be and still count as standing on it.</summary>
    private const double StandingMetres = 1.5;

    /// <summary>The extra space kept clear around each footprint.</summary>
    private const double MarginMetres = 1;

    private readonly List<(MissionTask Task, double Ground)> _standing = [];
    private readonly List<BoxGizmo.Box> _footprints = [];

    private GroundedObjects() { }

    public int Count => _standing.Count;

    /// <summary>Captures what stands on the ground before the stroke touches it.</summary>
    public static GroundedObjects Capture(MissionDocument document, LiveWorldLink live, IEditableTerrain terrain)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(terrain);
        GroundedObjects objects = new();
        foreach (MissionTask task in document.EnumerateTasks())
        {
            // Graph tasks, tasks without a position, and those off the terrain or more than 1.5 m
            // from it are not captured.
            if (MissionGraphs.IsGraph(task) || TaskPresentation.PositionMetres(task) is not { } at
                || !terrain.TryGetHeight(at.X, at.Y, out var ground) || Math.Abs(at.Z - ground) > StandingMetres)
            {
                continue;
            }

            // The ground height is captured now, so Follow measures the rise over the whole
            // stroke.
            objects._standing.Add((task, ground));
            objects._footprints.AddRange(live.Boxes(task));
        }

        return objects;
    }

    /// <summary>Whether a point falls inside any standing object's footprint, margin included.
    /// The point is turned into the box's own frame and tested against its half-extents.</summary>
    public bool Protects(double xMetres, double yMetres)
    {
        foreach (var footprint in _footprints)
        {
            // The orientation's Transform is applied to the offset from the centre, and the height
            // is ignored. Only X and Y are tested.
            var local = footprint.Orientation.Transform(
                new Vector3d(xMetres - footprint.Centre.X, yMetres - footprint.Centre.Y, 0));
            if (Math.Abs(local.X) <= footprint.Half.X + MarginMetres
                && Math.Abs(local.Y) <= footprint.Half.Y + MarginMetres)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Moves each standing object by however much the ground under it rose or fell.
    /// Whatever the object carries moves with it. No object is moved twice.</summary>
    public IReadOnlyList<IEditorCommand> Follow(MissionDocument document, LiveWorldLink live, IEditableTerrain terrain)
    {
        List<IEditorCommand> commands = [];
        HashSet<MissionTask> moved = new(ReferenceEqualityComparer.Instance);
        foreach (var (task, before) in _standing)
        {
            // A rise below 1 cm is ignored, which stops objects being nudged by rounding.
            if (TaskPresentation.PositionMetres(task) is not { } at || !terrain.TryGetHeight(at.X, at.Y, out var after) || Math.Abs(after - before) < 0.01
                || moved.Contains(task))
            {
                continue;
            }

            var rise = after - before;
            // The object itself comes first, then whatever it carries, and every mover gets the
            // same rise.
            foreach (var mover in ObjectCarry.Carried(document, live, [task]).Prepend(task))
            {
                // The reference-identity set stops a carried object that also stands on the ground
                // from being lifted twice.
                if (!moved.Add(mover))
                {
                    continue;
                }

                var position = TaskPresentation.Position(mover);
                if (position is not null && TaskPresentation.PositionMetres(mover) is { } here)
                {
                    commands.Add(SetParameterCommand.Numbers(document, mover, position.Name,
                        WorldUnits.FromMetres(here.X),
                        WorldUnits.FromMetres(here.Y),
                        WorldUnits.FromMetres(here.Z + rise)));
                }
            }
        }

        return commands;
    }
}
