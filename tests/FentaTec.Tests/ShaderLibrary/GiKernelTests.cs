using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Vulkan.Rhi;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using FentaTec.Tests.Vulkan;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// The distance-field and surface-cache kernels run by the renderer's compute device on Vulkan,
/// bound as the lighting binds them: by slot, by the unit a globals field names, and by array
/// element.
/// </summary>
[Collection(VulkanCollection.Name)]
public class GiKernelTests
{
    private static GraphicsDevice Device(VulkanRhi rhi) => new(rhi.Device, new DisplayMode(16, 16, 32, 60));

    [Fact]
    public void The_validation_kernel_reads_back_one_clipmap_level_x_fastest()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        using GraphicsDevice device = Device(rhi);
        // Two levels of 4 cubed, stacked along z; every byte its own index.
        TextureHandle clipmaps = device.CreateVolumeTexture(4, 4, 8, VolumeFormat.R8, "sdf.clipmaps");
        device.UpdateVolumeTexture<byte>(clipmaps, Enumerable.Range(0, 128).Select(i => (byte)i).ToArray());
        ComputeShaderHandle shader = device.CreateComputeShader(ShaderModuleId.DistanceFieldValidation, ShaderVariant.Default, "sdf.clipmap.read");
        StorageBufferHandle buffer = device.CreateStorageBuffer(64 * sizeof(uint), "sdf.clipmap.readback");

        device.BindImage(0, clipmaps, ImageAccess.Read);
        device.BindStorageBuffer(0, buffer);
        device.SetComputeUniform(shader, "uResolution", 4);
        device.SetComputeUniform(shader, "uLevel", 1);
        device.Dispatch(shader, 1, 1, 1);
        var raw = new uint[64];
        device.ReadStorageBuffer<uint>(buffer, raw);

