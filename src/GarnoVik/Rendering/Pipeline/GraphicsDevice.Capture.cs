/*
 * Reads rendered pixels back from the device, runs a card-capture mode that renders into an atlas
 * and reads its attachments back, and hosts compute work: kernels, storage buffers, storage and
 * volume textures, their slot bindings and dispatches. Each readback follows one path: copy a
 * texture or buffer into a map-readable buffer whose rows are padded by AlignRow, submit, wait on
 * a mapped view, then copy out row by row. Kernels and storage buffers live in dictionaries under
 * increasing integer ids wrapped in handles, and destroyed or replaced resources go to _retired
 * instead of being disposed at once. Card capture is bracketed: BeginCardCapture opens an encoder
 * and pass, SetCardPage and DrawCard record into it, and EndCardCapture submits and waits idle.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GarnoVik.Core;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Mesh3D;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.SurfaceCache;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The rendering machine the game draws to.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Copies the retained frame into target through a padded readback buffer. For a frame 100
    /// pixels wide the tight row is 400 bytes, which AlignRow rounds up to the copy alignment; Read
    /// strips that padding again.
    /// </summary>
    private void ReadRetainedFrame(Span<Bgra32> target, int width, int height)
    {
        // With no retained frame the target is left exactly as the caller passed it.
        if (_retainedFrame is not { } frame)
            return;

        var row = RhiBufferTextureCopy.AlignRow(frame.Width * 4);
        // The readback buffer is held in _retainedReadback across calls, so repeated captures of
        // one frame size reuse one buffer.
        var buffer = ReadableFrameBuffer(ref _retainedReadback, row, frame.Height, "capture.retained");
        IRhiCommandBuffer commands;
        // The encoder is disposed when the block ends, so the finished command buffer is kept in
        // commands and submitted outside it.
        using (var encoder = _device.CreateCommandEncoder("capture.retained"))
        {
            encoder.CopyTextureToBuffer(
                new RhiTextureRegion(frame, 0, default),
                new RhiBufferTextureCopy(buffer, 0, row, frame.Height),
                new RhiExtent3D(frame.Width, frame.Height, 1));
            commands = encoder.Finish("capture.retained");
        }

        _device.Submit(commands);
        // Read maps the buffer and waits on it; it gives up on a timeout, leaving target
        // unwritten.
        Read(buffer, frame.Width, frame.Height, target, width, height);
    }

    /// <summary>A readback buffer of the right size, the old one returned once nothing is due it</summary>
    private IRhiBuffer ReadableFrameBuffer(ref IRhiBuffer? held, int row, int height, string label)
    {
        // The size is the padded row times the height, the same layout the copy writes.
        var size = (ulong)(row * height);
        // A buffer is reused only on an exact size match; any other size, larger ones included,
        // gets replaced.
        if (held is not null && held.SizeInBytes == size)
            return held;

        // The old buffer is retired rather than disposed, since copies submitted earlier may still
        // target it.
        if (held is not null)
            _retired.Retire(held);
        held = _device.CreateBuffer(new RhiBufferDescriptor(
            size, RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, label));
        return held;
    }

    /// <summary>Strips the row padding the copy aligned to the offsets the API requires</summary>
    private void Read(IRhiBuffer buffer, int frameWidth, int frameHeight, Span<Bgra32> target, int width, int height)
    {
        using var readback = _device.ReadBuffer(buffer);
        // After five seconds without data the call returns quietly, unlike ReadCardAtlas, which
        // throws.
        if (!readback.Wait(TimeSpan.FromSeconds(5)))
            return;

        var data = readback.GetData();
        // This pitch has to match the one ReadRetainedFrame gave the copy, or every row after the
        // first would start at the wrong byte.
        var row = RhiBufferTextureCopy.AlignRow(frameWidth * 4);
        // For BGRA presentation formats the first and third bytes of each texel swap places; other
        // formats pass through in memory order.
        var bgra = PresentFormat is RhiTextureFormat.Bgra8Unorm or RhiTextureFormat.Bgra8UnormSrgb;
        // Only the overlap is copied: an 800x600 target over a 1024x768 frame takes 800 columns of
        // 600 rows, and target pixels outside the frame keep their old values.
        var rows = Math.Min(height, frameHeight);
        var columns = Math.Min(width, frameWidth);
        for (int y = 0; y < rows; y++)
        {
            // Row y starts at y times the padded pitch, and only columns*4 bytes of it are taken,
            // so the padding is never read.
            var line = data.Slice(y * row, columns * 4);
            for (int x = 0; x < columns; x++)
            {
                var i = x * 4;
                // The target is indexed by its own width, not the frame's, so the two sizes may
                // differ.
                target[y * width + x] = bgra
                    ? new Bgra32(line[i + 2], line[i + 1], line[i], line[i + 3])
                    : new Bgra32(line[i], line[i + 1], line[i + 2], line[i + 3]);
            }
        }
    }

    /// <summary>
    /// Disposes directly rather than retiring, and nulls every field, so a second call does
    /// nothing.
    /// </summary>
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

    /// <summary>
    /// A card capture is open exactly while _cardPass is set; CardPass and RunCompute both key on
    /// it.
    /// </summary>
    private bool CapturingCards => _cardPass is not null;

    /// <summary>
    /// Opening twice throws, but another capture in progress or a non-positive size returns false
    /// without opening anything. On success the encoder and pass stay open until EndCardCapture.
    /// </summary>
    public bool BeginCardCapture(int width, int height)
    {
        ThrowIfDisposed();
        if (CapturingCards)
            throw new GraphicsDeviceException("A card capture is already open.");

        if (Capturing || width <= 0 || height <= 0)
            return false;

        EnsureCardAtlas(width, height);
        _cardEncoder = _device.CreateCommandEncoder("cards");
        // The atlas exists here because EnsureCardAtlas has just built or kept one of this size.
        _cardPass = _cardAtlas!.Begin(_cardEncoder);
        return true;
    }

    /// <summary>
    /// Throws through CardPass when no capture is open.
    /// </summary>
    public void SetCardPage(int x, int y, int width, int height)
    {
        ThrowIfDisposed();
        var pass = CardPass();
        CardAtlas.SetPage(pass, x, y, width, height);
    }

    /// <summary>
    /// The pass is ended and disposed before the encoder is finished, since an encoder cannot
    /// finish with a pass still recording.
    /// </summary>
    public void EndCardCapture()
    {
        ThrowIfDisposed();
        var pass = CardPass();
        pass.EndPass();
        pass.Dispose();
        _cardPass = null;

        // _cardEncoder is set whenever _cardPass was, because BeginCardCapture sets both together.
        _device.Submit(_cardEncoder!.Finish("cards"));
        _cardEncoder.Dispose();
        _cardEncoder = null;
        // Waiting idle means the atlas is complete before ReadCardAtlas or anything else reads it.
        _device.WaitIdle();
    }

    /// <summary>
    /// The atlas outlives the capture, so it can be read after EndCardCapture; a missing atlas,
    /// missing attachment or short destination throws, and a longer destination keeps its tail.
    /// </summary>
    public void ReadCardAtlas(int attachment, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        var atlas = _cardAtlas ?? throw new GraphicsDeviceException("There is no card atlas to read.");
        var target = atlas.Target(attachment)
            ?? throw new GraphicsDeviceException($"There is no card atlas attachment {attachment}.");

        var pixels = atlas.Width * atlas.Height;
        if (destination.Length < pixels)
            throw new GraphicsDeviceException($"The card atlas is {atlas.Width}x{atlas.Height}; the destination is shorter.");

        var row = RhiBufferTextureCopy.AlignRow(atlas.Width * 4);
        // A fresh buffer for each call, disposed when the method returns.
        using var readback = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)(row * atlas.Height),
            RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead,
            "cards.readback"));

        using (var encoder = _device.CreateCommandEncoder("cards.read"))
        {
            encoder.CopyTextureToBuffer(
                new RhiTextureRegion(target, 0, default),
                new RhiBufferTextureCopy(readback, 0, row, atlas.Height),
                new RhiExtent3D(atlas.Width, atlas.Height, 1));
            _device.Submit(encoder.Finish(""));
        }

        using var view = _device.ReadBuffer(readback);
        // Ten seconds without data throws, rather than returning with the destination half-filled.
        if (!view.Wait(TimeSpan.FromSeconds(10)))
            throw new GraphicsDeviceException("The card atlas never came back from the device.");

        var data = view.GetData();
        // Bytes are copied as they are, with no channel swap, unlike Read.
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(destination);
        // Destination rows are packed at atlas.Width*4 bytes while source rows step by the padded
        // pitch: at width 100, 400 bytes are taken from each padded row and laid end to end.
        for (int y = 0; y < atlas.Height; y++)
            data.Slice(y * row, atlas.Width * 4).CopyTo(bytes.Slice(y * atlas.Width * 4));
    }

    /// <summary>
    /// Packs the matrix and material into a 32-float, 128-byte push block and draws into the open
    /// card pass; throws when no capture is open.
    /// </summary>
    private bool DrawCard(in MeshDrawCall call, in Matrix4f modelViewProjection)
    {
        Span<float> block = stackalloc float[32];
        CardPushBlock.Write(block, in modelViewProjection, in _material);
        // _cardPipeline is set whenever a capture is open, because EnsureCardAtlas builds it
        // alongside the atlas.
        return _meshes.Draw(CardPass(), _cardPipeline!.Pipeline, in call,
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(block), _frameCounter, null);
    }

    private IRhiRenderPassEncoder CardPass() =>
        _cardPass ?? throw new GraphicsDeviceException("No card capture is open.");

    /// <summary>
    /// An atlas of the same size is kept; any other size retires both the atlas and its pipeline
    /// and builds the two again together.
    /// </summary>
    private void EnsureCardAtlas(int width, int height)
    {
        if (_cardAtlas is { } atlas && atlas.Width == width && atlas.Height == height)
            return;

        if (_cardPipeline is { } pipeline) _retired.Retire(pipeline);
        if (_cardAtlas is { } old) _retired.Retire(old);
        _cardAtlas = new CardAtlas(_device, width, height);
        _cardPipeline = new CardPipeline(_device, _materialLayout, CardAtlas.Formats, RhiTextureFormat.Depth32Float);
    }

    /// <summary>
    /// Disposes directly, for teardown, where EnsureCardAtlas retires.
    /// </summary>
    private void DisposeCardAtlas()
    {
        _cardPipeline?.Dispose();
        _cardPipeline = null;
        _cardAtlas?.Dispose();
        _cardAtlas = null;
    }

    /// <summary>
    /// Throws on a blank name or a module with no form for this device's shader target before any
    /// kernel is built.
    /// </summary>
    public ComputeShaderHandle CreateComputeShader(ShaderModuleId shaderModule, ShaderVariant variant, string name)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A shader that has no form for this device's target says so here rather than as
        // shader text the driver rejected.
        if (!ShaderCatalog.Compiles(shaderModule, variant, _device.ShaderTarget))
            throw new GraphicsDeviceException(
                $"The compute module {shaderModule} ({variant.Name}) has no {_device.ShaderTarget} form, so " +
                "this device cannot run it. The manifest says why.");

        var kernel = new ComputeKernel(_device, shaderModule, variant, name, 2);

        // Ids only ever increase here, so a destroyed kernel's id is not handed out again by this
        // method.
        var id = _nextKernel++;
        _kernels[id] = kernel;
        return new ComputeShaderHandle(id);
    }

    /// <summary>
    /// Invalid, unknown or already destroyed handles are ignored, so destroying twice is harmless.
    /// </summary>
    public void DestroyComputeShader(ComputeShaderHandle shader)
    {
        ThrowIfDisposed();
        if (shader.IsValid && _kernels.Remove(shader.Id, out var kernel))
            _retired.Retire(kernel);
    }

    /// <summary>
    /// Sizes of zero or less throw; a new buffer is zero-filled by writing an all-zero array of its
    /// full size.
    /// </summary>
    public StorageBufferHandle CreateStorageBuffer(int sizeInBytes, string name)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sizeInBytes);

        var buffer = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)sizeInBytes,
            RhiBufferUsage.Storage | RhiBufferUsage.CopySource | RhiBufferUsage.CopyDestination,
            name));
        _device.WriteBuffer(buffer, 0, new byte[sizeInBytes]);

        var id = _nextStorageBuffer++;
        _storageBuffers[id] = buffer;
        return new StorageBufferHandle(id);
    }

    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, ReadOnlySpan<T> data) where T : unmanaged
    {
        ThrowIfDisposed();
        _device.WriteBuffer(StorageBuffer(buffer), 0, data);
    }

    /// <summary>
    /// The offset counts elements, not bytes: offset 3 of a float span starts writing at byte 12.
    /// </summary>
    public void UpdateStorageBuffer<T>(StorageBufferHandle buffer, int elementOffset, ReadOnlySpan<T> data) where T : unmanaged
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(elementOffset);
        _device.WriteBuffer(StorageBuffer(buffer), (ulong)elementOffset * (ulong)Unsafe.SizeOf<T>(), data);
    }

    /// <summary>
    /// Copies the whole buffer into staging through ReadBack, then keeps the smaller of the two
    /// sizes; a longer destination keeps its tail, a shorter one gets the buffer's head.
    /// </summary>
    public void ReadStorageBuffer<T>(StorageBufferHandle buffer, Span<T> destination) where T : unmanaged
    {
        ThrowIfDisposed();
        var source = StorageBuffer(buffer);
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(destination);
        var count = (int)Math.Min((ulong)bytes.Length, source.SizeInBytes);
        ReadBack((int)source.SizeInBytes,
                 (encoder, staging) => encoder.CopyBufferToBuffer(source, 0, staging, 0, source.SizeInBytes))
            .AsSpan(0, count)
            .CopyTo(bytes);
    }

    public void DestroyStorageBuffer(StorageBufferHandle buffer)
    {
        ThrowIfDisposed();
        if (buffer.IsValid && _storageBuffers.Remove(buffer.Id, out var native))
        {
            // A binding is set once per frame and a buffer can leave in the middle of one,
            // so a dangling slot here would recreate the frame's bind group from a buffer
            // that was about to be destroyed.
            Unbind(_boundBuffers, native);
            // The native buffer is retired, not disposed, since work already recorded may still
            // use it.
            _retired.Retire(native);
        }
    }

    /// <summary>Takes a resource out of a slot map by its value, whatever slot it was bound in</summary>
    private static void Unbind<T>(Dictionary<int, T> slots, T resource) where T : class
    {
        // Removes every slot holding this very instance, so a buffer bound in several slots leaves
        // all of them.
        foreach (var bound in slots)
            if (ReferenceEquals(bound.Value, resource))
                slots.Remove(bound.Key);
    }

    public void BindStorageBuffer(int slot, StorageBufferHandle buffer)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(slot);

        // An invalid handle clears the slot instead of binding.
        if (buffer.IsValid)
            _boundBuffers[slot] = StorageBuffer(buffer);
        else
            _boundBuffers.Remove(slot);
    }

    public void BindImage(int slot, TextureHandle texture, ImageAccess access, int level = 0)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(slot);

        // An invalid or unknown texture clears the slot rather than throwing; the level check
        // applies only to textures that were found.
        if (texture.IsValid && _storageTextures.TryGetValue(texture.Id, out var native))
        {
            if (level != 0)
                throw new GraphicsDeviceException($"{texture} has one level; level {level} of it cannot be bound for storage.");

            _boundImages[slot] = native;
        }
        else
            _boundImages.Remove(slot);
    }

    /// <summary>
    /// No negative-unit check here, unlike SetVolumeTexture.
    /// </summary>
    public void SetTexture(int unit, TextureHandle texture)
    {
        ThrowIfDisposed();
        // The slot a texture takes is the unit the shader declared it at.
        if (texture.IsValid)
            _boundTextures[unit] = texture;
        else
            _boundTextures.Remove(unit);
    }

    public void SetVolumeTexture(int unit, TextureHandle texture)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(unit);
        if (texture.IsValid)
            _boundVolumes[unit] = texture;
        else
            _boundVolumes.Remove(unit);
    }

    /// <summary>
    /// Each group count must be at least one.
    /// </summary>
    public void Dispatch(ComputeShaderHandle shader, int groupsX, int groupsY = 1, int groupsZ = 1)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsX);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsY);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupsZ);

        var kernel = Kernel(shader);
        RunCompute(kernel, pass => kernel.Pass.DispatchGroups(pass, groupsX, groupsY, groupsZ));
    }

    /// <summary>
    /// Groups read from a buffer the device wrote itself, starting at <paramref name="offsetInBytes"/>.
    /// </summary>
    public void DispatchIndirect(ComputeShaderHandle shader, StorageBufferHandle arguments, int offsetInBytes = 0)
    {
        ThrowIfDisposed();
        ArgumentOutOfRangeException.ThrowIfNegative(offsetInBytes);

        var kernel = Kernel(shader);
        var counts = StorageBuffer(arguments);
        RunCompute(kernel, pass => kernel.Pass.DispatchIndirect(pass, counts, (ulong)offsetInBytes));
    }

    /// <summary>
    /// Orders memory between two dispatches.
    ///
    /// A no-op: each dispatch here lands in its own compute pass, and the boundary between
    /// passes is the barrier.
    /// </summary>
    public void MemoryBarrier(MemoryBarrierScope scope) => ThrowIfDisposed();

    /// <summary>Sets a uniform the way the kernel declares it; the next <see cref="Dispatch"/> carries it</summary>
    public void SetComputeUniform(ComputeShaderHandle shader, string name, float value)
    {
        ThrowIfDisposed();
        // The value goes in as its four raw bytes; Set places them by the kernel's declared name.
        Kernel(shader).Set(name, MemoryMarshal.AsBytes<float>([value]));
    }

    /// <summary>
    /// Sets a uniform the kernel declared either way -- a <c>uint</c> member out of a uniform block, or
    /// an <c>int</c> sampler resolved to its unit where the backend has no separate samplers.
    /// </summary>
    public void SetComputeUniform(ComputeShaderHandle shader, string name, int value)
    {
        ThrowIfDisposed();
        var kernel = Kernel(shader);
        // A name the kernel takes as a sampler unit is set as that unit; any other name is written
        // as the int's raw bytes.
        if (!kernel.TrySetUnit(name, value))
            kernel.Set(name, MemoryMarshal.AsBytes<int>([value]));
    }

    /// <summary>Sets a three-wide uniform from its three floats.</summary>
    public void SetComputeUniform(ComputeShaderHandle shader, string name, in Vector3f value)
    {
        ThrowIfDisposed();
        // The three components go in as twelve bytes in X, Y, Z order.
        Kernel(shader).Set(name, MemoryMarshal.AsBytes<float>([value.X, value.Y, value.Z]));
    }

    /// <summary>Sets a four-wide uniform -- <c>(centre.xyz, radius)</c>, say, reaching a dispatch as one member rather than inferred from four scalars</summary>
    public void SetComputeUniform(ComputeShaderHandle shader, string name, float x, float y, float z, float w)
    {
        ThrowIfDisposed();
        Kernel(shader).Set(name, MemoryMarshal.AsBytes<float>([x, y, z, w]));
    }

    /// <summary>
    /// Allocates a 2D <paramref name="format"/> texture the device writes during dispatches and samples during
    /// draws.
    /// </summary>
    public TextureHandle CreateStorageTexture(int width, int height, VolumeFormat format, string name)
    {
        ThrowIfDisposed();
        if (width <= 0 || height <= 0)
            throw new GraphicsDeviceException($"A storage texture '{name}' needs positive dimensions.");

        // A storage texture is a depth-one image that is always shader-written.
        return CreateImage(width, height, 1, format, RhiTextureViewDimension.Dim2D, name, true);
    }

    /// <summary>
    /// Allocates a 3D <paramref name="format"/> texture the device writes during dispatches and samples during
    /// draws.
    /// </summary>
    public TextureHandle CreateVolumeTexture(int width, int height, int depth, VolumeFormat format, string name, bool shaderWritten = true)
    {
        ThrowIfDisposed();
        if (width <= 0 || height <= 0 || depth <= 0)
            throw new GraphicsDeviceException($"A volume '{name}' needs positive dimensions.");

        // shaderWritten defaults to true; false is passed on to CreateImage unchanged.
        return CreateImage(width, height, depth, format, RhiTextureViewDimension.Dim3D, name, shaderWritten);
    }

    /// <summary>Writes a whole volume at once; data whose size is not the texture's is refused</summary>
    public void UpdateVolumeTexture<T>(TextureHandle texture, ReadOnlySpan<T> data) where T : unmanaged
    {
        ThrowIfDisposed();
        var native = StorageImage(texture);
        // The texel size comes from the format requested at creation, kept per id in
        // _requestedFormats.
        var bytesPerTexel = _requestedFormats[texture.Id].BytesPerTexel();
        // A 16x16x16 volume at 4 bytes a texel expects 16384 bytes, so 4096 floats match and 4095
        // throw.
        var expected = native.Width * native.Height * native.DepthOrArrayLayers * bytesPerTexel;
        var offered = data.Length * System.Runtime.InteropServices.Marshal.SizeOf<T>();
        if (offered != expected)
            throw new GraphicsDeviceException($"{texture} holds {expected} bytes; {offered} were offered.");

        // The row pitch is the unpadded width in bytes, so the data must be tightly packed.
        _device.WriteTexture(
            new RhiTextureRegion(native, 0, new RhiOrigin3D()),
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(data),
            native.Width * bytesPerTexel,
            new RhiExtent3D(native.Width, native.Height, native.DepthOrArrayLayers));
    }

    /// <summary>Reads a volume's texels back</summary>
    public void ReadVolumeTexture<T>(TextureHandle texture, Span<T> destination) where T : unmanaged
    {
        ThrowIfDisposed();
        ReadImage(StorageImage(texture), System.Runtime.InteropServices.MemoryMarshal.AsBytes(destination));
    }

    /// <summary>Reads a storage texture back as raw pixels</summary>
    public void ReadStorageTexture(TextureHandle texture, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        ReadImage(StorageImage(texture), System.Runtime.InteropServices.MemoryMarshal.AsBytes(destination));
    }

    /// <summary>Resets every kernel at the current frame slot</summary>
    private void ResetComputeFrame()
    {
        // Each kernel resets at the same slot, the frame's current one.
        foreach (var kernel in _kernels.Values)
            kernel.Reset(FrameSlot);
    }

    /// <summary>
    /// Records a kernel's passes into the frame in progress, or into a transient
    /// submission when no frame is open.
    /// </summary>
    private void RunCompute(ComputeKernel kernel, Action<IRhiComputePassEncoder> dispatch)
    {
        // Outside a frame the dispatch is a transient submission with its own slot.
        bool inFrame = _inFrame || (_frameCounter > 0 && !CapturingCards);
        // Outside a frame the dispatch uses slot 2, and the kernel is reset at that slot once the
        // device is idle. While a card capture is open, the transient path is taken unless
        // _inFrame is set.
        var frame = inFrame ? FrameSlot : 2;

        if (inFrame)
        {
            // Open render passes are closed first, since the encoder records one pass at a time.
            ClosePass();
            CloseScenePass();
            CloseShadowPass();
            var encoder = Encoder();
            // Histories are recorded into the encoder before the compute pass begins, and their
            // views go into the kernel's bindings.
            BindKernel(kernel, frame, RecordHistories(kernel, encoder));
            using var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(
                _profiler.Time(RenderStage.Dispatch, _computeTimingLabel ?? kernel.Label), kernel.Label));
            dispatch(pass);

            // The frame path neither submits nor waits; the frame's own submission carries the
            // dispatch.
            return;
        }

        using (var encoder = _device.CreateCommandEncoder(kernel.Label))
        {
            BindKernel(kernel, frame, RecordHistories(kernel, encoder));
            using (var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(null, kernel.Label)))
                dispatch(pass);

            _device.Submit(encoder.Finish(kernel.Label));
        }

        // Waiting idle makes a transient dispatch finish before the call returns, so results can
        // be read at once and the slot can be reset.
        _device.WaitIdle();
        kernel.Reset(frame);
    }

    private Dictionary<string, IRhiTextureView>? RecordHistories(ComputeKernel kernel, IRhiCommandEncoder encoder)
    {
        // Returns null when the device does not read image histories.
        if (!ImageHistories.AreRead(_device))
            return null;

        Dictionary<string, IRhiTextureView>? views = null;
        foreach (var binding in kernel.Reflection.Bindings)
        {
            var image = ImageHistories.ImageOf(kernel.Reflection, binding);
            if (image is null)
                continue;

            // The history store is built lazily, on the first image binding met.
            _histories ??= new ImageHistories(_device, _retired);
            (views ??= new Dictionary<string, IRhiTextureView>(StringComparer.Ordinal))[binding.Name] =
                _histories.Record(encoder, BoundImage(kernel, image),
                    image.Dimensions == 3 ? RhiTextureViewDimension.Dim3D : RhiTextureViewDimension.Dim2D);
        }

        // Null when no binding was an image, since the dictionary is created only on the first
        // one.
        return views;
    }
}
