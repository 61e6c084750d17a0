namespace GarnoVik.Rendering.Pipeline;

using System;
using System.Buffers.Binary;
using System.Numerics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;


/// <summary>
/// The shadow maps positional lamps cast and the constants shading reads them through.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Creates the lamp map array and one sampleable view per slot, once, on first use.
    /// </summary>
    private void EnsureLampMaps()
    {
        // Later calls keep the existing array. DisposeLampMaps nulls _lampMaps, so the next call
        // after disposal creates everything again.
        if (_lampMaps != null)
        {
            return;
        }

        // One R32Float 256x256 texture with LampMapSlotCount layers. It is both drawn into and
        // sampled.
        _lampMaps = _device.CreateTexture(new RhiTextureDescriptor(
            256, 256, RhiTextureFormat.R32Float,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled, LampMapSlotCount, label: "lamp-maps"));
        _lampMapArray = _lampMaps.CreateView(new RhiTextureViewDescriptor(
            RhiTextureFormat.Unknown, 0, 0, 0, LampMapSlotCount, RhiTextureViewDimension.D2Array, "lamp-maps.array"));
        // A slot is a distinct layer of one equally sized array rather than an array of textures of
        // its own: shading binds a single handle.
        _lampMapLayers = new IRhiTextureView[LampMapSlotCount];
        for (int layer = 0; layer < LampMapSlotCount; layer++)
        {
            _lampMapLayers[layer] = _lampMaps.CreateView(new RhiTextureViewDescriptor(
                RhiTextureFormat.Unknown, 0, 0, layer, 1, RhiTextureViewDimension.D2, $"lamp-maps.{layer}"));
        }
        // This comparison sampler uses Less, linear filtering and clamped edges. Shading reads the
        // maps through it.
        _lampMapSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge, 1, RhiCompare.Less, label: "lamp-maps.comparison"));
    }

    /// <summary>Writes the lamp map matrices, starting at float 24, and the per-light slot indices.</summary>
    private void WriteLampMaps(float[] block)
    {
        for (int slot = 0; slot < LampMapSlotCount; slot++)
        {
            // A slot not drawn this frame gets the identity matrix, not a matrix built from stale
            // position or projection data.
            Matrix4f consumerField = _lampMapDrawn[slot]
                ? LampMapMatrix(_lampMapPositions[slot], _lampMapRotations[slot], _lampMapProjections[slot],
                    new Vector3d(_cameraPosition.X, _cameraPosition.Y, _cameraPosition.Z))
                : Matrix4f.Identity;
            // Each slot takes 16 floats, column-major, starting at float 24. For example, slot 2
            // occupies floats 56 to 71.
            consumerField.CopyColumnMajorTo(block.AsSpan(24 + (slot * 16), 16));
            // Two floats per slot, from the projection's M33 and M34. Slot s writes LampMapDepthAt
            // + 2s and the float after it. These are written even for slots not drawn.
            block[LampMapDepthAt + (slot * 2)] = _lampMapProjections[slot].M33;
            block[LampMapDepthAt + (slot * 2) + 1] = _lampMapProjections[slot].M34;
        }

        bool usable = _lampMaps != null;
        // All 160 entries are rewritten every frame, so a light that was dropped never keeps an
        // old slot.
        for (int light = 0; light < 160; light++)
        {
            int candidate = _lampMapSlotOf[light];
            // The slot index is read only after candidate >= 0 is checked. A light at or past
            // _localLightCount is cleared even if its old slot remains. With no map array, every
            // light is cleared.
            bool live = usable && candidate >= 0 && _lampMapDrawn[candidate & 0xFF] && light < _localLightCount;
            // The integer's bit pattern is stored in the float block. -1 marks a light with no
            // usable map.
            block[LampMapSlotsAt + light] = BitConverter.Int32BitsToSingle(live ? candidate : -1);
        }
    }

    private void DisposeLampMaps()
    {
        // The 3 extra entries are the array view, the texture and the sampler.
        IDisposable[] owned = new IDisposable[3 + _lampMapLayers.Length];
        int count = 0;
        foreach (IRhiTextureView layer in _lampMapLayers)
        {
            // Layer views are placed ahead of the texture they were created from, so they are
            // disposed first.
            owned[count++] = layer;
        }
        owned[count++] = _lampMapArray;
        owned[count++] = _lampMaps;
        owned[count] = _lampMapSampler;
        foreach (IDisposable resource in owned)
        {
            // Any entry can be null when the maps were never created.
            resource?.Dispose();
        }
        // After this reset, a second call disposes nothing twice, and EnsureLampMaps sees null and
        // recreates.
        _lampMapLayers = Array.Empty<IRhiTextureView>();
        _lampMapArray = null;
        _lampMaps = null;
        _lampMapSampler = null;
        // Recreated maps count no slot as drawn until it is drawn again.
        Array.Clear(_lampMapDrawn);
        DisposeLampBounceMaps();
    }
}
