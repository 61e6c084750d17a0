using FentaTec.UI.Layout;

namespace FentaTec.Tests.UI;

/// <summary>Panels measuring their children and arranging them into the space they are given.</summary>
public class UiLayoutTests
{
    // A 1920×1080 viewport matches the design resolution, so one design unit is one pixel.
    private static readonly LayoutContext Context = new(1920f, 1080f);

    [Fact]
    public void StackPanelMeasuresAndArrangesItsChildren()
    {
        var stack = new StackPanel { Padding = new Thickness(10f), Spacing = 5f };
        var top = (Panel)stack.AddChild(new Panel { Height = 40f });
        var narrow = (Panel)stack.AddChild(new Panel { Width = 100f, Height = 60f, HorizontalAlignment = HorizontalAlignment.Center });
        var gone = (Panel)stack.AddChild(new Panel { Height = 500f, Visibility = Visibility.Collapsed });

        stack.Measure(Context, new UiVec2(400f, 1000f));
        // Widest child 100 and heights 40 + 5 + 60, each plus 10 of padding a side; the collapsed
        // child adds neither height nor spacing.
        Assert.Equal(new UiVec2(120f, 125f), stack.DesiredSize);

        stack.Arrange(new UiRect(0f, 0f, 400f, 1000f));
        Assert.Equal(new UiRect(0f, 0f, 400f, 1000f), stack.Bounds);
        Assert.Equal(new UiRect(10f, 10f, 380f, 40f), top.Bounds);
        // The fixed-width child is centred across the padded width, below the first and the spacing.
        Assert.Equal(new UiRect(150f, 55f, 100f, 60f), narrow.Bounds);
        Assert.True(gone.Bounds.IsEmpty);
    }

    [Fact]
    public void FlexPanelSharesLeftoverSpaceByWeight()
    {
        var row = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 10f };
        var fixedChild = row.Add(new Panel { Width = 80f });
        var one = row.Add(new Panel(), grow: 1f);
        var two = row.Add(new Panel(), grow: 2f);

        row.Place(Context, new UiRect(0f, 0f, 410f, 30f));

        // 410 less 80 and two gaps of 10 leaves 310, split 1 : 2 after the fixed child.
        Assert.Equal(new UiRect(0f, 0f, 80f, 30f), fixedChild.Bounds);
        Assert.Equal(90f, one.Bounds.X, 3);
        Assert.Equal(310f / 3f, one.Bounds.Width, 3);
        Assert.Equal(410f, two.Bounds.Right, 3);
        Assert.Equal(310f * 2f / 3f, two.Bounds.Width, 3);
    }

    [Fact]
    public void CanvasPointAnchorPlacesChildAtItsDesiredSize()
    {
        var canvas = new Canvas();
        var centred = canvas.Add(new Panel { Width = 100f, Height = 40f }, Anchor.Point(0.5f, 0.5f));
        var corner = canvas.Add(new Panel { Width = 100f, Height = 40f }, Anchor.Point(1f, 1f));

        canvas.Place(Context, new UiRect(0f, 0f, 400f, 200f));

        Assert.Equal(new UiRect(150f, 80f, 100f, 40f), centred.Bounds);
        Assert.Equal(new UiRect(300f, 160f, 100f, 40f), corner.Bounds);
    }
}
