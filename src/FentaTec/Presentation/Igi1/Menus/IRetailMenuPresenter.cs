/*
 * A menu host that can be disposed and can close its open screens.
 */
using FentaTec.Game.Menus;

namespace FentaTec.Presentation.Igi1.Menus;

public interface IRetailMenuPresenter : IMenuHost, IDisposable
{
    void CloseScreens();
}
