/*
 * Keeps the instance list for a top-level acceleration structure and produces one build
 * description per call to DescribeBuild. SetInstances copies instances into a fixed staging array.
 * DescribeBuild uploads that array into an instance buffer and picks a structure. Each comes from
 * its own pool and is reused only when its last frame tag is at or below the completed frame;
 * otherwise a new one is created and added to the pool. Structure reports the structure picked by
 * the latest DescribeBuild, and Dispose disposes every pooled buffer and structure.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

internal sealed class TopLevelStructure : IDisposable
{
    private readonly IRhiDevice _device;
    private readonly IRhiAccelerationStructures _structures;
    private readonly int _capacity;
    private readonly RhiAccelerationInstance[] _staged;
    private IRhiAccelerationStructure _current;
    private readonly ulong _structureSize;
    private bool _disposed;

    private readonly List<(IRhiBuffer Buffer, ulong GpuFrame)> _instancePool = [];
    private readonly List<(IRhiAccelerationStructure Structure, ulong GpuFrame)> _structurePool = [];

    public TopLevelStructure(IRhiDevice device, IRhiAccelerationStructures structures, int capacity)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(structures);
        _device = device;
        _structures = structures;
        // A zero or negative capacity still sizes the staging array and the size estimate for one
        // instance.
        _capacity = Math.Max(1, capacity);
        _staged = new RhiAccelerationInstance[_capacity];
        // Sizes are estimated once, for the full capacity, so any pooled structure fits any
        // instance count up to capacity and can be reused whatever the current count is.
        RhiAccelerationStructureSizes estimate = structures.TopLevelSizes(_capacity, Flags);
        BuildScratchSize = estimate.BuildScratchSize;
        _structureSize = estimate.StructureSize;
    }

    public IRhiAccelerationStructure Structure => _current;

    /// <summary>
    /// Counts pooled structures only, each at the estimated structure size; instance buffers are
    /// not included.
    /// </summary>
    public ulong PooledBytes => (ulong)_structurePool.Count * _structureSize;

    public ulong BuildScratchSize { get; }

    public int InstanceCount { get; private set; }

    public int Capacity => _capacity;

    private static RhiAccelerationBuildOptions Flags => RhiAccelerationBuildOptions.PreferFastTrace;

    /// <summary>
    /// Copies the instance list into the upload staging, which the next build consumes.
    /// </summary>
    public void SetInstances(ReadOnlySpan<RhiAccelerationInstance> instances)
    {
        // The check throws before copying, so the staged data and InstanceCount stay unchanged on
        // failure.
        if (instances.Length > _capacity)
        {
            throw new ArgumentException(
                $"The scene holds at most {_capacity} instances but {instances.Length} were given.", nameof(instances));
        }

        // A shorter list leaves older entries in the tail of the staging array, but only the first
        // InstanceCount entries are uploaded.
        instances.CopyTo(_staged);
        InstanceCount = instances.Length;
    }

    /// <summary>
    /// Describes the next build: uploads the staged instances into an instance buffer and takes a
    /// structure, both from those the GPU has finished with, so a build in flight keeps its own.
    /// </summary>
    public RhiTopLevelBuild DescribeBuild((IRhiBuffer Buffer, ulong Length) scratch, ulong frame, ulong completedFrame)
    {
        IRhiBuffer instances = AcquireInstanceBuffer(frame, completedFrame);
        RhiDeviceWrites.WriteBuffer(_device, instances, 0, _staged.AsSpan(0, InstanceCount));

        IRhiAccelerationStructure structure = AcquireStructure(frame, completedFrame);
        // Set here so Structure already names this structure before the described build has run.
        _current = structure;
        return new RhiTopLevelBuild(structure, instances, 0, InstanceCount, Flags, scratch.Buffer, scratch.Length);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before disposing, so a repeated call returns early instead of disposing
        // the pooled objects twice.
        _disposed = true;
        foreach ((IRhiAccelerationStructure structure, _) in _structurePool)
        {
            structure.Dispose();
        }

        foreach ((IRhiBuffer buffer, _) in _instancePool)
        {
            buffer.Dispose();
        }

        _structurePool.Clear();
        _instancePool.Clear();
    }

    private IRhiBuffer AcquireInstanceBuffer(ulong frame, ulong completedFrame)
    {
        for (int index = 0; index < _instancePool.Count; index++)
        {
            (IRhiBuffer buffer, ulong gpuFrame) = _instancePool[index];
            // Example: an entry tagged frame 7 is reused when completedFrame is 7 and retagged
            // with the current frame; when completedFrame is 6 it is skipped. The first match in
            // list order wins.
            if (gpuFrame <= completedFrame)
            {
                _instancePool[index] = (buffer, frame);
                return buffer;
            }
        }

        // Sized for the full capacity, for example 100 instances times
        // RhiAccelerationInstance.Size bytes, so one buffer serves any count.
        RhiBufferDescriptor descriptor = new((ulong)_capacity * (ulong)RhiAccelerationInstance.Size,
            RhiBufferUsage.RayTracingInput | RhiBufferUsage.Storage, "traced world instances");

        IRhiBuffer created = _device.CreateBuffer(descriptor);
        _instancePool.Add((created, frame));
        return created;
    }

    private IRhiAccelerationStructure AcquireStructure(ulong frame, ulong completedFrame)
    {
        for (int index = 0; index < _structurePool.Count; index++)
        {
            (IRhiAccelerationStructure structure, ulong gpuFrame) = _structurePool[index];
            if (gpuFrame <= completedFrame)
            {
                _structurePool[index] = (structure, frame);
                return structure;
            }
        }

        RhiAccelerationStructureDescriptor description = new(
            Kind: RhiAccelerationStructureKind.TopLevel, Size: _structureSize, Label: "world");

        IRhiAccelerationStructure created = _structures.Create(description);
        _structurePool.Add((created, frame));
        return created;
    }
}
