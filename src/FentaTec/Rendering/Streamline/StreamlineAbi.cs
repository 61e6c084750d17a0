/*
 * Holds the SDK version constant, two sentinel values, a three-state byte boolean, preference
 * flags and buffer type ids. Their numbers are fixed by the SDK, so members carry explicit values
 * rather than relying on declaration order.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Streamline;

/// <summary>Streamline SDK defines the bridge is built against.</summary>
internal static class SlAbi
{
    public const ulong SdkVersion = 0x0002000E0001FEDCUL;
    /// <summary>
    /// InvalidFloat equals float.MaxValue and InvalidUint equals uint.MaxValue.
    /// </summary>
    public const float InvalidFloat = 3.4028235e38f;
    public const uint InvalidUint = 0xFFFFFFFFu;
}

/// <summary>
/// Byte-sized, so it takes one byte in a struct. The session's Bool helper only ever produces False
/// or True, never Invalid.
/// </summary>
internal enum SlBoolean : byte
{
    False = 0,
    True = 1,
    Invalid = 2,
}

[Flags]
internal enum SlPreferenceFlags : ulong
{
    None = 0,
    DisableCommandListStateTracking = 1UL << 0,
    DisableDebugText = 1UL << 1,
    UseManualHooking = 1UL << 2,
    AllowOta = 1UL << 3,
    /// <summary>
    /// Bits 4 and 5 are not assigned here, so this flag is 64 and UseFrameBasedResourceTagging is
    /// 128.
    /// </summary>
    LoadDownloadedPlugins = 1UL << 6,
    UseFrameBasedResourceTagging = 1UL << 7,
}

/// <summary>The Streamline buffer types the bridge tags.</summary>
internal static class SlBufferType
{
    /// <summary>
    /// The ids are sparse and each is explicit. StreamlineSession.BufferType maps
    /// RhiStreamlineBuffer values onto them.
    /// </summary>
    public const uint Depth = 0;
    public const uint MotionVectors = 1;
    public const uint HudLessColor = 2;
    public const uint ScalingInputColor = 3;
    public const uint ScalingOutputColor = 4;
    public const uint Albedo = 7;
    public const uint SpecularAlbedo = 8;
    public const uint Exposure = 13;
    public const uint NormalRoughness = 14;
    public const uint UiColorAndAlpha = 23;
    public const uint BiasCurrentColorHint = 29;
    public const uint ColorBeforeTransparency = 40;
    public const uint SpecularHitDistance = 42;
    public const uint LinearDepth = 49;
    public const uint UiAlpha = 69;
}
