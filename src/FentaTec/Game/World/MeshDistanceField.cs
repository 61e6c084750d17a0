namespace FentaTec.Game.World;

/// <summary>
/// A model's signed distance to its own surface, sampled into a voxel grid.
///
/// Distances are <i>signed</i>: positive outside the surface, negative inside.
///
/// <para>
/// Stored as one byte per voxel rather than a float, encoded linearly over
/// ±<see cref="Range"/>. Distances beyond that range on either side saturate to the end of
/// the encoding rather than being recorded exactly.
/// </para>
/// </summary>
public sealed class MeshDistanceField
{
    public MeshDistanceField(
        FentaTec.Core.Numerics.Vector3f origin,
        FentaTec.Core.Numerics.Vector3f voxelSize,
        int sizeX, int sizeY, int sizeZ,
        float range,
        byte[] distances)
    {
        ArgumentNullException.ThrowIfNull(distances);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeX);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeY);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeZ);
        // A size product that overflows int would fail this check, except when it wraps to exactly
        // the array's length.
        if (distances.Length != sizeX * sizeY * sizeZ)
        {
            throw new ArgumentException(
                $"A {sizeX}x{sizeY}x{sizeZ} field needs {sizeX * sizeY * sizeZ} values, got {distances.Length}.",
                nameof(distances));
        }

        Origin = origin;
        VoxelSize = voxelSize;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
        Range = range;
        Distances = distances;
    }

    /// <summary>World-space position of the field's minimum corner.</summary>
    public FentaTec.Core.Numerics.Vector3f Origin { get; }

    /// <summary>World-space size of one voxel, per axis.</summary>
    public FentaTec.Core.Numerics.Vector3f VoxelSize { get; }

    public int SizeX { get; }
    public int SizeY { get; }
    public int SizeZ { get; }

    /// <summary>
    /// Encoding range, world units. Distances up to ±<see cref="Range"/> are recoverable; anything
    /// beyond that on either side saturates to the end of the encoding.
    /// </summary>
    public float Range { get; }

    /// <summary>One byte per voxel, X-fastest, then Y, then Z.</summary>
    public byte[] Distances { get; }

    /// <summary>The field's maximum corner — the far end of its world-space bounds.</summary>
    public FentaTec.Core.Numerics.Vector3f Extent => new(
        Origin.X + VoxelSize.X * SizeX,
        Origin.Y + VoxelSize.Y * SizeY,
        Origin.Z + VoxelSize.Z * SizeZ);

    /// <summary>Total voxel count across all three axes.</summary>
    public int VoxelCount => SizeX * SizeY * SizeZ;

    /// <summary>
    /// Distance from <paramref name="point"/> to the box spanned by this field's voxel centres —
    /// zero for a point inside it, so a caller can tell a point genuinely inside the sampled
    /// volume apart from one that only reads a value through the clamp in <see cref="Sample"/>.
    /// </summary>
    public float DistanceOutsideSampledRegion(FentaTec.Core.Numerics.Vector3f point)
    {
        // The sampled box runs between the first and last voxel centres, half a voxel inside the
        // field's bounds, because Sample reads values at voxel centres.
        float minX = Origin.X + VoxelSize.X * 0.5f;
        float minY = Origin.Y + VoxelSize.Y * 0.5f;
        float minZ = Origin.Z + VoxelSize.Z * 0.5f;
        float maxX = Origin.X + VoxelSize.X * (SizeX - 0.5f);
        float maxY = Origin.Y + VoxelSize.Y * (SizeY - 0.5f);
        float maxZ = Origin.Z + VoxelSize.Z * (SizeZ - 0.5f);
        // Each axis gives the gap past whichever face the point lies beyond, or zero inside; a
        // corner region combines all three gaps.
        float dx = MathF.Max(MathF.Max(minX - point.X, 0f), point.X - maxX);
        float dy = MathF.Max(MathF.Max(minY - point.Y, 0f), point.Y - maxY);
        float dz = MathF.Max(MathF.Max(minZ - point.Z, 0f), point.Z - maxZ);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Encodes a signed distance (<paramref name="distance"/>, positive outside the surface)
    /// into one byte. Clamps — distances beyond ±<paramref name="range"/> saturate to the
    /// encoding's ends.
    /// </summary>
    public static byte Encode(float distance, float range)
    {
        // A zero range makes this division infinite or NaN; infinities clamp to ±1, but a zero
        // distance gives NaN.
        float normalized = MathF.Max(-1f, MathF.Min(1f, distance / range));
        // Example: with range 2, a distance of 0.5 normalizes to 0.25 and maps to round(0.625 *
        // 255) = 159; -2 maps to 0 and +2 to 255.
        return (byte)Math.Clamp((int)MathF.Round((normalized * 0.5f + 0.5f) * 255f), 0, 255);
    }

    /// <summary>Decodes a byte back to a signed distance — the inverse of <see cref="Encode"/> within one step.</summary>
    public static float Decode(byte value, float range) => ((value / 255f) * 2f - 1f) * range;

    /// <summary>Point-samples one voxel, clamped to the field's own bounds — X-fastest, then Y, then Z.</summary>
    public float At(int x, int y, int z)
    {
        // Out-of-range indices repeat the edge voxels, which is what lets Sample read past the
        // grid without a bounds check.
        int cx = Math.Clamp(x, 0, SizeX - 1);
        int cy = Math.Clamp(y, 0, SizeY - 1);
        int cz = Math.Clamp(z, 0, SizeZ - 1);
        // X is the fastest-varying index, so the offset is (z * SizeY + y) * SizeX + x, matching
        // the layout of Distances.
        return Decode(Distances[(cz * SizeY + cy) * SizeX + cx], Range);
    }

    /// <summary>
    /// Trilinear sample at a world-space point, clamped to the field's own bounds. Clamping
    /// rather than zeroing outside: a point a hair past the field's bounds still gets the
    /// nearest voxels' own distance.
    /// </summary>
    public float Sample(FentaTec.Core.Numerics.Vector3f point)
    {
        // The half-voxel shift puts voxel centres on integer coordinates, so a point at a voxel
        // centre reads that voxel exactly.
        float fx = (point.X - Origin.X) / VoxelSize.X - 0.5f;
        float fy = (point.Y - Origin.Y) / VoxelSize.Y - 0.5f;
        float fz = (point.Z - Origin.Z) / VoxelSize.Z - 0.5f;
        int x0 = (int)MathF.Floor(fx);
        int y0 = (int)MathF.Floor(fy);
        int z0 = (int)MathF.Floor(fz);
        // Floor keeps each weight in [0, 1) even for negative coordinates, where truncation would
        // round toward zero.
        float tx = fx - x0, ty = fy - y0, tz = fz - z0;

        float c000 = At(x0, y0, z0), c100 = At(x0 + 1, y0, z0);
        float c010 = At(x0, y0 + 1, z0), c110 = At(x0 + 1, y0 + 1, z0);
        float c001 = At(x0, y0, z0 + 1), c101 = At(x0 + 1, y0, z0 + 1);
        float c011 = At(x0, y0 + 1, z0 + 1), c111 = At(x0 + 1, y0 + 1, z0 + 1);

        // Interpolation runs along X first, then Y, then Z; all eight corners are clamped through
        // At.
        float c00 = c000 + (c100 - c000) * tx;
        float c10 = c010 + (c110 - c010) * tx;
        float c01 = c001 + (c101 - c001) * tx;
        float c11 = c011 + (c111 - c011) * tx;
        float c0 = c00 + (c10 - c00) * ty;
        float c1 = c01 + (c11 - c01) * ty;
        return c0 + (c1 - c0) * tz;
    }

    public override string ToString()
        => $"MeshDistanceField {SizeX}x{SizeY}x{SizeZ} range={Range:0.##} ({VoxelCount / 1024} KiB)";
}
