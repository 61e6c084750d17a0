using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Pipelines;

/// <summary>
/// The persistent <c>VkPipelineCache</c> every pipeline of the device is created through. Its
/// data is read from the user cache folder when the device is created and written back when
/// the device is disposed, so a pipeline compiled in one run is served from the cache in the
/// next.
///
/// Data written by another driver, another adapter or another driver build is discarded: the
/// cache header names the vendor, device and pipeline-cache UUID it was made for, and a
/// mismatch starts an empty cache rather than handing the driver foreign data.
/// </summary>
internal sealed unsafe class VulkanPipelineCache : IDisposable
{
    private const string LogCategory = "Vulkan";
    private const string FileName = "pipelines-vulkan.bin";

    /// <summary>
    /// Size of <c>VkPipelineCacheHeaderVersionOne</c>: header length, header version, vendor ID,
    /// device ID and the 16-byte pipeline-cache UUID.
    /// </summary>
    private const int HeaderBytes = 16 + UuidBytes;
    private const int UuidBytes = 16;

    private readonly Vk _vk;
    private readonly Device _device;
    private readonly IFentaTecLogger _logger;
    private readonly string? _path;
    private bool _disposed;

    public VulkanPipelineCache(Vk vk, Device device, PhysicalDeviceProperties properties, IFentaTecLogger logger)
    {
        _vk = vk;
        _device = device;
        _logger = logger;

        byte[]? data = null;
        try
        {
            string directory = Path.Combine(SettingsPaths.GetUserDirectory(), "cache");
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, FileName);
            if (File.Exists(_path))
            {
                data = File.ReadAllBytes(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No path means nothing is saved at the end; the cache still serves this run.
            _path = null;
        }

        if (data is { Length: > 0 } && !Matches(data, in properties))
        {
            _logger.Debug(LogCategory, "Discarding the pipeline cache: it was written by a different driver or adapter.");
            data = null;
        }

        Handle = Create(data);
        if (data is not null && Handle.Handle != 0)
        {
            _logger.Debug(LogCategory, $"Pipeline cache loaded, {data.Length / 1024} KiB.");
        }
    }

    /// <summary>The cache handle passed to every pipeline creation.</summary>
    public PipelineCache Handle { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Saved before the handle is destroyed, since the data is read out of it.
        Save();
        _vk.DestroyPipelineCache(_device, Handle, null);
    }

    /// <summary>
    /// Whether <paramref name="data"/> begins with a version-one header written for this very
    /// adapter and driver build.
    /// </summary>
    internal static bool Matches(ReadOnlySpan<byte> data, in PhysicalDeviceProperties properties)
    {
        if (data.Length < HeaderBytes)
        {
            return false;
        }

        uint headerLength = BitConverter.ToUInt32(data[..4]);
        uint version = BitConverter.ToUInt32(data[4..8]);
        uint vendor = BitConverter.ToUInt32(data[8..12]);
        uint deviceId = BitConverter.ToUInt32(data[12..16]);
        if (headerLength < HeaderBytes || version != (uint)PipelineCacheHeaderVersion.One ||
            vendor != properties.VendorID || deviceId != properties.DeviceID)
        {
            return false;
        }

        fixed (byte* uuid = properties.PipelineCacheUuid)
        {
            return data.Slice(16, UuidBytes).SequenceEqual(new ReadOnlySpan<byte>(uuid, UuidBytes));
        }
    }

    private PipelineCache Create(byte[]? data)
    {
        fixed (byte* initial = data)
        {
            var create = new PipelineCacheCreateInfo
            {
                SType = StructureType.PipelineCacheCreateInfo,
                InitialDataSize = (nuint)(data?.Length ?? 0),
                PInitialData = initial,
            };
            var result = _vk.CreatePipelineCache(_device, &create, null, out var cache);
            if (result == Result.Success || data is null)
            {
                VkCheck.Ok(result, "vkCreatePipelineCache");
                return cache;
            }
        }

        // The driver refused the saved data; start over with an empty cache.
        _logger.Debug(LogCategory, "The driver refused the saved pipeline cache; starting an empty one.");
        return Create(null);
    }

    private void Save()
    {
        if (_path is null || Handle.Handle == 0)
        {
            return;
        }

        try
        {
            nuint size = 0;
            if (_vk.GetPipelineCacheData(_device, Handle, &size, null) != Result.Success || size == 0)
            {
                return;
            }

            byte[] bytes = new byte[(int)size];
            fixed (byte* buffer = bytes)
            {
                // Incomplete means the cache grew between the two calls; what was written is a
                // consistent prefix only on success, so anything else is not saved.
                if (_vk.GetPipelineCacheData(_device, Handle, &size, buffer) != Result.Success)
                {
                    return;
                }
            }

            // Written beside the target and moved over it, so a failed write never leaves a
            // truncated cache behind.
            string temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, bytes.AsSpan(0, (int)size));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Debug(LogCategory, "The pipeline cache could not be written; it will be rebuilt.");
        }
    }
}
