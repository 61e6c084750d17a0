/*
 * Builds a retail car body from the flat argument list of a parsed physics callback and a model.
 * `Definition` reads mass, sleep thresholds and the car-type record; `Create` calls it, then sizes
 * the box, fills the collision points, lowers wheel contacts and calls `Reset`. `Reset` can also
 * be called again later to put an existing body back at its placement. `Placement` collects the
 * task values that `Create` and `Reset` consume.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Retail body record from a parsed <c>_physics</c> callback. Task values stay as bound in
/// <c>CreateOBject</c>; package constants are supplied through
/// <see cref="CarPhysicsDefinition.Arguments" /> rather than inferred.
/// </summary>
public static class RetailCarSpawn {
    public static RetailCarDefinition Definition(
        in CarPhysicsDefinition physics,
        out float wheelDrop,
        out bool wheelsFromAttachments) {
        var a = physics.Arguments;

        // Indices past the end of the list read as zero, so a short argument list yields zeros
        // instead of throwing.
        float F(int i) => i < a.Count ? a[i].ToSingle() : 0f;
        int I(int i) => i < a.Count ? a[i].ToInt32() : 0;
        // Slot 9 holds the point count p, and each point takes six slots starting at 10. With p =
        // 4, the points fill 10..33, the sleep speed and spin sit at 34 and 35, and the car-type
        // record starts at 36.
        var p = I(9);
        var o = 12 + 6 * p;
        // `Parse` is given `o` by reference and starts reading the type record at that offset.
        var type = CarTypeDefinition.Parse<X87>(a, ref o);
        wheelDrop = type.WheelContactLowering;
        wheelsFromAttachments = type.IsWheelsAttachObject;
        return new RetailCarDefinition {
            Mass = F(2),
            SleepSpeed = F(10 + 6 * p),
            SleepSpin = F(11 + 6 * p),
            SteeringRetention = type.Vehicle.DeltaGammaInertia,
            EngineForce = type.Vehicle.MaxThrust,
            ThrottleRetention = type.Vehicle.ThrustInertia,
            Aero = [.. type.Vehicle.Wings],
            Wheels = [.. type.Wheels],
            SkidSteer = type.IsCrawler,
        };
    }

    public static RetailCarBody Create(
        in CarPhysicsDefinition physics,
        MefModel model,
        in RetailCarPlacement placement) {
        ArgumentNullException.ThrowIfNull(model);
        var definition = Definition(physics, out var wheelDrop, out var attachmentWheels);
        var a = physics.Arguments;

        float F(int i) => i < a.Count ? a[i].ToSingle() : 0f;
        int I(int i) => i < a.Count ? a[i].ToInt32() : 0;
        var car = new RetailCarBody(definition) {
            WheelDrop = wheelDrop,
        };
        // All three dimension scales start at 1, so point positions below equal the raw model
        // vertices and `Reset` takes the radius straight from `ModelRadius`.
        car.Dimensions[0] = (car.Dimensions[1] = (car.Dimensions[2] = 1f));
        car.ModelRadius = model.NativeMarkerBound;
        // The box extents in slots 3 to 5 are multiplied by 4096 through `X87` before `SetBox`
        // receives them.
        var width = ((X87)F(5) * (X87)4096f).F;
        var length = ((X87)F(4) * (X87)4096f).F;
        var height = ((X87)F(3) * (X87)4096f).F;
        car.SetBox(definition.Mass, (float)height, (float)length, (float)width);

        for (var i = 0; i < 3; ++i) car.InverseInertia[i] = ((X87)car.InverseInertia[i] * (X87)1.01f).F;

        // At most 22 points are filled, matching the size checks below and in `Reset`.
        // `CollideEnabled` keeps the raw count, and `Reset` caps it again.
        var points = Math.Clamp(I(9), 0, 22);
        car.CollideEnabled = I(9);
        Vector3f v = default;
        for (var i = 0; i < points; i++) {
            var n = 10 + 6 * i;
            var point = car.Points[i];
            point.Side = I(n + 1);
            point.Restitution = F(n + 3);
            point.Collides = true;
            point.IsCollisionPoint = true;
            point.Contact = false;
            point.FrictionX = F(n + 4);
            point.FrictionY = F(n + 5);
            point.Compression = 0;
            // If the model has no vertex for the index in slot n, the point keeps whatever
            // position it already held.
            if (model.TryGetMagicVertex(I(n), out v)) {
                point.Position[0] = ((X87)car.Dimensions[0] * (X87)v.X).F;
                point.Position[1] = ((X87)car.Dimensions[1] * (X87)v.Y).F;
                point.Position[2] = ((X87)car.Dimensions[2] * (X87)v.Z).F;
            }
        }

        // Each wheel with a contact index in 0..21 has that point's Z lowered by `wheelDrop`. This
        // includes points past the filled count. Two wheels that share one point lower it twice.
        foreach (var wheel in definition.Wheels)
            if (wheel.ContactPoint >= 0 && wheel.ContactPoint < 22) {
                var p = car.Points[wheel.ContactPoint].Position;
                p[2] = ((X87)p[2] - (X87)wheelDrop).F;
            }

        var driven = 0;
        for (var i = 0; i < definition.Wheels.Length; i++) {
            if (definition.Wheels[i].IsEngine) driven++;

            // Attachment-driven wheels follow the concrete attached chassis objects
            // in CreateCar.
            car.Wheels[i].Enabled = !attachmentWheels || i < placement.WheelAttachments;
        }

        car.DrivenWheels = driven;
        car.RunCollide = placement.CollisionDetection;
        car.Planar = placement.ForceZ;
        Reset(car, placement);
        return car;
    }

    /// <summary>
    /// Recreate the included constructor and top-level MRF defaults. Subsequent
    /// inputs are intentionally retained.
    /// </summary>
    public static void Reset(RetailCarBody car, in RetailCarPlacement placement) {
        ArgumentNullException.ThrowIfNull(car);
        car.Position[0] = placement.Position.X;
        car.Position[1] = placement.Position.Y;
        car.Position[2] = placement.Position.Z;
        var size = Math.Max(
            car.Dimensions[0],
            Math.Max(car.Dimensions[1], car.Dimensions[2]));
        car.Radius = ((X87)car.ModelRadius * (X87)size).F;
        // The matrix is written into the existing `car.M` array rather than replacing it.
        SpawnMatrix(placement.Orientation, car.M);
        car.MatrixCounter = 0;
        car.Speed = 0;
        Array.Clear(car.Velocity);
        Array.Clear(car.Direction);
        Array.Clear(car.Momentum);
        Array.Clear(car.LastForce);
        Array.Clear(car.AngularVelocity);
        car.Forces.Clear();
        car.IntegratedForceCount = 0;
        car.ContactCount = 0;
        car.Wake = false;
        // The previous position and matrix are copied from the new ones, so the first step sees no
        // displacement from the spawn state.
        Array.Copy(car.Position, car.PreviousPosition, 3);
        Array.Copy(car.M, car.PreviousM, 9);
        car.PreviousMatrixCounter = car.MatrixCounter;
        Array.Clear(car.Displacement);
        Array.Clear(car.DeltaM);
        // Slots 0, 4 and 8 are the diagonal of the 3×3 matrix, which makes the delta an identity.
        car.DeltaM[0] = car.DeltaM[4] = car.DeltaM[8] = 1f;
        car.DeltaMatrixCounter = 0;
        car.Throttle = placement.OriginalThrust;
        car.ThrottleTarget = placement.OriginalThrust;
        car.Steering = 0;
        car.SteeringTarget = 0;
        car.Handbrake = false;
        // A zero or negative `CollideEnabled` skips this loop.
        var requested = Math.Min(car.CollideEnabled, 22);
        for (var i = 0; i < requested; i++) {
            var p = car.Points[i];
            p.Collides = true;
            p.IsCollisionPoint = true;
            p.Contact = false;
            p.Compression = 0;
        }
    }

    /// <summary>Read a car task's spawn placement values.</summary>
    public static RetailCarPlacement Placement(DeclaredTask task, int wheelAttachments) {
        ArgumentNullException.ThrowIfNull(task);

        // CreateOBject/CreateCar task values: position, orientation, original thrust,
        // collision detection and force Z (missing or mistyped values → defaults).
        object? o;
        var pos = (o = VA("Position")) is Vector3d v ? v : default;
        var orientation = (o = VA("Orientation")) is Vector3f r ? r : default;
        var thrust = (o = VA("Original thrust")) is float f ? f : 0f;
        // Collision detection is on unless the value is exactly a boxed false. A missing or
        // non-bool value counts as on.
        var collision = (o = VA("Collision detection")) is false ? false : true;
        // Force Z is on only when the value is a boxed true.
        var forceZ = (o = VA("Force Z")) is true;
        return new RetailCarPlacement(pos, orientation, thrust, collision, forceZ, wheelAttachments);

        object? VA(string compact) {
            // Names are compared with spaces removed and case ignored, so "Force Z" matches
            // "forcez".
            var wanted = compact.Replace(" ", string.Empty, StringComparison.Ordinal);
            // The first matching parameter wins.
            for (var i = 0; i < task.Type.Parameters.Count; i++) {
                var name = task.Type.Parameters[i];
                if (name.Name.Replace(" ", string.Empty, StringComparison.Ordinal).Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    return task.GetValue(i);
            }

            return null;
        }
    }

    private static void SpawnMatrix(Vector3f angles, float[] m) =>
        RetailSplineSegment.AnglesToMatrix(angles.X, angles.Y, angles.Z).CopyTo(m, 0);
}
