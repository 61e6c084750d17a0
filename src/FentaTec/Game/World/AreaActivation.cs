/*
 * Turns an oriented box (centre, orientation, full dimensions) into a world-axis-aligned bounding
 * box around its eight rotated corners. It also reads a criteria string into a filter that decides
 * which occupants count: players and soldiers by team, or vehicles. Callers read that decision
 * through the three Accepts members and keep their own tally in ActiveCount.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

// IGI TrigArea.cpp populates the bounding box after rotating each local corner by
// the orientation from Build, then writes it into the object's probe. Preserve that
// generated area geometry; do not substitute a tier or decompiled blocker object.
// Occupancy uses the corresponding CollisionDetectionUnit/CD_Unit AABB path.
internal sealed class AreaActivation
{
    private enum OccupantFilter { All, Team0, Team1, PlayerOnly, Vehicle }
    private readonly Vector3d _minimum;
    private readonly Vector3d _maximum;
    private readonly OccupantFilter _filter;
    private readonly Vector3d _position;
    private readonly Matrix3f _orientation;
    private readonly Vector3f _half;

    public DeclaredTask Task { get; }

    public AreaActivation(DeclaredTask task, Vector3d position, Matrix3f orientation,
        Vector3f dimensions, string criteria)
    {
        Task = task;
        _position = position;
        _orientation = orientation;
        _half = dimensions * 0.5f;
        Vector3f half = dimensions * 0.5f;
        // Extremes start inverted so that the first corner replaces all six bounds.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, so i = 0..7 covers every corner;
            // for example, i = 5 gives (-X, +Y, -Z).
            Vector3f local = new(
                (i & 1) == 0 ? half.X : -half.X,
                (i & 2) == 0 ? half.Y : -half.Y,
                (i & 4) == 0 ? half.Z : -half.Z);
            // Corners are rotated by the transposed orientation before the centre is added, and
            // the box then encloses them on the world axes.
            Vector3f rotated = orientation.Transposed().Transform(local);
            Vector3d world = position + new Vector3d(rotated.X, rotated.Y, rotated.Z);
            minX = Math.Min(minX, world.X);
            minY = Math.Min(minY, world.Y);
            minZ = Math.Min(minZ, world.Z);
            maxX = Math.Max(maxX, world.X);
            maxY = Math.Max(maxY, world.Y);
            maxZ = Math.Max(maxZ, world.Z);
        }
        _minimum = new Vector3d(minX, minY, minZ);
        _maximum = new Vector3d(maxX, maxY, maxZ);
        // Matching ignores case after trimming, and the first test that matches wins. Any text
        // containing "HumanPlayer" gives player-only. Unrecognised or empty text accepts all
        // occupants.
        string trigger = criteria.Trim();
        _filter = trigger.Equals("CRITERIA_HUMAN0", StringComparison.OrdinalIgnoreCase) ? OccupantFilter.Team0
            : trigger.Equals("CRITERIA_HUMAN1", StringComparison.OrdinalIgnoreCase) ? OccupantFilter.Team1
            : trigger.Contains("HumanPlayer", StringComparison.OrdinalIgnoreCase)
              || trigger.Equals("PLAYER", StringComparison.OrdinalIgnoreCase) ? OccupantFilter.PlayerOnly
            : trigger.Equals("CRITERIA_VEHICLE", StringComparison.OrdinalIgnoreCase) ? OccupantFilter.Vehicle
            : OccupantFilter.All;
    }

    public int ActiveCount { get; set; }

    /// <summary>
    /// Players are refused only by the Vehicle filter or a team mismatch.
    /// </summary>
    public bool AcceptsPlayer(int team) => _filter switch
    {
        OccupantFilter.Team0 => team == 0,
        OccupantFilter.Team1 => team == 1,
        OccupantFilter.Vehicle => false,
        _ => true,
    };

    /// <summary>
    /// Soldiers are also refused under the player-only filter.
    /// </summary>
    public bool AcceptsSoldier(int team) => _filter switch
    {
        OccupantFilter.Team0 => team == 0,
        OccupantFilter.Team1 => team == 1,
        OccupantFilter.PlayerOnly => false,
        OccupantFilter.Vehicle => false,
        _ => true,
    };

    public bool AcceptsVehicle => _filter is OccupantFilter.All or OccupantFilter.Vehicle;
}
