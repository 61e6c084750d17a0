using System.Numerics;
using System.Runtime.InteropServices;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Shaders;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Pipeline.Contention;
using GarnoVik.Rendering.Pipeline.Display;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Fonts;
using GarnoVik.Rendering.Pipeline.Hdr;
using GarnoVik.Rendering.Pipeline.Lights;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.Scene;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Pipeline.Sdf;
using GarnoVik.Rendering.Pipeline.Latency;
using GarnoVik.Rendering.Pipeline.FrameGen;
using GarnoVik.Rendering.Pipeline.Shadows;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Draw3D;
using GarnoVik.Rendering.Pipeline.PostPasses;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.RayTracing.Software;
using GarnoVik.Rendering.Pipeline.RayTracing.Baking;
using GarnoVik.Rendering.Pipeline.RayTracing.Reflections;
using GarnoVik.Rendering.Pipeline.RayTracing.Refraction;
using GarnoVik.Rendering.Pipeline.RayTracing.Lighting;
using GarnoVik.Rendering.Pipeline.RayTracing.GlobalIllumination;
using GarnoVik.Rendering.Pipeline.Volumes;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.Budget;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The renderer over any <see cref="IRhiDevice"/>.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, ISdfTextDevice, IShadowDevice, IPostPassDevice
{
    /// <summary>
    /// Collects the written set before the binding loop, so every storage-texture binding must
    /// already have an image bound; otherwise BoundImage throws before anything is bound. The
    /// cutout record handle is set as an 8-byte uniform, the raw bytes of one ulong, and only when
    /// a traced world exists and the kernel declares the cutout mask texture.
    /// </summary>
    private void BindKernel(ComputeKernel kernel, int slot, Dictionary<string, IRhiTextureView>? histories)
    {
        // The stores this kernel writes; a sampled read of one of them stands in.
        var written = new HashSet<IRhiTexture>(
            kernel.Reflection.Bindings.Where(
                b => b.Kind == ShaderBindingKind.StorageTexture)
              .Select(b => BoundImage(kernel, b)));
        // The card bank's record buffer: handed over by handle when the kernel samples the cutout masks.
        var takesCutouts = TracedWorld is not null && kernel.Reflection.Bindings.Any(
            b => b.Kind == ShaderBindingKind.SampledTexture && b.Name == CutoutMasksTexture);
        if (takesCutouts)
        {
            var handle = TracedWorld!.HitRecordHandle;
            kernel.Set(CutoutRecordsUniform, MemoryMarshal.AsBytes(new ReadOnlySpan<ulong>(in handle)));
        }

        foreach (var binding in kernel.Reflection.Bindings)
        {
            switch (binding.Kind)
            {
                case ShaderBindingKind.SampledTexture:
                {
                    if (takesCutouts && binding.Name == CutoutMasksTexture)
                    {
                        kernel.Pass.Bind(binding.Name, TracedWorld!.CutoutMasks);
                        continue;
                    }
                    // A declared history is bound as one: the histories object owns rotation,
                    // readback and eviction of those textures. Every other sampled texture is
                    // read as bound, or through a stand-in.
                    var history = ImageHistories.ImageOf(kernel.Reflection, binding);
                    if (history is not null)
                    {
                        kernel.Pass.Bind(binding.Name,
                            histories?.GetValueOrDefault(binding.Name) ?? StandInFor(binding));
                    }
                    else
                    {
                        kernel.Pass.Bind(binding.Name, SampledOrStandIn(kernel, binding, written));
                    }
                    break;
                }

                case ShaderBindingKind.StorageTexture:
                    kernel.Pass.Bind(binding.Name, BoundImage(kernel, binding).View);
                    break;

                case ShaderBindingKind.StorageBuffer:
                    kernel.Pass.Bind(binding.Name, BoundBuffer(kernel, binding));
                    break;

                case ShaderBindingKind.Sampler:
                    kernel.Pass.Bind(binding.Name, SamplerAt(kernel, binding));
                    break;

                case ShaderBindingKind.UniformBuffer:
                    // The slot's double-buffered globals live on their block.
                    if (binding.Binding != 49) break;
                    kernel.Pass.Bind(binding.Name, kernel.WriteGlobals(slot), offset: 0, size: 0);
                    break;

                case ShaderBindingKind.AccelerationStructure:
                {
                    // One scene wherever the binding sits.
                    var scene = TracedWorld?.TraceableScene;
                    // Kernels that declare an acceleration structure fail on a device without a
                    // traceable scene, rather than dispatching with the binding unfilled.
                    if (scene is null)
                        throw new GraphicsDeviceException(
                            $"'{kernel.Label}' traces rays, which this device does not offer; its software variant is the one to create here.");
                    kernel.Pass.Bind(binding.Name, scene);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// What a sampled binding is read through this dispatch: the bound texture, or a stand-in
    /// (<see cref="StandInTextures"/>) where an arrayed or depth binding arrives unbound, where
    /// the texture is one this dispatch writes, or where a strict device would refuse the
    /// bound format for the declared sample type.
    /// </summary>
    private IRhiTextureView SampledOrStandIn(
        ComputeKernel kernel, ShaderBinding binding, HashSet<IRhiTexture> written)
    {
        // An arrayed or depth binding the caller never bound stands in.
        var sampleType = binding.SampleType == ShaderSampleType.Depth;
        if ((binding.Arrayed || sampleType) && binding.Dimensions != 3
            && !_boundTextures.ContainsKey(kernel.UnitOf(binding)))
        {
            return StandInFor(binding);
        }
        var read = SampledAt(kernel, binding).View;
        // A strict device refuses a depth read of a non-depth format, and the reverse.
        var mismatched = _device.Features.StrictTextureSampleTypes
                         && sampleType != read.Format.IsDepth();
        return written.Contains(read.Texture) || mismatched ? StandInFor(binding) : read;
    }

    private IRhiTexture BoundImage(ComputeKernel kernel, ShaderBinding binding)
    {
        // Storage images and buffers are keyed by ComputeBindingSpace.SlotOf of the binding
        // number, while sampled textures are keyed by kernel.UnitOf.
        var slot = ComputeBindingSpace.SlotOf(binding.Binding);
        if (!_boundImages.TryGetValue(slot, out var image))
        {
            throw new GraphicsDeviceException(
                $"'{kernel.Label}' needs an image at binding {binding.Binding} ({binding.Name}); none is bound.");
        }
        return image;
    }

    private IRhiBuffer BoundBuffer(ComputeKernel kernel, ShaderBinding binding)
    {
        var slot = ComputeBindingSpace.SlotOf(binding.Binding);
        if (!_boundBuffers.TryGetValue(slot, out var buffer))
        {
            throw new GraphicsDeviceException(
                $"'{kernel.Label}' needs a storage buffer at binding {binding.Binding} ({binding.Name}); none is bound.");
        }
        return buffer;
    }

    private RhiTextureBinding SampledAt(ComputeKernel kernel, ShaderBinding binding)
    {
        var unit = kernel.UnitOf(binding);
        if (binding.Dimensions == 3)
        {
            return _boundVolumes.TryGetValue(unit, out var volume) && _textures.Find(volume) is not null
                ? _textures.Resolve(volume)
                : new RhiTextureBinding(0, StandInVolume().View, ComputeSampler());
        }
        // An unbound 2D unit resolves TextureHandle.None, and a bound handle that is an alias
        // resolves to the aliased binding first.
        if (!_boundTextures.TryGetValue(unit, out var handle)) return _textures.Resolve(TextureHandle.None);
        return TryResolveAlias(handle, out var bound) ? bound : _textures.Resolve(handle);
    }

    private IRhiSampler SamplerAt(ComputeKernel kernel, ShaderBinding sampler)
    {
        // GLSL's combined convention: `water1` is read through `water1Sampler`.
        var textureName = sampler.Name.EndsWith("Sampler", StringComparison.Ordinal)
            ? sampler.Name[..^"Sampler".Length]
            : sampler.Name;
        // For example, water1Sampler looks up a sampled texture named water1, while a name without
        // the suffix is looked up unchanged. With no match, the sampler falls back to the shared
        // nearest, clamp-to-edge compute sampler.
        var texture = kernel.Reflection.Bindings.FirstOrDefault(
            binding => binding.Kind == ShaderBindingKind.SampledTexture
                && string.Equals(binding.Name, textureName, StringComparison.Ordinal));
        return texture is not null ? SampledAt(kernel, texture).Sampler : ComputeSampler();
    }

    /// <summary>The texture a binding is read through where it cannot be read as bound (<see cref="StandInTextures"/>).</summary>
    private IRhiTextureView StandInFor(ShaderBinding binding)
        => (_standIns ??= new StandInTextures(_device, "compute.standin")).For(binding);

    /// <summary>
    /// The sampler a compute read uses where it has none of its own.
    /// </summary>
    private IRhiSampler ComputeSampler()
        => _computeSampler ??= _device.CreateSampler(new RhiSamplerDescriptor(
            MinFilter: RhiFilter.Nearest,
            MagFilter: RhiFilter.Nearest,
            MipmapFilter: RhiFilter.Nearest,
            AddressModeU: RhiAddressMode.ClampToEdge,
            AddressModeV: RhiAddressMode.ClampToEdge,
            AddressModeW: RhiAddressMode.ClampToEdge,
            MaxAnisotropy: 1,
            Label: "compute"));

    /// <summary>
    /// Created once and cached. It has two layers so the 3D view has real depth.
    /// </summary>
    private IRhiTexture StandInVolume()
    {
        if (_standInVolume is not null) return _standInVolume;
        _standInVolume = _device.CreateTexture(new RhiTextureDescriptor(
            1, 1, RhiTextureFormat.Rgba8Unorm, RhiTextureUsage.TextureBinding | RhiTextureUsage.CopyDst,
            DepthOrArrayLayers: 2, MipLevelCount: 1, SampleCount: 1,
            RhiTextureViewDimension.Texture3D, Label: "compute.volume"));
        // Both texels zeroed.
        _device.WriteTexture(new RhiTextureRegion(_standInVolume), new byte[8], 4, new RhiExtent3D(1, 1, 2));
        // The 8 zero bytes are two Rgba8 texels of 4 bytes each, written with a 4-byte row pitch
        // over a 1x1x2 extent.
        return _standInVolume;
    }

    /// <summary>
    /// Every image gets sampling and both copy directions. Storage binding is added only when
    /// shaderWritten is true. Both the texture and its requested format are recorded by handle Id,
    /// so StorageImage, ReadImage and ForgetStorageTexture can find them later.
    /// </summary>
    private TextureHandle CreateImage(
        int width, int height, int depth, VolumeFormat format, RhiTextureViewDimension dimension, string name,
        bool shaderWritten = true)
    {
        var usage = RhiTextureUsage.TextureBinding | RhiTextureUsage.CopyDst | RhiTextureUsage.CopySrc;
        var image = _device.CreateTexture(
            new RhiTextureDescriptor(
                width, height, FormatOf(format), shaderWritten ? usage | RhiTextureUsage.StorageBinding : usage,
                DepthOrArrayLayers: depth, MipLevelCount: 1, SampleCount: 1, dimension, name));
        var handle = _textures.Adopt(image, new TextureDescription(width, height));
        _storageTextures[handle.Id] = image;
        _requestedFormats[handle.Id] = FormatOf(format);
        return handle;
    }

    /// <summary>The texture format that stands for a volume format.</summary>
    private static RhiTextureFormat FormatOf(VolumeFormat format) => format switch
    {
        VolumeFormat.R16Float => RhiTextureFormat.R16Float,
        VolumeFormat.Rgba8Unorm => RhiTextureFormat.Rgba8Unorm,
        VolumeFormat.R32Float => RhiTextureFormat.R32Float,
        _ => throw new GraphicsDeviceException($"No texture format stands for {format}."),
    };

    /// <summary>
    /// Copies with the aligned row pitch that CopyTextureToBuffer needs, then strips the padding
    /// row by row. For example, a 10×4 R32Float image with 2 slices has 40-byte rows, needs a
    /// destination of at least 320 bytes, and copies 8 rows of 40 bytes each from offsets that are
    /// multiples of the aligned pitch.
    /// </summary>
    private void ReadImage(IRhiTexture image, Span<byte> destination)
    {
        var bytesPerTexel = image.Format.BytesPerTexel();
        var row = RhiBufferTextureCopy.AlignRow(image.Width * bytesPerTexel);
        var rowBytes = image.Width * bytesPerTexel;
        var slices = image.DepthOrArrayLayers;
        if (destination.Length < rowBytes * image.Height * slices)
            throw new GraphicsDeviceException(
                $"{image.Label} holds {rowBytes * image.Height * slices} bytes; the destination is shorter.");

        var padded = ReadBack(row * image.Height * slices, (encoder, staging) =>
            encoder.CopyTextureToBuffer(
                new RhiTextureRegion(image),
                new RhiBufferTextureCopy(staging, Offset: 0, (ulong)row, (ulong)image.Height),
                new RhiExtent3D(image.Width, image.Height, slices)));
        // Slices are stacked as consecutive rows, so y runs over height × slices and no separate
        // slice loop is needed.
        for (var y = 0; y < image.Height * slices; y++)
            padded.AsSpan(y * row, rowBytes).CopyTo(destination.Slice(y * rowBytes));
    }

    /// <summary>Copies <paramref name="bytes"/> through a staging buffer and returns them.</summary>
    private byte[] ReadBack(int bytes, Action<IRhiCommandEncoder, IRhiBuffer> copy)
    {
        // The staging buffer both receives the copy and is mapped back.
        var staging = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)bytes, RhiBufferUsage.MapRead | RhiBufferUsage.CopyDst, Label: "compute.readback"));
        try
        {
            // During a frame the copy is appended to the frame's own flush, so it runs after work
            // already recorded this frame. Outside a frame, a one-off encoder is submitted alone.
            if (_inFrame)
            {
                FlushFrame(encoder => copy(encoder, staging));
            }
            else
            {
                using var encoder = _device.CreateCommandEncoder("compute.readback");
                copy(encoder, staging);
                var buffers = new[] { encoder.Finish("compute.readback") };
                _device.Submit(buffers);
            }
            using var readback = _device.ReadBuffer(staging);
            // Waits up to ten seconds for the mapping, then fails rather than returning partial
            // data.
            if (!readback.Wait(TimeSpan.FromSeconds(10)))
                throw new GraphicsDeviceException("A compute result did not come back.");
            var data = readback.GetData();
            // The mapped bytes are copied into an array before the readback is disposed, and the
            // finally block disposes the staging buffer on both success and failure.
            return data.ToArray();
        }
        finally
        {
            staging.Dispose();
        }
    }

    /// <summary>
    /// Kernel, StorageBuffer and StorageImage share one rule: an invalid handle, or one whose Id is
    /// not in the matching table, throws instead of returning null.
    /// </summary>
    private ComputeKernel Kernel(ComputeShaderHandle shader)
    {
        if (!shader.IsValid || !_kernels.TryGetValue(shader.Id, out var kernel))
            throw new GraphicsDeviceException($"{shader} names no compute shader on this device.");
        return kernel;
    }

    private IRhiBuffer StorageBuffer(StorageBufferHandle buffer)
    {
        if (!buffer.IsValid || !_storageBuffers.TryGetValue(buffer.Id, out var found))
            throw new GraphicsDeviceException($"{buffer} names no storage buffer on this device.");
        return found;
    }

    private IRhiTexture StorageImage(TextureHandle texture)
    {
        if (!texture.IsValid || !_storageTextures.TryGetValue(texture.Id, out var image))
            throw new GraphicsDeviceException($"{texture} names no storage texture on this device.");
        return image;
    }

    /// <summary>
    /// The requested format is dropped even when no image is known for the Id. Unbinding the image
    /// and forgetting its history happen only when the image was actually registered.
    /// </summary>
    private void ForgetStorageTexture(TextureHandle texture)
    {
        _requestedFormats.Remove(texture.Id);
        if (_storageTextures.Remove(texture.Id, out var image))
        {
            Unbind(_boundImages, image);
            _histories?.Forget(image);
        }
    }

    private void DisposeCompute()
    {
        foreach (var kernel in _kernels.Values) kernel.Dispose();
        foreach (var buffer in _storageBuffers.Values) buffer.Dispose();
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
    /// Wraps an already-initialised device and configures the surface for <paramref name="mode"/>;
    /// capturing frames is opt-in (<paramref name="captureFrames"/>). No traced world is attached.
    /// </summary>
    public GraphicsDevice(IRhiDevice device, in DisplayMode mode, bool captureFrames = false, IGarnoVikLogger? logger = null)
        : this(device, mode, captureFrames, logger, null)
    {
    }

}
