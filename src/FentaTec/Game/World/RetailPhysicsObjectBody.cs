/*
 * Builds a rigid body for a physics object from its type. Create constructs the body, and Place
 * sets box inertia from the type's size and mass, writes contact points from the model's marker
 * vertices and seeds position, orientation, velocity and their previous copies. Mass and sleep
 * thresholds come from the type, and aero surfaces come from Wings. StepGrenade advances one step
 * and applies air drag only while nothing is in contact.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Native <c>RPhysicsObjectBeThereAtOnce</c> body over the shared retail rigid body.</summary>
public class RetailPhysicsObjectBody : RetailRigidBody
{
    /// <summary>Velocity factor applied to a grenade per step while it has no contacts.</summary>
    public const float GrenadeAirDrag = 0.985f;

    /// <summary>Spin damping passed to each grenade step.</summary>
    public const float GrenadeSpinDrag = 0.92f;

    PhysicsObjectType type;

    /// <summary>Native object type.</summary>
    public PhysicsObjectType Type => type;

    protected override float TypeMass => type.Mass;

    protected override float SleepSpeed => type.RestSpeed;

    protected override float SleepSpin => type.RestAngularVelocitySquared;

    /// <summary>Wings are empty unless a derived type supplies them.</summary>
    protected Wing[] Wings { get; set; } = [];

    protected override Wing[] AeroSurfaces => Wings;

    protected RetailPhysicsObjectBody(PhysicsObjectType type)
    {
        this.type = type ?? throw new ArgumentNullException(nameof(type));
    }

    /// <summary>Creates an executable-style physics object body.</summary>
    public static RetailPhysicsObjectBody Create(
        PhysicsObjectType type,
        MefModel? model,
        Vector3d position,
        Matrix3f orientation,
        Vector3f velocity)
    {
        var body = new RetailPhysicsObjectBody(type);
        body.Place(model, position, orientation, velocity);
        return body;
    }

    protected void Place(
        MefModel? model,
        Vector3d position,
        Matrix3f orientation,
        Vector3f velocity)
    {
        var b = this;
        var t = type;
        b.Dimensions[0] = b.Dimensions[1] = b.Dimensions[2] = 1f;
        b.ModelRadius = model?.NativeMarkerBound ?? 1f;
        b.RunCollide = true;
        b.Planar = false;
        // The type's size is scaled by 4096 on each axis before it sets the box inertia.
        var z = ((X87)t.Size.Z * (X87)4096f).F;
        var y = ((X87)t.Size.Y * (X87)4096f).F;
        var x = ((X87)t.Size.X * (X87)4096f).F;
        b.SetBox(t.Mass, x, y, z);
        // Each inverse inertia entry is raised by one percent after SetBox.
        for (var i = 0; i < 3; i++)
            b.InverseInertia[i] = ((X87)b.InverseInertia[i] * (X87)1.01f).F;
        // Only the first 22 contact points are written into Points; a point whose magic vertex the
        // model lacks, or that has no model, keeps the position it already held.
        var count = Math.Clamp(t.ContactPoints.Count, 0, 22);
        b.CollideEnabled = t.ContactPoints.Count;
        Vector3f v = default;
        for (var i = 0; i < count; i++)
        {
            var c = t.ContactPoints[i];
            var p = b.Points[i];
            p.Side = c.Type;
            p.Restitution = c.Bounce;
            p.Collides = true;
            p.IsCollisionPoint = true;
            p.Contact = false;
            p.FrictionX = c.FrictionX;
            p.FrictionY = c.FrictionY;
            p.Compression = 0f;
            if (model is not null && model.TryGetMagicVertex(c.MagicVertex, out v))
            {
                p.Position[0] = ((X87)b.Dimensions[0] * (X87)v.X).F;
                p.Position[1] = ((X87)b.Dimensions[1] * (X87)v.Y).F;
                p.Position[2] = ((X87)b.Dimensions[2] * (X87)v.Z).F;
            }
        }
        b.Position[0] = position.X;
        b.Position[1] = position.Y;
        b.Position[2] = position.Z;
        var largest = Math.Max(b.Dimensions[0], Math.Max(b.Dimensions[1], b.Dimensions[2]));
        // All dimensions are 1 here, so Radius equals ModelRadius rounded through X87.
        b.Radius = ((X87)b.ModelRadius * (X87)largest).F;
        orientation.CopyTo(b.M);
        b.MatrixCounter = 0;
        b.Velocity[0] = velocity.X;
        b.Velocity[1] = velocity.Y;
        b.Velocity[2] = velocity.Z;
        b.UpdateSpeed();
        // The previous position, matrix and counter are set equal to the current ones, so both
        // states agree at placement.
        Array.Copy(b.Position, b.PreviousPosition, 3);
        Array.Copy(b.M, b.PreviousM, 9);
        b.PreviousMatrixCounter = b.MatrixCounter;
        // Only the diagonal of DeltaM is set to 1.
        b.DeltaM[0] = b.DeltaM[4] = b.DeltaM[8] = 1f;
    }

    public void StepGrenade(IRetailCarWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A sleeping body is not stepped and keeps its velocity.
        if (IsAsleep()) return;
        Step(world, Gravity, 1f, GrenadeSpinDrag);
        // Air drag is skipped whenever the step left any contact.
        if (ContactCount != 0)
            return;
        for (var i = 0; i < 3; i++)
            Velocity[i] = ((X87)Velocity[i] * (X87)GrenadeAirDrag).F;
        // Speed is recomputed because the drag changed the velocity.
        UpdateSpeed();
    }

    public Matrix3f Orientation() =>
        new(M[0], M[1], M[2], M[3], M[4], M[5], M[6], M[7], M[8]);
}
