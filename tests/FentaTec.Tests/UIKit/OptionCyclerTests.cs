using FentaTec.UI.Focus;
using FentaTec.UI.Kit.Widgets;

namespace FentaTec.Tests.UIKit;

public class OptionCyclerTests
{
    [Fact]
    public void ArrowsCycleTheOptionsAndWrapInTheFormsAxis()
    {
        var cycler = new OptionCycler(UiKitTestTheme.Create(), "Difficulty", ["Easy", "Normal", "Hard"], selected: 2);
        var seen = new List<int>();
        cycler.SelectionChanged += seen.Add;

        // The cell form steps on left/right and wraps at either end; up/down are declined.
        Assert.True(cycler.HandleNavigate(NavDirection.Right));
        Assert.True(cycler.HandleNavigate(NavDirection.Left));
        Assert.True(cycler.HandleNavigate(NavDirection.Left));
        Assert.False(cycler.HandleNavigate(NavDirection.Down));
        Assert.Equal([0, 2, 1], seen);

        // The inline form steps on up/down instead.
        cycler.Inline = true;
        Assert.False(cycler.HandleNavigate(NavDirection.Right));
        Assert.True(cycler.HandleNavigate(NavDirection.Down));
        Assert.Equal("Hard", cycler.Options[cycler.SelectedIndex]);
    }
}
