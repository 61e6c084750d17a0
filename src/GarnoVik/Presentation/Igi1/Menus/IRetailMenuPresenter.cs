namespace GarnoVik.Presentation.Igi1.Menus;

using Game.Menus;

/// <summary>Presentation-side retail-menu surface used by the render loop.</summary>
public interface IRetailMenuPresenter : IMenuHost, IDisposable
{
    /// <summary>Closes the current retail screen and its dependent screens.</summary>
    void CloseScreens();
}