        Assert.Equal(Enumerable.Range(64, 64).Select(i => (uint)i), raw);
    }

    [Fact]
    public void The_clipmap_build_takes_each_voxel_from_the_fields_of_its_cell_in_the_level_range()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        using GraphicsDevice device = Device(rhi);
        // One field of 4 cubed half-metre voxels over [-1, 1], every voxel half a metre from the
        // surface in its own range of 2 m (byte 159), placed unturned at the level origin.
        TextureHandle atlas = device.CreateVolumeTexture(4, 4, 4, VolumeFormat.R8, "sdf.atlas");
        device.UpdateVolumeTexture<byte>(atlas, Enumerable.Repeat((byte)159, 64).ToArray());
        TextureHandle clipmaps = device.CreateVolumeTexture(8, 8, 8, VolumeFormat.R8, "sdf.clipmaps");
        float[] instance =
        [
            1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0,
            0, 0, 0, 2, 4, 4, 4, 0, -1, -1, -1, 0, 0.5f, 0.5f, 0.5f, 0,
        ];
        StorageBufferHandle instances = device.CreateStorageBuffer(instance.Length * sizeof(float), "sdf.instances");
        device.UpdateStorageBuffer<float>(instances, instance);
        // Two cells a side; only the lowest lists the field.
        StorageBufferHandle offsets = device.CreateStorageBuffer(9 * sizeof(int), "sdf.cell.offsets");
        device.UpdateStorageBuffer<int>(offsets, [0, 1, 1, 1, 1, 1, 1, 1, 1]);
        StorageBufferHandle indices = device.CreateStorageBuffer(4 * sizeof(int), "sdf.cell.indices");
        device.UpdateStorageBuffer<int>(indices, [0, 0, 0, 0]);
        ComputeShaderHandle build = device.CreateComputeShader(ShaderModuleId.DistanceFieldClipmapBuild, ShaderVariant.Default, "sdf.clipmap.build");

        device.BindImage(0, clipmaps, ImageAccess.Write);
        device.SetVolumeTexture(0, atlas);
        device.BindStorageBuffer(0, instances);
        device.BindStorageBuffer(1, offsets);
        device.BindStorageBuffer(2, indices);
        // The level: 8 cubed quarter-metre voxels from (-1, -1, -1), so its range is 1 m.
        device.SetComputeUniform(build, "uLevelCorner", -1f, -1f, -1f, 0.25f);
        device.SetComputeUniform(build, "uLevel", 0);
        device.SetComputeUniform(build, "uResolution", 8);
        device.SetComputeUniform(build, "uCellsPerAxis", 2);
        device.Dispatch(build, 2, 2, 2);
        var bytes = new byte[512];
        device.ReadVolumeTexture<byte>(clipmaps, bytes);

        // 0.494 m in the level's 1 m range: 0.747 of the byte.
        Assert.InRange(bytes[0], 189, 192);
        // A voxel whose cell lists no field is as far from a surface as the byte says.
        Assert.Equal(255, bytes[511]);
    }

    [Fact]
    public void The_relight_lights_each_listed_tile_of_a_page_by_the_sun()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        using GraphicsDevice device = Device(rhi);
        // The card atlas: one 8x8 page of grey, facing up, at the card's face.
        TextureHandle Picture(string name, float r, float g, float b)
        {
            TextureHandle picture = device.CreateStorageTexture(8, 8, VolumeFormat.Rgba16F, name);
            device.UpdateVolumeTexture<Half>(picture, Enumerable.Range(0, 64).SelectMany(_ => new[] { (Half)r, (Half)g, (Half)b, (Half)1f }).ToArray());
            return picture;
        }
        TextureHandle albedo = Picture("albedo", 0.5f, 0.5f, 0.5f), normal = Picture("normal", 0.5f, 0.5f, 1f);
        TextureHandle material = Picture("material", 0f, 0f, 0f), depth = Picture("depth", 0f, 0f, 0f);
        // The lighting atlas is twice as wide: the page sits in its left half.
        TextureHandle direct = device.CreateStorageTexture(16, 8, VolumeFormat.Rgba16F, "cards.direct");
        device.UpdateVolumeTexture<Half>(direct, new Half[16 * 8 * 4]);
        float[] page =
        [
            0, 0, 8, 8, 0, 0, 8, 8, 0, 0, 0, 1, 1, 0, 0, 1, 0, 1, 0, 1, 0, 0, 1, 0,
            1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 2,
        ];
        StorageBufferHandle Buffer<T>(T[] data) where T : unmanaged
        {
            StorageBufferHandle buffer = device.CreateStorageBuffer(Math.Max(data.Length, 4) * 4, "cards");
            device.UpdateStorageBuffer<T>(buffer, data);
            return buffer;
        }
        StorageBufferHandle[] slots =
        [
            Buffer(page), Buffer(new[] { 0, 0, 0, 0 }), Buffer(new float[12]), Buffer(new int[4]), Buffer(new int[4]),
            Buffer(new float[16]), Buffer(new int[4]), Buffer(new float[20]),
        ];
        ComputeShaderHandle light = device.CreateComputeShader(ShaderModuleId.SurfaceCacheLightGlsl, new ShaderVariant("software"), "cards.light");

        for (int slot = 0; slot < slots.Length; slot++)
            device.BindStorageBuffer(slot, slots[slot]);
        device.BindImage(0, direct, ImageAccess.Write);
        device.SetTexture(1, albedo);
        device.SetTexture(2, normal);
        device.SetTexture(3, material);
        device.SetTexture(4, depth);
        device.SetComputeUniform(light, "uTileCount", 1);
        device.SetComputeUniform(light, "uTileStride", 1);
        device.SetComputeUniform(light, "uTileOffset", 0);
        device.SetComputeUniform(light, "uMode", 0);
        device.SetComputeUniform(light, "uSunDirection", new Vector3f(0, 0, 1));
        device.SetComputeUniform(light, "uSunColour", new Vector3f(MathF.PI, MathF.PI, MathF.PI));
        device.Dispatch(light, 1, 1, 1);
        var texels = new Half[16 * 8 * 4];
        device.ReadVolumeTexture<Half>(direct, texels);

        // The sun straight overhead, its irradiance pi: grey albedo sends half of it back.
        Assert.Equal(0.5f, (float)texels[(3 * 16 + 5) * 4], 0.01f);
        // The atlas beside the page is left as it was.
        Assert.Equal(0f, (float)texels[(3 * 16 + 12) * 4]);
    }

    [Fact]
    public void The_screen_filter_reads_its_textures_at_the_units_its_globals_name()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        using GraphicsDevice device = Device(rhi);
        // A 4x4 probe grid on the ground: every probe the same light over two frames but the last,
        // which stands on the sky.
        Half[] Texels(Func<int, (float, float, float, float)> texel) =>
            Enumerable.Range(0, 16).SelectMany(i => { var (r, g, b, a) = texel(i); return new[] { (Half)r, (Half)g, (Half)b, (Half)a }; }).ToArray();
        TextureHandle Picture(string name, Half[] texels)
        {
            TextureHandle picture = device.CreateStorageTexture(4, 4, VolumeFormat.Rgba16F, name);
            device.UpdateVolumeTexture<Half>(picture, texels);
            return picture;
        }
        TextureHandle accumulated = Picture("accum", Texels(i => i == 15 ? (0, 0, 0, 0) : (1f, 0.5f, 0.25f, 2f)));
        TextureHandle positions = Picture("positions", Texels(i => (i % 4, i / 4, 0, i == 15 ? 0 : 1)));
        TextureHandle normals = Picture("normals", Texels(_ => (0, 0, 1, 1)));
        TextureHandle filtered = device.CreateStorageTexture(4, 4, VolumeFormat.Rgba16F, "filtered");
        ComputeShaderHandle filter = device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreenFilter, ShaderVariant.Default, "cards.screen.filter");

        device.BindImage(0, filtered, ImageAccess.Write);
        device.SetTexture(5, accumulated);
        device.SetTexture(6, positions);
        device.SetTexture(7, normals);
        device.SetComputeUniform(filter, "uAccum", 5);
        device.SetComputeUniform(filter, "uPosition", 6);
        device.SetComputeUniform(filter, "uSceneNormal", 7);
        device.SetComputeUniform(filter, "uWidth", 4);
        device.SetComputeUniform(filter, "uHeight", 4);
        device.SetComputeUniform(filter, "uRadius", 1);
        device.Dispatch(filter, 1, 1, 1);
        var result = new Half[64];
        device.ReadVolumeTexture<Half>(filtered, result);

        Assert.Equal([1f, 0.5f, 0.25f, 2f], result[..4].Select(h => (float)h));
        Assert.Equal([0f, 0f, 0f, 0f], result[60..].Select(h => (float)h));
    }

    [Fact]
    public void The_radiance_cache_update_projects_the_sky_it_sees_into_each_probe()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        using GraphicsDevice device = Device(rhi);
        TextureHandle[] cache = new[] { "red", "green", "blue", "distance" }.Select(name =>
            device.CreateVolumeTexture(4, 4, 4, VolumeFormat.Rgba16F, "cache.gi." + name)).ToArray();
        ComputeShaderHandle update = device.CreateComputeShader(ShaderModuleId.CacheGiUpdate, new ShaderVariant("software"), "cache.gi.update");
        for (int slot = 0; slot < 4; slot++)
            device.BindImage(slot, cache[slot], ImageAccess.ReadWrite);
        foreach (int slot in new[] { 0, 3, 4 })
            device.BindStorageBuffer(slot, device.CreateStorageBuffer(16, "cards"));

        // No clipmaps, so every ray escapes to a sky of one constant term: the red, green and blue
        // of its first coefficient are the first three floats of the harmonics.
        device.SetComputeUniform(update, "uSkyShValid", 1);
        device.SetComputeUniform(update, "uSkySh[0]", 0.5f, 0.25f, 0.125f, 0f);
        device.SetComputeUniform(update, "uFieldLevels", 4);
        device.SetComputeUniform(update, "uFieldResolution", 64);
        var count = new Vector3f(4, 4, 4);
        device.SetComputeUniform(update, "uCacheCount", in count);
        device.SetComputeUniform(update, "uCacheSpacing", 1f);
        device.SetComputeUniform(update, "uSlabBegin", 0);
        device.SetComputeUniform(update, "uSlabEnd", 4);
        device.SetComputeUniform(update, "uAlpha", 1f);
        device.SetComputeUniform(update, "uRayCount", 48);
        device.SetComputeUniform(update, "uCacheScale", 1f);
        device.Dispatch(update, 1, 1, 1);

        float First(TextureHandle volume, int component)
        {
            var texels = new Half[4 * 64];
            device.ReadVolumeTexture<Half>(volume, texels);
            return (float)texels[component];
        }
        // The sky's radiance coefficient comes back as the probe's; every ray escaped.
        Assert.Equal(0.5f, First(cache[0], 0), 0.01f);
        Assert.Equal(0.25f, First(cache[1], 0), 0.01f);
        Assert.Equal(0.125f, First(cache[2], 0), 0.01f);
        Assert.Equal(1f, First(cache[3], 2), 0.01f);
    }
}
