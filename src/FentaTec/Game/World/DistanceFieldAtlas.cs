using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Several mesh fields laid out as one volume. Each slot keeps its field's own range, so voxels are
/// copied as stored instead of being rescaled to one shared range.
/// </summary>
public sealed class DistanceFieldAtlas
{
    public readonly record struct Slot(Vector3f Corner, Vector3f Size, Vector3f Origin, Vector3f VoxelSize, float Range);

    private DistanceFieldAtlas(byte[] volume, int width, int height, int depth,
        int slotX, int slotY, int slotZ, Slot[] slots)
    {
        Volume = volume;
        Width = width;
        Height = height;
        Depth = depth;
        SlotWidth = slotX;
        SlotHeight = slotY;
        SlotDepth = slotZ;
        Slots = slots;
    }

    public byte[] Volume { get; }

    public int Width { get; }

    public int Height { get; }

    public int Depth { get; }

    public int SlotWidth { get; }

    public int SlotHeight { get; }

    public int SlotDepth { get; }

    public Slot[] Slots { get; }

    public int VoxelCount => Width * Height * Depth;

    /// <summary>
    /// Packs the fields into a single roughly cubic volume, one grid cell each, every cell as large
    /// as the largest field on each axis. Distance 255 fills the voxels no field covers.
    /// </summary>
    public static DistanceFieldAtlas Build(IReadOnlyList<MeshDistanceField> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        if (fields.Count == 0)
        {
            // No fields gives a zero-sized volume with no slots, so Sample throws for every index.
            return new DistanceFieldAtlas([], 0, 0, 0, 0, 0, 0, []);
        }

        int slotX = 0;
        int slotY = 0;
        int slotZ = 0;
        foreach (MeshDistanceField field in fields)
        {
            slotX = Math.Max(slotX, field.SizeX);
            slotY = Math.Max(slotY, field.SizeY);
            slotZ = Math.Max(slotZ, field.SizeZ);
        }

        // Grid is sized near a cube. For 10 fields: cbrt(10)≈2.15 gives 3 cells in X,
        // sqrt(10/3)≈1.83 gives 2 in Y, and ceil(10/6) gives 2 in Z, for 12 cells.
        int cellsX = Math.Max((int)MathF.Ceiling(MathF.Cbrt(fields.Count)), 1);
        int cellsY = Math.Max((int)MathF.Ceiling(MathF.Sqrt(fields.Count / (float)cellsX)), 1);
        int cellsZ = Math.Max((fields.Count + (cellsX * cellsY) - 1) / (cellsX * cellsY), 1);
        int width = cellsX * slotX;
        int height = cellsY * slotY;
        int depth = cellsZ * slotZ;
        byte[] volume = new byte[width * height * depth];
        // Voxels outside every field, including the unused part of a cell holding a smaller field,
        // read as 255.
        Array.Fill(volume, (byte)255);
        Slot[] slots = new Slot[fields.Count];
        for (int index = 0; index < fields.Count; index++)
        {
            MeshDistanceField field = fields[index];
            // Cells fill X first, then Y, then Z, in the order of the fields list. Slot indices
            // match field indices.
            int cellX = index % cellsX;
            int cellY = (index / cellsX) % cellsY;
            int cellZ = index / (cellsX * cellsY);
            int cornerX = cellX * slotX;
            int cornerY = cellY * slotY;
            int cornerZ = cellZ * slotZ;
            for (int z = 0; z < field.SizeZ; z++)
            {
                for (int y = 0; y < field.SizeY; y++)
                {
                    int source = ((z * field.SizeY) + y) * field.SizeX;
                    // The volume is laid out with X fastest, then Y, then Z. Sample must use the
                    // same formula.
                    int target = (((cornerZ + z) * height) + cornerY + y) * width + cornerX;
                    // Copies one whole X row of the field. Bytes are stored as-is, which is why
                    // each slot keeps its own range.
                    Array.Copy(field.Distances, source, volume, target, field.SizeX);
                }
            }
            // Corner is in voxels within the atlas. Origin and VoxelSize stay in world units for
            // Sample.
            slots[index] = new Slot(
                new Vector3f(cornerX, cornerY, cornerZ),
                new Vector3f(field.SizeX, field.SizeY, field.SizeZ),
                field.Origin,
                field.VoxelSize,
                field.Range);
        }
        return new DistanceFieldAtlas(volume, width, height, depth, slotX, slotY, slotZ, slots);
    }

    /// <summary>
    /// The field's decoded distance at a world point, read from the nearest voxel with the point
    /// clamped to the field's bounds.
    /// </summary>
    public float Sample(int index, Vector3f point)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Slots.Length);

        Slot slot = Slots[index];
        // Floor rather than truncation, so points just below the origin map to -1 before clamping.
        int x = (int)MathF.Floor((point.X - slot.Origin.X) / slot.VoxelSize.X);
        int y = (int)MathF.Floor((point.Y - slot.Origin.Y) / slot.VoxelSize.Y);
        int z = (int)MathF.Floor((point.Z - slot.Origin.Z) / slot.VoxelSize.Z);
        // Points outside the field read the nearest edge voxel instead of failing.
        x = Math.Clamp(x, 0, (int)slot.Size.X - 1);
        y = Math.Clamp(y, 0, (int)slot.Size.Y - 1);
        z = Math.Clamp(z, 0, (int)slot.Size.Z - 1);

        int cellX = (int)slot.Corner.X;
        int cellY = (int)slot.Corner.Y;
        int cellZ = (int)slot.Corner.Z;
        int voxel = (((cellZ + z) * Height + cellY + y) * Width) + cellX + x;
        // Decodes with this slot's range, not a shared one.
        return MeshDistanceField.Decode(Volume[voxel], slot.Range);
    }

    public override string ToString()
    {
        // One byte per voxel, so the voxel count divided by 1024 is KiB, rounded down.
        return $"DistanceFieldAtlas {Width}x{Height}x{Depth}, {Slots.Length} field(s), {VoxelCount / 1024} KiB";
    }
}
