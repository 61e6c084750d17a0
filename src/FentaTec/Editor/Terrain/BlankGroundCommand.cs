using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>Shapes the bare ground of a new mission. It either flattens the ground into a pad
/// around the player or generates it from a seed. Everything goes into one composite command,
/// so the whole change undoes in one step.</summary>
internal static class BlankGroundCommand
{
    /// <summary>
    /// Not read anywhere in this class; the laying loop below works from its own reach instead.
    /// </summary>
    public const int AreasAcross = 1;

    /// <summary>The width of one laid area, in metres.</summary>
    private const double AreaMetres = 16d * 32d;

    /// <summary>The shaping, or <c>null</c> in three cases: no shaping is asked for, the mission
    /// has no player standing on terrain, or there is nothing to shape.</summary>
    /// <param name="seed">Seeds the generated ground, so the same seed gives the same shape.</param>
    public static IEditorCommand? Shape(
        IEditableTerrain terrain, MissionDocument document, BlankGround ground, int seed)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(document);

        if (ground == BlankGround.Keep)
        {
            return null;
        }

        // Only the first HumanPlayer task is used. Without one, or without a readable position
        // over loaded terrain, nothing is shaped.
        var player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer");
        if (player is null || Metres(player) is not { } playerAt || !terrain.TryGetHeight(playerAt.X, playerAt.Y, out var padAt))
        {
            return null;
        }

        // The exit area, where there is one, keeps the ground level it stands on.
        var exit = document.EnumerateTasks().FirstOrDefault(t =>
            t is not null && t.TypeName == "AreaActivate" && t.Label == "Exit");
        // When the exit has no position or stands off the terrain, it is lifted against the pad
        // height instead.
        var inland = exit is not null && Metres(exit) is { } exitAt && terrain.TryGetHeight(exitAt.X, exitAt.Y, out var inlandAt)
            ? inlandAt
            : padAt;

        // The points the shape is anchored to: the player and, if present, the exit.
        List<(double X, double Y)> anchors = [(playerAt.X, playerAt.Y)];
        if (exit is not null && Metres(exit) is { } exitMetres)
        {
            anchors.Add((exitMetres.X, exitMetres.Y));
        }

        var commands = new List<IEditorCommand>();
        // With the whole field loaded, every grid is shaped and the edge distance stays unbounded.
        IReadOnlyList<ITerrainHeightGrid> unknown = terrain.Grids;
        (double West, double South, double East, double North)? bounds = null;

        if (terrain.IsPartial)
        {
            // Only part of the field is loaded. An area is laid under the player, and only the
            // grids it adds are shaped.
            var before = new HashSet<ITerrainHeightGrid>();
            foreach (var grid in terrain.Grids)
            {
                before.Add(grid);
            }

            // A reach of 0 lays one area, centred on the player at pad height; each step of reach
            // adds a ring 512 m wide.
            var reach = 0;
            for (var across = -reach; across <= reach; across++)
            {
                for (var along = -reach; along <= reach; along++)
                {
                    var lay = new AddMountainCommand(terrain, new Vector3d(
                        playerAt.X + across * AreaMetres, playerAt.Y + along * AreaMetres, padAt));
                    // Only laying that succeeded joins the composite, so undo removes exactly what
                    // was laid.
                    if (lay.TryApply())
                    {
                        commands.Add(lay);
                    }
                }
            }

            var laid = new List<ITerrainHeightGrid>();
            laid.AddRange(terrain.Grids.Where(g => !before.Contains(g)));
            unknown = laid;
            // If laying added no grid, nothing new exists to shape and the already loaded ground
            // is left untouched.
            if (unknown.Count == 0)
            {
                return null;
            }

            bounds = Bounds(unknown);
        }

