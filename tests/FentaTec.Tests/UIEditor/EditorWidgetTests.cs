/*
 * Drives editor widgets through EditorTestRoot by clicking at their laid-out bounds and asserting
 * on the values their callbacks write back. Property grid rows bind to local variables through
 * getter and setter lambdas, so each assert reads the local to see what the widget committed. One
 * test feeds keys frame by frame through an InputState. Another points ValueCatalog at a temporary
 * directory mounted in a VirtualFileSystem and served by a faked editor host.
 */
using FentaTec.Editor;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Host.Editor;
using FentaTec.Input;
using FentaTec.Tests.Igi1;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Tests.UIEditor;

public class EditorWidgetTests
{
    [Fact]
    public void AClickOnAGridCheckBoxWritesTheFlippedValueBack()
    {
        var snap = false;
        var grid = new PropertyGrid(EditorTestRoot.Theme);
        // The check box reads snap through the getter and writes the flipped value through the
        // setter.
        var box = grid.Bool("Snap to Grid", () => snap, value => snap = value);
        var host = new EditorTestRoot(grid);

        host.Click(box.Bounds.Center);
        Assert.True(snap);
        Assert.True(box.IsChecked);

        // A release away from the box backs out of the click.
        host.Frame(box.Bounds.Center, down: true);
        // The press lands on the box but the release lands at a point away from it, so snap must
        // stay true from the first click.
        host.Frame(new(5, 590), down: false);
        Assert.True(snap);
    }

    [Fact]
    public void PickingASuggestionFromTheComboListCommitsIt()
    {
        var criteria = "CRITERIA_HUMAN0";
        var grid = new PropertyGrid(EditorTestRoot.Theme);
        var combo = grid.Combo("Criteria", () => criteria, value => criteria = value,
            () => [new ComboItem("CRITERIA_HUMAN0", "the player"), new ComboItem("CRITERIA_HUMAN1", "any human")]);
        var host = new EditorTestRoot(grid);

        // The arrow at the field's right end opens the list; the second row is then clicked.
        host.Click(new(combo.Bounds.Right - 4, combo.Bounds.Center.Y));
        var list = Assert.Single(host.Root.Popups);
        Assert.Equal(2, combo.Shown.Count);
        var theme = EditorTestRoot.Theme;
        // The y value is the list top plus theme.Px(3f) before the first row plus 1.5 row heights,
        // which lands in the middle of the second row.
        host.Click(new(list.Bounds.Center.X, list.Bounds.Y + theme.Px(3f) + theme.RowHeight * 1.5f));

        Assert.Equal("CRITERIA_HUMAN1", criteria);
        Assert.Empty(host.Root.Popups);
    }

    [Fact]
    public void EnterCommitsTypedComboTextThatOnlyPartlyMatchesTheList()
    {
        var criteria = "CRITERIA_HUMAN0";
        var grid = new PropertyGrid(EditorTestRoot.Theme);
        var combo = grid.Combo("Criteria", () => criteria, value => criteria = value,
            () => [new ComboItem("CRITERIA_HUMAN0", "the player"), new ComboItem("CRITERIA_HUMAN1", "any human")]);
        var host = new EditorTestRoot(grid);
        // Clicking 30 Px left of the right edge lands in the text part rather than on the arrow.
        var at = new UiVec2(combo.Bounds.Right - EditorTestRoot.Theme.Px(30f), combo.Bounds.Center.Y);
        host.Click(at);

        // Backspace leaves "CRITERIA_HUMAN", which both entries only start with; Enter then commits it.
        var input = new InputState();
        input.Mouse.SetPosition(at.X, at.Y);
        // Each key gets its own frame: BeginFrame, press, run one root frame at 1/60 s, then
        // release before the next key.
        foreach (var key in new[] { KeyCode.Backspace, KeyCode.Return })
        {
            input.BeginFrame();
            input.Keyboard.SetKey(key, true);
            host.Root.Frame(input, EditorTestRoot.Width, EditorTestRoot.Height, 1f / 60f);
            input.Keyboard.SetKey(key, false);
        }

        // The partial text is committed as typed, not completed to either entry.
        Assert.Equal("CRITERIA_HUMAN", criteria);
    }

    [Fact]
    public void AModelInsideASharedResourceArchiveIsSuggested()
    {
        DirectoryInfo root = Directory.CreateTempSubdirectory("fentatec-catalog-");
        try
        {
            Directory.CreateDirectory(Path.Combine(root.FullName, "common"));
            // The archive holds one Body entry, with a LOCAL: path under common, whose content is
            // a single byte.
            File.WriteAllBytes(Path.Combine(root.FullName, "common", "models.res"),
                IresWriter.Write([new IresWriter.Entry("LOCAL:common/crate.mef", IresEntryKind.Body, new byte[] { 1 })]));
            VirtualFileSystem files = new();
            files.RegisterDevice(new LocalFileDevice(root.FullName));
            var (editor, fake) = MissionWeaponsTests.Fake.Of<IEditorHost>();
            // The faked host answers the Files property getter with the VFS built above.
            fake.Answers["get_Files"] = () => files;

            // The suggestion carries the model's bare name with the archive file name as its
            // description.
            Assert.Equal([new ComboItem("crate", "models.res")], new ValueCatalog(editor).For(ValueKind.Model));
        }
        finally { root.Delete(recursive: true); }
    }

    [Fact]
    public void AToolbarButtonRunsItsActionOnlyWhileTheActionCanRun()
    {
        var runs = 0;
        var enabled = true;
        var toolbar = new Toolbar(EditorTestRoot.Theme);
        var button = toolbar.Add(new EditorAction("view.frame", "Frame All", () => runs++) { CanExecute = () => enabled }, KitIcon.Expand);
        var host = new EditorTestRoot(toolbar);

        host.Click(button.Bounds.Center);
        enabled = false;
        // After enabled is cleared, the second click must not run the action, leaving runs at 1.
        host.Click(button.Bounds.Center);

        Assert.Equal(1, runs);
        Assert.False(button.IsEnabled);
        Assert.Equal("Frame All", button.Tooltip);
    }
}
