using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// The TASKTYPE_DEATHZONE region of a placed vehicle model: the bounds of the attached death-zone model's
/// collision mesh, offset by the attachment's position, in the vehicle's local space.
public sealed record VehicleDeathZone(Vector3d Minimum, Vector3d Maximum)
{
    /// The damage a death zone deals.
    public const float Damage = 10000f;

    /// The death zone's zone number.
    public const int Zone = 13;

    /// The speed, in units per tick, above which a death zone is lethal.
    public const double LethalSpeedUnitsPerTick = 50;

    /// @return Whether the body-local point lies inside the zone's extent.
    public bool Contains(Vector3d local) =>
        local.X >= Minimum.X && local.X <= Maximum.X
        && local.Y >= Minimum.Y && local.Y <= Maximum.Y
        && local.Z >= Minimum.Z && local.Z <= Maximum.Z;

    /// <summary>Reads a placed model's death zones from its "deathzone" collision meshes, one per attached
    /// TASKTYPE_DEATHZONE magic object.</summary>
    public static IReadOnlyList<VehicleDeathZone> FromModel(
        string model,
        Func<string, MefModel?> models,
        MagicObjectRegistry magic)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(magic);

        List<VehicleDeathZone> zones = [];
        MefModel? root = models(model);
        if (root is null)
        {
            return zones;
        }

        foreach (MefAttachment attachment in root.Attachments)
        {
            // Only attachments whose descriptor has the death-zone task type produce a zone;
            // everything else is skipped.
            if (!magic.TryGet(attachment.Name, out MagicObjectDefinition definition)
                || !string.Equals(magic.TaskTypeName(definition.TaskType), "TASKTYPE_DEATHZONE", StringComparison.Ordinal))
            {
                continue;
            }

            MefModel? zoneModel = models(definition.Model);
            // A zone model with no collision mesh, or one with no vertices, adds no zone, so the
            // result may be shorter than the list of death-zone attachments.
            if (zoneModel is null || !MefCollisionMesh.TryRead(zoneModel.Container, out MefCollisionMesh? mesh) || mesh is null
                || mesh.Vertices.Count == 0)
            {
                continue;
            }

            Vector3d offset = new(attachment.Position.X, attachment.Position.Y, attachment.Position.Z);
            // Start at the extremes so that the first vertex sets both bounds.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Vector3f vertex in mesh.Vertices)
            {
                minX = Math.Min(minX, vertex.X);
                minY = Math.Min(minY, vertex.Y);
                minZ = Math.Min(minZ, vertex.Z);
                maxX = Math.Max(maxX, vertex.X);
                maxY = Math.Max(maxY, vertex.Y);
                maxZ = Math.Max(maxZ, vertex.Z);
            }

            // The box is the vertex bounds shifted by the attachment offset only; any rotation of
            // the attachment is not applied.
            zones.Add(new VehicleDeathZone(
                offset + new Vector3d(minX, minY, minZ),
                offset + new Vector3d(maxX, maxY, maxZ)));
        }

        return zones;
    }
}

/// One spawned vehicle's death-zone state: the zones it carries and the speed tracked from its position.
internal sealed class VehicleDeathZoneState
{
    public VehicleDeathZoneState(IReadOnlyList<VehicleDeathZone> zones)
    {
        Zones = zones;
    }

    public IReadOnlyList<VehicleDeathZone> Zones { get; }

    /// The position the speed is derived from.
    public Vector3d? LastPosition { get; set; }

    public double SpeedUnitsPerTick { get; set; }
}

/// One vehicle's armament: its legacy weapon, its gun stations and whether its cockpit is occupied.
internal sealed class VehicleArmament
{
    public VehicleArmament(Weapons.WeaponType legacyWeapon, List<VehicleGunState> guns)
    {
        LegacyWeapon = legacyWeapon;
        Guns = guns;
    }

    public Ai.AiVehicleCombat Sight { get; } = new();

    /// The vehicle's legacy weapon type.
    public Weapons.WeaponType? LegacyWeapon { get; }

    public List<VehicleGunState> Guns { get; }

    public bool Seated { get; set; }
}

/// One gun station's live state: its turret, cooldown, ammunition, rounds and the current mount and weapon poses.
internal sealed class VehicleGunState
{
    public VehicleGunState(VehicleGun gun)
    {
        Gun = gun;
        Turret = new(gun.Mount);
        // Starts with the mount's full ammunition and is then tracked per station.
        Ammunition = gun.Mount.Ammunition;
        // Identity until the first pose update.
        MountOrientation = Matrix3f.Identity;
        WeaponOrientation = Matrix3f.Identity;
    }

    public VehicleGun Gun { get; }

    public Ai.VehicleGunTurret Turret { get; }

    public int Cooldown { get; set; }

    public int Ammunition { get; set; }

    public int RoundsThisPull { get; set; }

    public bool Hold { get; set; }

    /// The rounds fired this tick.
    public int RoundsFiredThisTick { get; set; }

    public int ShotSequence { get; set; }

    /// The current poses of the mount and the weapon.
    public Vector3d MountPosition { get; set; }

    public Matrix3f MountOrientation { get; set; }

    public Vector3d WeaponPosition { get; set; }

    public Matrix3f WeaponOrientation { get; set; }
}
