/*
 * Value types and id constants for the Streamline interop surface: a rectangle, log and render API
 * enums, the result codes returned by runtime calls, feature ids, and resource kinds and
 * lifecycles. Unnumbered enum members count up from the previous value, so member order fixes
 * their numbers.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Streamline;

internal struct SlExtent
{
    /// <summary>
    /// Field order is the struct's layout, since C# structs default to sequential layout.
    /// </summary>
    public uint Top;
    public uint Left;
    public uint Width;
    public uint Height;
}

internal enum SlLogType : uint
{
    Info = 0,
    Warn = 1,
    Error = 2,
}

internal enum SlResult : uint
{
    /// <summary>
    /// Values count up from Ok = 0 with no gaps, so ErrorIO is 1 and WarnOutOfVRAM is 39.
    /// StreamlineSession.Report treats every non-Ok value, including the warning, as failure.
    /// </summary>
    Ok = 0,
    ErrorIO,
    ErrorDriverOutOfDate,
    ErrorOSOutOfDate,
    ErrorOSDisabledHWS,
    ErrorDeviceNotCreated,
    ErrorNoSupportedAdapterFound,
    ErrorAdapterNotSupported,
    ErrorNoPlugins,
    ErrorVulkanAPI,
    ErrorDXGIAPI,
    ErrorD3DAPI,
    ErrorNRDAPI,
    ErrorNVAPI,
    ErrorReflexAPI,
    ErrorNGXFailed,
    ErrorJSONParsing,
    ErrorMissingProxy,
    ErrorMissingResourceState,
    ErrorInvalidIntegration,
    ErrorMissingInputParameter,
    ErrorNotInitialized,
    ErrorComputeFailed,
    ErrorInitNotCalled,
    ErrorExceptionHandler,
    ErrorInvalidParameter,
    ErrorMissingConstants,
    ErrorDuplicatedConstants,
    ErrorMissingOrInvalidAPI,
    ErrorCommonConstantsMissing,
    ErrorUnsupportedInterface,
    ErrorFeatureMissing,
    ErrorFeatureNotSupported,
    ErrorFeatureMissingHooks,
    ErrorFeatureFailedToLoad,
    ErrorFeatureWrongPriority,
    ErrorFeatureMissingDependency,
    ErrorFeatureManagerInvalidState,
    ErrorInvalidState,
    WarnOutOfVRAM,
}

internal enum SlEngineType : uint
{
    Custom = 0,
}

internal static class SlFeature
{
    /// <summary>
    /// The ids are sparse, with DlssG and DlssRr at 1000 and 1001. StreamlineSession.Feature maps
    /// RhiStreamlineFeature values onto them.
    /// </summary>
    public const uint Dlss = 0;
    public const uint Nis = 2;
    public const uint Reflex = 3;
    public const uint Pcl = 4;
    public const uint DlssG = 1000;
    public const uint DlssRr = 1001;
}

internal enum SlRenderApi : uint
{
    D3D11 = 0,
    D3D12 = 1,
    Vulkan = 2,
}

internal enum SlLogLevel : uint
{
    Off = 0,
    Default = 1,
    Verbose = 2,
}

internal enum SlResourceType : byte
{
    Tex2d = 0,
    Buffer = 1,
}

internal enum SlResourceLifecycle : uint
{
    /// <summary>
    /// Targets of StreamlineSession.Lifecycle, which sends any unrecognised lifecycle to
    /// OnlyValidNow.
    /// </summary>
    OnlyValidNow = 0,
    ValidUntilPresent = 1,
    ValidUntilEvaluate = 2,
}
