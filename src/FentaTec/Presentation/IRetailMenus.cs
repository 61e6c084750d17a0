namespace FentaTec.Presentation;

/// <summary>
/// The retail in-engine UI panels.
/// </summary>
public interface IRetailMenus : IDisposable
{
    /// <summary>
    /// Runs one expression of the retail .ui language.
    /// </summary>
    void RunAction(string expression);

    /// <summary>
    /// Closes every open retail screen at once.
    /// </summary>
    void CloseScreens();
}
