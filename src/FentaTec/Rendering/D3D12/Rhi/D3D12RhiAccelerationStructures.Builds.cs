/*
 * Translates the RHI's acceleration-structure requests into Direct3D 12 calls. Every path first
 * turns the RHI triangle geometries into a managed array of D3D12 geometry descriptions, then pins
 * that array so its address can go into the build inputs. Bottom-level sizes, bottom-level builds
 * or refits, and top-level builds over an instance buffer all share the same input shape. The
 * barrier helper records the global barrier that must separate a build from the commands that use
 * its result.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Bottom-level sizes, and recording the builds.</summary>
internal sealed partial class D3D12RhiAccelerationStructures
{
    /// <inheritdoc/>
    public unsafe RhiAccelerationStructureSizes BottomLevelSizes(ReadOnlySpan<RhiTriangleGeometry> geometries,
        RhiAccelerationBuildOptions flags)
    {
        // A geometry span that is empty gives an empty array and NumDescs 0.
        RaytracingGeometryDesc[] descs = Geometries(geometries);
        fixed (RaytracingGeometryDesc* first = descs)
        {
            BuildRaytracingAccelerationStructureInputs inputs = new()
            {
                Type = RaytracingAccelerationStructureType.BottomLevel,
                Flags = BuildFlags(flags, update: false),
                NumDescs = (uint)descs.Length,
                DescsLayout = ElementsLayout.Array,
                PGeometryDescs = first,
            };
            // The inputs live on the stack and point into the pinned array, so the sizes must be
            // queried inside the fixed block.
            return Sizes(&inputs);
        }
    }

    /// <summary>
    /// Records a bottom-level build, or a refit of the structure in place when the build asks for an
    /// update.
    /// </summary>
    private static unsafe void RecordBottomLevel(D3D12RhiCommandEncoder encoder, in RhiBottomLevelBuild build)
    {
        // The destination must be the D3D12 implementation; any other IRhi structure throws here
        // on the cast.
        var destination = (D3D12RhiAccelerationStructure)build.Destination;
        RaytracingGeometryDesc[] descs = Geometries(build.Geometries.Span);
        // The geometry descriptions are read as the build is recorded; only the buffers they name
        // have to outlive the list.
        fixed (RaytracingGeometryDesc* first = descs)
        {
            // When updating, the source and the destination are the same address, so the structure
            // is refitted in place; a source of 0 asks for a fresh build. The scratch address is
            // the scratch buffer's base plus the build's own offset.
            BuildRaytracingAccelerationStructureDesc desc = new()
            {
                DestAccelerationStructureData = destination.GpuAddress,
                Inputs = new()
                {
                    Type = RaytracingAccelerationStructureType.BottomLevel,
                    Flags = BuildFlags(build.Flags, build.Update),
                    NumDescs = (uint)descs.Length,
                    DescsLayout = ElementsLayout.Array,
                    PGeometryDescs = first,
                },
                SourceAccelerationStructureData = build.Update ? destination.GpuAddress : 0,
                ScratchAccelerationStructureData = Address(build.Scratch) + build.ScratchOffset,
            };
            // No post-build info is asked for: the count is 0 and the pointer null.
            encoder.List->BuildRaytracingAccelerationStructure(&desc, 0, null);
        }
    }

    /// <summary>Records a top-level build over the instance records.</summary>
    private static unsafe void RecordTopLevel(D3D12RhiCommandEncoder encoder, in RhiTopLevelBuild build)
    {
        // A top-level build never refits: update is always false and no source address is set.
        var destination = (D3D12RhiAccelerationStructure)build.Destination;
        // The instance records are read by the GPU from the Instances buffer, starting at
        // InstanceOffset and running InstanceCount records, so that buffer must be filled before
        // the build runs.
        BuildRaytracingAccelerationStructureDesc desc = new()
        {
            DestAccelerationStructureData = destination.GpuAddress,
            Inputs = new()
            {
                Type = RaytracingAccelerationStructureType.TopLevel,
                Flags = BuildFlags(build.Flags, update: false),
                NumDescs = (uint)build.InstanceCount,
                DescsLayout = ElementsLayout.Array,
                InstanceDescs = Address(build.Instances) + build.InstanceOffset,
            },
            ScratchAccelerationStructureData = Address(build.Scratch) + build.ScratchOffset,
        };
        encoder.List->BuildRaytracingAccelerationStructure(&desc, 0, null);
    }

    /// <summary>A global barrier between the given stages and accesses.</summary>
    private static unsafe void Barrier(D3D12RhiCommandEncoder encoder, BarrierSync syncBefore, BarrierAccess accessBefore,
        BarrierSync syncAfter, BarrierAccess accessAfter)
    {
        GlobalBarrier barrier = new()
        {
            SyncBefore = syncBefore, AccessBefore = accessBefore, SyncAfter = syncAfter, AccessAfter = accessAfter,
        };
        // The group points at the stack barrier, so it is only valid for this one call.
        BarrierGroup group = new() { Type = BarrierType.Global, NumBarriers = 1, PGlobalBarriers = &barrier };
        encoder.List->Barrier(1, &group);
    }

    /// <summary>
    /// Triangle geometries: float3 positions, 16-bit indices from the geometry's first index, three
    /// to a primitive.
    /// </summary>
    private static RaytracingGeometryDesc[] Geometries(ReadOnlySpan<RhiTriangleGeometry> geometries)
    {
        // One description per geometry, in the same order as the span.
        var descs = new RaytracingGeometryDesc[geometries.Length];
        for (int i = 0; i < geometries.Length; i++)
        {
            RhiTriangleGeometry geometry = geometries[i];
            // IndexCount is three per primitive: 100 primitives give 300 indices. The index buffer
            // starts FirstIndex × IndexStride bytes into the Indices buffer, so a geometry can
            // share one index buffer with others.
            descs[i] = new RaytracingGeometryDesc
            {
                Type = RaytracingGeometryType.Triangles,
                Flags = geometry.Opaque ? RaytracingGeometryFlags.Opaque : RaytracingGeometryFlags.None,
                Triangles = new()
                {
                    IndexFormat = Format.FormatR16Uint,
                    VertexFormat = Format.FormatR32G32B32Float,
                    IndexCount = geometry.PrimitiveCount * 3,
                    VertexCount = geometry.VertexCount,
                    IndexBuffer = Address(geometry.Indices) + geometry.FirstIndex * RhiTriangleGeometry.IndexStride,
                    VertexBuffer = new() { StartAddress = Address(geometry.Vertices), StrideInBytes = geometry.VertexStride },
                },
            };
        }
        return descs;
    }
}
