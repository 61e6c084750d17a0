/*
 * Native enums and the Reflex report struct for the latency, super resolution, denoising and frame
 * generation features. A member without an explicit number continues from the previous one, so
 * inserting a member shifts every later value. StreamlineSession maps its renderer-facing enums
 * onto these.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Streamline;

internal enum SlReflexMode : uint
{
    Off = 0,
    LowLatency = 1,
    LowLatencyWithBoost = 2,
}

internal enum SlPclMarker : uint
{
    /// <summary>
    /// SimulationEnd through PresentEnd take 1 to 5. Value 6 is skipped, TriggerFlash is 7 and
    /// PcLatencyPing follows as 8.
    /// </summary>
    SimulationStart = 0,
    SimulationEnd,
    RenderSubmitStart,
    RenderSubmitEnd,
    PresentStart,
    PresentEnd,
    TriggerFlash = 7,
    PcLatencyPing,
}

internal struct SlReflexReport
{
    /// <summary>
    /// Field order is the memory layout, since C# structs default to sequential layout. The time
    /// fields are 64-bit and the last two fields are 32-bit.
    /// </summary>
    public SlStructHeader Header;
    public ulong FrameId;
    public ulong InputSampleTime;
    public ulong SimStartTime;
    public ulong SimEndTime;
    public ulong RenderSubmitStartTime;
    public ulong RenderSubmitEndTime;
    public ulong PresentStartTime;
    public ulong PresentEndTime;
    public ulong DriverStartTime;
    public ulong DriverEndTime;
    public ulong OsRenderQueueStartTime;
    public ulong OsRenderQueueEndTime;
    public ulong GpuRenderStartTime;
    public ulong GpuRenderEndTime;
    public uint GpuActiveRenderTimeUs;
    public uint GpuFrameTimeUs;
}

internal enum SlDlssMode : uint
{
    Off = 0,
    /// <summary>
    /// Counting on from Off, MaxPerformance is 1 and Dlaa ends at 6.
    /// </summary>
    MaxPerformance,
    Balanced,
    MaxQuality,
    UltraPerformance,
    UltraQuality,
    Dlaa,
}

internal enum SlDlssPreset : uint
{
    Default = 0,
    /// <summary>
    /// PresetJ is 10, and the next three follow as 11, 12 and 13.
    /// </summary>
    PresetJ = 10,
    PresetK,
    PresetL,
    PresetM,
}

internal enum SlDlssDNormalRoughnessMode : uint
{
    Unpacked = 0,
    Packed = 1,
}

internal enum SlDlssDPreset : uint
{
    Default = 0,
    /// <summary>
    /// PresetD is 4, so PresetE is 5 and PresetF is 6.
    /// </summary>
    PresetD = 4,
    PresetE,
    PresetF,
}

internal enum SlDlssGMode : uint
{
    Off = 0,
    On = 1,
    Auto = 2,
    Dynamic = 3,
}

[Flags]
internal enum SlDlssGFlags : uint
{
    None = 0,
    ShowOnlyInterpolatedFrame = 1u << 0,
    DynamicResolutionEnabled = 1u << 1,
    RequestVramEstimate = 1u << 2,
    RetainResourcesWhenOff = 1u << 3,
    EnableFullscreenMenuDetection = 1u << 4,
}

[Flags]
internal enum SlDlssGStatus : uint
{
    /// <summary>
    /// Ok means no failure bit is set. Several failures can share one value, so test single bits
    /// with a mask rather than comparing for equality.
    /// </summary>
    Ok = 0,
    FailResolutionTooLow = 1u << 0,
    FailReflexNotDetectedAtRuntime = 1u << 1,
    FailHdrFormatNotSupported = 1u << 2,
    FailCommonConstantsInvalid = 1u << 3,
    FailGetCurrentBackBufferIndexNotCalled = 1u << 4,
}

internal enum SlDlssGQueueParallelismMode : uint
{
    BlockPresentingClientQueue = 0,
    BlockNoClientQueues = 1,
}
