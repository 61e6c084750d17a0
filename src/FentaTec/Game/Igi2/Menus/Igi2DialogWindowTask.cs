using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// The data half of the dialog window: its init and change handlers only
/// pass on to the sub menu windows.
/// </summary>
public sealed class Igi2DialogWindowTask : DialogWindowTask, IIgi2MenuData
{
    /// <summary>The script type name behind the inventory and map overlays.</summary>
    public const string TypeName = "DialogWindow";

    public Igi2DialogWindowTask()
    {
        // Dialogs start with SwapKeys on.
        SwapKeys = true;
    }

    public void InitData(Igi2LevelRun level)
    {
        // The dialog holds no data of its own and only forwards to its children.
        Igi2MenuData.InitChildren(this, level);
    }

    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }
}
