/*
 * Builds a retail plane body from declared physics arguments, a task's placement parameters and a
 * model's attachments, and poses the canopy and rudder parts. Create runs Definition to turn the
 * physics arguments into mass, sleep thresholds, a ten-value record and wing surfaces. It then
 * sorts each attachment into hatch, rudder, canopy or gear by its MAGIC lookup, and calls Reset
 * and SeatParts in that order. Placement reads named task values through Value and Flag, and Reset
 * copies them, plus the inertia arguments, onto the body. Arithmetic runs in X87 and is rounded to
 * float with F where a result is stored.
 */
using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using X87 = FentaTec.Core.Numerics.X87;
namespace FentaTec.Game.World;

/// <summary>Independent retail canopy visual for a nonzero ordinal 32 or 47 MAGIC data record.</summary>
public sealed class RetailPlaneCanopy : RetailPlanePart
{
    /// <summary>
    /// Fraction of the current angle that Update keeps on each call; Approach is the remainder, so
    /// each step is a weighted average of the current angle and the target.
    /// </summary>
    private static readonly float Retention = RetailPlanePart.SmoothStep(4f);
    private static readonly float Approach = 1f - Retention;

    public RetailPlaneCanopy(
        FentaTec.Core.Numerics.Vector3d local, float[] baseOrientation, float degrees)
        : base(local, baseOrientation) => Degrees = degrees;
    /// <summary>Target angle stored by retained type-32/47 data at +60.</summary>
    public float Degrees { get; }

    /// <summary>Initial angle from 003A2370 and seat-change assignment.</summary>
    /// <param name="open">True aims the retained target angle; false aims closed.</param>
    public void Seat(bool open)
        => Angle = open ? ((X87)Degrees * (X87)RetailPlanePart.DegreesToRadians).F : 0f;

    /// <summary>4-second 030154F0 state-one receiver (115/125).</summary>
    /// <param name="open">True retains the signed radian target; false retains zero.</param>
    public void Update(bool open)
    {
        // Open aims at Degrees scaled by DegreesToRadians; closed aims at zero.
        X87 target = open ? (X87)Degrees * (X87)RetailPlanePart.DegreesToRadians : (X87)0f;
        // The comparison is exact, so nothing is written once the blended angle equals the target.
        // Otherwise each call closes the Approach fraction of the remaining gap: with a Retention
        // of 0.75, an angle of 0 moving toward a target of 1 becomes 0.25, then 0.4375.
        if (target.Value != this.Angle)
            this.Angle = ((X87)this.Angle * (X87)Retention + target * (X87)Approach).F;
    }
}

/// <summary>MAGIC type 2/4/5/6 rudder visual pose in retail plane-local space.</summary>
/// <remarks>Angle formulae and signs confirmed by replaying 003A2370 from stored X87 bits.</remarks>
public sealed class RetailPlaneRudder : RetailPlanePart
{
    public RetailPlaneRudder(
        FentaTec.Core.Numerics.Vector3d local, float[] baseOrientation,
        MagicRudder record)
        : base(local, baseOrientation) => Record = record;
    /// <summary>Retail MAGIC rudder data selected for this vehicle or window.</summary>
    public MagicRudder Record { get; }

    /// <summary>1st 003A2370 terminal aim (1625-1693); kinds 1 and 2 stop at the supplied cap.</summary>
    /// <param name="controls">Finished exact control slots, [1] aileron and [2] rudder.</param>
    /// <param name="limit">Float32 cap supplied by the player/physics owner.</param>
    public void Aim(float[] controls, float limit)
    {
        ArgumentNullException.ThrowIfNull(controls);
        // Record.Degrees scaled by DegreesToRadians is the gain that multiplies the control slots
        // in every kind below.
        X87 orientation = (X87)Record.Degrees * (X87)RetailPlanePart.DegreesToRadians;
        switch (Record.Kind)
        {
            // Kind 0 follows slot 0 alone, with its sign flipped and no cap.
            case 0: Angle = (-(orientation * (X87)controls[0])).F; break;
            case 1:
                // The gain multiplies each slot separately before the difference is taken, so
                // slots [0]=0.2 and [1]=0.5 give about 0.3 times the gain.
                X87 roll = orientation * (X87)controls[1] - orientation * (X87)controls[0];
                // Only the upper side is capped: a result at or above limit becomes limit, while
                // large negative results pass through unchanged.
                Angle = roll.Value >= limit ? limit : roll.F; break;
            case 2:
                // Same as kind 1, but the two products are summed, so [0]=0.2 and [1]=0.5 give
                // about 0.7 times the gain before the cap.
                X87 pitch = orientation * (X87)controls[1] + orientation * (X87)controls[0];
                Angle = pitch.Value >= limit ? limit : pitch.F; break;
            // Kind 3 follows slot 2, negated and uncapped.
            case 3: Angle = (-(orientation * (X87)controls[2])).F; break;
            // Any other kind ignores the controls and sets a fixed angle of 1.
            default: Angle = 1f; break;
        }
    }
}

