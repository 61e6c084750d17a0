/*
 * Mirrors the DLSS, DLSS-D, DLSS-G, Reflex and PCL parameter blocks so that pointers to them can
 * be passed to the SlFeatureApi function pointers. Each struct starts with an SlStructHeader. Its
 * Create factory builds that header with SlStructHeader.For from the struct's TypeId and a version
 * number, then sets only the fields that need non-zero defaults. Field order, types and widths are
 * the contract with native code. All structs except the Reflex state rely on default sequential
 * layout, which pads each field to its alignment, while SlReflexState fixes every offset
 * explicitly.
 */
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Streamline;

// --- The feature option structs, field-for-field from each SDK's public header. -----------------

/// <summary>DLSS option block (<c>sl_dlss.h</c>).</summary>
internal struct SlDlssOptions
{
    /// <summary>
    /// The header must stay the first field so that a pointer to the struct is also a pointer to
    /// its header.
    /// </summary>
    public SlStructHeader Header;
    public SlDlssMode Mode;
    /// <summary>
    /// Create starts both output sizes at uint.MaxValue rather than zero; callers overwrite them
    /// with the real target size.
    /// </summary>
    public uint OutputWidth;
    public uint OutputHeight;
    public float Sharpness;
    public float PreExposure;
    public float ExposureScale;
    public SlBoolean ColorBuffersHdr;
    public SlBoolean IndicatorInvertAxisX;
    public SlBoolean IndicatorInvertAxisY;
    public SlDlssPreset DlaaPreset;
    public SlDlssPreset QualityPreset;
    public SlDlssPreset BalancedPreset;
    public SlDlssPreset PerformancePreset;
    public SlDlssPreset UltraPerformancePreset;
    public SlDlssPreset UltraQualityPreset;
    public SlBoolean UseAutoExposure;
    public SlBoolean AlphaUpscalingEnabled;

    /// <summary>
    /// TypeId is a static property, so it adds nothing to the struct's size or field offsets; the
    /// same holds for every TypeId and Create in these structs.
    /// </summary>
    public static SlStructType TypeId { get; } =
        new(0x6ac826e4u, 0x4c61, 0x4101, SlStructType.Pack(0xa9, 0x2d, 0x63, 0x8d, 0x42, 0x10, 0x57, 0xb8));

    /// <summary>
    /// The header is stamped as version 3. Create assigns PresetK to DLAA, Quality, Balanced and
    /// UltraQuality, PresetM to Performance and PresetL to UltraPerformance.
    /// </summary>
    public static SlDlssOptions Create() => new()
    {
        Header = SlStructHeader.For(TypeId, 3),
        Mode = SlDlssMode.Off,
        OutputWidth = uint.MaxValue,
        OutputHeight = uint.MaxValue,
        Sharpness = 0f,
        PreExposure = 1f,
        ExposureScale = 1f,
        ColorBuffersHdr = SlBoolean.True,
        IndicatorInvertAxisX = SlBoolean.False,
        IndicatorInvertAxisY = SlBoolean.False,
        DlaaPreset = SlDlssPreset.PresetK,
        QualityPreset = SlDlssPreset.PresetK,
        BalancedPreset = SlDlssPreset.PresetK,
        PerformancePreset = SlDlssPreset.PresetM,
        UltraPerformancePreset = SlDlssPreset.PresetL,
        UltraQualityPreset = SlDlssPreset.PresetK,
        UseAutoExposure = SlBoolean.False,
        AlphaUpscalingEnabled = SlBoolean.False,
    };
}

/// <summary>DLSS optimal-settings block (<c>sl_dlss.h</c>).</summary>
internal struct SlDlssOptimalSettings
{
    public SlStructHeader Header;
    public uint OptimalRenderWidth;
    public uint OptimalRenderHeight;
    public float OptimalSharpness;
    public uint RenderWidthMin;
    public uint RenderHeightMin;
    public uint RenderWidthMax;
    public uint RenderHeightMax;

    public static SlStructType TypeId { get; } =
        new(0xef1d0957u, 0xfd58, 0x4df7, SlStructType.Pack(0xb5, 0x04, 0x8b, 0x69, 0xd8, 0xaa, 0x6b, 0x76));

    /// <summary>
    /// Only the header is set; the remaining fields start at zero and are meant to be read after
    /// the get call.
    /// </summary>
    public static SlDlssOptimalSettings Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}

