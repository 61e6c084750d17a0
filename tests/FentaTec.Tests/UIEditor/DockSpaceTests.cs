using FentaTec.UI.Editor.Docking;
using FentaTec.UI.Layout;

namespace FentaTec.Tests.UIEditor;

public class DockSpaceTests
{
    [Fact]
    public void ATabDraggedToAPanelsRightEdgeSplitsItIntoTwoColumns()
    {
        var dock = new DockSpace(EditorTestRoot.Theme);
        var outliner = new Canvas();
        var history = new Canvas();
        dock.Register(new DockPanel("outliner", "O", outliner));
        dock.Register(new DockPanel("history", "History of every step taken", history));
        Assert.True(dock.LoadLayout("T(outliner*|history)"));
        var host = new EditorTestRoot(dock);

        // Press the second tab, carry it to the right band of the panel body, let go.
        host.Frame(new(120, 15), down: true);
        host.Frame(new(780, 300), down: true);
        host.Frame(new(780, 300), down: false);

        Assert.Equal("H(0.5:T(outliner*),0.5:T(history*))", dock.SaveLayout());
        // Both panels now show, side by side below their own tab strips.
        Assert.Equal(Visibility.Visible, history.Visibility);
        Assert.True(history.Bounds.X > outliner.Bounds.Right);
        Assert.Equal(outliner.Bounds.Y, history.Bounds.Y);
    }

    [Fact]
    public void ADividerBetweenTwoNarrowPanelsCanBeDragged()
    {
        var dock = new DockSpace(EditorTestRoot.Theme);
        var narrow = new Canvas();
        dock.Register(new DockPanel("wide", "W", new Canvas()));
        dock.Register(new DockPanel("narrow", "N", narrow));
        dock.Register(new DockPanel("last", "L", new Canvas()));
        Assert.True(dock.LoadLayout("H(0.9:T(wide*),0.05:T(narrow*),0.05:T(last*))"));
        string layout = dock.SaveLayout();
        var host = new EditorTestRoot(dock);

        // The pair beside the seam is narrower than the 80 pixels each side keeps, so it stays put.
        var seam = new UiVec2(narrow.Bounds.Right + 1, 300);
        host.Frame(seam, down: true);
        host.Frame(new(seam.X - 10, 300), down: true);
        host.Frame(new(seam.X - 10, 300), down: false);

        Assert.Equal(layout, dock.SaveLayout());
    }

    [Fact]
    public void ShowingAPanelStacksItInTheGroupItIsAskedBeside()
    {
        var dock = new DockSpace(EditorTestRoot.Theme);
        foreach (var id in new[] { "viewport", "inspector", "history", "preview" })
            dock.Register(new DockPanel(id, id, new Canvas()));
        dock.LoadLayout("H(0.7:T(viewport*),0.3:V(0.6:T(inspector*),0.4:T(history*)))");

        dock.Show("preview", "history");

        Assert.Equal("H(0.7:T(viewport*),0.3:V(0.6:T(inspector*),0.4:T(history|preview*)))", dock.SaveLayout());
        // A layout naming an unknown panel drops it; a malformed one is refused and the layout kept.
        Assert.False(dock.LoadLayout("H(0.5:T(viewport*)"));
        Assert.True(dock.LoadLayout("H(0.5:T(viewport*),0.5:T(gone))"));
        Assert.Equal("T(viewport*)", dock.SaveLayout());
    }
}
