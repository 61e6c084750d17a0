using System.Buffers;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Presentation.Lighting;

/// <summary>Nested distance-field clipmaps for the level.</summary>
/// <remarks>
/// <para>
/// Each level is a cube of <see cref="GlobalDistanceFieldSettings.Resolution"/>
/// cells whose edge grows with every level, so the volume is spent where it is
/// needed and the coarser levels reach further out.
/// </para>
/// <para>
/// At most <see cref="MaxRebuildsPerFrame"/> levels are rebuilt per call, so the
/// cost stays flat.
/// </para>
/// <para>
/// One 3D texture array holds all the levels, stacked along its depth.
/// </para>
/// </remarks>
public sealed partial class GlobalDistanceField : IDisposable
{
    private const string LogCategory = "DistanceField";

    /// <summary>What <c>DistanceFieldClipmapBuild.hlsl</c> reads for each object.</summary>
    private const int FloatsPerInstance = 28;

    private readonly IGraphicsDevice _device;
    private readonly GlobalDistanceFieldSettings _settings;
    private readonly SceneDistanceField _scene;
    private readonly Vector3d _levelOrigin;
    private readonly TextureHandle _atlasTexture;
    private readonly TextureHandle _clipmaps;
    private readonly ComputeShaderHandle _build;

    private readonly StorageBufferHandle _instances;
    private readonly StorageBufferHandle _cellOffsets;
    private readonly StorageBufferHandle _cellIndices;

    private readonly Vector3d[] _origins;
    private readonly bool[] _built;

    private bool _disposed;

    private GlobalDistanceField(
        IGraphicsDevice device,
        IFentaTecLogger logger,
        GlobalDistanceFieldSettings settings,
        SceneDistanceField scene,
        Vector3d levelOrigin,
        TextureHandle atlasTexture,
        TextureHandle clipmaps,
        ComputeShaderHandle build,
        StorageBufferHandle instances,
        StorageBufferHandle cellOffsets,
        StorageBufferHandle cellIndices)
    {
        _device = device;
        _settings = settings;
        _scene = scene;
        _levelOrigin = levelOrigin;
        _atlasTexture = atlasTexture;
        _clipmaps = clipmaps;
        _build = build;
        _instances = instances;
        _cellOffsets = cellOffsets;
        _cellIndices = cellIndices;
        // One origin and one built flag per level, indexed the same way as the slices of the
        // clipmap array.
        _origins = new Vector3d[settings.Levels];
        _built = new bool[settings.Levels];
    }

    /// <summary>3D texture array holding the clipmap stack, for the object lit pass.</summary>
    public TextureHandle Clipmaps => _clipmaps;

    /// <summary>The settings the stack was built with.</summary>
    public GlobalDistanceFieldSettings Settings => _settings;

    /// <summary>The anchor the levels overlap at: the scene's bounding-box centre.</summary>
    /// <remarks>
    /// Independent of where the camera is, so the distances are a function of
    /// position alone.
    /// </remarks>
    public Vector3d LevelOrigin => _levelOrigin;

    /// <summary>Where each level currently sits. Exposed for the logs and the tests.</summary>
    public IReadOnlyList<Vector3d> Origins => _origins;

