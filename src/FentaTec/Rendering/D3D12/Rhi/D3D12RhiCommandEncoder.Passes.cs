/*
 * Records render passes and buffer–texture copies on the D3D12 command list. BeginRenderPass marks
 * every attachment with the state it needs and flushes those barriers once. It then binds the
 * targets, clears what asks for it and sets a full-size viewport and scissor before handing back a
 * pass encoder. CopyFootprints describes the buffer as placed footprints and issues one
 * CopyTextureRegion per array layer, or a single one for a 3D texture.
 */
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;
using Silk.NET.Maths;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Render passes, and copies between buffers and textures.</summary>
internal sealed partial class D3D12RhiCommandEncoder
{
    public unsafe IRhiRenderPassEncoder BeginRenderPass(RhiRenderPassDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Called before any list command of the pass, so whatever state the encoder needs is
        // settled first.
        BeginPassOrCommand();
        BeginEvent(descriptor.Label);
        WriteTimestamp(descriptor.Timestamps, true);

        int count = descriptor.ColorAttachments.Count;
        // At least one slot is allocated so the pointer stays valid for a depth-only pass with no
        // colour attachments.
        CpuDescriptorHandle* targets = stackalloc CpuDescriptorHandle[Math.Max(1, count)];
        for (int i = 0; i < count; i++)
        {
            var view = (D3D12RhiTextureView)descriptor.ColorAttachments[i].View;
            // Use only queues the transition; nothing changes state until FlushBarriers runs
            // below.
            Use(view.Owner, D3D12Use.RenderTarget);
            targets[i] = view.RenderTarget;
        }
        CpuDescriptorHandle depth = default;
        D3D12RhiTextureView? depthView = null;
        if (descriptor.DepthAttachment is { } depthAttachment)
        {
            depthView = (D3D12RhiTextureView)depthAttachment.View;
            // A read-only depth attachment takes the read state and the read-only DSV, so it can
            // be sampled in the same pass.
            Use(depthView.Owner, depthAttachment.DepthReadOnly ? D3D12Use.DepthRead : D3D12Use.DepthWrite);
            depth = depthView.DepthStencil(depthAttachment.DepthReadOnly);
        }
        // Must come before the binding and the clears, which need the attachments already in their
        // target states.
        FlushBarriers();
        // Without a depth attachment a null pointer is passed rather than the default handle.
        _list->OMSetRenderTargets((uint)count, targets, false, depthView is null ? null : &depth);

        // One four-float buffer is reused for every cleared attachment.
        float* color = stackalloc float[4];
        for (int i = 0; i < count; i++)
        {
            RhiColorAttachment attachment = descriptor.ColorAttachments[i];
            if (attachment.Load == RhiLoadOp.Clear)
            {
                color[0] = attachment.ClearValue.R;
                color[1] = attachment.ClearValue.G;
                color[2] = attachment.ClearValue.B;
                color[3] = attachment.ClearValue.A;
                _list->ClearRenderTargetView(targets[i], color, 0, null);
            }
        }
        // Depth is cleared only when the pass asks for a clear and can write depth; a read-only
        // attachment keeps its contents.
        if (descriptor.DepthAttachment is { DepthLoad: RhiLoadOp.Clear, DepthReadOnly: false } cleared && depthView is not null)
        {
            // Formats with stencil also get the stencil cleared, always to 0.
            ClearFlags flags = depthView.Format.HasStencil() ? ClearFlags.Depth | ClearFlags.Stencil : ClearFlags.Depth;
            _list->ClearDepthStencilView(depth, flags, cleared.DepthClearValue, 0, 0, null);
        }

        // The viewport and scissor start as the whole of the first attachment, as the RHI's passes
        // expect; the pass may set its own.
        D3D12RhiTextureView? first = count > 0 ? (D3D12RhiTextureView)descriptor.ColorAttachments[0].View : depthView;
        if (first is not null)
        {
            // The size is the attachment's mip level: 1920 at base mip 2 gives 480, and a 4-pixel
            // mip at level 3 gives 0, clamped to 1.
            int width = Math.Max(1, first.Owner.Width >> first.BaseMipLevel);
            int height = Math.Max(1, first.Owner.Height >> first.BaseMipLevel);
            Viewport viewport = new(0, 0, width, height, 0, 1);
            _list->RSSetViewports(1, &viewport);
            Box2D<int> scissor = new(0, 0, width, height);
            _list->RSSetScissorRects(1, &scissor);
        }

        // Marks the encoder as inside a pass until the returned encoder ends it.
        _inPass = true;
        return new D3D12RhiRenderPassEncoder(this, descriptor);
    }

