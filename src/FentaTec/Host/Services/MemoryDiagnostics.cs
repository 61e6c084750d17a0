using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// Reports where the game's memory is: the managed heap, the process, and the
/// graphics device with its caches. <c>mem_report</c> writes it to the console
/// log on demand, and <see cref="Report"/> writes it under a caller's heading.
/// </summary>
internal sealed partial class MemoryDiagnostics : IHostService
{
    /// <summary>The category both readings are written under.</summary>
    public const string LogCategory = "Memory";

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;

    public MemoryDiagnostics(IGraphicsDevice device, IFentaTecLogger logger)
    {
        _device = device;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => LogCategory;

    /// <inheritdoc />
    public void Register(ConsoleSystem console)
    {
        ArgumentNullException.ThrowIfNull(console);
        console.Commands.Add(
            "mem_report",
            "Prints where the game's memory is: the managed heap, the process, the graphics device and its caches.",
            _ => _logger.Information(LogCategory, Describe()));
    }

    /// <summary>Writes <paramref name="after"/> with a fresh breakdown under it.</summary>
    public void Report(string after) => _logger.Information(LogCategory, $"{after}:\n{Describe()}");

    /// <summary>
    /// Trims the device's memory, then compacts the large-object heap and collects
    /// once a load's garbage is no longer needed.
    /// </summary>
    /// <remarks>
    /// The collection is blocking, so the stall is spent right after the load rather
    /// than inside the first frames of play. Large-object-heap compaction is skipped
    /// where it does not apply, so the call is safe to make unconditionally.
    /// </remarks>
    public void TrimAfterLoad()
    {
        _device.TrimMemory();
#pragma warning disable CA1416 // large-object-heap compaction is absent in the browser
        // Large-object-heap compaction is not available in the browser, so the mode is set only
        // elsewhere; the collection below still runs on every platform.
        if (!OperatingSystem.IsBrowser())
        {
            // CompactOnce applies to the next blocking collection only, so it must be set just
            // before the collect for the large-object heap to be compacted this time.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        }
#pragma warning restore CA1416
        // A forced, blocking, compacting gen-2 collection: the whole stall lands here, right after
        // the load, rather than in the first frames of play.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Drops what a load left behind once it has settled: the world's texture decode
    /// cache, the unclaimed material detail maps, and the memory the graphics device
    /// can give back.
    /// </summary>
    public void ReleaseLoadLeftovers(IWorldPresenter? world, MaterialDetailPack detailMaps)
    {
        ArgumentNullException.ThrowIfNull(detailMaps);

        // With no world there is no decode cache, and only the detail maps and the device are
        // trimmed.
        TextureDecodeCache? decoded = world?.Decoded;
        if (decoded is not null)
        {
            decoded.ReleaseUntaken();
            // The cache is detached from the world after its untaken entries go, so later frames
            // cannot reach the released cache.
            world!.Decoded = null;
        }

        detailMaps.ReleaseUnclaimed();
        // The device is trimmed last, so the memory freed by the cache and the detail maps can be
        // given back with it.
        _device.TrimMemory();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A counter read holds no OS handle: the snapshot is a handful of numbers.
    }

    /// <summary>
    /// One line each for the managed heap, the process and the graphics device; the device's
    /// line is left out when it has nothing to report.
    /// </summary>
    private string Describe()
    {
        GCMemoryInfo heap = GC.GetGCMemoryInfo();
        string text =
            $"managed heap {Mib(GC.GetTotalMemory(false))} in use of {Mib(heap.HeapSizeBytes)}, {Mib(GC.GetTotalAllocatedBytes())} allocated in all\n" +
            $"process {Mib(Environment.WorkingSet)} resident";
        string device = _device.DescribeMemory();
        return device.Length == 0 ? text : text + "\n" + device;
    }

    /// <summary>
    /// Bytes to whole mebibytes with the invariant culture, e.g. 3,670,016 bytes reads "4 MiB" (3.5
    /// rounded).
    /// </summary>
    private static string Mib(long bytes)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / 1048576.0:F0} MiB");
}
