using FentaTec.UI;
using FentaTec.UI.Layout;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Adds a child to a panel and hands the panel back, so children can be chained.
/// </summary>
internal static class PanelFluent
{
    /// <summary>
    /// Returns the same panel so calls can be chained.
    /// </summary>
    public static Panel WithChild(this Panel panel, UiElement child)
    {
        panel.AddChild(child);
        return panel;
    }
}