/// <summary>High-level result of retail plane decoding; KIP, lights, HUD, AI, and events are not decoded.</summary>
public readonly record struct RetailPlanePlacement(
    FentaTec.Core.Numerics.Vector3d Position, FentaTec.Core.Numerics.Vector3f Orientation,
    float OriginalThrust, FentaTec.Core.Numerics.Vector3f Speed, bool Gear, bool Canopy);

/// <summary>Pure declared-plane decoder/builder.</summary>
public static class RetailPlaneSpawn
{
    /// <summary>Base type 17 supplies arguments from 12, masses, records, wings, and sleep levels.</summary>
    public static RetailPlaneDefinition Definition(in PlanePhysicsDefinition physics)
    {
        // The in parameter is copied to a local because a local function cannot capture an in
        // parameter; Argument reads through this copy.
        PlanePhysicsDefinition decoded = physics;
        float Argument(int index) => decoded.ArgumentAt(index).ToSingle();
        // The wing parse starts at argument 12 and advances offset past whatever it consumes.
        int offset = 12;
        var wings = VehicleTypeDefinition.Parse<X87>(physics.Arguments, ref offset).Wings.ToArray();
        // With five or more wings, slots 3 and 4 are rebuilt from wing 2. Each gets half its area,
        // its Y negated, its Z and normal kept, and X pinned to +16384 or -16384. Fewer wings are
        // returned as parsed.
        if (wings.Length >= 5)
        {
            Wing outer = wings[2];
            float area = ((X87)outer.Area * (X87)0.5).F;
            float y = -outer.Position.Y;
            wings[3] = new Wing(area,
                new FentaTec.Core.Numerics.Vector3f(16384.0F, y, outer.Position.Z), outer.Normal);
            wings[4] = new Wing(area,
                new FentaTec.Core.Numerics.Vector3f(-16384.0F, y, outer.Position.Z), outer.Normal);
        }
        var record = new float[10];
        // The record takes arguments 12 through 21, the same range where the wing parse begins.
        for (int i = 0; i < record.Length; ++i) record[i] = Argument(12 + i);
        return new RetailPlaneDefinition
        {
            Mass = Argument(2), SleepSpeed = Argument(10), SleepSpin = Argument(11),
            Record = record, Surfaces = wings
        };
    }

    /// <summary>1st type-17 placement load at 0040EB1F-0040EB85; name lookup only here.</summary>
    public static RetailPlanePlacement Placement(FentaTec.Engine.Tasks.DeclaredTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Each lookup falls back to the default when the name is absent or the value is boxed as
        // another type; for example, a thrust stored as an int yields 0.
        var position = Value("Position", task) as FentaTec.Core.Numerics.Vector3d? ?? default;
        var orientation = Value("Orientation", task) as FentaTec.Core.Numerics.Vector3f? ?? default;
        float thrust = Value("Original thrust", task) as float? ?? 0.0F;
        var speed = Value("Speed", task) as FentaTec.Core.Numerics.Vector3f? ?? default;
        // Gear and Canopy go through Flag, so bool, int and float values are all accepted.
        return new RetailPlanePlacement(position, orientation, thrust, speed,
            Flag(Value("Gear", task)), Flag(Value("Canopy", task)));
    }

