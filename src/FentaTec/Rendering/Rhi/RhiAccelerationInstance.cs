using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Rhi;

/// <summary>
/// One top-level instance record, in the 64-byte layout both ray-tracing APIs read from the instance
/// buffer: a row-major 3x4 object-to-world transform, the 24-bit custom index under an 8-bit mask,
/// a 24-bit hit-group offset under 8 bits of <see cref="RhiAccelerationInstanceOptions"/>, and the
/// bottom-level structure's <see cref="IRhiAccelerationStructure.InstanceReference"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct RhiAccelerationInstance
{
    /// <summary>Bytes per instance record.</summary>
    public const int Size = 64;

    private const uint LowBits = 0xFFFFFF;

    private readonly RhiTransform3x4 _transform;
    private readonly uint _indexAndMask;
    private readonly uint _hitGroupAndOptions;
    private readonly ulong _structureReference;

    private RhiAccelerationInstance(in RhiTransform3x4 transform, uint indexAndMask, uint hitGroupAndOptions,
        ulong structureReference)
    {
        _transform = transform;
        _indexAndMask = indexAndMask;
        _hitGroupAndOptions = hitGroupAndOptions;
        _structureReference = structureReference;
    }

    /// <summary>The bottom-level structure this instance places.</summary>
    public ulong StructureReference => _structureReference;

    /// <summary>
    /// An instance of the structure at <paramref name="structureReference"/>, placed by the top three
    /// rows of <paramref name="transform"/> (column vectors, translation in M14, M24, M34). Only the
    /// low 24 bits of <paramref name="instanceCustomIndex"/> are kept; the hit-group offset is 0.
    /// </summary>
    public static RhiAccelerationInstance Create(in Matrix4f transform, uint instanceCustomIndex, byte mask,
        RhiAccelerationInstanceOptions options, ulong structureReference)
    {
        RhiTransform3x4 rows = default;
        rows[0] = transform.M11; rows[1] = transform.M12; rows[2] = transform.M13; rows[3] = transform.M14;
        rows[4] = transform.M21; rows[5] = transform.M22; rows[6] = transform.M23; rows[7] = transform.M24;
        rows[8] = transform.M31; rows[9] = transform.M32; rows[10] = transform.M33; rows[11] = transform.M34;
        return new RhiAccelerationInstance(rows, Pack(instanceCustomIndex, mask), (uint)options << 24,
            structureReference);
    }

    /// <summary>
    /// This instance placed the same way, with the same mask and options, over another structure and
    /// with another custom index (low 24 bits kept).
    /// </summary>
    public RhiAccelerationInstance Repointed(ulong structureReference, uint instanceCustomIndex) =>
        new(_transform, Pack(instanceCustomIndex, (byte)(_indexAndMask >> 24)), _hitGroupAndOptions,
            structureReference);

    private static uint Pack(uint low24, byte high8) => (low24 & LowBits) | ((uint)high8 << 24);
}
