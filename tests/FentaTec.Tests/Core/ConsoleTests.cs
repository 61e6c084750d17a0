/*
 * Checks console parsing of cvar commands and the log sink's level filter. One line can set
 * several cvars separated by semicolons, and an int beyond its range is clamped to the bound, here
 * 200 to 64. Text that is not a number leaves the value as it was and makes Execute return false.
 * Interpolated messages below the sink's minimum level are never formatted.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Tests.Core;

public class ConsoleTests
{
    [Fact]
    public void NumberSetThroughTheConsoleIsParsedAndClamped()
    {
        var registry = new CVarRegistry();
        var console = new ConsoleSystem(registry);
        NumericCVar<int> voices = CVar.Int("snd_voices", 32, minimum: 8, maximum: 64, registry: registry);
        NumericCVar<float> scale = CVar.Float("r_scale", 1f, registry: registry);

        Assert.True(console.Execute("snd_voices 200; r_scale 1.5"));
        Assert.Equal(64, voices.Value);
        Assert.Equal(1.5f, scale.Value);
        Assert.True(registry.TryGet("snd_voices", out ICVar? found));
        Assert.Equal("64", found.ValueText);
        Assert.Equal("8 .. 64", found.RangeText);
    }

    [Fact]
    public void TextThatIsNoNumberIsRefused()
    {
        var registry = new CVarRegistry();
        var console = new ConsoleSystem(registry);
        NumericCVar<int> voices = CVar.Int("snd_voices", 32, registry: registry);

        Assert.False(console.Execute("snd_voices many"));
        Assert.Equal(32, voices.Value);
    }

    [Fact]
    public void InterpolatedMessagesBelowTheLevelAreNotBuilt()
    {
        var sink = new MemorySink(minimumLevel: LogLevel.Warning);
        int formatted = 0;
        string Count() => (++formatted).ToString();

        sink.Debug("test", $"debug {Count()}");
        sink.Warning("test", $"warning {Count()}");

        LogRecord record = Assert.Single(sink.Snapshot());
        Assert.Equal("warning 1", record.Message);
        Assert.Equal(LogLevel.Warning, record.Level);
        // Only the Warning message's hole ran, so Count was called once; the Debug message was
        // dropped before its string was built.
        Assert.Equal(1, formatted);
    }
}
