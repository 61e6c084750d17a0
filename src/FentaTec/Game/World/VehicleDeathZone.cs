/*
 * Turns a model's trigger attachments into axis-aligned boxes and tests points against them.
 * FromModel walks the parent model's attachments. It keeps those whose registry definition has the
 * task type name TASKTYPE_DEATHZONE and whose own model gives a readable, non-empty collision
 * mesh, then boxes that mesh's vertex bounds. Each box is shifted by the attachment position only,
 * so any attachment rotation is ignored.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

public sealed record VehicleDeathZone(Vector3d Minimum, Vector3d Maximum)
{
    public const float Damage = 10000.0f;
    public const int Zone = 13;
    public const double LethalSpeedUnitsPerTick = 50.0;

    /// <summary>
    /// Bounds are inclusive on every face: with Minimum (0,0,0) and Maximum (2,2,2), the point
    /// (2,1,0) is inside.
    /// </summary>
    public bool Contains(Vector3d local) =>
        local.X >= Minimum.X && local.X <= Maximum.X &&
        local.Y >= Minimum.Y && local.Y <= Maximum.Y &&
        local.Z >= Minimum.Z && local.Z <= Maximum.Z;

    public static IReadOnlyList<VehicleDeathZone> FromModel(
        string model,
        Func<string, MefModel?> models,
        MagicObjectRegistry magic)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(magic);
        var zones = new List<VehicleDeathZone>();
        // An unknown parent model yields an empty list rather than null.
        var parent = models(model);
        if (parent is null)
            return zones;
        foreach (var attachment in parent.Attachments)
        {
            if (!magic.TryGet(attachment.Name, out var definition) ||
                !string.Equals(
                    magic.TaskTypeName(definition.TaskType),
                    "TASKTYPE_DEATHZONE",
                    StringComparison.Ordinal))
            {
                continue;
            }
            if (models(definition.Model) is not { } trigger ||
                !MefCollisionMesh.TryRead(trigger.Container, out var mesh) ||
                mesh is null || mesh.Vertices.Count == 0)
            {
                continue;
            }
            var origin = new Vector3d(
                attachment.Position.X,
                attachment.Position.Y,
                attachment.Position.Z);
            // Seeds start at the opposite extremes so the first vertex sets both corners; empty
            // meshes were skipped above, so no seed value can survive into a box.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var vertex in mesh.Vertices)
            {
                minX = Math.Min(minX, vertex.X);
                minY = Math.Min(minY, vertex.Y);
                minZ = Math.Min(minZ, vertex.Z);
                maxX = Math.Max(maxX, vertex.X);
                maxY = Math.Max(maxY, vertex.Y);
                maxZ = Math.Max(maxZ, vertex.Z);
            }
            zones.Add(new VehicleDeathZone(
                origin + new Vector3d(minX, minY, minZ),
                origin + new Vector3d(maxX, maxY, maxZ)));
        }
        return zones;
    }
}
