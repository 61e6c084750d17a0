using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

public sealed partial class GlobalDistanceField
{
    /// <summary>
    /// The distance one level's bytes cover either side of a surface: four of its voxels, the
    /// range the build shader encodes with.
    /// </summary>
    public float RangeOfLevel(int level) => RangeOf(_settings.VoxelSizeOf(level));

    /// <summary>
    /// Moves the levels to follow the eye and rebuilds those that moved or were never built, finest
    /// first, at most <see cref="MaxRebuildsPerFrame"/> a call; a level left over waits for the
    /// next call. Each level snaps to whole cells measured from <see cref="LevelOrigin"/>, so a
    /// small step of the eye rebuilds nothing. Returns how many levels were rebuilt.
    /// </summary>
    public int Update(Vector3d eye)
    {
        if (_disposed)
        {
            return 0;
        }

        int rebuilt = 0;
        for (int level = 0; level < _settings.Levels && rebuilt < MaxRebuildsPerFrame; level++)
        {
            float voxel = _settings.VoxelSizeOf(level);
            double edge = (double)voxel * _settings.Resolution;
            double cell = edge / _settings.CellsPerAxis;
            // The level's lowest corner, with the eye in its middle cell.
            Vector3d corner = new(
                Snap(eye.X - _levelOrigin.X, cell) + _levelOrigin.X - (edge * 0.5),
                Snap(eye.Y - _levelOrigin.Y, cell) + _levelOrigin.Y - (edge * 0.5),
                Snap(eye.Z - _levelOrigin.Z, cell) + _levelOrigin.Z - (edge * 0.5));
            if (_built[level] && Same(_origins[level], corner))
            {
                continue;
            }

            Build(level, corner, voxel, cell);
            _origins[level] = corner;
            _built[level] = true;
            rebuilt++;
        }

        return rebuilt;
    }

    /// <summary>The offset rounded to the nearest whole cell.</summary>
    private static double Snap(double offset, double cell) => Math.Round(offset / cell) * cell;

    /// <summary>
    /// Lists under each cell of the level the placed fields whose bounds, grown by the level's
    /// range, reach into it, then runs the build shader over the level's slices.
    /// </summary>
    private void Build(int level, Vector3d corner, float voxel, double cell)
    {
        int cells = _settings.CellsPerAxis;
        float range = RangeOf(voxel);
        var placed = _scene.Describe();
        var lists = new List<int>[_settings.CellsPerLevel];
        for (int index = 0; index < placed.Length; index++)
        {
            var instance = placed[index];
            Vector3d low = instance.BoundsMin - corner;
            Vector3d high = instance.BoundsMax - corner;
            double edge = cell * cells;
            // A field that stays out of the level's box, range included, is listed nowhere.
            if (high.X < -range || high.Y < -range || high.Z < -range
                || low.X > edge + range || low.Y > edge + range || low.Z > edge + range)
            {
                continue;
            }

            for (int z = CellIndex(low.Z - range, (float)cell, cells, 0); z <= CellIndex(high.Z + range, (float)cell, cells, 0); z++)
            {
                for (int y = CellIndex(low.Y - range, (float)cell, cells, 0); y <= CellIndex(high.Y + range, (float)cell, cells, 0); y++)
                {
                    for (int x = CellIndex(low.X - range, (float)cell, cells, 0); x <= CellIndex(high.X + range, (float)cell, cells, 0); x++)
                    {
                        (lists[((z * cells) + y) * cells + x] ??= []).Add(index);
                    }
                }
            }
        }

        // Each cell's first entry, then one past the last cell, so cell i runs from offsets[i]
        // to offsets[i + 1].
        var offsets = new int[_settings.CellsPerLevel + 1];
        var indices = new List<int>();
        for (int i = 0; i < lists.Length; i++)
        {
            offsets[i] = indices.Count;
            if (lists[i] is { } list)
            {
                indices.AddRange(list);
            }
        }

        offsets[^1] = indices.Count;
        if (indices.Count == 0)
        {
            indices.Add(0);
        }

        _device.UpdateStorageBuffer<int>(_cellOffsets, offsets);
        _device.UpdateStorageBuffer<int>(_cellIndices, indices.ToArray());

        _device.BindImage(0, _clipmaps, ImageAccess.Write);
        _device.SetVolumeTexture(0, _atlasTexture);
        _device.BindStorageBuffer(0, _instances);
        _device.BindStorageBuffer(1, _cellOffsets);
        _device.BindStorageBuffer(2, _cellIndices);
        // The shader works from the level origin the instance rows were written against.
        _device.SetComputeUniform(_build, "uLevelCorner",
            (float)(corner.X - _levelOrigin.X), (float)(corner.Y - _levelOrigin.Y), (float)(corner.Z - _levelOrigin.Z), voxel);
        _device.SetComputeUniform(_build, "uLevel", level);
        _device.SetComputeUniform(_build, "uResolution", _settings.Resolution);
        _device.SetComputeUniform(_build, "uCellsPerAxis", cells);
        int groups = (_settings.Resolution + 3) / 4;
        _device.Dispatch(_build, groups, groups, groups);
        _device.MemoryBarrier(MemoryBarrierScope.Image);
        _device.BindImage(0, TextureHandle.None, ImageAccess.Write);
    }
}
