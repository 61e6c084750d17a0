using FentaTec.Platform;
using FentaTec.Platform.Desktop;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace FentaTec.Tests.Desktop;

/// <summary>The size and refresh rate a window asks of its monitor.</summary>
public class DesktopDisplayTests
{
    /// <summary>A 1920x1080 desktop at 60 Hz on a monitor that can do 144 Hz there and 120 Hz at 1280x720.</summary>
    private sealed class Monitor(VideoMode current, Rectangle<int> bounds) : IMonitor
    {
        public Rectangle<int> Bounds => bounds;

        public VideoMode VideoMode => current;

        public IEnumerable<VideoMode> GetAllVideoModes() =>
        [
            new(new Vector2D<int>(1280, 720), 60),
            new(new Vector2D<int>(1280, 720), 120),
            new(new Vector2D<int>(1920, 1080), 60),
            new(new Vector2D<int>(1920, 1080), 144),
            new(null, 240),
        ];
    }

    private static readonly Monitor Desktop = new(new VideoMode(new Vector2D<int>(1920, 1080), 60), new Rectangle<int>(1920, 0, 1920, 1080));

    [Theory]
    // Windowed at a listed size: the fastest rate there, unless one is configured.
    [InlineData(WindowMode.Windowed, 1280, 720, 0, 1280, 720, 120, 120)]
    [InlineData(WindowMode.Windowed, 1280, 720, 75, 1280, 720, 75, 120)]
    // A size with a zero side is the desktop's.
    [InlineData(WindowMode.ExclusiveFullscreen, 1280, 0, 0, 1920, 1080, 144, 144)]
    // No mode at that size: the desktop's rate, and no maximum known.
    [InlineData(WindowMode.Windowed, 800, 600, 0, 800, 600, 60, 0)]
    // Borderless covers the desktop at its own size and rate, whatever was configured.
    [InlineData(WindowMode.BorderlessFullscreen, 1280, 720, 120, 1920, 1080, 60, 144)]
    public void ResolvesSizeAndRateForTheMode(WindowMode mode, int width, int height, int rate, int expectedWidth, int expectedHeight, int expectedRate, int expectedMax)
    {
        var settings = new WindowSettings("t", width, height, mode, CursorVisible: true, VSync: true, RefreshRate: rate);

        var display = DesktopDisplay.Resolve(Desktop, settings);

        Assert.Equal((expectedWidth, expectedHeight), (display.Size.X, display.Size.Y));
        Assert.Equal(expectedRate, display.RefreshRate);
        Assert.Equal(expectedMax, display.MaxRefreshRate);
        Assert.Equal((1920, 1080, 60), (display.DesktopSize.X, display.DesktopSize.Y, display.DesktopRefreshRate));
        Assert.Equal(new Vector2D<int>(1920, 0), display.Origin);
    }

    [Fact]
    public void MonitorWithoutAModeFallsBackToItsBoundsThenToVga()
    {
        var boundsOnly = new Monitor(new VideoMode(null, null), new Rectangle<int>(0, 0, 1280, 720));
        var nothing = new Monitor(new VideoMode(null, null), new Rectangle<int>(0, 0, 0, 0));
        var settings = WindowSettings.Default with { Mode = WindowMode.BorderlessFullscreen };

        Assert.Equal(new Vector2D<int>(1280, 720), DesktopDisplay.Resolve(boundsOnly, settings).DesktopSize);
        Assert.Equal(new Vector2D<int>(640, 480), DesktopDisplay.Resolve(nothing, settings).DesktopSize);
        Assert.Equal(0, DesktopDisplay.Resolve(nothing, settings).RefreshRate);
    }

    [Fact]
    public void BelowMaxOnlyWhenBothRatesAreKnown()
    {
        var windowed = new WindowSettings("t", 1920, 1080, WindowMode.Windowed, true, true, RefreshRate: 60);

        Assert.True(DesktopDisplay.Resolve(Desktop, windowed).IsBelowMaxRefreshRate);
        Assert.False(DesktopDisplay.Resolve(Desktop, windowed with { RefreshRate = 0 }).IsBelowMaxRefreshRate);
        Assert.False(DesktopDisplay.Resolve(Desktop, windowed with { Width = 800, Height = 600 }).IsBelowMaxRefreshRate);
    }
}
