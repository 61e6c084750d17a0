/*
 * A disposable acceleration structure reporting its kind, byte size and a 64-bit instance
 * reference.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiAccelerationStructure : IRhiResource
{
    RhiAccelerationStructureKind Kind { get; }

    ulong Size { get; }

    ulong InstanceReference { get; }
}
