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

    readonly record struct Car(float Step, float Pivot, float DisplacementX, float DisplacementY);
}
