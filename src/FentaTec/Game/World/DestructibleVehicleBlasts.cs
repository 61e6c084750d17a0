/*
 * Turns dying vehicles from a shared list of destructible objects into timed blasts and
 * destruction. Each tick, TickDyingVehicle queues a car's blasts on its first dying call and then
 * counts down its DestructionTicks. When the count ends, it marks the car destroyed, along with
 * every other object whose owner the registry reports as owned by the car's owner. Queued blasts
 * wait in a pending list until TickVehicleBlasts runs out their delay and moves them to a ready
 * list. Callers drain ready blasts and exploded cars through the Consume methods.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

internal sealed class DestructibleVehicleBlasts
{
    /// <summary>
    /// Shared with the caller and scanned whole when a car is destroyed, to find the objects that
    /// go down with it.
    /// </summary>
    private readonly List<DestructibleObject> _objects;
    private readonly IgiRandom _random;
    private readonly List<VehicleBlast> _pendingVehicleBlasts = [];
    private readonly List<VehicleBlast> _readyVehicleBlasts = [];
    private readonly List<DestructibleObject> _explodedVehicles = [];

    internal DestructibleVehicleBlasts(List<DestructibleObject> objects, IgiRandom random)
    {
        _objects = objects;
        _random = random;
    }

    /// <summary>
    /// Only the three internal lists are emptied; the shared objects and the random source are left
    /// as they are.
    /// </summary>
    internal void ResetToLevelStart()
    {
        _pendingVehicleBlasts.Clear();
        _readyVehicleBlasts.Clear();
        _explodedVehicles.Clear();
    }

    /// <summary>
    /// Hands out a copy and clears the list, so each ready blast is returned once.
    /// </summary>
    internal IReadOnlyList<VehicleBlast> ConsumeVehicleBlasts()
    {
        if (_readyVehicleBlasts.Count == 0)
        {
            return [];
        }

        VehicleBlast[] ready = [.. _readyVehicleBlasts];
        _readyVehicleBlasts.Clear();
        return ready;
    }

    internal IReadOnlyList<DestructibleObject> ConsumeExplodedVehicles()
    {
        if (_explodedVehicles.Count == 0)
        {
            return [];
        }

        DestructibleObject[] exploded = [.. _explodedVehicles];
        _explodedVehicles.Clear();
        return exploded;
    }

    internal void TickDyingVehicle(DestructibleObject car)
    {
        if (!car.IsDying || car.IsDestroyed)
        {
            return;
        }

        // A count of -1 marks a car whose blasts have not started. A car with no explosion points
        // then gets 10 ticks before destruction; one with points gets 30.
        if (car.DestructionTicks == -1)
        {
            StartVehicleBlasts(car);
            car.DestructionTicks = car.ExplosionPoints.Count == 0 ? 10 : 30;
            return;
        }

        // The check uses the value before the decrement. From 30, the calls see 30, 29 and so on
        // down to 1, so the car is destroyed on the 30th call after its blasts start.
        if (car.DestructionTicks-- != 1)
        {
            return;
        }

        car.IsDestroyed = true;
        _explodedVehicles.Add(car);
        foreach (DestructibleObject helper in _objects)
        {
            if (!ReferenceEquals(helper, car) &&
                DestructibleObjectRegistry.IsOwnedBy(helper.Owner, car.Owner))
            {
                helper.IsDestroyed = true;
            }
        }
    }

    private void StartVehicleBlasts(DestructibleObject car)
    {
        // With no explosion points, one blast sits at the car's centre, scaled by its contact
        // radius. For example, a radius of 1000 gives sizes 250, 50 and 5.
        if (car.ExplosionPoints.Count == 0)
        {
            float radius = car.ExplosionContactRadiusUnits;
            DrawExplosionSpin();
            _pendingVehicleBlasts.Add(new VehicleBlast(
                car,
                car.PositionUnits,
                1f,
                radius * 0.25f,
                radius * 0.05f,
                radius * 0.005f,
                3,
                1));
            return;
        }

        foreach (int point in car.ExplosionPoints)
        {
            // Each explosion point's blast waits a random number of ticks
            // below thirty before it goes off at the point's world position.
            int delay = (int)_random.NextBounded(30);
            DrawExplosionSpin();
            _pendingVehicleBlasts.Add(new VehicleBlast(
                car,
                ExplosionPointPosition(car, point),
                1f,
                12288f,
                3072f,
                3072f,
                3,
                2)
            { DelayTicks = delay });
        }
    }
    private void DrawExplosionSpin()
    {
        // Consume the six random draws that a blast's spin uses, so the
        // random sequence stays in step even where nothing reads them.
        for (int i = 0; i < 6; ++i)
            _random.NextSingle();
    }

    private static Vector3d ExplosionPointPosition(DestructibleObject car, int index)
    {
        MefModel? model = car.Placement?.Model;
        if (model is null || !model.TryGetMagicVertex(index, out Vector3f local))
        {
            // Without a model point the blast stays on the car's centre.
            return car.PositionUnits;
        }

        // The transposed orientation turns the model-local point into world axes before the car's
        // position offsets it.
        Vector3f world = car.Orientation.Transposed().Transform(local);
        return car.PositionUnits + new Vector3d(world.X, world.Y, world.Z);
    }
    internal void TickVehicleBlasts()
    {
        // The index advances only when a blast stays, because RemoveAt shifts the next blast into
        // slot i. A blast queued with delay 5 becomes ready on the fifth tick.
        for (int i = 0; i < _pendingVehicleBlasts.Count;)
        {
            VehicleBlast blast = _pendingVehicleBlasts[i];
            if (blast.DelayTicks > 0)
            {
                --blast.DelayTicks;
            }
            if (blast.DelayTicks == 0)
            {
                _readyVehicleBlasts.Add(blast);
                _pendingVehicleBlasts.RemoveAt(i);
            }
            else
            {
                ++i;
            }
        }
    }
}