    /// <summary>Instantiates independent gear and window visuals from the invariant MEF child payload.</summary>
    public static RetailPlaneBody? Create(
        in PlanePhysicsDefinition physics, MefModel? model, in RetailPlanePlacement placement,
        Func<string, MagicObjectDefinition?> magic, Func<string, MefModel?> models)
    {
        // The model parameter is declared nullable, but a null model throws here; past these
        // checks a body is always returned.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(models);
        var plane = new RetailPlaneBody(Definition(in physics)) { ModelRadius = model.NativeMarkerBound };
        plane.Dimensions[0] = plane.Dimensions[1] = plane.Dimensions[2] = 1.0F;
        plane.RunCollide = true;
        // The checks below run in order, and only the first matching MAGIC field is used for each
        // attachment. The magic delegate is called again for each check that fails.
        foreach (var child in model.Attachments)
        {
            var local = new FentaTec.Core.Numerics.Vector3d(child.Position.X, child.Position.Y, child.Position.Z);
            float[] basis = AttachmentBasis(child.Orientation);
            // The hatch receives the number of gears added so far, which depends on attachment
            // order. A later hatch or canopy replaces an earlier one, while rudders and gears
            // accumulate. Mirrored marks attachments whose matrix has a negative determinant.
            if (magic(child.Name) is { HatchDegrees: { } hatch })
                plane.Hatch = new RetailPlaneHatch(local, basis, hatch, plane.Gears.Count)
                { Mirrored = child.Orientation.Determinant < 0.0F };
            else if (magic(child.Name) is { Rudder: { } rudderRecord })
                plane.Rudders.Add(new RetailPlaneRudder(local, basis, rudderRecord)
                { Mirrored = child.Orientation.Determinant < 0.0F });
            else if (magic(child.Name) is { CanopyDegrees: { } canopyDegrees })
                plane.Shield = new RetailPlaneCanopy(local, basis, canopyDegrees)
                { Mirrored = child.Orientation.Determinant < 0.0F };
            else if (magic(child.Name) is { Gear: { } gear } definition)
            {
                var matrix = models(definition.Model);
                var contact = new FentaTec.Core.Numerics.Vector3f();
                // A gear is added only when its model resolves and has MAGIC vertex 0, which
                // becomes its contact point; otherwise the attachment is skipped.
                if (matrix is not null && matrix.TryGetMagicVertex(0, out contact))
                    plane.Gears.Add(new RetailPlaneGear(new FentaTec.Core.Numerics.Vector3d(
                        child.Position.X, child.Position.Y, child.Position.Z),
                        basis, gear, contact) { Mirrored = child.Orientation.Determinant < 0.0F });
            }
        }
        // Reset runs before SeatParts, so the initial gear and canopy switches and the rigid state
        // are set before the parts are seated.
        Reset(plane, in physics, in placement);
        plane.SeatParts();
        return plane;
    }

