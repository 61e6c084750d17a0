namespace FentaTec.Rendering.Streamline;

// --- The Streamline structs the interposer passes us: their origin, and their layout.
//     Each definition notes the sl.h type it mirrors so the FFI contract can be re-checked against
//     a newer SDK.

/// <summary>
/// One resource handed across the FFI (<c>sl_struct.h</c>'s <c>sl::Resource</c>). For an image,
/// <c>Native</c> is the VkImage, <c>Memory</c> is null and <c>View</c> is the VkImageView.
/// </summary>
internal struct SlResource
{
    public SlStructHeader Header;
    public SlResourceType Type;
    public nint Native;
    public nint Memory;
    public nint View;
    /// <summary>VkImageLayout for images.</summary>
    public uint State;
    public uint Width;
    public uint Height;
    /// <summary>VkFormat for images.</summary>
    public uint NativeFormat;
    public uint MipLevels;
    public uint ArrayLayers;
    public ulong GpuVirtualAddress;
    public uint Flags;
    public uint Usage;
    public ushort InternalFlags;
    public ushort Reserved;

    public static SlStructType TypeId { get; } =
        new(0x3a9d70cfu, 0x2418, 0x4b72, SlStructType.Pack(0x83, 0x91, 0x13, 0xf8, 0x72, 0x1c, 0x72, 0x61));

    /// <summary>
    /// Leaves Memory null, as the type summary states for images, and describes a single-mip,
    /// single-layer 2D texture.
    /// </summary>
    public static SlResource Image2D(nint image, nint view, uint layout, uint format,
        uint width, uint height, uint usage) => new()
    {
        Header = SlStructHeader.For(TypeId, 1),
        Type = SlResourceType.Tex2d,
        Native = image,
        View = view,
        State = layout,
        Width = width,
        Height = height,
        NativeFormat = format,
        MipLevels = 1,
        ArrayLayers = 1,
        Usage = usage,
    };
}

/// <summary>
/// A resource claimed for one evaluation (<c>sl_common.h</c>'s <c>sl::ResourceTag</c>).
/// </summary>
internal struct SlResourceTag
{
    public SlStructHeader Header;
    /// <summary>null withdraws the tag.</summary>
    public nint Resource;
    /// <summary>The buffer type the resource is tagged as.</summary>
    public uint Type;
    public SlResourceLifecycle Lifecycle;
    /// <summary>All-zero: the whole resource.</summary>
    public SlExtent Extent;

    public static SlStructType TypeId { get; } =
        new(0x4c6a5aadu, 0xb445, 0x496c, SlStructType.Pack(0x87, 0xff, 0x1a, 0xf3, 0x84, 0x5b, 0xe6, 0x53));

    /// <summary>
    /// A default extent means the whole resource is tagged.
    /// </summary>
    public static SlResourceTag For(nint resource, uint bufferType, SlResourceLifecycle lifecycle) => new()
    {
        Header = SlStructHeader.For(TypeId, 1),
        Resource = resource,
        Type = bufferType,
        Lifecycle = lifecycle,
        Extent = default,
    };
}

/// <summary>
/// The per-frame camera description (<c>sl_common.h</c>'s <c>sl::Constants</c>, header version 2).
/// <see cref="Create"/> fills in the SDK's "not set" sentinels rather than trusting stack contents.
/// </summary>
internal struct SlConstants
{
    public SlStructHeader Header;
    public SlFloat4x4 CameraViewToClip;
    public SlFloat4x4 ClipToCameraView;
    public SlFloat4x4 ClipToLensClip;
    public SlFloat4x4 ClipToPrevClip;
    public SlFloat4x4 PrevClipToClip;
    public SlFloat2 JitterOffset;
    public SlFloat2 MvecScale;
    public SlFloat2 CameraPinholeOffset;
    public SlFloat3 CameraPos;
    public SlFloat3 CameraUp;
    public SlFloat3 CameraRight;
    public SlFloat3 CameraFwd;
    public float CameraNear;
    public float CameraFar;
    public float CameraFov;
    public float CameraAspectRatio;
    public float MotionVectorsInvalidValue;
    /// <summary><c>kBoolInvalid</c> unless the caller states it.</summary>
    public SlBoolean DepthInverted;
    public SlBoolean CameraMotionIncluded;
    public SlBoolean MotionVectors3D;
    public SlBoolean Reset;
    public SlBoolean OrthographicProjection;
    public SlBoolean MotionVectorsDilated;
    public SlBoolean MotionVectorsJittered;
    public float MinRelativeLinearDepthObjectSeparation;