        var stroke = new TerrainStroke(terrain);
        foreach (var grid in unknown)
        {
            for (var y = 0; y < grid.Height; y++)
            {
                for (var x = 0; x < grid.Width; x++)
                {
                    var (mx, my) = grid.SampleMetres(x, y);

                    // How far the sample lies inside the laid grids. This is unbounded when the
                    // whole field is there.
                    var edge = bounds is { } b ? Math.Min(Math.Min(mx - b.West, b.East - mx), Math.Min(my - b.South, b.North - my)) : double.PositiveInfinity;

                    var after = BlankGroundShape.Height(ground, seed, mx, my, grid.GetHeight(x, y), padAt, anchors, edge);
                    // Changes of a tenth of a millimetre or less are skipped, which keeps an
                    // unchanged ground out of the stroke.
                    if (Math.Abs(after - grid.GetHeight(x, y)) > 0.0001)
                    {
                        // The height is remembered before it is set, so the stroke's "before" is
                        // the original height.
                        stroke.Remember(grid, x, y);
                        grid.SetHeight(x, y, after);
                    }
                }
            }

            // The whole grid is refreshed once, after all of its samples have been written.
            terrain.Refresh(grid, 0, 0, grid.Width - 1, grid.Height - 1);
        }

        // Settle runs before Finish, so each "after" is read once every grid has been shaped.
        terrain.Settle();
        stroke.Finish();
        if (!stroke.IsEmpty)
        {
            commands.Add(stroke);
        }

        // Keeps the player and the exit at the same height relative to the reshaped ground.
        commands.Add(Lift(document, player, playerAt, padAt, terrain));
        if (exit is not null && Metres(exit) is { } gate)
        {
            commands.Add(Lift(document, exit, gate, inland, terrain));
        }

        var name = ground == BlankGround.Flat
            ? "Flatten Ground"
            : $"Generate Ground (seed {seed})";
        return new CompositeCommand(name, commands);
    }

    /// <summary>Holds an entity where it is relative to the ground under it.</summary>
    private static SetParameterCommand Lift(
        MissionDocument document, MissionTask task, Vector3d at, double groundBefore, IEditableTerrain terrain)
    {
        // Where the point is off the terrain, the old ground height is used and the entity keeps
        // its height.
        var after = terrain.TryGetHeight(at.X, at.Y, out var height) ? height : groundBefore;

        // The centre is raised or lowered by however much the ground under it moved, in file units.
        var lifted = (at.Z + (after - groundBefore)) * WorldUnits.MetreSize;
        return SetParameterCommand.Numbers(document, task, "Position",
            at.X * WorldUnits.MetreSize, at.Y * WorldUnits.MetreSize, lifted);
    }

    private static Vector3d? Metres(MissionTask task)
    {
        var position = task.FindParameter("Position");
        // Position is stored in file units of 4096 per metre, so 8192 reads as 2 m. A position
        // with fewer than three numbers gives null.
        return position is not null && position.TryGetNumbers(out var xyz) && xyz.Length >= 3
            ? new Vector3d(xyz[0] / WorldUnits.MetreSize,
                           xyz[1] / WorldUnits.MetreSize,
                           xyz[2] / WorldUnits.MetreSize)
            : null;
    }

    /// <summary>The rectangle covering the first and last sample of every grid.</summary>
    private static (double West, double South, double East, double North) Bounds(IReadOnlyList<ITerrainHeightGrid> grids)
    {
        var West = double.MaxValue;
        var South = double.MaxValue;
        var East = double.MinValue;
        var North = double.MinValue;
        foreach (var grid in grids)
        {
            // Only the two opposite corners are read, on the assumption that samples run in order
            // between them.
            foreach (var (x, y) in new[] { (0, 0), (grid.Width - 1, grid.Height - 1) })
            {
                var (mx, my) = grid.SampleMetres(x, y);
                West = Math.Min(West, mx);
                East = Math.Max(East, mx);
                South = Math.Min(South, my);
                North = Math.Max(North, my);
            }
        }

        return (West, South, East, North);
    }
}
