using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>
/// A moving vehicle's kill attachment: any human it sweeps over is killed.
/// </summary>
/// <remarks>
/// The zone's world position is the vehicle's own pose composed with the attachment offset. When
/// the zone has a solid, the line from the human's root to the zone centre must miss it before the
/// kill counts. The radius is taken from the attachment model's own bound.
/// </remarks>
public sealed class Igi2DeathZone
{
    /// <summary>
    /// The MAGIC.DAT type name that identifies a vehicle's kill attachments.
    /// </summary>
    public const string TypeName = "DeathZone";

    /// <summary>
    /// One reusable single-segment trace, shared by every IsInside call on this zone, so hit tests
    /// on one zone must not overlap.
    /// </summary>
    private readonly WorldLineTrace _line = new(1);

    /// <summary>
    /// Damage applied to a human the zone sweeps over, in game damage units.
    /// </summary>
    public const float KillDamage = 10000f;

    /// <summary>
    /// Speed below which the zone deals no damage.
    /// </summary>
    public const double KillSpeed = 50d;

    /// <summary>
    /// Initialises a new <see cref="Igi2DeathZone"/>.
    /// </summary>
    /// <param name="attachment">The kill attachment, from the model's attachment table.</param>
    /// <param name="model">The attachment's own model, or <c>null</c> when it authors none.</param>
    /// <param name="solid">The zone's bounding-line solid, or <c>null</c> when it authored none.</param>
    public Igi2DeathZone(MefAttachment attachment, MefModel? model, Igi2RigidObject? solid)
    {
        Attachment = attachment;
        // A zone whose attachment has no model still kills, within a radius of one world unit.
        Radius = model?.NativeMarkerBound ?? 1f;
        Solid = solid;
    }

    /// <summary>
    /// Gets the kill attachment, from the model's attachment table.
    /// </summary>
    public MefAttachment Attachment { get; }

    /// <summary>
    /// Gets the zone's killing radius: the attachment model's bound, or 1 when it has no model.
    /// </summary>
    public float Radius { get; }

    /// <summary>
    /// Gets the zone's bounding-line solid, or <c>null</c> when it authored none.
    /// </summary>
    public Igi2RigidObject? Solid { get; }

    /// <summary>
    /// Collects the kill attachments whose MAGIC.DAT task type is <see cref="TypeName"/>.
    /// </summary>
    /// <param name="model">The host vehicle model.</param>
    /// <param name="magic">Decoded MAGIC.DAT.</param>
    /// <param name="models">Resolver from a model name to its MEF model.</param>
    /// <param name="solids">CDATA solids (bounding-line solid lookup).</param>
    /// <returns>The zones, in attachment order.</returns>
    public static IReadOnlyList<Igi2DeathZone> Find(
        MefModel model,
        Igi2MagicObjTypes magic,
        Func<string, MefModel?> models,
        IReadOnlyList<Igi2RigidObject> solids)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(solids);
        List<Igi2DeathZone> zones = [];
        foreach (MefAttachment attachment in model.Attachments)
        {
            Igi2MagicObjType? type = magic.Find(attachment.Name);
            // Attachments that MAGIC.DAT does not know, or that it types as something else, are
            // skipped without error.
            if (type is null || type.TaskType != TypeName)
            {
                continue;
            }
            // Takes the first solid whose owner has depth 1 and the same model name, compared
            // case-sensitively. If no solid matches, the zone skips the line test.
            Igi2RigidObject? solid = solids.FirstOrDefault(
                s => s.Owner is Igi2CollisionOwner { Depth: 1 } o
                    && string.Equals(o.Model, type.Model, StringComparison.Ordinal));
            // A null from the resolver is accepted and gives the default radius.
            zones.Add(new Igi2DeathZone(attachment, models(type.Model), solid));
        }
        return zones;
    }

    /// <summary>
    /// Kills the humans the attachment has swept onto, given the host vehicle's pose and speed.
    /// </summary>
    /// <param name="vehicle">The host vehicle's world pose.</param>
    /// <param name="velocity">The host vehicle's velocity.</param>
    /// <param name="humans">The humans to test.</param>
    public void HitTest(Igi2Pose vehicle, Vector3f velocity, IEnumerable<Igi2Human> humans)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        ArgumentNullException.ThrowIfNull(humans);
        Vector3d world = vehicle.Attach(Attachment).Position;
        // This holds damage rather than speed: KillDamage once the velocity's length reaches
        // KillSpeed, otherwise 0. A velocity of (60, 0, 0) deals 10000, and (40, 0, 0) deals 0.
        // Humans in reach are still marked as hit and re-checked for death even when the damage is
        // 0.
        float speed = Math.Sqrt((double)velocity.X * velocity.X + (double)velocity.Y * velocity.Y + (double)velocity.Z * velocity.Z) >= KillSpeed ? KillDamage : 0f;
        foreach (Igi2Human human in humans)
        {
            // Inactive humans are never hit, even when they stand inside the radius.
            if (!human.IsActive)
            {
                continue;
            }
            // Distance is measured to the human's posed root, not to its position.
            Vector3d root = Root(human);
            double dx = world.X - root.X;
            double dy = world.Y - root.Y;
            double dz = world.Z - root.Z;
            // Both tests must pass: the root lies within Radius of the zone centre, and the line
            // to the centre is not blocked by the zone's solid.
            if (Math.Sqrt(dy * dy + dz * dz + dx * dx) > Radius || !IsInside(root, world))
            {
                continue;
            }
            // The chest is recorded as the last part hit before the damage is added.
            human.Damage.LastPart = Igi2DamagePart.Chest;
            human.Damage.Add(Igi2DamagePart.Chest, speed);
            human.UpdateDie();
        }
    }

    /// <summary>
    /// Returns true when the segment from the root to the centre meets nothing in the zone's solid,
    /// or when the zone has no solid.
    /// </summary>
    private bool IsInside(Vector3d from, Vector3d centre)
    {
        if (Solid is null)
        {
            return true;
        }
        _line.Count = 1;
        _line.Starts[0] = from;
        _line.Ends[0] = centre;
        // The hit flag is cleared before the trace, so a hit left over from an earlier call cannot
        // block this test.
        _line.Intersections[0].IsHit = false;
        Igi2RigidTrace.Trace(Solid, _line);
        return !_line.Intersections[0].IsHit;
    }

    /// <summary>
    /// Rotates the root offset by the human's orientation and adds the position: position +
    /// Orientation × RootTranslation. Each sum is done in X87Single precision.
    /// </summary>
    private static Vector3d Root(Igi2Human human)
    {
        Matrix3f rotation = human.Orientation;
        Vector3f translation = human.RootTranslation;
        Vector3d position = human.Position;
        return new Vector3d(
            ((X87Single)rotation.M12 * (X87Single)translation.Y + (X87Single)rotation.M11 * (X87Single)translation.X + (X87Single)rotation.M13 * (X87Single)translation.Z + (X87Single)position.X).Value,
            ((X87Single)rotation.M22 * (X87Single)translation.Y + (X87Single)rotation.M21 * (X87Single)translation.X + (X87Single)rotation.M23 * (X87Single)translation.Z + (X87Single)position.Y).Value,
            ((X87Single)rotation.M32 * (X87Single)translation.Y + (X87Single)rotation.M31 * (X87Single)translation.X + (X87Single)rotation.M33 * (X87Single)translation.Z + (X87Single)position.Z).Value);
    }
}
