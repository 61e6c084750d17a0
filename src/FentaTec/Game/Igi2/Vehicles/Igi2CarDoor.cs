using FentaTec.Core.IO;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>A rotating car door IGI 2 builds from <c>CarDoor</c> magic
/// objects: each tick the door carries its open angle toward the requested
/// state, and rendering rotates the door about its attachment by that angle
/// around the door's axis. MaxAngle arrives in degrees and is stored in
/// radians.</summary>
public sealed class Igi2CarDoor : IIgi2WeaponHitTarget
{
    public const string TypeName = "CarDoor";
    public const string AxisTag = "CARDOOR - Rotation axis";
    public const string SpeedTag = "CARDOOR - Rotation speed (deg/sec)";
    public const string MaxAngleTag = "CARDOOR - Max angle";

    public Igi2CarDoor(MefAttachment attachment, MefModel model, int axis,
        float degreesPerSecond, float maxDegrees, Igi2RigidObject? solid)
    {
        Attachment = attachment;
        Model = model;
        Axis = axis;
        // Degrees per second become radians per tick at 30 ticks per second, so the default 30
        // deg/s gives about 0.01745 rad per tick. X87Single keeps the product in that precision
        // before narrowing to float.
        Speed = ((X87Single)degreesPerSecond * (X87Single)((float)Math.PI / 180f) * (X87Single)(1f / 30f)).F;
        // Only degrees to radians: the default -118 becomes about -2.0595, so the open angle can
        // be negative and Run then steps downward.
        MaxAngle = ((X87Single)maxDegrees * (X87Single)((float)Math.PI / 180f)).F;
        Solid = solid;
        if (solid is not null)
        {
            solid.Handler = this;
        }
    }

    /// <summary>The grid point the door hangs on.</summary>
    public MefAttachment Attachment { get; }

    public MefModel Model { get; }
    public int Axis { get; }

    /// <summary>Rotation per simulation tick.</summary>
    public float Speed { get; }

    /// <summary>Open angle in radians.</summary>
    public float MaxAngle { get; }

    /// <summary>Current open angle in radians, zero closed.</summary>
    public float Angle { get; private set; }
    public Igi2RigidObject? Solid { get; }

    public IIgi2WeaponHitTarget? Car { get; set; }

    /// <summary>Every CarDoor attachment of a car, paired with the first
    /// unclaimed solid owned at depth one by the door's model.</summary>
    public static IReadOnlyList<Igi2CarDoor> Find(MefModel car, Igi2MagicObjTypes magic,
        Func<string, MefModel?> models, IReadOnlyList<Igi2RigidObject> solids)
    {
        ArgumentNullException.ThrowIfNull(car);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(solids);
        var doors = new List<Igi2CarDoor>();
        foreach (var attachment in car.Attachments)
        {
            var type = magic.Find(attachment.Name);
            if (type is null || type.TaskType != TypeName)
            {
                continue;
            }
            // A solid claimed by an earlier door already has a Handler, so two doors sharing a
            // model each take a different solid. A door with no matching solid gets null and takes
            // no hits.
            var solid = solids.FirstOrDefault(s =>
                s.Owner is Igi2CollisionOwner { Depth: 1 } owner && string.Equals(owner.Model, type.Model, StringComparison.Ordinal) &&
                s.Handler is null);
            // The model lookup result is forced non-null, so a missing door model gives a door
            // with a null Model rather than failing here.
            doors.Add(new Igi2CarDoor(attachment, models(type.Model)!, Int32Setting(type, AxisTag, 0), Single(type, SpeedTag, 30f), Single(type, MaxAngleTag, -118f), solid));
        }
        return doors;
    }

    /// <summary>The per-simulation MainCall: the angle carries forward toward
    /// the requested state and clamps there.</summary>
    public void Run(bool isOpen)
    {
        var target = isOpen ? MaxAngle : 0f;
        // An exact match returns early, which holds because every step below clamps to the target
        // exactly.
        if (Angle == target)
        {
            return;
        }
        // The direction comes from comparing against the target, not from isOpen, so a negative
        // MaxAngle opens by subtracting Speed.
        if (Angle < target)
        {
            Angle = ((X87Single)Speed + (X87Single)Angle).F;
            if (Angle > target)
            {
                Angle = target;
            }
            return;
        }
        Angle = ((X87Single)Angle - (X87Single)Speed).F;
        if (Angle < target)
        {
            Angle = target;
        }
    }

    /// <summary>The car's world pose at the door's attachment, its
    /// orientation rotated about the door axis by the open angle.</summary>
    public Igi2Pose Pose(Igi2Pose car)
    {
        ArgumentNullException.ThrowIfNull(car);
        var attached = car.Attach(Attachment);
        var swing = Swing();
        // A non-array orientation is copied into an array so it can be read by row-major index.
        var rotation = attached.Orientation as float[] ?? [.. attached.Orientation];
        var orientation = new float[9];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                // Row-major product rotation times swing: the swing is applied in the door's own
                // attached frame, after the car's orientation.
                orientation[(row * 3) + column] = ((X87Single)rotation[row * 3] * (X87Single)swing[column] +
                    (X87Single)rotation[(row * 3) + 1] * (X87Single)swing[3 + column] + (X87Single)rotation[(row * 3) + 2] * (X87Single)swing[6 + column]).F;
            }
        }
        return Igi2Pose.FromMatrix(attached.Position, new Matrix3f(orientation[0], orientation[1], orientation[2], orientation[3], orientation[4], orientation[5], orientation[6], orientation[7], orientation[8]));
    }

    /// <summary>The rotation by the open angle about the door axis: X for
    /// axis 0, Y for axis 1, Z for axis 2 through the shared cosine/sine
    /// rotation; any other axis leaves the door unrotated.</summary>
    private float[] Swing()
    {
        var sine = (float)Math.Sin(Angle);
        var cosine = (float)Math.Cos(Angle);
        return Axis switch
        {
            0 => [1f, 0f, 0f, 0f, cosine, -sine, 0f, sine, cosine],
            1 => [cosine, 0f, sine, 0f, 1f, 0f, -sine, 0f, cosine],
            2 => EngineEuler.Rotation(0f, 0f, Angle),
            _ => [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f],
        };
    }

    /// <summary>
    /// The explicit interface member forwards to the public method so both routes behave the same.
    /// </summary>
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);

    /// <summary>A hit on the door lands as if on the car carrying it.</summary>
    public void WeaponHit(in Igi2WeaponHit hit) => Car?.WeaponHit(in hit);

    // Settings are read by first matching tag; the fallback applies when none
    // is present.

    internal static int Int32Setting(Igi2MagicObjType type, string tag, int fallback) => type.Settings.OfType<Igi2TagItemInt32Task>().FirstOrDefault(t => t.TagName == tag)?.Value ?? fallback;

    /// <summary>
    /// Only real-typed tags are read here, so an integer tag with the same name falls back to the
    /// default.
    /// </summary>
    internal static float Single(Igi2MagicObjType type, string tag, float fallback) => type.Settings.OfType<Igi2TagItemReal32Task>().FirstOrDefault(t => t.TagName == tag)?.Value ?? fallback;
}
