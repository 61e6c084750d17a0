using GarnoVik.UI;
using GarnoVik.UI.Layout;

namespace GarnoVik.Frontend.Screens;

/// <summary>
/// Lets a panel be built in one expression with its children.
/// </summary>
internal static class PanelFluent
{
    /// <summary>Adds a child and returns the panel for chaining.</summary>
    public static Panel WithChild(this Panel panel, UiElement child)
    {
        panel.AddChild(child);
        return panel;
    }
}