/// <summary>DLSS state block (<c>sl_dlss.h</c>).</summary>
internal struct SlDlssState
{
    public SlStructHeader Header;
    public ulong EstimatedVramUsageInBytes;

    public static SlStructType TypeId { get; } =
        new(0x9366b056u, 0x8c01, 0x463c, SlStructType.Pack(0xbb, 0x91, 0xe6, 0x87, 0x82, 0x63, 0x6c, 0xe9));

    public static SlDlssState Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}

/// <summary>DLSS-D option block (<c>sl_dlss_d.h</c>).</summary>
internal struct SlDlssDOptions
{
    public SlStructHeader Header;
    public SlDlssMode Mode;
    public uint OutputWidth;
    public uint OutputHeight;
    public float Sharpness;
    public float PreExposure;
    public float ExposureScale;
    public SlBoolean ColorBuffersHdr;
    public SlBoolean IndicatorInvertAxisX;
    public SlBoolean IndicatorInvertAxisY;
    /// <summary>
    /// From here on the layout departs from SlDlssOptions: a mode and two 4x4 matrices are
    /// inserted, and AlphaUpscalingEnabled comes before the presets. The two option blocks
    /// therefore cannot be swapped or copied field by field by offset.
    /// </summary>
    public SlDlssDNormalRoughnessMode NormalRoughnessMode;
    public SlFloat4x4 WorldToCameraView;
    public SlFloat4x4 CameraViewToWorld;
    public SlBoolean AlphaUpscalingEnabled;
    public SlDlssDPreset DlaaPreset;
    public SlDlssDPreset QualityPreset;
    public SlDlssDPreset BalancedPreset;
    public SlDlssDPreset PerformancePreset;
    public SlDlssDPreset UltraPerformancePreset;
    public SlDlssDPreset UltraQualityPreset;

    public static SlStructType TypeId { get; } =
        new(0x0ad87504u, 0x774e, 0x4bf3, SlStructType.Pack(0x96, 0x33, 0xa4, 0x4d, 0x1f, 0x7f, 0x9c, 0xb8));

    /// <summary>
    /// Also version 3, but every mode gets PresetF from the SlDlssDPreset type, which is separate
    /// from SlDlssPreset.
    /// </summary>
    public static SlDlssDOptions Create() => new()
    {
        Header = SlStructHeader.For(TypeId, 3),
        Mode = SlDlssMode.Off,
        OutputWidth = uint.MaxValue,
        OutputHeight = uint.MaxValue,
        Sharpness = 0f,
        PreExposure = 1f,
        ExposureScale = 1f,
        ColorBuffersHdr = SlBoolean.True,
        IndicatorInvertAxisX = SlBoolean.False,
        IndicatorInvertAxisY = SlBoolean.False,
        NormalRoughnessMode = SlDlssDNormalRoughnessMode.Packed,
        AlphaUpscalingEnabled = SlBoolean.False,
        DlaaPreset = SlDlssDPreset.PresetF,
        QualityPreset = SlDlssDPreset.PresetF,
        BalancedPreset = SlDlssDPreset.PresetF,
        PerformancePreset = SlDlssDPreset.PresetF,
        UltraPerformancePreset = SlDlssDPreset.PresetF,
        UltraQualityPreset = SlDlssDPreset.PresetF,
    };
}

/// <summary>DLSS-D optimal-settings block (<c>sl_dlss_d.h</c>).</summary>
internal struct SlDlssDOptimalSettings
{
    public SlStructHeader Header;
    public uint OptimalRenderWidth;
    public uint OptimalRenderHeight;
    public float OptimalSharpness;
    public uint RenderWidthMin;
    public uint RenderHeightMin;
    public uint RenderWidthMax;
    public uint RenderHeightMax;

    public static SlStructType TypeId { get; } =
        new(0xfbd0c637u, 0xa28f, 0x41f2, SlStructType.Pack(0xbc, 0x91, 0xb4, 0x21, 0xfa, 0xee, 0x8e, 0x1e));

    public static SlDlssDOptimalSettings Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}

/// <summary>DLSS-D state block (<c>sl_dlss_d.h</c>).</summary>
internal struct SlDlssDState
{
    public SlStructHeader Header;
    public ulong EstimatedVramUsageInBytes;

