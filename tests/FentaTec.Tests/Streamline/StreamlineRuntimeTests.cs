/*
 * Covers the Streamline runtime's platform check, its driver version comparison and the file-name
 * test for Streamline modules. The first test expects TryCreate to return null and write exactly
 * one Debug line under the Streamline category. The theory cases show versions compared as
 * numbers: major first, then minor, then build.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Streamline;

namespace FentaTec.Tests.Streamline;

public class StreamlineRuntimeTests
{
    [Fact]
    public void OffWindowsTheRuntimeIsUnavailableAndSaysSo()
    {
        var log = new MemorySink();
        // A folder that exists, so only the platform check can refuse it.
        var options = new StreamlineOptions(Path.GetTempPath(), Development: false, LogDirectory: Path.GetTempPath());

        var runtime = StreamlineRuntime.TryCreate(options, [SlFeature.Dlss, SlFeature.Reflex], log, SlRenderApi.Vulkan);

        Assert.Null(runtime);
        var line = Assert.Single(log.Snapshot());
        Assert.Equal((LogLevel.Debug, "Streamline", "Not available on this platform."), (line.Level, line.Category, line.Message));
    }

    [Theory]
    [InlineData(10u, 2u, 0u, 9u, 15u, 99u, true)]
    [InlineData(551u, 23u, 0u, 551u, 23u, 0u, true)]
    [InlineData(551u, 22u, 9u, 551u, 23u, 0u, false)]
    [InlineData(551u, 23u, 1u, 551u, 23u, 2u, false)]
    public void TheDriverIsComparedNumericallyPartByPart(uint major, uint minor, uint build, uint needMajor, uint needMinor, uint needBuild, bool newEnough)
    {
        // Only the two SlVersion arguments matter here, the driver found and the driver required;
        // the flags, empty lists and zeros fill the rest.
        var requirements = new StreamlineFeatureRequirements(SlFeatureRequirementFlags.VulkanSupported, [], [], [], [], 0, 0, 0,
            new SlVersion { Major = major, Minor = minor, Build = build },
            new SlVersion { Major = needMajor, Minor = needMinor, Build = needBuild });

        // 10.2.0 beats 9.15.99 on major alone, and 551.23.0 passes by equalling its minimum.
        // 551.22.9 fails on minor, and 551.23.1 fails against 551.23.2 on build.
        Assert.Equal(newEnough, requirements.DriverIsNewEnough);
    }

    [Theory]
    [InlineData("sl.interposer.dll", true)]
    [InlineData("nvngx_dlss.dll", true)]
    [InlineData("NvLowLatencyVk.dll", true)]
    [InlineData("msvcp140.dll", false)]
    public void OnlyStreamlineModulesMakeAFolderWorthTrusting(string file, bool module)
    {
        // The interposer, DLSS and low-latency module names count, while a C++ runtime library
        // does not.
        Assert.Equal(module, SignedModule.IsStreamlineModule(file));
    }
}
