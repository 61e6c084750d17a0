namespace FentaTec.Rendering.Rhi;

/// <summary>One TLAS build over <see cref="RhiAccelerationInstance"/> records. <see cref="Instances"/> and
/// <see cref="Scratch"/> must stay alive through the command list's execution.</summary>
/// <param name="Destination">The top-level structure built.</param>
/// <param name="Instances">Buffer holding the instance records, <see cref="RhiAccelerationInstance.Size"/> bytes apiece.</param>
/// <param name="InstanceOffset">Byte offset of the first instance record in <paramref name="Instances"/>.</param>
/// <param name="InstanceCount">How many instance records the build reads.</param>
/// <param name="Flags">Build options.</param>
/// <param name="Scratch">Build scratch memory, sized from <see cref="IRhiAccelerationStructures.TopLevelSizes"/>.</param>
/// <param name="ScratchOffset">Byte offset of the scratch range in <paramref name="Scratch"/>.</param>
public readonly record struct RhiTopLevelBuild(
    IRhiAccelerationStructure Destination, IRhiBuffer Instances, ulong InstanceOffset, int InstanceCount,
    RhiAccelerationBuildOptions Flags, IRhiBuffer Scratch, ulong ScratchOffset);