    public static SlStructType TypeId { get; } =
        new(0x71873c14u, 0xf8ca, 0x4767, SlStructType.Pack(0x9e, 0xaf, 0x3b, 0x43, 0x93, 0xea, 0x98, 0xfa));

    public static SlDlssDState Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}

/// <summary>DLSS-G (Multi Frame Generation) option block (<c>sl_dlss_g.h</c>).</summary>
internal struct SlDlssGOptions
{
    public SlStructHeader Header;
    public SlDlssGMode Mode;
    /// <summary>
    /// Create sets this to 1; every other size and format below starts at zero until the caller
    /// fills it in.
    /// </summary>
    public uint NumFramesToGenerate;
    public SlDlssGFlags Flags;
    public uint DynamicResWidth;
    public uint DynamicResHeight;
    public uint NumBackBuffers;
    public uint MvecDepthWidth;
    public uint MvecDepthHeight;
    public uint ColorWidth;
    public uint ColorHeight;
    public uint ColorBufferFormat;
    public uint MvecBufferFormat;
    public uint DepthBufferFormat;
    public uint HudLessBufferFormat;
    public uint UiBufferFormat;
    /// <summary>
    /// This is a pointer-sized raw pointer, so its offset, and the offsets of every field after it,
    /// depend on the alignment padding the runtime adds in front of it.
    /// </summary>
    public nint OnErrorCallback;
    /// <summary>
    /// Create sets this reserved slot to SlBoolean.Invalid rather than leaving it zero. The slot
    /// keeps the later fields at their offsets.
    /// </summary>
    public SlBoolean Reserved15;
    public SlDlssGQueueParallelismMode QueueParallelismMode;
    public SlBoolean EnableUserInterfaceRecomposition;
    public float DynamicTargetFrameRate;

    public static SlStructType TypeId { get; } =
        new(0xfac5f1cbu, 0x2dfd, 0x4f36, SlStructType.Pack(0xa1, 0xe6, 0x3a, 0x9e, 0x86, 0x52, 0x56, 0xc5));

    /// <summary>
    /// The header is stamped as version 5, whereas the state block below uses version 4; each
    /// struct carries its own version.
    /// </summary>
    public static SlDlssGOptions Create() => new()
    {
        Header = SlStructHeader.For(TypeId, 5),
        Mode = SlDlssGMode.Off,
        NumFramesToGenerate = 1,
        Reserved15 = SlBoolean.Invalid,
        EnableUserInterfaceRecomposition = SlBoolean.False,
    };
}

/// <summary>DLSS-G state block (<c>sl_dlss_g.h</c>).</summary>
internal struct SlDlssGState
{
    public SlStructHeader Header;
    public ulong EstimatedVramUsageInBytes;
    public SlDlssGStatus Status;
    public uint MinWidthOrHeight;
    public uint NumFramesActuallyPresented;
    public uint NumFramesToGenerateMax;
    public SlBoolean Reserved4;
    public SlBoolean IsVsyncSupportAvailable;
    public nint InputsProcessingCompletionFence;
    public ulong LastPresentInputsProcessingCompletionFenceValue;
    public SlBoolean IsDynamicMfgSupported;

    public static SlStructType TypeId { get; } =
        new(0xcc8ac8e1u, 0xa179, 0x44f5, SlStructType.Pack(0x97, 0xfa, 0xe7, 0x41, 0x12, 0xf9, 0xbc, 0x61));

    public static SlDlssGState Create() => new() { Header = SlStructHeader.For(TypeId, 4) };
}

/// <summary>SL Reflex option block (<c>sl_reflex.h</c>).</summary>
internal struct SlReflexOptions
{
    public SlStructHeader Header;
    public SlReflexMode Mode;
    public uint FrameLimitUs;
    /// <summary>
    /// In sequential layout one padding byte follows this byte, so VirtualKey lands on an even
    /// offset and IdThread on a multiple of four.
    /// </summary>
    public byte UseMarkersToOptimize;
    public ushort VirtualKey;
    public uint IdThread;

    public static SlStructType TypeId { get; } =
        new(0xf03af81au, 0x6d0b, 0x4902, SlStructType.Pack(0xa6, 0x51, 0xc4, 0x96, 0x5e, 0x21, 0x54, 0x34));