    /// <summary>
    /// Copies between a buffer laid out in rows <paramref name="bytesPerRow"/> apart (and images
    /// <paramref name="rowsPerImage"/> rows apart, the copy's height when 0) and a region of a
    /// texture's mip, one layer at a time; a 3D texture's depth goes in one copy.
    /// </summary>
    private unsafe void CopyFootprints(D3D12RhiBuffer buffer, ulong offset, int bytesPerRow, int rowsPerImage,
        D3D12RhiTexture texture, int mip, RhiOrigin3D origin, in RhiExtent3D size, bool toTexture)
    {
        // Depth textures are copied through the format DepthCopyFormat gives, not their own.
        RhiTextureFormat format = texture.Format.IsDepth() ? DepthCopyFormat(texture.Format) : texture.Format;
        bool threeD = texture.Descriptor.Dimension == RhiTextureViewDimension.Texture3D;
        // Rows per image default to the row count of the copy's own height in that format.
        int rows = rowsPerImage > 0 ? rowsPerImage : D3D12Translation.RowLayout(format, size.Width, size.Height).Rows;
        // A 3D texture's depth goes in one footprint; an array takes one copy per layer.
        int slices = threeD ? 1 : size.DepthOrArrayLayers;
        uint width = (uint)D3D12Translation.FootprintExtent(format, size.Width);
        uint height = (uint)D3D12Translation.FootprintExtent(format, size.Height);
        for (int z = 0; z < slices; z++)
        {
            TextureCopyLocation bufferLocation = new()
            {
                PResource = buffer.Resource,
                Type = TextureCopyType.PlacedFootprint,
                PlacedFootprint = new PlacedSubresourceFootprint
                {
                    Offset = buffer.Offset + offset + (ulong)z * (ulong)bytesPerRow * (ulong)rows,
                    Footprint = new SubresourceFootprint
                    {
                        Format = D3D12Translation.ViewFormat(format),
                        Width = width,
                        Height = height,
                        Depth = (uint)(threeD ? size.DepthOrArrayLayers : 1),
                        RowPitch = (uint)bytesPerRow,
                    },
                },
            };
            TextureCopyLocation textureLocation = new()
            {
                PResource = texture.Resource,
                Type = TextureCopyType.SubresourceIndex,
                SubresourceIndex = Subresource(texture, mip, threeD ? 0 : origin.Z + z),
            };
            if (toTexture)
            {
                _list->CopyTextureRegion(&textureLocation, (uint)origin.X, (uint)origin.Y, (uint)(threeD ? origin.Z : 0),
                    &bufferLocation, null);
            }
            else
            {
                // For a 2D copy the box spans one slice, from 0 to 1.
                Box box = new()
                {
                    Left = (uint)origin.X, Top = (uint)origin.Y, Front = (uint)(threeD ? origin.Z : 0),
                    Right = (uint)origin.X + width, Bottom = (uint)origin.Y + height,
                    Back = (uint)(threeD ? origin.Z + size.DepthOrArrayLayers : 1),
                };
                // Depth copies pass no box: they take the whole subresource.
                _list->CopyTextureRegion(&bufferLocation, 0, 0, 0, &textureLocation, texture.Format.IsDepth() ? null : &box);
            }
        }
    }
}
