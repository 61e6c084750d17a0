/*
 * Records copies, buffer clears, query resolves, acceleration structure builds and compute passes
 * into one Direct3D 12 command list with its allocator. Each top-level command first passes
 * BeginPassOrCommand, which refuses work after Finish or while a pass is open and rebinds the
 * descriptor heaps if the list was lent out. The command then declares resource uses to a pooled
 * barrier tracker and flushes the resulting barriers before the native call. Buffers declared as
 * copy or storage destinations are collected. Finish closes the list and moves the list,
 * allocator, written buffers and the tracker's hand-offs into a command buffer, leaving the
 * encoder with none of them.
 */
using System.Runtime.InteropServices;
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>The recording object. It owns one allocator and one fresh list.</summary>
internal sealed partial class D3D12RhiCommandEncoder : IRhiCommandEncoder
{
    private readonly D3D12RhiDevice _device;
    private unsafe ID3D12CommandAllocator* _allocator;
    private unsafe ID3D12GraphicsCommandList7* _list;
    /// <summary>
    /// When true, the device's EncoderClosed is called once, from Finish or from Dispose, whichever
    /// ends the encoder first.
    /// </summary>
    private readonly bool _counted;

    // The buffers this list wrote.
    private readonly List<D3D12RhiBuffer> _written = [];
    /// <summary>
    /// Set by BeginComputePass and cleared by EndPass; while it is set, top-level commands and
    /// Finish throw.
    /// </summary>
    private bool _inPass;
    private bool _finished;
    private bool _heapsStale;

    /// <summary>
    /// Rented from a shared pool and given back in Finish, which then nulls the field.
    /// </summary>
    private D3D12BarrierTracker _tracker = D3D12BarrierTracker.Rent();

    public unsafe D3D12RhiCommandEncoder(D3D12RhiDevice device, ID3D12CommandAllocator* allocator,
        ID3D12GraphicsCommandList7* list, string label, bool counted = false)
    {
        _device = device;
        _counted = counted;
        _allocator = allocator;
        _list = list;
        Label = label;
        // A new list has no descriptor heaps, so they are bound before anything is recorded.
        BindHeaps();
    }

    public string Label { get; }
    public D3D12RhiDevice Device => _device;
    public unsafe ID3D12GraphicsCommandList7* List => _list;
    /// <summary>
    /// Mips vary fastest within each array slice, so mip 2 of slice 1 in a 4-mip texture is 2 + 1 *
    /// 4 = 6.
    /// </summary>
    public static uint Subresource(D3D12RhiTexture texture, int mip, int slice)
        => (uint)(mip + (slice * texture.MipLevelCount));

    /// <summary>
    /// The list, for a client that records into it by interop - and, because it
    /// may, bindless heaps must be re-bound before the encoder records again.
    /// </summary>
    public unsafe ID3D12GraphicsCommandList7* LendList()
    {
        _heapsStale = true;
        return _list;
    }

    public IRhiComputePassEncoder BeginComputePass(in RhiComputePassDescriptor descriptor = default)
    {
        BeginPassOrCommand();
        BeginEvent(descriptor.Label);
        // The begin timestamp follows the event's start, and EndPass writes the end timestamp
        // before closing the event, so both timestamps fall inside the marked range.
        WriteTimestamp(descriptor.Timestamps, true);
        _inPass = true;
        return new D3D12RhiComputePassEncoder(this, in descriptor);
    }