    public static SlReflexOptions Create() => new() { Header = SlStructHeader.For(TypeId, 1), Mode = SlReflexMode.Off };
}

/// <summary>
/// SL Reflex state block (<c>sl_reflex.h</c>). The 64-report fixed arrays start at
/// <see cref="FrameReports"/> (offset 40) and <see cref="FrameReports2"/> (offset 9776); reports are
/// read through <see cref="Report"/>. Total size 12848.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 12848)]
internal unsafe struct SlReflexState
{
    /// <summary>
    /// Both fixed arrays hold this many reports: 9728 / 64 = 152 bytes per report in the first, and
    /// 3072 / 64 = 48 in the second.
    /// </summary>
    public const int ReportCount = 64;

    /// <summary>
    /// LowLatencyAvailable sits at offset 32, so the header is taken to be 32 bytes long.
    /// </summary>
    [FieldOffset(0)] public SlStructHeader Header;
    [FieldOffset(32)] public byte LowLatencyAvailable;
    [FieldOffset(33)] public byte LatencyReportAvailable;
    /// <summary>
    /// Offsets 34 and 35 are left as padding so this uint is 4-aligned at 36.
    /// </summary>
    [FieldOffset(36)] public uint StatsWindowMessage;
    /// <summary>
    /// This ends at 40 + 9728 = 9768, exactly where the driver flag begins.
    /// </summary>
    [FieldOffset(40)] public fixed byte FrameReports[9728];
    [FieldOffset(9768)] public byte FlashIndicatorDriverControlled;
    /// <summary>
    /// 9776 leaves seven padding bytes after the flag at 9768, and 9776 + 3072 = 12848 matches
    /// Size. Report never reads this array; it is reachable only as raw bytes.
    /// </summary>
    [FieldOffset(9776)] public fixed byte FrameReports2[3072];

    public static SlStructType TypeId { get; } =
        new(0xf0bb5985u, 0xdaf9, 0x4728, SlStructType.Pack(0xb2, 0xfd, 0xae, 0x80, 0xa2, 0xbd, 0x79, 0x89));

    /// <summary>
    /// Only the header, version 2, is set; the rest of the 12848 bytes start at zero.
    /// </summary>
    public static SlReflexState Create() => new() { Header = SlStructHeader.For(TypeId, 2) };

    /// <summary>One report of the first array, by index.</summary>
    public readonly SlReflexReport Report(int index)
    {
        // Valid indexes are 0 to 63; index 64 would read past the 9728-byte array into the flag
        // and the second array, so both ends are checked first.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ReportCount);
        // Indexing through SlReflexReport* steps by sizeof(SlReflexReport), which must be 152
        // bytes to match the array slicing. The report is returned by value, so the caller gets a
        // copy, not a view into the state.
        fixed (byte* first = FrameReports)
            return ((SlReflexReport*)first)[index];
    }
}

/// <summary>SL PCL marker option block (<c>sl_pcl.h</c>).</summary>
internal struct SlPclOptions
{
    public SlStructHeader Header;
    /// <summary>
    /// Here the virtual key is a signed short, while SlReflexOptions declares it as a ushort.
    /// </summary>
    public short VirtualKey;
    public uint IdThread;

    /// <summary>
    /// The PCL options and state TypeIds are identical except for the last byte, b4 here and b5 for
    /// the state, so a copy-paste mix-up between them goes unnoticed by the compiler.
    /// </summary>
    public static SlStructType TypeId { get; } =
        new(0xcfa32f9bu, 0x23c, 0x420e, SlStructType.Pack(0x90, 0x56, 0x68, 0x32, 0xb7, 0x4f, 0x89, 0xb4));

    public static SlPclOptions Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}

/// <summary>SL PCL marker state block (<c>sl_pcl.h</c>).</summary>
internal struct SlPclState
{
    public SlStructHeader Header;
    public uint StatsWindowMessage;

    public static SlStructType TypeId { get; } =
        new(0xcfa32f9bu, 0x23c, 0x420e, SlStructType.Pack(0x90, 0x56, 0x68, 0x32, 0xb7, 0x4f, 0x89, 0xb5));

    /// <summary>
    /// Only the header is set; StatsWindowMessage starts at zero and is read after the state call.
    /// </summary>
    public static SlPclState Create() => new() { Header = SlStructHeader.For(TypeId, 1) };
}
