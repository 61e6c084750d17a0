/*
 * Defines sequential-layout structs that mirror a native Streamline API's memory layout so they
 * can be passed across the interop boundary. Each tagged struct begins with an SlStructHeader that
 * carries a 16-byte type identifier, a version number and a Next pointer. Static factories fill
 * that header from the struct's own TypeId and leave every other field zeroed unless the factory
 * sets it. SlVersion, SlFloat2 and SlFloat3 are plain value payloads without a header.
 */
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Streamline;

/// <summary>
/// The identifier occupies 16 bytes: Data1 at offset 0, Data2 at 4, Data3 at 6 and Data4 at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct SlStructType
{
    public readonly uint Data1;
    public readonly ushort Data2;
    public readonly ushort Data3;
    public readonly ulong Data4;

    public SlStructType(uint data1, ushort data2, ushort data3, ulong data4)
    {
        Data1 = data1;
        Data2 = data2;
        Data3 = data3;
        Data4 = data4;
    }

    /// <summary>
    /// Puts b0 in the lowest byte and b7 in the highest, so Pack(1, 2, 0, 0, 0, 0, 0, 0) gives
    /// 0x0201. On a little-endian host the bytes of Data4 then sit in memory in argument order.
    /// </summary>
    public static ulong Pack(byte b0, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6, byte b7)
        => b0 | ((ulong)b1 << 8) | ((ulong)b2 << 16) | ((ulong)b3 << 24) |
           ((ulong)b4 << 32) | ((ulong)b5 << 40) | ((ulong)b6 << 48) | ((ulong)b7 << 56);
}

/// <summary>
/// Reordering or resizing these fields changes every offset that follows, because tagged structs
/// embed this header first.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SlStructHeader
{
    /// <summary>
    /// Next and StructVersion are pointer-sized, so their width follows the process bitness.
    /// </summary>
    public nint Next;
    public SlStructType Type;
    public nuint StructVersion;

    /// <summary>
    /// Next is set to 0, so no further struct is chained after this one.
    /// </summary>
    public static SlStructHeader For(SlStructType type, uint version)
        => new() { Next = 0, Type = type, StructVersion = version };
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlAdapterInfo
{
    public SlStructHeader Header;
    public nint DeviceLuid;
    public uint DeviceLuidSizeInBytes;
    public nint VkPhysicalDevice;

    /// <summary>
    /// Only the Vulkan handle is set; the LUID pointer and its size stay zero.
    /// </summary>
    public static SlAdapterInfo ForVulkan(nint physicalDevice)
        => new() { Header = SlStructHeader.For(TypeId, 1), VkPhysicalDevice = physicalDevice };

    /// <summary>
    /// The size is fixed at 8 bytes, and the pointer must address at least that many bytes.
    /// </summary>
    public static SlAdapterInfo ForLuid(nint luid)
        => new() { Header = SlStructHeader.For(TypeId, 1), DeviceLuid = luid, DeviceLuidSizeInBytes = 8 };

    public static SlStructType TypeId { get; } = new(
        0x0677315Fu, 0xA746, 0x4492,
        SlStructType.Pack(0x9F, 0x42, 0xCB, 0x61, 0x42, 0xC9, 0xC3, 0xD4));
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlFeatureRequirements
{
    public SlStructHeader Header;
    public SlFeatureRequirementFlags Flags;
    public uint MaxNumCpuThreads;
    public uint MaxNumViewports;
    public uint NumRequiredTags;
    public nint RequiredTags;
    public SlVersion OsVersionDetected;
    public SlVersion OsVersionRequired;
    public SlVersion DriverVersionDetected;
    public SlVersion DriverVersionRequired;
    public uint VkNumComputeQueuesRequired;
    public uint VkNumGraphicsQueuesRequired;
    public uint VkNumDeviceExtensions;
    public nint VkDeviceExtensions;
    public uint VkNumInstanceExtensions;
    public nint VkInstanceExtensions;
    public uint VkNumFeatures12;
    public nint VkFeatures12;
    public uint VkNumFeatures13;
    public nint VkFeatures13;
    public uint VkNumOpticalFlowQueuesRequired;

    /// <summary>
    /// Uses header version 2, while the other tagged structs here use 1. The counts and pointers
    /// stay zero so that the native side can fill them.
    /// </summary>
    public static SlFeatureRequirements Create()
        => new() { Header = SlStructHeader.For(TypeId, 2) };

    public static SlStructType TypeId { get; } = new(
        0x66714097u, 0xAC6D, 0x4BC6,
        SlStructType.Pack(0x89, 0x15, 0x1E, 0x0F, 0x55, 0xA6, 0xB6, 0x1F));
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlFeatureVersion
{
    public SlStructHeader Header;
    public SlVersion VersionSl;
    public SlVersion VersionNgx;

    public static SlFeatureVersion Create()
        => new() { Header = SlStructHeader.For(TypeId, 1) };

    public static SlStructType TypeId { get; } = new(
        0x6D5B51F0u, 0x076B, 0x486D,
        SlStructType.Pack(0x99, 0x95, 0x5A, 0x56, 0x10, 0x43, 0xF5, 0xC1));
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlViewportHandle
{
    public SlStructHeader Header;
    public uint Value;

    public static SlViewportHandle For(uint value)
        => new() { Header = SlStructHeader.For(TypeId, 1), Value = value };

    public static SlStructType TypeId { get; } = new(
        0x171B6435u, 0x9B3C, 0x4FC8,
        SlStructType.Pack(0x99, 0x94, 0xFB, 0xE5, 0x25, 0x69, 0xAA, 0xA4));
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlFloat2
{
    public float X;
    public float Y;

    public SlFloat2(float x, float y)
    {
        X = x;
        Y = y;
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlFloat3
{
    public float X;
    public float Y;
    public float Z;

    public SlFloat3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct SlVersion
{
    public uint Major;
    public uint Minor;
    public uint Build;

    /// <summary>
    /// Formats Major 1, Minor 5, Build 2 as "1.5.2".
    /// </summary>
    public override readonly string ToString() => $"{Major}.{Minor}.{Build}";
}
