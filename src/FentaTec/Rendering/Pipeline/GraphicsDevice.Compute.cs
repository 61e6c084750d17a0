/*
 * Runs the compute side of the graphics device. It creates storage textures and records the format
 * each was asked for, uploads and reads back their bytes, and dispatches compute kernels.
 * RunCompute decides whether a dispatch joins the current frame's encoder, after closing any open
 * render passes, or is submitted alone and waited on. Either way, RecordHistories records copies
 * of history-read images before BindKernel binds every reflected binding from the device's bound
 * images, buffers, textures, samplers and traced world. Reads go through ReadImage and ReadBack,
 * which copy into a staging buffer at an aligned row pitch and unpack the rows into a tight
 * layout.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

/// <summary>The <see cref="IGraphicsDevice"/> every platform reaches through RHI.</summary>
public sealed partial class GraphicsDevice : IGraphicsDevice
{
    /// <inheritdoc />
    /// <exception cref="GraphicsDeviceException"><paramref name="texture"/> names no storage texture, or <paramref name="data"/> holds another number of bytes than the texture.</exception>
    public void UpdateVolumeTexture<T>(TextureHandle texture, ReadOnlySpan<T> data) where T : unmanaged
    {
        ThrowIfDisposed();
        var image = StorageImage(texture);
        // The texel size comes from the format recorded by CreateImage for this handle, not from
        // the image object itself.
        var bytes = _requestedFormats[texture.Id].BytesPerTexel();
        // For example, a 4×4×2 Rgba8 texture at 4 bytes per texel expects 4*4*2*4 = 128 bytes.
        var expected = image.Width * image.Height * image.DepthOrArrayLayers * bytes;
        // Only the total byte count has to match, so 32 uint values also satisfy the 128-byte
        // texture in the example above.
        var offered = data.Length * Marshal.SizeOf<T>();
        if (offered != expected)
        {
            throw new GraphicsDeviceException($"{texture} holds {expected} bytes; {offered} were offered.");
        }

        // The whole texture is written from the origin of mip 0, with rows packed tightly at width
        // times texel size.
        _device.WriteTexture(
            new RhiTextureRegion(image, 0, default),
            MemoryMarshal.AsBytes(data),
            image.Width * bytes,
            new RhiExtent3D(image.Width, image.Height, image.DepthOrArrayLayers));
    }

    /// <inheritdoc />
    /// <exception cref="GraphicsDeviceException"><paramref name="texture"/> names no storage texture, or <paramref name="destination"/> is shorter than the texture.</exception>
    public void ReadVolumeTexture<T>(TextureHandle texture, Span<T> destination) where T : unmanaged
    {
        ThrowIfDisposed();
        // ReadImage throws before any GPU work if the destination is shorter than the packed
        // texture.
        ReadImage(StorageImage(texture), MemoryMarshal.AsBytes(destination));
    }

    /// <inheritdoc />
    /// <exception cref="GraphicsDeviceException"><paramref name="texture"/> names no storage texture, or <paramref name="destination"/> is shorter than the texture.</exception>
    public void ReadStorageTexture(TextureHandle texture, Span<Bgra32> destination)
    {
        ThrowIfDisposed();
        ReadImage(StorageImage(texture), MemoryMarshal.AsBytes(destination));
    }

    /// <summary>
    /// Each kernel drops its per-frame state for the current frame slot.
    /// </summary>
    private void ResetComputeFrame()
    {
        foreach (var kernel in _kernels.Values)
        {
            kernel.Reset(FrameSlot);
        }
    }

    private void RunCompute(ComputeKernel kernel, Action<IRhiComputePassEncoder> dispatch)
    {
        // A dispatch joins the frame's encoder while a frame is open, and also between frames once
        // one has run, unless cards are being captured.
        var inFrame = _inFrame || (_frameCounter > 0 && !CapturingCards);
        // A standalone dispatch writes its globals into slot 2, kept apart from FrameSlot, and
        // resets that slot once the GPU is idle.
        var slot = inFrame ? FrameSlot : 2;
        if (inFrame)
        {
            // Open render, scene and shadow passes are ended first, so the compute pass is
            // recorded after them on the same encoder.
            ClosePass();
            CloseScenePass();
            CloseShadowPass();
            var encoder = Encoder();
            // History copies are recorded on the encoder before the compute pass begins, so they
            // land ahead of the dispatch that reads them.
            BindKernel(kernel, slot, RecordHistories(kernel, encoder));
            // The pass is timed under the global-illumination stage, labelled with
            // _computeTimingLabel when it is set and with the kernel's label otherwise.
            using var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(
                _profiler.Time(RenderStage.GlobalIllumination, _computeTimingLabel ?? kernel.Label), kernel.Label));
            dispatch(pass);
        }
        else
        {
            using (var encoder = _device.CreateCommandEncoder(kernel.Label))
            {
                BindKernel(kernel, slot, RecordHistories(kernel, encoder));
                using (var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(Timestamps: null, kernel.Label)))
                {
                    dispatch(pass);
                }

                // The standalone encoder is finished and submitted on its own, and the wait that
                // follows makes the results visible on return.
                _device.Submit([encoder.Finish(kernel.Label)]);
            }

            _device.WaitIdle();
            // Slot 2 can be reset only after WaitIdle, because the GPU no longer reads its globals
            // by then.
            kernel.Reset(slot);
        }
    }

    // A history-read image is bound through a recorded copy rather than the bound storage, so it
    // records before the bindings it feeds.
    private Dictionary<string, IRhiTextureView>? RecordHistories(ComputeKernel kernel, IRhiCommandEncoder encoder)
    {
        if (!ImageHistories.AreRead(_device))
        {
            return null;
        }

        Dictionary<string, IRhiTextureView>? recorded = null;
        foreach (var binding in kernel.Reflection.Bindings)
        {
            var image = ImageHistories.ImageOf(kernel.Reflection, binding);
            if (image is not null)
            {
                // The history store is created on the first history-read binding and shares
                // _retired with the device.
                _histories ??= new Compute.ImageHistories(_device, _retired);
                recorded ??= new Dictionary<string, IRhiTextureView>(StringComparer.Ordinal);
                // Entries are keyed by binding name, and the copy gets a 3D view when the source
                // image has 3 dimensions.
                recorded[binding.Name] = _histories.Record(
                    encoder, BoundImage(kernel, image),
                    image.Dimensions == 3 ? RhiTextureViewDimension.Texture3D : RhiTextureViewDimension.Texture2D);
            }
        }

        return recorded;
    }

    private void BindKernel(ComputeKernel kernel, int slot, Dictionary<string, IRhiTextureView>? histories)
    {
        // This set holds every texture the kernel binds as a storage image. SampledOrStandIn uses
        // it so the dispatch never samples a texture it also writes. An unbound image binding
        // throws here, before anything is bound.
        var written = new HashSet<IRhiTexture>(
            kernel.Reflection.Bindings.Where(b => b.Kind == ShaderBindingKind.Image).Select(b => BoundImage(kernel, b)));
        // A tracing kernel needs the world's instance table and the per-hit payload its closest-hit wrote;
        // only a kernel that declares the table receives them.
        var traced = TracedWorld is not null &&
            kernel.Reflection.Bindings.Any(b => b.Kind == ShaderBindingKind.AccelerationStructure);
        if (traced)
        {
            // The hit record handle goes into CutoutRecordsUniform as 8 bytes, ahead of the pass
            // bindings.
            kernel.Set(CutoutRecordsUniform, MemoryMarshal.AsBytes<ulong>([TracedWorld!.HitRecordHandle]));
        }

        foreach (var binding in kernel.Reflection.Bindings)
        {
            switch (binding.Kind)
            {
                // This guarded case must stay above the general Texture case, or the cutout masks
                // would be resolved like any other texture.
                case ShaderBindingKind.Texture when traced && binding.Name == CutoutMasksTexture:
                    kernel.Pass.Bind(binding.Name, TracedWorld!.CutoutMasks);
                    break;
                case ShaderBindingKind.Texture:
                    kernel.Pass.Bind(
                        binding.Name,
                        ImageHistories.ImageOf(kernel.Reflection, binding) is null ? SampledOrStandIn(kernel, binding, written)
                        : histories?.GetValueOrDefault(binding.Name) ?? StandInFor(binding));
                    break;
                case ShaderBindingKind.Image:
                    kernel.Pass.Bind(binding.Name, BoundImage(kernel, binding).View);
                    break;
                case ShaderBindingKind.Buffer:
                    kernel.Pass.Bind(binding.Name, BoundBuffer(kernel, binding), 0, 0);
                    break;
                case ShaderBindingKind.Sampler:
                    kernel.Pass.Bind(binding.Name, SamplerAt(kernel, binding));
                    break;
                // Only the block at binding 49 receives the kernel's globals for the slot; other
                // blocks fall through the switch unbound.
                case ShaderBindingKind.Block when binding.Binding == 49:
                    kernel.Pass.Bind(binding.Name, kernel.WriteGlobals(slot), 0, 0);
                    break;
                case ShaderBindingKind.AccelerationStructure:
                    // With no traced world, any acceleration-structure binding throws and names
                    // the kernel.
                    kernel.Pass.Bind(binding.Name,
                        TracedWorld?.TraceableScene ?? throw new GraphicsDeviceException(
                            $"'{kernel.Label}' traces rays, which this device does not offer; its software variant is the one to create here."));
                    break;
            }
        }
    }

    // A texture the same kernel writes as an image, or whose sample type disagrees with the bound
    // view's format where the device checks it strictly, is sampled from a stand-in rather than the
    // live view.
    private IRhiTextureView SampledOrStandIn(ComputeKernel kernel, ShaderBinding binding, HashSet<IRhiTexture> written)
    {
        if (binding.Arrayed || binding.SampleType == ShaderSampleType.Depth)
        {
            if (binding.Dimensions != 3 && !_boundTextures.ContainsKey(kernel.UnitOf(binding)))
            {
                return StandInFor(binding);
            }
        }

        var view = SampledAt(kernel, binding).View;
        var wantsDepth = binding.SampleType == ShaderSampleType.Depth;
        // For example, a depth binding given a colour view is a mismatch, but only on devices that
        // report strict sample-type checking.
        var strictMismatch = _device.Features.StrictTextureSampleTypes &&
                             wantsDepth != view.Format.IsDepth();
        return written.Contains(view.Texture) || strictMismatch ? StandInFor(binding) : view;
    }

    /// <summary>
    /// The binding number maps to a slot through ComputeBindingSpace.SlotOf. A missing image throws
    /// with the kernel label, the binding number and the binding name.
    /// </summary>
    private IRhiTexture BoundImage(ComputeKernel kernel, ShaderBinding binding) =>
        _boundImages.TryGetValue(ComputeBindingSpace.SlotOf(binding.Binding), out var image)
            ? image
            : throw new GraphicsDeviceException(
                $"'{kernel.Label}' needs an image at binding {binding.Binding} ({binding.Name}); none is bound.");

    private IRhiBuffer BoundBuffer(ComputeKernel kernel, ShaderBinding binding) =>
        _boundBuffers.TryGetValue(ComputeBindingSpace.SlotOf(binding.Binding), out var buffer)
            ? buffer
            : throw new GraphicsDeviceException(
                $"'{kernel.Label}' needs a storage buffer at binding {binding.Binding} ({binding.Name}); none is bound.");

    private Draw2D.RhiTextureBinding SampledAt(ComputeKernel kernel, ShaderBinding binding)
    {
        var unit = kernel.UnitOf(binding);
        if (binding.Dimensions == 3)
        {
            return _boundVolumes.TryGetValue(unit, out var volume) && _textures.Find(volume) is not null
                ? _textures.Resolve(volume)
                : new(0, StandInVolume().View, ComputeSampler());
        }

        // A unit nothing is bound to resolves the empty handle.
        if (!_boundTextures.ContainsKey(unit))
        {
            // Checked before the alias lookup so an unbound unit never reaches TryResolveAlias.
            return _textures.Resolve(TextureHandle.None);
        }

        // An alias carries a binding of its own.
        return _boundTextures.TryGetValue(unit, out var texture) && TryResolveAlias(texture, out var alias)
            ? alias
            : _textures.Resolve(texture);
    }

    // A sampler pairs with the texture binding whose name it extends ("xSampler" samples "x"); one
    // that pairs with none gets the compute sampler.
    private IRhiSampler SamplerAt(ComputeKernel kernel, ShaderBinding sampler)
    {
        // For example, "albedoSampler" pairs with "albedo". A name without the suffix pairs with a
        // texture binding of the very same name.
        var textureName = sampler.Name.EndsWith("Sampler", StringComparison.Ordinal)
            ? sampler.Name[..^"Sampler".Length]
            : sampler.Name;
        var texture = kernel.Reflection.Bindings.FirstOrDefault(
            binding => binding.Kind == ShaderBindingKind.Texture &&
                       string.Equals(binding.Name, textureName, StringComparison.Ordinal));
        return texture is null ? ComputeSampler() : SampledAt(kernel, texture).Sampler;
    }

    private IRhiTextureView StandInFor(ShaderBinding binding) =>
        (_standIns ??= new Passes.StandInTextures(_device, "compute.standin")).For(binding);

    // The nearest, repeating sampler compute reads fall back to.
    private IRhiSampler ComputeSampler() => _computeSampler ??= _device.CreateSampler(new RhiSamplerDescriptor(
        RhiFilter.Nearest,
        RhiFilter.Nearest,
        RhiFilter.Nearest,
        RhiAddressMode.Repeat,
        RhiAddressMode.Repeat,
        RhiAddressMode.Repeat,
        1,
        null,
        0f,
        1000f,
        "compute",
        0f));

    private IRhiTexture StandInVolume()
    {
        if (_standInVolume is not null)
        {
            return _standInVolume;
        }

        // The volume is 1×1 with 2 slices of Rgba8, created once and reused, so the zero write
        // below is 8 bytes at a 4-byte row pitch.
        _standInVolume = _device.CreateTexture(new RhiTextureDescriptor(
            Width: 1,
            Height: 1,
            Format: RhiTextureFormat.Rgba8Unorm,
            Usage: RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            DepthOrArrayLayers: 2,
            MipLevelCount: 1,
            Dimension: RhiTextureViewDimension.Texture3D,
            Label: "compute.volume"));
        // Both slices start as zeros.
        _device.WriteTexture(
            new RhiTextureRegion(_standInVolume, 0, default),
            new ReadOnlySpan<byte>(new byte[8]),
            4,
            new RhiExtent3D(1, 1, 2));
        return _standInVolume;
    }

    /// <summary>Creates a texture compute passes write and read.</summary>
    /// <param name="width">The width, in texels.</param>
    /// <param name="height">The height, in texels.</param>
    /// <param name="depth">The depth in volume slices; <c>1</c> is no volume texture at all.</param>
    /// <param name="format">The format.</param>
    /// <param name="dimension">The hint the view side reports, when it asks.</param>
    /// <param name="name">The texture's debug name.</param>
    /// <param name="shaderWritten">Whether a compute pass writes the texture as storage.</param>
    private TextureHandle CreateImage(
        int width,
        int height,
        int depth,
        VolumeFormat format,
        RhiTextureViewDimension dimension,
        string name,
        bool shaderWritten = true)
    {
        // Every such texture can be copied both ways and sampled; only one a shader writes is bound as storage.
        var usage = RhiTextureUsage.CopySource | RhiTextureUsage.CopyDestination | RhiTextureUsage.Sampled;
        // Depth becomes DepthOrArrayLayers, and the Storage usage is added only when shaderWritten
        // is set.
        var image = _device.CreateTexture(new RhiTextureDescriptor(
            width,
            height,
            FormatOf(format),
            shaderWritten ? usage | RhiTextureUsage.Storage : usage,
            depth,
            Dimension: dimension,
            Label: name));
        // The texture table adopts the image with only its width and height. Depth and format live
        // in the two maps below.
        var handle = _textures.Adopt(image, new TextureDescription(width, height));
        _storageTextures[handle.Id] = image;
        // Both maps are keyed by the handle id. UpdateVolumeTexture reads this format, and
        // ForgetStorageTexture removes it again.
        _requestedFormats[handle.Id] = FormatOf(format);
        return handle;
    }

    /// <summary>
    /// Only R8, Rgba8 and Rgba16F map to texture formats; any other value throws.
    /// </summary>
    private static RhiTextureFormat FormatOf(VolumeFormat format) => format switch
    {
        VolumeFormat.R8 => RhiTextureFormat.R8Unorm,
        VolumeFormat.Rgba8 => RhiTextureFormat.Rgba8Unorm,
        VolumeFormat.Rgba16F => RhiTextureFormat.Rgba16Float,
        _ => throw new GraphicsDeviceException($"No texture format stands for {format}."),
    };

    private void ReadImage(IRhiTexture image, Span<byte> destination)
    {
        var bytesPerTexel = image.Format.BytesPerTexel();
        var packedRow = image.Width * bytesPerTexel;
        // AlignRow pads the packed row to the pitch a texture-to-buffer copy uses, so the staging
        // buffer can be larger than the texture.
        var paddedRow = RhiBufferTextureCopy.AlignRow(packedRow);
        var slices = image.DepthOrArrayLayers;
        // A longer destination is accepted, and bytes past the texture's size are left untouched.
        if (destination.Length < packedRow * image.Height * slices)
        {
            throw new GraphicsDeviceException(
                $"{image.Label} holds {packedRow * image.Height * slices} bytes; the destination is shorter.");
        }

        // The staging buffer holds Height times slices rows, each at the padded pitch.
        var packed = ReadBack(paddedRow * image.Height * slices, (encoder, staging) => encoder.CopyTextureToBuffer(
                new RhiTextureRegion(image, 0, default),
                new RhiBufferTextureCopy(staging, 0, paddedRow, image.Height),
                new RhiExtent3D(image.Width, image.Height, slices)));
        // The aligned rows unpack into the caller's tight layout.
        for (var row = 0; row < image.Height * slices; row++)
        {
            // Each row drops its padding. For example, with a 400-byte packed row, row r is read
            // from r*paddedRow and written to r*400.
            packed.AsSpan(row * paddedRow, packedRow).CopyTo(destination.Slice(row * packedRow));
        }
    }

    // Copies into a staging buffer and waits for its bytes: inside a frame the copy rides the frame's
    // flush, outside one it is submitted on its own.
    private byte[] ReadBack(int bytes, Action<IRhiCommandEncoder, IRhiBuffer> copy)
    {
        // The staging buffer is disposed when the method returns, after its bytes have been copied
        // out.
        using var staging = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)bytes, RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, "compute.readback"));
        // Inside a frame, the copy is appended through FlushFrame so it follows the frame's
        // recorded work.
        if (_inFrame)
        {
            FlushFrame(encoder => copy(encoder, staging));
        }
        else
        {
            using var encoder = _device.CreateCommandEncoder("compute.readback");
            copy(encoder, staging);
            _device.Submit([encoder.Finish("compute.readback")]);
        }

        using var readback = _device.ReadBuffer(staging, 0, 0);
        // The read waits up to 10 seconds and then throws. Otherwise the data is copied into a
        // managed array before the readback and staging buffer are disposed.
        return readback.Wait(TimeSpan.FromSeconds(10))
            ? readback.GetData().ToArray()
            : throw new GraphicsDeviceException("A compute result did not come back.");
    }

    /// <summary>
    /// An invalid handle and an id with no kernel both throw the same error.
    /// </summary>
    private ComputeKernel Kernel(ComputeShaderHandle shader) =>
        shader.IsValid && _kernels.TryGetValue(shader.Id, out var kernel)
            ? kernel
            : throw new GraphicsDeviceException($"{shader} names no compute shader on this device.");

    private IRhiBuffer StorageBuffer(StorageBufferHandle buffer) =>
        buffer.IsValid && _storageBuffers.TryGetValue(buffer.Id, out var value)
            ? value
            : throw new GraphicsDeviceException($"{buffer} names no storage buffer on this device.");

    private IRhiTexture StorageImage(TextureHandle texture) =>
        texture.IsValid && _storageTextures.TryGetValue(texture.Id, out var value)
            ? value
            : throw new GraphicsDeviceException($"{texture} names no storage texture on this device.");

    private void ForgetStorageTexture(TextureHandle texture)
    {
        // The recorded format is dropped even when the id names no storage texture. Unbinding and
        // forgetting histories happen only for a registered image.
        _requestedFormats.Remove(texture.Id);
        if (_storageTextures.Remove(texture.Id, out var image))
        {
            Unbind(_boundImages, image);
            _histories?.Forget(image);
        }
    }

    private void DisposeCompute()
    {
        foreach (var kernel in _kernels.Values)
        {
            // Kernels and storage buffers are disposed before their maps are cleared.
            kernel.Dispose();
        }

        foreach (var buffer in _storageBuffers.Values)
        {
            buffer.Dispose();
        }

        _kernels.Clear();
        _storageBuffers.Clear();
        _storageTextures.Clear();
        _requestedFormats.Clear();
        _standInVolume?.Dispose();
        _computeSampler?.Dispose();
        _histories?.Dispose();
        _standIns?.Dispose();
    }

    /// <summary>
    /// Forwards to the full constructor with null as its last argument.
    /// </summary>
    public GraphicsDevice(IRhiDevice device, in DisplayMode mode, bool captureFrames = false, IFentaTecLogger? logger = null)
        : this(device, in mode, captureFrames, logger, null)
    {
    }
}
