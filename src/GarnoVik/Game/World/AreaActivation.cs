/*
 * Holds one scripted area: its task, the oriented box the placement stated, a loose world-space
 * box around it, and an occupant filter read from a criteria string. The constructor works all of
 * this out once and stores it in readonly fields. After that only ActiveCount changes, and callers
 * set it. The Accepts members check the filter to say whether a player, soldier or vehicle, with
 * its team where given, counts as an occupant.
 */
using System;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.World;

/// <summary>
/// A region with a registered script and the shape its occupancy is judged by. The shape is
/// the oriented box the placement stated, built once from the transform matrix and proportion
/// triple <c>FUN_004c8550</c> reads.
/// </summary>
internal sealed class AreaActivation
{
    private readonly Vector3d _position;
    private readonly Matrix3f _orientation;
    private readonly Vector3f _half;

    private readonly Vector3d _minimum;
    private readonly Vector3d _maximum;
    private readonly OccupantFilter _filter;

    public AreaActivation(
        DeclaredTask task,
        Vector3d position,
        Matrix3f orientation,
        Vector3f dimensions,
        string criteria)
    {
        Task = task;
        this._position = position;
        this._orientation = orientation;
        // The stated dimensions are full widths, so they are halved: dimensions (4, 2, 6) give
        // half-extents (2, 1, 3).
        this._half = dimensions * 0.5f;

        // The eight corners of the oriented box, folded into a loose world-space box.
        Vector3f half = dimensions * 0.5f;
        // The minimums start at the largest double and the maximums at the smallest, so the first
        // corner sets both bounds.
        double minimumX = double.MaxValue, minimumY = double.MaxValue, minimumZ = double.MaxValue;
        double maximumX = double.MinValue, maximumY = double.MinValue, maximumZ = double.MinValue;

        // Bit 0 of the corner index flips the sign of X, bit 1 flips Y and bit 2 flips Z, so
        // indices 0 to 7 cover each sign combination once. Corner 5 (binary 101) is (-X, +Y, -Z).
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3f local = new(
                (corner & 1) == 0 ? half.X : -half.X,
                (corner & 2) == 0 ? half.Y : -half.Y,
                (corner & 4) == 0 ? half.Z : -half.Z);
            // Each corner is turned by the transposed orientation, then offset by the position in
            // double precision. Taking the min and max over the eight corners gives a box that
            // encloses the oriented one and can be larger than it when the box is rotated.
            Vector3f rotated = orientation.Transposed().Transform(local);
            Vector3d point = position + new Vector3d(rotated.X, rotated.Y, rotated.Z);

            minimumX = Math.Min(minimumX, point.X);
            minimumY = Math.Min(minimumY, point.Y);
            minimumZ = Math.Min(minimumZ, point.Z);
            maximumX = Math.Max(maximumX, point.X);
            maximumY = Math.Max(maximumY, point.Y);
            maximumZ = Math.Max(maximumZ, point.Z);
        }

        this._minimum = new Vector3d(minimumX, minimumY, minimumZ);
        this._maximum = new Vector3d(maximumX, maximumY, maximumZ);

        // The criteria are compared after trimming and without regard to case, and the first test
        // that matches wins. " criteria_human1 " gives Team1, and any text containing
        // "HumanPlayer" gives PlayerOnly. Text matching no test, empty text included, gives All.
        string trimmed = criteria.Trim();
        if (trimmed.Equals("CRITERIA_HUMAN0", StringComparison.OrdinalIgnoreCase))
        {
            _filter = OccupantFilter.Team0;
        }
        else if (trimmed.Equals("CRITERIA_HUMAN1", StringComparison.OrdinalIgnoreCase))
        {
            _filter = OccupantFilter.Team1;
        }
        else if (
            trimmed.Contains("HumanPlayer", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PLAYER", StringComparison.OrdinalIgnoreCase))
        {
            _filter = OccupantFilter.PlayerOnly;
        }
        else if (trimmed.Equals("CRITERIA_VEHICLE", StringComparison.OrdinalIgnoreCase))
        {
            _filter = OccupantFilter.Vehicle;
        }
        else
        {
            _filter = OccupantFilter.All;
        }
    }

    public DeclaredTask Task
    {
        get;
    }

    private enum OccupantFilter
    {
        All,
        Team0,
        Team1,
        PlayerOnly,
        Vehicle,
    }

    /// <summary>
    /// PlayerOnly and All accept a player of any team, and Vehicle rejects every player.
    /// </summary>
    public bool AcceptsPlayer(int team)
    {
        switch (this._filter)
        {
            case OccupantFilter.Team0:
                return team == 0;
            case OccupantFilter.Team1:
                return team == 1;
            case OccupantFilter.Vehicle:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Unlike players, soldiers are rejected under PlayerOnly as well as Vehicle.
    /// </summary>
    public bool AcceptsSoldier(int team)
    {
        switch (this._filter)
        {
            case OccupantFilter.Team0:
                return team == 0;
            case OccupantFilter.Team1:
                return team == 1;
            case OccupantFilter.PlayerOnly:
                return false;
            case OccupantFilter.Vehicle:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Team and player-only filters turn vehicles away.
    /// </summary>
    public bool AcceptsVehicle => this._filter is OccupantFilter.All or OccupantFilter.Vehicle;

    /// <summary>How many occupants stood in the area last tick.</summary>
    public int ActiveCount
    {
        get;
        set;
    }
}
