using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// `MenuTextSelection` (<c>MenuTextSelectionTask</c>): the bordered
/// selection highlight. It evaluates the highlighted item through
/// <c>MenuTextTask::isVisible</c>, draws its shared highlight border, and
/// releases its active lock when the target becomes invisible.
/// </summary>
public sealed class Igi2MenuTextSelectionTask : Igi2MenuWindowTask
{
    public const string TypeName = "MenuTextSelection";
}
