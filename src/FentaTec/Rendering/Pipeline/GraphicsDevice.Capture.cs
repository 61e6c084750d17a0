using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Mesh3D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Sky;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice,
    IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice,
    IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Copies the frame into <paramref name="destination"/>: the frame being recorded if
    /// one is open, otherwise the last completed frame if it was captured or retained.
    /// Pixels that cannot be read stay black.
    /// </summary>
    public void CaptureFrame(int width, int height, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        if (destination.Length < width * height)
        {
            throw new ArgumentException("The destination is shorter than the capture rectangle.", nameof(destination));
        }

        // Only width*height pixels are written, even when the destination is longer.
        Span<Bgra32> target = destination.Slice(0, width * height);
        // Everything starts black, so a timeout, an unreadable frame or a smaller source leaves
        // black pixels rather than stale caller data.
        target.Fill(Bgra32.Black);
        // Each request resets this to 3, and each copy into a capture buffer counts it down by
        // one, stopping at zero.
        _captureCountdown = CaptureFrames;

        if (_inFrame)
        {
            ReadCurrentFrame(target, width, height);
            return;
        }

        // Only the frame just before the current counter qualifies. With the counter at 10, frame
        // 9's capture or retained copy is read, and anything older leaves the target black.
        long previous = (long)_frameCounter - 1L;
        // The capture buffer is tried before the retained texture because it is already in
        // readable memory and needs no extra copy or submit.
        if (_captured == previous)
        {
            ReadCapturedFrame(target, width, height);
            return;
        }

        if (_retained == previous)
        {
            ReadRetainedFrame(target, width, height);
        }
    }

    /// <summary>
    /// Keeps the frame's image for a later read: copied into a capture buffer while
    /// frames are being captured, otherwise into the retained texture.
    /// </summary>
    private void RecordCapture()
    {
        if (!_inFrame || !FrameReadable)
        {
            return;
        }

        int width = Math.Min(CurrentMode.Width, _frame.Target.Texture.Width);
        int height = Math.Min(CurrentMode.Height, _frame.Target.Texture.Height);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The render pass is closed first because the copy is recorded on the frame encoder and
        // cannot sit inside an open pass.
        ClosePass();
        if (CapturingFrames)
        {
            CopyFrameToCaptureBuffer(width, height);
            return;
        }

        RetainFrame(width, height);
    }

    private void CopyFrameToCaptureBuffer(int width, int height)
    {
        int slot = FrameSlot;
        // Rows are padded to the device's copy alignment, so the buffer stride can exceed width*4.
        // Every read steps by this stride, never by width*4.
        int row = RhiBufferTextureCopy.AlignRow(width * 4);
        IRhiBuffer buffer = ReadableFrameBuffer(ref _captureBuffers[slot], row, height, $"capture{slot}");
        Encoder().CopyTextureToBuffer(
            new RhiTextureRegion(_frame.Target.Texture, 0, default),
            new RhiBufferTextureCopy(buffer, 0UL, row, height),
            new RhiExtent3D(width, height, 1));

        _captureWidth = width;
        _captureHeight = height;
        // The frame number is stored so that CaptureFrame only reads this copy on the very next
        // frame.
        _captured = (long)_frameCounter;
        if (_captureCountdown > 0)
        {
            _captureCountdown--;
        }
    }

    private void RetainFrame(int width, int height)
    {
        IRhiTexture? retained = _retainedFrame;
        // A size or format change replaces the texture, because the copy below needs matching
        // extents and format.
        if (retained is null || retained.Width != width || retained.Height != height ||
            retained.Format != _frame.Target.Texture.Format)
        {
            if (_retainedFrame is not null)
            {
                // The old texture is retired rather than disposed, since the frame recorded
                // earlier may still copy from it.
                _retired.Retire(_retainedFrame);
            }

            retained = _device.CreateTexture(new RhiTextureDescriptor(
                width, height, _frame.Target.Texture.Format,
                RhiTextureUsage.CopySource | RhiTextureUsage.CopyDestination,
                1, 1, 1, RhiTextureViewDimension.Texture2D, "capture.retained"));
            _retainedFrame = retained;
        }

        Encoder().CopyTextureToTexture(
            new RhiTextureRegion(_frame.Target.Texture, 0, default),
            new RhiTextureRegion(retained, 0, default),
            new RhiExtent3D(width, height, 1));
        // This works like _captured: a retained image is only readable from the following frame.
        _retained = (long)_frameCounter;
    }

    private void ReadCurrentFrame(Span<Bgra32> target, int width, int height)
    {
        ComposeLayers();
        int frameWidth = Math.Min(CurrentMode.Width, _frame.Target.Texture.Width);
        int frameHeight = Math.Min(CurrentMode.Height, _frame.Target.Texture.Height);
        if (frameWidth <= 0 || frameHeight <= 0 || !FrameReadable)
        {
            return;
        }

        // A pending clear with no pass open has not run yet. Opening a pass here makes it land
        // before the copy, so the readback does not show the old contents.
        if (_clearPending && _scenePass is null && _shadowPass is null)
        {
            Pass();
        }

        int row = RhiBufferTextureCopy.AlignRow(frameWidth * 4);
        IRhiBuffer buffer = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)(row * frameHeight), RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, "capture.now"));
        try
        {
            // FlushFrame submits the frame's work with the copy appended. Read then waits on the
            // same buffer, so the pixels are those of the frame so far.
            FlushFrame(encoder => encoder.CopyTextureToBuffer(
                new RhiTextureRegion(_frame.Target.Texture, 0, default),
                new RhiBufferTextureCopy(buffer, 0UL, row, frameHeight),
                new RhiExtent3D(frameWidth, frameHeight, 1)));
            Read(buffer, frameWidth, frameHeight, target, width, height);
        }
        finally
        {
            // This buffer is made for one read and freed at once, unlike the capture buffers,
            // which are kept per slot.
            buffer.Dispose();
        }
    }

    private void ReadCapturedFrame(Span<Bgra32> target, int width, int height)
    {
        // The buffer is picked by the parity of the captured frame number. A capture of frame 9 is
        // read from slot 1.
        IRhiBuffer? buffer = _captureBuffers[(int)((ulong)_captured % 2UL)];
        if (buffer is not null)
        {
            // The stored capture size is used, not the current mode, because the mode may have
            // changed since the copy.
            Read(buffer, _captureWidth, _captureHeight, target, width, height);
        }
    }

    private void ReadRetainedFrame(Span<Bgra32> target, int width, int height)
    {
        IRhiTexture? retained = _retainedFrame;
        if (retained is null)
        {
            return;
        }

        // The readback stride comes from the retained texture's own width, which may differ from
        // the caller's width.
        int row = RhiBufferTextureCopy.AlignRow(retained.Width * 4);
        IRhiBuffer buffer = ReadableFrameBuffer(ref _retainedReadback, row, retained.Height, "capture.retained");
        using (IRhiCommandEncoder encoder = _device.CreateCommandEncoder("capture.retained"))
        {
            encoder.CopyTextureToBuffer(
                new RhiTextureRegion(retained, 0, default),
                new RhiBufferTextureCopy(buffer, 0UL, row, retained.Height),
                new RhiExtent3D(retained.Width, retained.Height, 1));
            IRhiCommandBuffer commands = encoder.Finish("capture.retained");
            // A separate encoder is used because no frame is open here. The submit goes straight
            // to the device.
            _device.Submit([commands]);
        }

        Read(buffer, retained.Width, retained.Height, target, width, height);
    }

    /// <summary>
    /// The held readback buffer when it already has the size, otherwise a new one,
    /// the old one retired.
    /// </summary>
    private IRhiBuffer ReadableFrameBuffer(ref IRhiBuffer? held, int row, int height, string label)
    {
        // The size must match exactly. A larger held buffer is still replaced, so the row stride
        // assumed by Read always fits the buffer.
        ulong size = (ulong)(row * height);
        if (held is not null && held.SizeInBytes == size)
        {
            return held;
        }

        if (held is not null)
        {
            // The old buffer is retired because a copy into it may still be in flight.
            _retired.Retire(held);
        }

        held = _device.CreateBuffer(new RhiBufferDescriptor(
            size, RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, label));
        return held;
    }

    /// <summary>
    /// Maps the buffer and copies its rows into <paramref name="target"/>, swapping
    /// red and blue when the present format is BGRA. Gives up quietly after five seconds.
    /// </summary>
    private void Read(IRhiBuffer buffer, int frameWidth, int frameHeight, Span<Bgra32> target, int width, int height)
    {
        using IRhiReadback read = _device.ReadBuffer(buffer, 0UL, 0UL);
        // After five seconds the target is left as it is, already black, and no exception is
        // thrown.
        if (!read.Wait(TimeSpan.FromSeconds(5)))
        {
            return;
        }

        ReadOnlySpan<byte> data = read.GetData();
        int row = RhiBufferTextureCopy.AlignRow(frameWidth * 4);
        // For RGBA present formats, bytes 0 and 2 are swapped while filling Bgra32.
        bool swap = PresentFormat is RhiTextureFormat.Rgba8Unorm or RhiTextureFormat.Rgba8UnormSrgb;
        // Only the overlap of the two sizes is copied. A 200x100 frame read into 150x120 copies
        // 150x100 pixels.
        int rows = Math.Min(height, frameHeight);
        int columns = Math.Min(width, frameWidth);
        for (int y = 0; y < rows; y++)
        {
            // Only the used part of each padded row is sliced, so the padding bytes are never
            // read.
            ReadOnlySpan<byte> line = data.Slice(y * row, columns * 4);
            for (int x = 0; x < columns; x++)
            {
                int i = x * 4;
                // The target index uses the caller's width, so a narrower frame leaves the
                // right-hand columns black.
                target[y * width + x] = swap
                    ? new Bgra32(line[i + 2], line[i + 1], line[i], line[i + 3])
                    : new Bgra32(line[i], line[i + 1], line[i + 2], line[i + 3]);
            }
        }
    }

    private void DisposeCapture()
    {
        for (int i = 0; i < _captureBuffers.Length; i++)
        {
            _captureBuffers[i]?.Dispose();
            _captureBuffers[i] = null;
        }

        _retainedFrame?.Dispose();
        _retainedFrame = null;
        _retainedReadback?.Dispose();
        _retainedReadback = null;
    }

    private bool CapturingCards => _cardPass is not null;

    /// <summary>
    /// Opens a card capture into an atlas of the given size. Refused while frames are
    /// being captured or for an empty size.
    /// </summary>
    public bool BeginCardCapture(int width, int height)
    {
        ThrowIfDisposed();
        if (CapturingCards)
        {
            throw new GraphicsDeviceException("A card capture is already open.");
        }

        // This returns false rather than throwing, so the caller can skip card capture while
        // frames are being captured or for a zero size.
        if (Capturing || width <= 0 || height <= 0)
        {
            return false;
        }

        EnsureCardAtlas(width, height);
        _cardEncoder = _device.CreateCommandEncoder("cards");
        // EnsureCardAtlas has just set _cardAtlas, so it is not null here.
        _cardPass = _cardAtlas!.Begin(_cardEncoder);
        return true;
    }

    /// <summary>
    /// Points the open card pass at a page of the atlas.
    /// </summary>
    public void SetCardPage(int x, int y, int width, int height)
    {
        ThrowIfDisposed();
        CardAtlas.SetPage(CardPass(), x, y, width, height);
    }

    /// <summary>
    /// Closes the capture: ends the pass, submits the finished command buffer,
    /// and waits for it, so a caller can read the atlas straight after.
    /// </summary>
    public void EndCardCapture()
    {
        ThrowIfDisposed();
        IRhiRenderPassEncoder pass = CardPass();
        pass.EndPass();
        pass.Dispose();
        // The pass field is cleared before finishing, so CapturingCards reads false even if Finish
        // or Submit throws.
        _cardPass = null;
        IRhiCommandBuffer buffer = _cardEncoder!.Finish("cards");
        _device.Submit([buffer]);
        _cardEncoder.Dispose();
        _cardEncoder = null;
        // Waiting for the device to go idle makes the atlas contents complete before ReadCardAtlas
        // or any other reader runs.
        _device.WaitIdle();
    }

    /// <summary>
    /// Copies one attachment of the card atlas into <paramref name="destination"/>,
    /// row by row, and waits for it.
    /// </summary>
    public void ReadCardAtlas(int attachment, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        CardAtlas? atlas = _cardAtlas;
        if (atlas is null)
        {
            throw new GraphicsDeviceException("There is no card atlas to read.");
        }

        IRhiTexture? target = atlas.Target(attachment);
        if (target is null)
        {
            throw new GraphicsDeviceException($"There is no card atlas attachment {attachment}.");
        }

        // The destination must hold the whole atlas, with no slicing to a smaller rectangle.
        int texels = atlas.Width * atlas.Height;
        if (destination.Length < texels)
        {
            throw new GraphicsDeviceException($"The card atlas is {atlas.Width}x{atlas.Height}; the destination is shorter.");
        }

        int row = RhiBufferTextureCopy.AlignRow(atlas.Width * 4);
        IRhiBuffer readback = _device.CreateBuffer(new RhiBufferDescriptor((ulong)(row * atlas.Height), RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, "cards.readback"));
        try
        {
            using (IRhiCommandEncoder encoder = _device.CreateCommandEncoder("cards.read"))
            {
                encoder.CopyTextureToBuffer(
                    new RhiTextureRegion(target, 0, default),
                    new RhiBufferTextureCopy(readback, 0UL, row, atlas.Height),
                    new RhiExtent3D(atlas.Width, atlas.Height, 1));
                IRhiCommandBuffer buffer = encoder.Finish("");
                _device.Submit([buffer]);
            }

            using IRhiReadback read = _device.ReadBuffer(readback, 0UL, 0UL);
            // Unlike the frame read, this times out after ten seconds with an exception instead of
            // returning quietly.
            if (!read.Wait(TimeSpan.FromSeconds(10)))
            {
                throw new GraphicsDeviceException("The card atlas never came back from the device.");
            }

            ReadOnlySpan<byte> data = read.GetData();
            Span<byte> destinationBytes = MemoryMarshal.AsBytes(destination);
            for (int y = 0; y < atlas.Height; y++)
            {
                // Each padded source row is copied into a tightly packed destination row of
                // width*4 bytes. The bytes keep the attachment's own channel order, with no swap.
                data.Slice(y * row, atlas.Width * 4).CopyTo(destinationBytes.Slice(y * atlas.Width * 4));
            }
        }
        finally
        {
            readback.Dispose();
        }
    }

    /// <summary>
    /// One card's draw, with no diffuse texture.
    /// </summary>
    private bool DrawCard(in MeshDrawCall call, in Matrix4f modelViewProjection)
    {
        // 32 floats make a 128-byte push block, written by CardPushBlock.
        Span<float> push = stackalloc float[32];
        CardPushBlock.Write(push, in modelViewProjection, in _material);
            return _meshes.Draw(CardPass(), _cardPipeline!.Pipeline, in call, MemoryMarshal.AsBytes<float>(push), _frameCounter, null);
    }

    private IRhiRenderPassEncoder CardPass()
    {
        return _cardPass ?? throw new GraphicsDeviceException("No card capture is open.");
    }

    /// <summary>
    /// Makes the atlas and its pipeline the requested size, retiring what they
    /// replace rather than freeing it outright, since work in flight may still
    /// reference both.
    /// </summary>
    private void EnsureCardAtlas(int width, int height)
    {
        if (_cardAtlas is not null && _cardAtlas.Width == width && _cardAtlas.Height == height)
        {
            return;
        }

        if (_cardPipeline is not null)
        {
            // Both are retired rather than disposed, because submitted card work may still
            // reference the pipeline and atlas.
            _retired.Retire(_cardPipeline);
        }

        if (_cardAtlas is not null)
        {
            _retired.Retire(_cardAtlas);
        }

        _cardAtlas = new CardAtlas(_device, width, height);
        // The pipeline is rebuilt together with the atlas, with the atlas formats and a
        // Depth24Stencil8 depth target.
        _cardPipeline = new CardPipeline(_device, _materialLayout, CardAtlas.Formats, RhiTextureFormat.Depth24PlusStencil8);
    }

    /// <summary>
    /// Disposes the card atlas and its pipeline with the device. Safe with no atlas.
    /// </summary>
    private void DisposeCardAtlas()
    {
        // This disposes directly instead of retiring, because it runs when the device itself is
        // torn down.
        _cardPipeline?.Dispose();
        _cardPipeline = null;
        _cardAtlas?.Dispose();
        _cardAtlas = null;
    }

    /// <summary>
    /// Compiles a compute kernel from the shader catalog.
    ///
    /// Refused where the module has no form for this device's target, so that the
    /// failure is one named error here and never a device's opaque compile error some
    /// microseconds into a later submission.
    /// </summary>
    public ComputeShaderHandle CreateComputeShader(ShaderModuleId shaderModule, ShaderVariant variant, string name)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The check runs before any kernel object is created, so a refused module allocates
        // nothing.
        if (!ShaderCatalog.Compiles(shaderModule, variant, _device.ShaderTarget))
        {
            throw new GraphicsDeviceException(
                $"The compute module {shaderModule} ({variant.Name}) has no {_device.ShaderTarget} form, so " +
                $"this device cannot run it. The manifest says why.");
        }

        var kernel = new ComputeKernel(_device, shaderModule, variant, name, 2);
        // Ids only grow and are never reused, so a handle to a destroyed kernel finds nothing
        // instead of a newer kernel.
        uint id = _nextKernel++;
        _kernels[id] = kernel;
        return new ComputeShaderHandle(id);
    }

    /// <summary>
    /// Retires a kernel.
    /// </summary>
    public void DestroyComputeShader(ComputeShaderHandle shader)
    {
        ThrowIfDisposed();
        // An invalid or already removed handle is ignored, so destroying twice does nothing.
        if (shader.IsValid && _kernels.Remove(shader.Id, out ComputeKernel? kernel))
        {
            _retired.Retire(kernel);
        }
    }

    /// <summary>
    /// A storage buffer, zero-filled, with the usages compute can read and write.
    ///
    /// Zeroed rather than left garbage because an indirect draw may read its
    /// arguments before anything has written them: an empty arguments buffer must
    /// mean "draw nothing", not "draw whatever was in the memory".
    /// </summary>
    public StorageBufferHandle CreateStorageBuffer(int sizeInBytes, string name)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeInBytes);

        IRhiBuffer buffer = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)sizeInBytes,
            RhiBufferUsage.Storage | RhiBufferUsage.Indirect | RhiBufferUsage.CopySource | RhiBufferUsage.CopyDestination,
            name));

        // A zero-filled array the size of the buffer is uploaded once at creation.
        RhiDeviceWrites.WriteBuffer<byte>(
            _device,
            buffer,
            0UL,
            new byte[sizeInBytes]);

        // Like kernel ids, buffer ids are never reused.
        uint id = _nextStorageBuffer++;
        _storageBuffers[id] = buffer;

        return new StorageBufferHandle(id);
    }

    /// <summary>Writes the whole buffer.</summary>
    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, ReadOnlySpan<T> data) where T : unmanaged
    {
        ThrowIfDisposed();

        // The write starts at offset 0. Data shorter than the buffer leaves the rest unchanged.
        RhiDeviceWrites.WriteBuffer(
            _device,
            StorageBuffer(buffer),
            0UL,
            data);
    }

    /// <summary>
    /// Writes a run of elements starting at <paramref name="elementOffset"/>.
    /// </summary>
    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, int elementOffset, ReadOnlySpan<T> data)
        where T : unmanaged
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(elementOffset);

        RhiDeviceWrites.WriteBuffer(
            _device,
            StorageBuffer(buffer),
            (ulong)elementOffset * (ulong)Unsafe.SizeOf<T>(),
            data);
    }

    /// <summary>
    /// Copies the buffer back to the CPU. Costly: for tests and capture, never
    /// the frame loop.
    /// </summary>
    public void ReadStorageBuffer<T>(StorageBufferHandle buffer, Span<T> destination) where T : unmanaged
    {
        ThrowIfDisposed();

        IRhiBuffer source = StorageBuffer(buffer);

        Span<byte> bytes = MemoryMarshal.AsBytes(destination);

        // Only the smaller of the destination and the buffer is copied. A longer destination keeps
        // its tail, and a shorter one gets a truncated copy.
        int count = (int)Math.Min((ulong)bytes.Length, source.SizeInBytes);

        // The whole buffer is staged, even when the destination wants fewer bytes.
        ReadOnlySpan<byte> data = ReadBack((int)source.SizeInBytes, (encoder, staging) =>
        {
            encoder.CopyBufferToBuffer(source, 0UL, staging, 0UL, source.SizeInBytes);
        });

        data[..count].CopyTo(bytes);
    }

    /// <summary>
    /// Retires the buffer. Every binding that still names it is removed first, so a next
    /// dispatch cannot draw on an id that now stands for nothing.
    /// </summary>
    public void DestroyStorageBuffer(StorageBufferHandle buffer)
    {
        ThrowIfDisposed();

        if (buffer.IsValid && _storageBuffers.Remove(buffer.Id, out IRhiBuffer? held))
        {
            // Bindings are dropped before the buffer is retired, so no slot keeps a reference to
            // it.
            Unbind(_boundBuffers, held);
            _retired.Retire(held);
        }
    }

    /// <summary>
    /// Removes every slot holding <paramref name="resource"/>, so bindings that
    /// outlive its id cannot reach it.
    /// </summary>
    private static void Unbind<T>(Dictionary<int, T> slots, T resource) where T : class
    {
        foreach (KeyValuePair<int, T> pair in slots)
        {
            // Reference equality is used, so one buffer bound at several slots is removed from all
            // of them.
            if (ReferenceEquals(pair.Value, resource))
            {
                slots.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// Binds a buffer where a shader's <c>layout(binding = N)</c> reads; an invalid
    /// handle clears the slot.
    /// </summary>
    public void BindStorageBuffer(int slot, StorageBufferHandle buffer)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(slot);

        if (buffer.IsValid)
        {
            // StorageBuffer resolves the handle when binding, so the slot holds the device buffer,
            // not the id.
            _boundBuffers[slot] = StorageBuffer(buffer);
        }
        else
        {
            _boundBuffers.Remove(slot);
        }
    }

    /// <summary>
    /// Binds a storage image; an invalid or unknown handle clears the slot. Storage
    /// textures have one level, so only <paramref name="level"/> 0 can be bound.
    /// </summary>
    public void BindImage(int slot, TextureHandle texture, ImageAccess access, int level = 0)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(slot);

        if (texture.IsValid && _storageTextures.TryGetValue(texture.Id, out IRhiTexture? image))
        {
            // The level is only checked for a known storage texture. An unknown handle clears the
            // slot whatever the level is.
            if (level != 0)
            {
                throw new GraphicsDeviceException($"{texture} has one level; level {level} of it cannot be bound for storage.");
            }

            _boundImages[slot] = image;
        }
        else
        {
            _boundImages.Remove(slot);
        }
    }

    public void SetTexture(int unit, TextureHandle texture)
    {
        ThrowIfDisposed();
        if (texture.IsValid)
        {
            // Only the handle is stored here. The texture is resolved when it is used, not when it
            // is bound.
            _boundTextures[unit] = texture;
        }
        else
        {
            _boundTextures.Remove(unit);
        }
    }

    /// <summary>
    /// A 3D texture the world draws with, at <paramref name="unit"/>; an invalid
    /// handle unbinds it.
    /// </summary>
    public void SetVolumeTexture(int unit, TextureHandle texture)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(unit);

        if (texture.IsValid)
        {
            // Like SetTexture, this stores the handle and resolves it later.
            _boundVolumes[unit] = texture;
        }
        else
        {
            _boundVolumes.Remove(unit);
        }
    }

    /// <summary>
    /// Runs the kernel over the given groups.
    /// </summary>
    public void Dispatch(ComputeShaderHandle shader, int groupsX, int groupsY = 1, int groupsZ = 1)
    {
        ThrowIfDisposed();
        // Zero groups are rejected rather than treated as a no-op dispatch.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsX);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsY);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsZ);

        ComputeKernel kernel = Kernel(shader);
        RunCompute(kernel, pass => kernel.Pass!.DispatchGroups(pass, groupsX, groupsY, groupsZ));
    }

    /// <summary>
    /// Runs the kernel over the group count the last kernel wrote at
    /// <paramref name="offsetInBytes"/> of <paramref name="arguments"/>. Purely GPU - the
    /// count never visits the CPU.
    /// </summary>
    public void DispatchIndirect(ComputeShaderHandle shader, StorageBufferHandle arguments, int offsetInBytes = 0)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(offsetInBytes);

        ComputeKernel kernel = Kernel(shader);
        // The buffer is resolved now, so a stale handle fails here and not inside the recorded
        // pass.
        IRhiBuffer counts = StorageBuffer(arguments);
        RunCompute(kernel, pass => kernel.Pass!.DispatchIndirect(pass, counts, (ulong)offsetInBytes));
    }

    /// <summary>
    /// Nothing to do here.
    /// </summary>
    public void MemoryBarrier(MemoryBarrierScope scope)
    {
        // The scope is ignored. The call only checks that the device is not disposed.
        ThrowIfDisposed();
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, float value)
    {
        ThrowIfDisposed();
        // The float is passed as its four raw bytes.
        Kernel(shader).Set(name, MemoryMarshal.AsBytes(new ReadOnlySpan<float>(in value)));
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, int value)
    {
        ThrowIfDisposed();
        ComputeKernel kernel = Kernel(shader);

        // An integer may name a unit the kernel selects on; only otherwise is it set as a uniform.
        if (!kernel.TrySetUnit(name, value))
        {
            kernel.Set(name, MemoryMarshal.AsBytes(new ReadOnlySpan<int>(in value)));
        }
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name, in Vector3f value)
    {
        ThrowIfDisposed();
        // The vector goes as three packed floats, 12 bytes, with no padding to four.
        Span<float> fields = stackalloc float[3] { value.X, value.Y, value.Z };
        Kernel(shader).Set(name, MemoryMarshal.AsBytes<float>(fields));
    }

    public void SetComputeUniform(ComputeShaderHandle shader, string name,
        float x, float y, float z, float w)
    {
        ThrowIfDisposed();
        // The four components are packed in x, y, z, w order, 16 bytes.
        Span<float> fields = stackalloc float[4] { x, y, z, w };
        Kernel(shader).Set(name, MemoryMarshal.AsBytes<float>(fields));
    }

    /// <summary>
    /// A 2D storage image: the shader writes it, the device reads it.
    /// </summary>
    public TextureHandle CreateStorageTexture(int width, int height, VolumeFormat format, string name)
    {
        ThrowIfDisposed();
        if (width <= 0 || height <= 0)
        {
            throw new GraphicsDeviceException($"A storage texture '{name}' needs positive dimensions.");
        }

        // Storage textures are always shader-written and have a depth of 1.
        return CreateImage(width, height, 1, format, RhiTextureViewDimension.Texture2D, name, shaderWritten: true);
    }

    /// <summary>
    /// A 3D colour texture, optionally written by compute.
    /// </summary>
    public TextureHandle CreateVolumeTexture(int width, int height, int depth, VolumeFormat format, string name, bool shaderWritten = true)
    {
        ThrowIfDisposed();
        // Any zero dimension is refused before anything is allocated.
        if (width <= 0 || height <= 0 || depth <= 0)
        {
            throw new GraphicsDeviceException($"A volume '{name}' needs positive dimensions.");
        }

        return CreateImage(
            width, height, depth, format, RhiTextureViewDimension.Texture3D, name, shaderWritten);
    }
}
