/*
 * Runs a car's death sequence and its explosion bursts for the registry's Tick. On the first dying
 * tick it schedules either one central blast or one blast per explosion point with a random delay,
 * and it sets a 10- or 30-tick timer. When that timer runs out, the car and every object owned
 * under its task are marked destroyed, and the car is queued for ConsumeExplodedVehicles. Pending
 * blasts count down in TickVehicleBlasts and move to a ready list that ConsumeVehicleBlasts
 * drains.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

internal sealed class DestructibleVehicleBlasts(
    List<DestructibleObject> objects,
    IgiRandom random)
{
    /// <summary>
    /// The registry's own list, shared so that cascading destruction reaches every registered
    /// object.
    /// </summary>
    private readonly List<DestructibleObject> _objects = objects;
    private readonly IgiRandom _random = random;
    private readonly List<VehicleBlast> _pendingVehicleBlasts = [];
    private readonly List<VehicleBlast> _readyVehicleBlasts = [];
    private readonly List<DestructibleObject> _explodedVehicles = [];

    internal void ResetToLevelStart()
    {
        _pendingVehicleBlasts.Clear();
        _readyVehicleBlasts.Clear();
        _explodedVehicles.Clear();
    }

    /// <summary>
    /// Returns a copy and clears the ready list, so each blast is delivered once.
    /// </summary>
    internal IReadOnlyList<VehicleBlast> ConsumeVehicleBlasts()
    {
        if (_readyVehicleBlasts.Count == 0)
        {
            return [];
        }
        VehicleBlast[] values = [.. _readyVehicleBlasts];
        _readyVehicleBlasts.Clear();
        return values;
    }

    internal IReadOnlyList<DestructibleObject> ConsumeExplodedVehicles()
    {
        if (_explodedVehicles.Count == 0)
        {
            return [];
        }
        DestructibleObject[] values = [.. _explodedVehicles];
        _explodedVehicles.Clear();
        return values;
    }

    /// <summary>
    /// DestructionTicks of -1 means the sequence has not started. For a car with points, the first
    /// tick sets 30, and the car is destroyed on the 30th tick after that, when the counter is
    /// decremented from 1.
    /// </summary>
    internal void TickDyingVehicle(DestructibleObject car)
    {
        if (!car.IsDying || car.IsDestroyed)
        {
            return;
        }
        if (car.DestructionTicks == -1)
        {
            StartVehicleBlasts(car);
            car.DestructionTicks = car.ExplosionPoints.Count == 0
                ? DestructibleObjectRegistry.CarSingleBlastTicks
                : DestructibleObjectRegistry.CarPointBlastTicks;
        }
        else if (car.DestructionTicks-- == 1)
        {
            car.IsDestroyed = true;
            _explodedVehicles.Add(car);
            // Objects under the car's task, such as attached explosives, are destroyed with it
            // without running their own explosions.
            foreach (DestructibleObject owned in _objects)
            {
                if (!ReferenceEquals(owned, car)
                    && DestructibleObjectRegistry.IsOwnedBy(owned.Owner, car.Owner))
                {
                    owned.IsDestroyed = true;
                }
            }
        }
    }

    /// <summary>
    /// The single blast's sizes come from the contact radius: with radius 1000 they are 250, 50 and
    /// 5. Every burst first advances the random source by six draws.
    /// </summary>
    private void StartVehicleBlasts(DestructibleObject car)
    {
        if (car.ExplosionPoints.Count == 0)
        {
            float damageRadius = car.ExplosionContactRadiusUnits;
            DrawExplosionSpin();
            _pendingVehicleBlasts.Add(new VehicleBlast(
                car,
                car.PositionUnits,
                1f,
                damageRadius * 0.25f,
                damageRadius * 0.05f,
                damageRadius * 0.005f,
                3,
                1));
            return;
        }
        foreach (int point in car.ExplosionPoints)
        {
            // Each point gets its own delay bounded by 30 ticks, drawn before that point's six
            // advancing draws.
            int delayTicks = (int)_random.NextBounded(30u);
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
            {
                DelayTicks = delayTicks
            });
        }
    }

    // Advances six random draws per burst so the random sequence stays
    // in step
    private void DrawExplosionSpin()
    {
        for (int draw = 0; draw < 6; draw++)
        {
            _random.NextSingle();
        }
    }

    /// <summary>
    /// Falls back to the car's position when there is no model or the model has no magic vertex at
    /// that index. Otherwise the vertex is rotated by the transposed orientation and added to the
    /// car's position.
    /// </summary>
    private static FentaTec.Core.Numerics.Vector3d ExplosionPointPosition(
        DestructibleObject car,
        int index)
    {
        MefModel? model = car.Placement?.Model;
        FentaTec.Core.Numerics.Vector3f magicPosition = default;
        if (model is null
            || !model.TryGetMagicVertex(index, out magicPosition))
        {
            return car.PositionUnits;
        }
        FentaTec.Core.Numerics.Matrix3f orientation = car.Orientation;
        orientation = orientation.Transposed();
        // CIGIObject::GetLocalPosition emits `X0*R[0]+Y0*R[1]+Z0*R[2]`;
        // FentaTec matrices are row-major with points transformed X*M
        FentaTec.Core.Numerics.Vector3f local = orientation.Transform(magicPosition);
        return car.PositionUnits + new FentaTec.Core.Numerics.Vector3d(local.X, local.Y, local.Z);
    }

    /// <summary>
    /// Removing at index-- keeps the loop from skipping the next entry. A blast with delay 2
    /// becomes ready on the second call, and one with delay 0 on the first.
    /// </summary>
    internal void TickVehicleBlasts()
    {
        for (int index = 0; index < _pendingVehicleBlasts.Count; index++)
        {
            VehicleBlast blast = _pendingVehicleBlasts[index];
            if (blast.DelayTicks > 0)
            {
                blast.DelayTicks--;
            }
            if (blast.DelayTicks == 0)
            {
                _readyVehicleBlasts.Add(blast);
                _pendingVehicleBlasts.RemoveAt(index--);
            }
        }
    }
}
