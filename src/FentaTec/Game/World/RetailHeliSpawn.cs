/*
 * Turns a helicopter physics record and a declared task into a placed helicopter body. Definition
 * copies mass, sleep limits and wings, and packs the speed, per-axis torque and smoothing, thrust
 * and collective steps into one flat record. Placement reads position, orientation, thrust and
 * speed from the task by parameter name. Create builds the body, adds skids and rotors found
 * through the model's attachments, and ends with Reset, which can also be called alone to re-place
 * an existing body.
 */
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Spawns a retail helicopter body from its declared task state.</summary>
public static class RetailHeliSpawn
{
    /// <summary>Builds the retail helicopter definition from the physics record.</summary>
    public static RetailHeliDefinition Definition(in HelicopterPhysicsDefinition physics) => new()
    {
        Mass = physics.Mass,
        SleepSpeed = physics.SleepSpeed,
        SleepSpin = physics.SleepSpin,
        Record =
        [
            physics.MaximumSpeed,
            physics.Torque.X, physics.Smoothing.X,
            physics.Torque.Y, physics.Smoothing.Y,
            physics.Torque.Z, physics.Smoothing.Z,
            physics.MaximumThrust, physics.HighCollectiveStep,
            physics.LowCollectiveStep,
        ],
        Aero = physics.Wings.ToArray(),
    };

    /// <summary>
    /// Each value is looked up by parameter name. A missing parameter, or one holding another type,
    /// falls back to the default vector, or to 1 for the original thrust.
    /// </summary>
    public static RetailHeliPlacement Placement(FentaTec.Engine.Tasks.DeclaredTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return new(
            Parameter("Position") is Core.Numerics.Vector3d position ? position : default,
            Parameter("Orientation") is Core.Numerics.Vector3f orientation ? orientation : default,
            Parameter("Original thrust") is float thrust ? thrust : 1,
            Parameter("Speed") is Core.Numerics.Vector3f speed ? speed : default);

        object? Parameter(string compact)
        {
            // Names are compared with spaces removed and case ignored, so "Original thrust" also
            // matches a parameter declared as "originalThrust".
            string name = compact.Replace(" ", string.Empty, StringComparison.Ordinal);
            FentaTec.Engine.Tasks.GameTask declared = task;
            // This is a linear search, so with duplicate names the first matching index wins; its
            // value is then read from the task by that index.
            for (int i = 0; i < declared.Type.Parameters.Count; i++)
            {
                if (declared.Type.Parameters[i].Name.Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return task.GetValue(i);
                }
            }
            return null;
        }
    }

    public static RetailHeliBody Create(
        in HelicopterPhysicsDefinition physics,
        FentaTec.Formats.World.MefModel model,
        in RetailHeliPlacement placement,
        Func<string, MagicObjectDefinition?> magic,
        Func<string, RotorPhysicsDefinition?> rotor)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(rotor);
        RetailHeliBody heli = new(Definition(physics))
        {
            ModelRadius = model.NativeMarkerBound,
            OriginalThrust = placement.OriginalThrust,
        };
        // All three dimensions are set to 1 here, and the Reset at the end passes
        // physics.Dimensions to the body.
        heli.Dimensions[0] = heli.Dimensions[1] = heli.Dimensions[2] = 1;
        heli.RunCollide = true;
        // An attachment whose magic object has wheel data becomes a skid at the attachment's
        // position. Otherwise, if a magic object exists and its model name resolves to a rotor
        // definition, the attachment becomes a rotor. Attachments with neither are ignored.
        foreach (FentaTec.Formats.World.MefAttachment attachment in model.Attachments)
        {
            MagicObjectDefinition? magicObject = magic(attachment.Name);
            if (magicObject is { } wheel && wheel.HeliWheel is { } physical)
            {
                heli.Skids.Add(new(
                    new(attachment.Position.X, attachment.Position.Y, attachment.Position.Z),
                    physical.Travel, physical.BottomOut));
            }
            else if (magicObject is not null && rotor(magicObject.Value.Model) is { } source)
            {
                heli.Rotors.Add(new(source.ProducesLift, source.IsTailRotor));
            }
        }
        Reset(heli, physics, placement);
        return heli;
    }

    public static void Reset(RetailHeliBody heli, in HelicopterPhysicsDefinition physics,
        in RetailHeliPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(heli);
        // OriginalThrust is set again so that Reset alone also restores it when a body is
        // re-placed outside Create.
        heli.OriginalThrust = placement.OriginalThrust;
        // Orientation holds three angles, which AnglesToMatrix turns into the body's rotation
        // matrix in X, Y, Z order.
        heli.Reset(placement.Position,
            RetailSplineSegment.AnglesToMatrix(
                placement.Orientation.X,
                placement.Orientation.Y,
                placement.Orientation.Z),
            physics.Dimensions,
            placement.Speed);
    }
}
