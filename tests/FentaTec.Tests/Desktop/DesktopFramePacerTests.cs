using System.Diagnostics;
using FentaTec.Platform.Desktop;

namespace FentaTec.Tests.Desktop;

/// <summary>The main loop's pacer: an absolute schedule, re-anchored rather than caught up.</summary>
public class DesktopFramePacerTests
{
    [Fact]
    public void EachPaceWaitsOutOnePeriodFromTheFirst()
    {
        var pacer = new DesktopFramePacer();
        pacer.Pace(50);   // anchors the schedule at once
        var clock = Stopwatch.StartNew();

        for (var frame = 0; frame < 3; frame++)
        {
            pacer.Pace(50);
        }

        // Three 20 ms deadlines after the anchor; the last one is waited out to the tick.
        Assert.True(clock.Elapsed.TotalMilliseconds >= 59, $"Paced three frames in {clock.Elapsed.TotalMilliseconds} ms.");
    }

    [Theory]
    [InlineData(true)]    // a stall of more than a period
    [InlineData(false)]   // a zero rate, which turns pacing off
    public void ScheduleStartsAfreshInsteadOfReplayingLostFrames(bool stall)
    {
        var pacer = new DesktopFramePacer();
        pacer.Pace(50);
        if (stall)
        {
            Thread.Sleep(100);
        }
        else
        {
            pacer.Pace(0);
        }

        var clock = Stopwatch.StartNew();
        pacer.Pace(50);
        Assert.True(clock.Elapsed.TotalMilliseconds < 15, $"The re-anchoring frame waited {clock.Elapsed.TotalMilliseconds} ms.");

        pacer.Pace(50);
        Assert.True(clock.Elapsed.TotalMilliseconds >= 19, $"The frame after re-anchoring waited only {clock.Elapsed.TotalMilliseconds} ms.");
    }
}
