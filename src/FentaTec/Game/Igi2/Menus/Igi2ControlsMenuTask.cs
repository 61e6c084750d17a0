using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// The data-bound controls menu - the class behind <c>Igi2_ControlsMenu</c>.
/// The key capture loop lives in the menu's script.
/// </summary>
public sealed class Igi2ControlsMenuTask : ControlsMenuTask, IIgi2MenuData
{
    /// <summary>The script type name behind the menu's block.</summary>
    public const string TypeName = "ControlsMenu";

    /// <summary>
    /// Opens the binding list at its head with the rebind flag clear, then
    /// initialises the children.
    /// </summary>
    public void InitData(Igi2LevelRun level)
    {
        // The binding list opens at its head on every visit.
        Offset = 0;

        // The rebind capture flag opens clear; the script sets it again.
        IsReset = false;

        // The children initialise after the reset, so they see offset 0 and the flag clear.
        Igi2MenuData.InitChildren(this, level);
    }

    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }
}
