using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Menus;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Igi2;

/// <summary>
/// A menu list of the in-game menu: its collect script fills it through the menu's item native,
/// its get-data script puts the cursor on the stored row, and choosing a row moves the cursor to
/// it and runs the list's on-select script.
/// </summary>
public sealed class Igi2MenuListTests
{
    private sealed class Level : GameTask;

    private readonly Igi2InGameMenu _menu = new();
    private readonly Igi2ScrollListBoxTask _list;
    private readonly Igi2LevelRun _level;
    private readonly List<int> _chosen = [];

    public Igi2MenuListTests()
    {
        // The level's root stands in a task tree, as the program builds every level.
        var root = new TaskTree(new TaskTypeRegistry(null), new Level()).Root;
        _list = new Igi2ScrollListBoxTask
        {
            Menu = _menu,
            CollectItemsScript = "Test_FillSlots()",
            GetDataScript = "Test_StoredSlot()",
            OnSelectItem = "Test_SlotChosen()",
        };
        root.AppendChild(_list);
        var natives = new NativeRegistry();
        var functions = new Igi2ScriptFunctions();
        functions.Register(natives, "Test_FillSlots", _ =>
        {
            _menu.AddItem(new Igi2MenuItem("Slot 1", 1));
            _menu.AddItem(new Igi2MenuItem("Slot 2", 2));
            // A repeated id is dropped: the first row with that id stays.
            _menu.AddItem(new Igi2MenuItem("Slot 2 again", 2));
            _menu.AddItem(new Igi2MenuItem("Slot 3", 3));
            return QvmValue.FromInt32(1);
        }, 0);
        functions.Register(natives, "Test_StoredSlot", _ => QvmValue.FromInt32(2), 0);
        functions.Register(natives, "Test_SlotChosen", _ =>
        {
            _chosen.Add(_list.ActiveId);
            return QvmValue.FromInt32(1);
        }, 0);
        _level = new Igi2LevelRun(root, natives, functions);
    }

    [Fact]
    public void TheListIsFilledThroughTheMenuAndARowChosenRunsTheOnSelectScript()
    {
        _list.InitData(_level);

        Assert.Equal(["Slot 1", "Slot 2", "Slot 3"], _list.Entries.Select(e => e.Text));
        Assert.Equal(2, _list.ActiveId);
        // Items the menu is given outside a collect script go to no list.
        _menu.AddItem(new Igi2MenuItem("Stray", 9));
        Assert.Equal(3, _list.Entries.Count);

        _list.Select(_level, 3);

        Assert.Equal(3, _list.ActiveId);
        Assert.Equal([3], _chosen);
    }

    [Fact]
    public void ChoosingAnIdNoRowCarriesLeavesTheCursorAndRunsNothing()
    {
        _list.InitData(_level);

        _list.Select(_level, 7);

        Assert.Equal(2, _list.ActiveId);
        Assert.Empty(_chosen);
    }
}