    /// <summary>
    /// Stacks the levels, and uploads the grid and the atlas they are built from.
    /// Returns null where the backend cannot build them.
    /// </summary>
    public static GlobalDistanceField? Create(
        IGraphicsDevice device,
        SceneDistanceField scene,
        DistanceFieldAtlas atlas,
        GlobalDistanceFieldSettings settings,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(atlas);

        var log = logger ?? NullLogger.Instance;

        if (!device.Capabilities.SupportsCompute)
        {
            log.Information(LogCategory, "No compute on this context; the clipmaps will not be built.");
            return null;
        }

        // An empty atlas leaves the build shader nothing to sample, so the stack is skipped
        // entirely rather than filled with empty levels.
        if (!settings.Enabled || atlas.Slots.Length == 0)
        {
            log.Information(LogCategory, "Nothing to build: no fields, or the settings ask for none.");
            return null;
        }

        var scenePosition = CentreOf(scene);
        // Clamped to at least one, so a scene with no instances still gets buffers of non-zero
        // size.
        var instanceCount = Math.Max(scene.InstanceCount, 1);

        // Handles start out as defaults so that each one the try block never reaches stays at its
        // default value.
        TextureHandle atlasTexture = default;
        TextureHandle clipmaps = default;
        ComputeShaderHandle build = default;
        StorageBufferHandle instances = default;
        StorageBufferHandle cellOffsets = default;
        StorageBufferHandle cellIndices = default;

        try
        {
            atlasTexture = device.CreateVolumeTexture(
                atlas.Width,
                atlas.Height,
                atlas.Depth,
                VolumeFormat.R8,
                "sdf.atlas");

            // Upload straight after creation, because the build pass samples the atlas and needs
            // its contents in place first.
            device.UpdateVolumeTexture<byte>(atlasTexture, atlas.Volume);

            // Levels are stacked along the depth axis, so with resolution 64 and 4 levels the
            // texture is 64x64x256, and level n fills slices 64n to 64n+63.
            clipmaps = device.CreateVolumeTexture(
                settings.Resolution,
                settings.Resolution,
                settings.Resolution * settings.Levels,
                VolumeFormat.R8,
                "sdf.clipmaps",
                shaderWritten: true);

            build = device.CreateComputeShader(ShaderModuleId.DistanceFieldClipmapBuild, ShaderVariant.Default, "sdf.clipmap.build");

            // Sized for FloatsPerInstance floats per instance: 10 instances take 10 * 28 * 4 =
            // 1120 bytes.
            instances = device.CreateStorageBuffer(instanceCount * FloatsPerInstance * sizeof(float), "sdf.instances");
            // One entry more than there are cells, so that cell i's range runs from offsets[i] to
            // offsets[i + 1], and the last cell also has an end.
            cellOffsets = device.CreateStorageBuffer((settings.CellsPerLevel + 1) * sizeof(int), "sdf.cell.offsets");

            // A cell can hold every instance that stands under it; allow for that,
            // because the shader writes past the end of its range otherwise and
            // reads another cell's instances. Fixed to the worst case up front, so
            // it never has to be grown later.
            cellIndices = device.CreateStorageBuffer(Math.Max(instanceCount * settings.CellsPerLevel, 1024) * sizeof(int), "sdf.cell.indices");

            var field = new GlobalDistanceField(device, log, settings, scene, scenePosition, atlasTexture, clipmaps, build, instances, cellOffsets, cellIndices);
            // Instances are uploaded only after the field exists, because UploadInstances is an
            // instance method working on the buffers held above.
            field.UploadInstances(atlas);

            log.Information(
                LogCategory,
                $"Clipmaps: {settings.Levels} level(s) of {settings.Resolution} cubed, {settings.NearExtent:0.#} m to {settings.ExtentOf(settings.Levels - 1):0.#} m, " +
                $"atlas {atlas.Width}x{atlas.Height}x{atlas.Depth}.");

            return field;
        }
        catch (GraphicsDeviceException exception)
        {
            // Handles created before the failure are not destroyed here, and a null result tells
            // the caller the stack is missing.
            log.Error(LogCategory, $"The clipmaps could not be built: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether the clipmap build shader compiles on this context. Destroys
    /// whatever it managed to create either way, so it can run every frame
    /// until it succeeds without accumulating objects.
    /// </summary>
    public static bool ValidateShader(IGraphicsDevice device, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        var log = logger ?? NullLogger.Instance;

        if (!device.Capabilities.SupportsCompute)
        {
            return false;
        }

        var shader = default(ComputeShaderHandle);

        try
        {
            // If the compile throws, shader keeps its default value and the finally block still
            // passes it to DestroyComputeShader.
            shader = device.CreateComputeShader(ShaderModuleId.DistanceFieldClipmapBuild, ShaderVariant.Default, "sdf.clipmap.build");
            log.Information(LogCategory, "The clipmap build shader compiles.");
            return true;
        }
        catch (GraphicsDeviceException exception)
        {
            log.Error(LogCategory, $"The clipmap build shader does not compile: {exception.Message}");
            return false;
        }
        finally
        {
            // This runs on success as well, because the check only needs to know the shader
            // compiles and has no use for the object afterwards.
            device.DestroyComputeShader(shader);
        }
    }

    public void Dispose()
    {
        // A second Dispose call returns here, so no handle is destroyed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Released in reverse order of creation.
        _device.DestroyStorageBuffer(_cellIndices);
        _device.DestroyStorageBuffer(_cellOffsets);
        _device.DestroyStorageBuffer(_instances);
        _device.DestroyComputeShader(_build);
        _device.DestroyTexture(_clipmaps);
        _device.DestroyTexture(_atlasTexture);
    }

    /// <summary>
    /// Writes every placed field into the instance buffer the build shader reads, in the scene's
    /// placement order, <see cref="FloatsPerInstance"/> floats each: the world-to-field transform as
    /// three rows (its rotation, then the translation from <see cref="LevelOrigin"/>), then the
    /// field's atlas slot: the slot's corner and the field's reach, the slot's size, the field
    /// grid's local origin and its voxel size.
    /// </summary>
    private void UploadInstances(DistanceFieldAtlas atlas)
    {
        var placed = _scene.Describe();
        int count = Math.Max(placed.Length, 1);
        float[] floats = ArrayPool<float>.Shared.Rent(count * FloatsPerInstance);
        try
        {
            Array.Clear(floats, 0, count * FloatsPerInstance);
            for (int index = 0; index < placed.Length; index++)
            {
                var instance = placed[index];
                // A field with no slot in the atlas is written as all zeros, which reaches nothing.
                if ((uint)instance.FieldIndex >= (uint)atlas.Slots.Length)
                {
                    continue;
                }

                var slot = atlas.Slots[instance.FieldIndex];
                int at = index * FloatsPerInstance;
                // World to field: the offset from the field's position, rotated into its axes
                // (the orientation's columns), so row i gives local axis i.
                var offset = new Vector3d(
                    instance.Position.X - _levelOrigin.X,
                    instance.Position.Y - _levelOrigin.Y,
                    instance.Position.Z - _levelOrigin.Z);
                WriteRow(floats, at, instance.Orientation.Column1, offset);
                WriteRow(floats, at + 4, instance.Orientation.Column2, offset);
                WriteRow(floats, at + 8, instance.Orientation.Column3, offset);
                Write(floats, at + 12, slot.Corner, slot.Range);
                Write(floats, at + 16, slot.Size, 0f);
                Write(floats, at + 20, slot.Origin, 0f);
                Write(floats, at + 24, slot.VoxelSize, 0f);
            }

            _device.UpdateStorageBuffer<float>(_instances, floats.AsSpan(0, count * FloatsPerInstance));
        }
        finally
        {
            ArrayPool<float>.Shared.Return(floats);
        }

        static void WriteRow(float[] into, int at, Vector3f axis, Vector3d offset)
            => Write(into, at, axis, (float)-((axis.X * offset.X) + (axis.Y * offset.Y) + (axis.Z * offset.Z)));

        static void Write(float[] into, int at, Vector3f xyz, float w)
        {
            into[at] = xyz.X;
            into[at + 1] = xyz.Y;
            into[at + 2] = xyz.Z;
            into[at + 3] = w;
        }
    }

    /// <summary>Levels rebuilt per frame at most, so the cost stays flat while moving.</summary>
    private const int MaxRebuildsPerFrame = 2;
    private static Vector3d CentreOf(SceneDistanceField scene)
    {
        var describe = scene.Describe();

        // With no instances the centre falls back to the default vector.
        if (describe.Length == 0)
        {
            return default;
        }

        // Bounds start inverted so the first instance replaces both of them; for example, boxes
        // spanning 0..2 and 4..10 on X give a centre of 5.
        var lower = new Vector3d(double.MaxValue);
        var upper = new Vector3d(double.MinValue);

        foreach (var instance in describe)
        {
            lower = new Vector3d(
                Math.Min(lower.X, instance.BoundsMin.X),
                Math.Min(lower.Y, instance.BoundsMin.Y),
                Math.Min(lower.Z, instance.BoundsMin.Z));

            upper = new Vector3d(
                Math.Max(upper.X, instance.BoundsMax.X),
                Math.Max(upper.Y, instance.BoundsMax.Y),
                Math.Max(upper.Z, instance.BoundsMax.Z));
        }

        // The midpoint of the combined box, so every level is centred on the same point whatever
        // the camera does.
        return new Vector3d((lower.X + upper.X) * 0.5, (lower.Y + upper.Y) * 0.5, (lower.Z + upper.Z) * 0.5);
    }

    /// <summary>Equality within an epsilon, so that rounding alone does not count as a change.</summary>
    private static bool Same(Vector3d a, Vector3d b)
    {
        // Each axis is compared on its own against 1e-6; a move smaller than that on all three
        // axes counts as no change.
        return Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6 && Math.Abs(a.Z - b.Z) < 1e-6;
    }

    /// <summary>The reach of an instance for its voxel size: four voxels.</summary>
    private static float RangeOf(float voxelSize)
    {
        return voxelSize * 4f;
    }

    /// <summary>A cell's index for an offset along one axis, clamped to the grid.</summary>
    private static int CellIndex(double offset, float cellSize, int cells, int bias)
    {
        // Floor rounds toward negative infinity, so -0.5 cells lands in the cell below; the clamp
        // then keeps offsets outside the grid in the edge cells 0 through cells-1.
        return Math.Clamp((int)Math.Floor(offset / cellSize) + bias, 0, cells - 1);
    }
}