    public unsafe void CopyBufferToBuffer(IRhiBuffer source, ulong sourceOffset, IRhiBuffer destination,
        ulong destinationOffset, ulong sizeInBytes)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        BeginPassOrCommand();
        D3D12RhiBuffer dst = (D3D12RhiBuffer)destination, src = (D3D12RhiBuffer)source;
        Use(src, D3D12Use.CopySource);
        Use(dst, D3D12Use.CopyDest);
        FlushBarriers();
        // Each buffer's own Offset places it inside a possibly shared resource, so it is added to
        // the caller's offset.
        _list->CopyBufferRegion(dst.Resource, dst.Offset + destinationOffset, src.Resource, src.Offset + sourceOffset, sizeInBytes);
    }

    public void CopyBufferToTexture(in RhiBufferTextureCopy source, in RhiTextureRegion destination, in RhiExtent3D size)
    {
        BeginPassOrCommand();
        Use((D3D12RhiBuffer)source.Buffer, D3D12Use.CopySource);
        Use((D3D12RhiTexture)destination.Texture, D3D12Use.CopyDest);
        FlushBarriers();
        CopyFootprints((D3D12RhiBuffer)source.Buffer, source.Offset, source.BytesPerRow, source.RowsPerImage,
            (D3D12RhiTexture)destination.Texture, destination.MipLevel, destination.Origin, in size, toTexture: true);
    }

    public void CopyTextureToBuffer(in RhiTextureRegion source, in RhiBufferTextureCopy destination, in RhiExtent3D size)
    {
        BeginPassOrCommand();
        D3D12RhiBuffer buffer = (D3D12RhiBuffer)destination.Buffer;
        Use((D3D12RhiTexture)source.Texture, D3D12Use.CopySource);
        Use(buffer, D3D12Use.CopyDest);
        FlushBarriers();
        CopyFootprints(buffer, destination.Offset, destination.BytesPerRow, destination.RowsPerImage,
            (D3D12RhiTexture)source.Texture, source.MipLevel, source.Origin, in size, toTexture: false);
    }

    public unsafe void CopyTextureToTexture(in RhiTextureRegion source, in RhiTextureRegion destination, in RhiExtent3D size)
    {
        BeginPassOrCommand();
        D3D12RhiTexture src = (D3D12RhiTexture)source.Texture, dst = (D3D12RhiTexture)destination.Texture;
        Use(src, D3D12Use.CopySource);
        Use(dst, D3D12Use.CopyDest);
        FlushBarriers();
        // A 3D texture has its depth in the box, not in subresources.
        bool threeD = src.Descriptor.Dimension == RhiTextureViewDimension.Texture3D;
        // Array textures copy one subresource per layer: 3 layers from source Z 1 read layers 1, 2
        // and 3. A 3D texture runs once, with its depth range held in the box.
        int slices = threeD ? 1 : size.DepthOrArrayLayers;
        for (int z = 0; z < slices; z++)
        {
            TextureCopyLocation from = new()
            {
                PResource = src.Resource, Type = TextureCopyType.SubresourceIndex,
                SubresourceIndex = Subresource(src, source.MipLevel, threeD ? 0 : source.Origin.Z + z),
            };
            TextureCopyLocation to = new()
            {
                PResource = dst.Resource, Type = TextureCopyType.SubresourceIndex,
                SubresourceIndex = Subresource(dst, destination.MipLevel, threeD ? 0 : destination.Origin.Z + z),
            };
            // The box is given in source texels; the destination position is passed separately to
            // CopyTextureRegion.
            Box box = new()
            {
                Left = (uint)source.Origin.X, Top = (uint)source.Origin.Y,
                Front = (uint)(threeD ? source.Origin.Z : 0),
                Right = (uint)(source.Origin.X + size.Width), Bottom = (uint)(source.Origin.Y + size.Height),
                Back = (uint)(threeD ? source.Origin.Z + size.DepthOrArrayLayers : 1),
            };
            // Depth and multisampled copies pass no box.
            bool noBox = src.Format.IsDepth() || src.SampleCount > 1;
            _list->CopyTextureRegion(&to, (uint)destination.Origin.X, (uint)destination.Origin.Y,
                (uint)(threeD ? destination.Origin.Z : 0), &from, noBox ? null : &box);
        }
    }

    public unsafe void ClearBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        BeginPassOrCommand();
        D3D12RhiBuffer target = (D3D12RhiBuffer)buffer;
        Use(target, D3D12Use.CopyDest);
        FlushBarriers();
        // A size of zero means from offset to the end of the buffer.
        ulong size = sizeInBytes == 0 ? buffer.SizeInBytes - offset : sizeInBytes;
        // The device keeps a zeroed buffer; copying from it in whole chunks
        // writes zeroes to the destination.
        D3D12RhiBuffer zeroes = _device.Zeroes;
        // The counter advances by the full zero-buffer size and overshoots on the last chunk,
        // which ends the loop. For example, 10 MiB with a 4 MiB zero buffer copies 4, 4 and 2 MiB.
        for (ulong done = 0; done < size;)
        {
            ulong chunk = Math.Min(zeroes.SizeInBytes, size - done);
            _list->CopyBufferRegion(target.Resource, target.Offset + offset + done, zeroes.Resource, 0, chunk);
            done += zeroes.SizeInBytes;
        }
    }

    public unsafe void ResolveQuerySet(IRhiQuerySet querySet, int firstQuery, int queryCount,
        IRhiBuffer destination, ulong destinationOffset)
    {
        ArgumentNullException.ThrowIfNull(querySet);
        ArgumentNullException.ThrowIfNull(destination);
        BeginPassOrCommand();
        D3D12RhiQuerySet set = (D3D12RhiQuerySet)querySet;
        D3D12RhiBuffer target = (D3D12RhiBuffer)destination;
        Use(target, D3D12Use.CopyDest);
        FlushBarriers();
        _list->ResolveQueryData(set.Heap, set.NativeType, (uint)firstQuery, (uint)queryCount,
            target.Resource, target.Offset + destinationOffset);
    }

    public void BuildAccelerationStructures(ReadOnlySpan<RhiBottomLevelBuild> bottomLevel, RhiTopLevelBuild? topLevel,
        RhiTimestampWrites? timestamps = null)
    {
        BeginPassOrCommand();
        // Support is checked after the state guard, so a finished encoder or an open pass reports
        // that error first.
        if (_device.AccelerationStructures == null)
        {
            throw new NotSupportedException("This device builds no acceleration structures.");
        }
        BeginEvent("acceleration structures");
        // A full barrier precedes the builds so that they follow all earlier work; the timestamps
        // and the debug event bracket only the builds.
        GlobalBarrier();
        WriteTimestamp(timestamps, begin: true);
        D3D12RhiAccelerationStructures.RecordBuilds(this, bottomLevel, topLevel);
        WriteTimestamp(timestamps, begin: false);
        EndEvent();
    }

    // ---- whole-list services the passes use ----

    /// <summary>A full barrier: nothing already recorded may overlap what follows.</summary>
    public void GlobalBarrier()
    {
        _tracker.RequireFull();
        FlushBarriers();
    }

    public unsafe void Use(D3D12RhiTexture texture, D3D12Use use)
        => _tracker.UseTexture(texture, (nint)texture.Resource, use);

    public unsafe void Use(D3D12RhiBuffer buffer, D3D12Use use)
    {
        _tracker.UseBuffer(buffer, (nint)buffer.Resource, use);
        // Only write uses are collected, and Finish hands the collection to the command buffer.
        if (use == D3D12Use.StorageWrite || use == D3D12Use.CopyDest)
        {
            Written(buffer);
        }
    }

    public void Use(D3D12RhiBindGroup group)
    {
        // Each held resource is declared with its recorded use; anything that is not a texture is
        // cast to a buffer.
        foreach ((object held, D3D12Use use) in group.Uses)
        {
            if (held is D3D12RhiTexture texture)
            {
                Use(texture, use);
            }
            else
            {
                Use((D3D12RhiBuffer)held, use);
            }
        }
    }

    public unsafe void FlushBarriers() => _tracker.Flush(_list);

    public unsafe void EndPass(RhiTimestampWrites? timestamps)
    {
        WriteTimestamp(timestamps, begin: false);
        _list->EndEvent();
        _inPass = false;
    }

    public unsafe void WriteTimestamp(RhiTimestampWrites? writes, bool begin)
    {
        if (writes is not { } w)
        {
            return;
        }
        // A null write set, or a negative index for this end of the range, writes nothing.
        int index = begin ? w.BeginIndex : w.EndIndex;
        if (index < 0)
        {
            return;
        }
        D3D12RhiQuerySet set = (D3D12RhiQuerySet)w.QuerySet;
        // Direct3D 12 writes a timestamp through EndQuery alone, with no matching BeginQuery.
        _list->EndQuery(set.Heap, QueryType.Timestamp, (uint)index);
    }

    public unsafe void BeginEvent(string label)
    {
        string text = label.Length > 0 ? label : "pass";
        fixed (char* chars = text)
        {
            // The size counts the terminating null of the pinned string, so "pass" gives (4 + 1) *
            // 2 = 10 bytes.
            _list->BeginEvent(1, chars, (uint)((text.Length + 1) * sizeof(char)));
        }
    }

    public unsafe void EndEvent() => _list->EndEvent();

    // ---- finishing ----

    public unsafe IRhiCommandBuffer Finish(string label = "")
    {
        if (_finished)
        {
            throw new InvalidOperationException("This encoder has already been finished.");
        }
        if (_inPass)
        {
            throw new InvalidOperationException("A pass is still open; end it before finishing the encoder.");
        }
        _finished = true;
        if (_counted)
        {
            // The device count drops before Close, and _finished is already set, so a throwing
            // Close still leaves the encoder ended.
            _device.EncoderClosed();
        }
        D3D12Check.Ok(_list->Close(), "ID3D12GraphicsCommandList::Close");
        D3D12RhiCommandBuffer buffer = new(_list, _allocator, label.Length > 0 ? label : Label,
            [.. _written], _tracker.HandOffs());
        D3D12BarrierTracker.Return(_tracker);
        _tracker = null!;
        _list = null;
        _allocator = null;
        return buffer;
    }

    public unsafe void Dispose()
    {
        // Only an unfinished encoder still owns its list. The list is closed without checking the
        // result and returned to the device, and later calls throw as if finished.
        if (!_finished && _list != null)
        {
            _list->Close();
            _device.ReturnList(_allocator, _list, 0);
            _list = null;
            _allocator = null;
            _finished = true;
            if (_counted)
            {
                _device.EncoderClosed();
            }
        }
    }

    private void Written(D3D12RhiBuffer buffer)
    {
        // A linear search keeps each buffer once, however often it is written.
        if (!_written.Contains(buffer))
        {
            _written.Add(buffer);
        }
    }

    private void BeginPassOrCommand()
    {
        if (_finished)
        {
            throw new InvalidOperationException("This encoder has been finished.");
        }
        if (_inPass)
        {
            throw new InvalidOperationException("A pass is open; end it before recording anything else.");
        }
        // Heaps lent out during a pass are rebound only at the next top-level command.
        if (_heapsStale)
        {
            BindHeaps();
        }
    }

    private unsafe void BindHeaps()
    {
        // The shader-visible heap and the sampler heap, bound together.
        ID3D12DescriptorHeap* heaps = _device.ShaderHeap.Heap;
        ID3D12DescriptorHeap* samplers = _device.SamplerHeap.Heap;
        ID3D12DescriptorHeap** bound = stackalloc ID3D12DescriptorHeap*[] { heaps, samplers };
        // SetDescriptorHeaps replaces every bound heap, and only one heap of each type may be
        // bound, so both heaps go in one call.
        _list->SetDescriptorHeaps(2, bound);
        _heapsStale = false;
    }

    /// <summary>
    /// Only Depth32Float maps to a buffer copy format, R32Float; any other format throws
    /// GraphicsDeviceException.
    /// </summary>
    private static RhiTextureFormat DepthCopyFormat(RhiTextureFormat format) => format switch
    {
        RhiTextureFormat.Depth32Float => RhiTextureFormat.R32Float,
        _ => throw new GraphicsDeviceException($"A {format} texture is not copied to or from a buffer on Direct3D 12."),
    };
}
