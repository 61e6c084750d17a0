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
    /// Places car <paramref name="index"/> with the consist's front at <paramref name="trackPosition"/>:
    /// the rail is walked from there one coupling step per car, so each car spans the two rail points
    /// its own step joins, and is set between them at its pivot and displacements. False when the
    /// index names no car or the position cannot be placed on the rail.
    /// </summary>
    public bool TryPlace(float trackPosition, int index, out Vector3d position, out Matrix3f orientation)
    {
        position = default;
        orientation = Matrix3f.Identity;
        if ((uint)index >= (uint)_cars.Count)
        {
            return false;
        }

        // Every car ahead of this one steps the walk on, so car i lies between points i and i + 1.
        Span<float> steps = index < 64 ? stackalloc float[index + 1] : new float[index + 1];
        for (int car = 0; car <= index; car++)
        {
            steps[car] = _cars[car].Step;
        }

        Span<Vector3d> points = index < 64 ? stackalloc Vector3d[index + 2] : new Vector3d[index + 2];
        if (!Railroad.TryWalk(trackPosition, steps, points))
        {
            return false;
        }

        Car placed = _cars[index];
        RailroadPath.PlaceCar(points[index], points[index + 1], placed.Pivot, placed.DisplacementX,
            placed.DisplacementY, out position, out orientation);
        return true;
    }

    readonly record struct Car(float Step, float Pivot, float DisplacementX, float DisplacementY);
}
