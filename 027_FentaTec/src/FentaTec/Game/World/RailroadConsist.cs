using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Places each car on a railroad using the retail consist bases and step spacing.
/// </summary>
public sealed class RailroadConsist
{
    readonly List<Car> _cars = [];

    public RailroadConsist(RailroadPath railroad)
    {
        Railroad = railroad;
    }

    public RailroadPath Railroad { get; }

    public int Add(DeclaredTask car, float couplingDistance, float pivotFraction)
    {
        ArgumentNullException.ThrowIfNull(car);
        // The coupling distance is negated unless the railroad is flipped, so each car's step runs
        // against the path direction by default.
        _cars.Add(new Car(
            Railroad.Flipped ? couplingDistance : -couplingDistance,
            pivotFraction,
            DeclaredTaskValues.RealStrict(car, "Displacement X", 0f),
            DeclaredTaskValues.RealStrict(car, "Displacement Y", 0f)));
        // The returned value is the car's index, which stays valid because cars are only ever
        // appended.
        return _cars.Count - 1;
    }

    /// <summary>
    /// Places car <paramref name="index"/> with the train's head at track
    /// <paramref name="trackPosition"/>: the rail is walked from there by each car's step in turn,
    /// so car i runs between walked points i (its leading connector) and i + 1 (its trailing one).
    /// Its origin lies its pivot fraction of the way from the leading connector to the trailing one,
    /// its X axis points from the trailing connector to the leading one, its Z axis stays as near
    /// the world's up as the rail's slope allows, and its displacement moves it along its own X and
    /// Y. The orientation's columns are the car's axes in world terms.
    /// </summary>
    /// <returns>False for an index no car has, or a position the rail cannot place.</returns>
    public bool TryPlace(float trackPosition, int index, out Vector3d position, out Matrix3f orientation)
    {
        position = default;
        orientation = Matrix3f.Identity;
        if ((uint)index >= (uint)_cars.Count)
        {
            return false;
        }

        var steps = new float[index + 1];
        for (int i = 0; i <= index; i++)
        {
            steps[i] = _cars[i].Step;
        }

        var points = new Vector3d[index + 2];
        if (!Railroad.TryWalk(trackPosition, steps, points))
        {
            return false;
        }

        Car car = _cars[index];
        Vector3d lead = points[index];
        Vector3d trail = points[index + 1];
        Vector3d along = lead - trail;
        double length = Math.Sqrt(along.X * along.X + along.Y * along.Y + along.Z * along.Z);
        // A car of no length (both connectors on one point) keeps the rail's own heading unknown,
        // and so faces +X.
        Vector3d x = length > 1e-9 ? new Vector3d(along.X / length, along.Y / length, along.Z / length) : new Vector3d(1, 0, 0);
        Vector3d z = new Vector3d(-x.X * x.Z, -x.Y * x.Z, 1 - x.Z * x.Z);
        double zLength = Math.Sqrt(z.X * z.X + z.Y * z.Y + z.Z * z.Z);
        z = zLength > 1e-9 ? new Vector3d(z.X / zLength, z.Y / zLength, z.Z / zLength) : new Vector3d(0, -1, 0);
        Vector3d y = new(z.Y * x.Z - z.Z * x.Y, z.Z * x.X - z.X * x.Z, z.X * x.Y - z.Y * x.X);

        Vector3d origin = lead + (trail - lead) * car.Pivot;
        position = origin + x * car.DisplacementX + y * car.DisplacementY;
        orientation = new Matrix3f(
            (float)x.X, (float)y.X, (float)z.X,
            (float)x.Y, (float)y.Y, (float)z.Y,
            (float)x.Z, (float)y.Z, (float)z.Z);
        return true;
    }

    readonly record struct Car(float Step, float Pivot, float DisplacementX, float DisplacementY);
}