    public static SlStructType TypeId { get; } =
        new(0xdcd35ad7u, 0x4e4a, 0x4bad, SlStructType.Pack(0xa9, 0x0c, 0xe0, 0xc4, 0x9e, 0xb2, 0x3a, 0xfe));

    /// <summary>
    /// float.MaxValue is the SDK's "not set" marker for the camera scalars; the three boolean flags
    /// left at false are stated rather than unknown.
    /// </summary>
    public static SlConstants Create() => new()
    {
        Header = SlStructHeader.For(TypeId, 2),
        CameraPinholeOffset = new SlFloat2(0f, 0f),
        CameraNear = float.MaxValue,
        CameraFar = float.MaxValue,
        CameraFov = float.MaxValue,
        CameraAspectRatio = float.MaxValue,
        MotionVectorsInvalidValue = float.MaxValue,
        DepthInverted = SlBoolean.Invalid,
        CameraMotionIncluded = SlBoolean.Invalid,
        MotionVectors3D = SlBoolean.Invalid,
        Reset = SlBoolean.Invalid,
        OrthographicProjection = SlBoolean.False,
        MotionVectorsDilated = SlBoolean.False,
        MotionVectorsJittered = SlBoolean.False,
        MinRelativeLinearDepthObjectSeparation = 40f,
    };
}

/// <summary>
/// The <c>sl::Preferences</c> block, field-for-field from <c>sl_core_api.h</c>: seventeen
/// fields ending in a <c>renderAPI</c> that is the last member.
/// </summary>
internal unsafe struct SlPreferences
{
    public SlStructHeader Header;
    /// <summary>Held at zero: no console window.</summary>
    public byte ShowConsole;
    public SlLogLevel LogLevel;
    /// <summary>
    /// Pointers here refer to native memory the caller must keep alive until the SDK has read it
    /// during initialisation.
    /// </summary>
    public nint PathsToPlugins;
    public uint NumPathsToPlugins;
    public nint PathToLogsAndData;
    public nint AllocateCallback;
    public nint ReleaseCallback;
    /// <summary>
    /// The callback is a native cdecl function pointer, so it must be an UnmanagedCallersOnly
    /// method; a managed delegate cannot be stored here.
    /// </summary>
    public delegate* unmanaged[Cdecl]<SlLogType, nint, void> LogMessageCallback;
    public SlPreferenceFlags Flags;
    public nint FeaturesToLoad;
    public uint NumFeaturesToLoad;
    public uint ApplicationId;
    public SlEngineType Engine;
    public nint EngineVersion;
    public nint ProjectId;
    /// <summary>The LAST field.</summary>
    public SlRenderApi RenderApi;

    public static SlStructType TypeId { get; } =
        new(0x1ca10965u, 0xbf8e, 0x432b, SlStructType.Pack(0x8d, 0xa1, 0x67, 0x16, 0xd8, 0x79, 0xfb, 0x14));

    /// <summary>
    /// Unset pointers and counts stay zero, so no plug-in paths, log folder or feature list are
    /// passed unless the caller sets them.
    /// </summary>
    public static SlPreferences Create(SlRenderApi renderApi) => new()
    {
        Header = SlStructHeader.For(TypeId, 1),
        LogLevel = SlLogLevel.Default,
        Flags = SlPreferenceFlags.DisableCommandListStateTracking,
        Engine = SlEngineType.Custom,
        RenderApi = renderApi,
    };
}