    /// <summary>Builds native BODY/B rows from a retained MEF attachment's column basis.</summary>
    internal static float[] AttachmentBasis(FentaTec.Core.Numerics.Matrix3f o)
    {
        // a and b are the matrix's first two columns. The rows are normalized a, then normalized
        // (a x b) x a, then that vector crossed from normalized a and normalized. Row 0 thus
        // follows a, and row 1 lies in the plane of a and b.
        float ax = o.M11, ay = o.M21, az = o.M31;
        float bx = o.M12, by = o.M22, bz = o.M32;
        // cxDec through czDec form a x b from the unnormalized columns.
        X87 cxDec = (X87)bz * (X87)ay - (X87)by * (X87)az;
        X87 cyDec = -((X87)bz * (X87)ax - (X87)bx * (X87)az);
        X87 czDec = (X87)by * (X87)ax - (X87)bx * (X87)ay;
        var b = new float[9];
        b[0] = ax; b[1] = ay; b[2] = az;
        // A zero-length row is left as zeros instead of being divided; the same guard is applied
        // to the other two rows.
        if (ax != 0 || ay != 0 || az != 0)
        {
            X87 scale = (X87)1d / X87.Sqrt((X87)ax * (X87)ax + (X87)ay * (X87)ay + (X87)az * (X87)az);
            b[0] = ((X87)ax * scale).F; b[1] = ((X87)b[1] * scale).F; b[2] = ((X87)b[2] * scale).F;
        }
        // The product (a x b) x a uses the raw a components, not the normalized row.
        var cx = (cyDec * (X87)az - czDec * (X87)ay).F;
        var cy = (-(cxDec * (X87)az - czDec * (X87)ax)).F;
        var cz = (cxDec * (X87)ay - cyDec * (X87)ax).F;
        b[3] = cx; b[4] = cy; b[5] = cz;
        // d is built from normalized row 0 and the still unscaled c, then normalized below. For
        // the identity matrix, c comes out (0,1,0) and d comes out (0,0,1), so the rows reproduce
        // the identity.
        var dxDec = (X87)cz * (X87)b[1] - (X87)cy * (X87)b[2];
        var dyDec = -((X87)cz * (X87)b[0] - (X87)cx * (X87)b[2]);
        var dzDec = (X87)cy * (X87)b[0] - (X87)cx * (X87)b[1];
        var dx = dxDec.F;
        var dy = dyDec.F;
        var dz = dzDec.F;
        b[6] = dx; b[7] = dy; b[8] = dz;
        if (cx != 0 || cy != 0 || cz != 0)
        {
            X87 scale = (X87)1d / X87.Sqrt((X87)cz * (X87)cz + (X87)cy * (X87)cy + (X87)cx * (X87)cx);
            b[3] = ((X87)cx * scale).F; b[4] = ((X87)b[4] * scale).F; b[5] = ((X87)b[5] * scale).F;
        }
        if (dx != 0 || dy != 0 || dz != 0)
        {
            X87 scale = (X87)1d / X87.Sqrt((X87)dx * (X87)dx + (X87)dy * (X87)dy + (X87)dz * (X87)dz);
            b[6] = ((X87)dx * scale).F; b[7] = ((X87)b[7] * scale).F; b[8] = ((X87)b[8] * scale).F;
        }
        return b;
    }

    /// <summary>2nd 003A2370 reset refreshes type attributes, Original thrust, initial KIP switches, and rigid state.</summary>
    public static void Reset(
        RetailPlaneBody plane, in PlanePhysicsDefinition physics, in RetailPlanePlacement placement)
    {
        ArgumentNullException.ThrowIfNull(plane);
        plane.OriginalThrust = placement.OriginalThrust;
        // The switches are stored as bytes: 1 for true, 0 for false.
        plane.InitialGear = (byte)(placement.Gear ? 1 : 0);
        plane.InitialCanopy = (byte)(placement.Canopy ? 1 : 0);
        // Inertia comes from physics arguments 3, 4 and 5.
        var inertia = new FentaTec.Core.Numerics.Vector3f(
            physics.ArgumentAt(3).ToSingle(), physics.ArgumentAt(4).ToSingle(),
            physics.ArgumentAt(5).ToSingle());
        // The X, Y and Z orientation angles are turned into a matrix before the rigid state is
        // reset.
        plane.Reset(placement.Position,
            RetailSplineSegment.AnglesToMatrix(placement.Orientation.X, placement.Orientation.Y, placement.Orientation.Z),
            inertia, placement.Speed);
    }

    /// <summary>Case-insensitive, whitespace-stripped parameter lookup over retained task parameters.</summary>
    private static object? Value(string compact, FentaTec.Engine.Tasks.DeclaredTask task)
    {
        // Only space characters are removed, and case is ignored, so "Original thrust" matches
        // parameters named "OriginalThrust" or "original thrust". The first matching parameter
        // wins.
        string wanted = compact.Replace(" ", string.Empty, StringComparison.Ordinal);
        var parameters = task.Type.Parameters;
        for (int index = 0; index < parameters.Count; ++index)
            if (parameters[index].Name.Replace(" ", string.Empty, StringComparison.Ordinal)
                .Equals(wanted, StringComparison.OrdinalIgnoreCase))
                return task.GetValue(index);
        // No match yields null, which Placement turns into defaults.
        return null;
    }

    /// <summary>
    /// Any other type, including null or a double, reads as false.
    /// </summary>
    internal static bool Flag(object? value) => value switch
    {
        bool b => b,
        int i => i != 0,
        float f => f != 0.0F,
        _ => false,
    };
}
