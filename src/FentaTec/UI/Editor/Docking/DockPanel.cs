using Kit = FentaTec.UI.Kit;

namespace FentaTec.UI.Editor.Docking;

/// <summary>One dockable panel: a titled piece of content that lives in a window's dock
/// group.</summary>
/// <param name="id">The panel's stable identity, for layout persistence.</param>
/// <param name="title">The panel's tab and menu title.</param>
/// <param name="content">The panel's element tree.</param>
public sealed class DockPanel(string id, string title, UiElement content)
{
    /// <summary>The panel's stable identity, for layout persistence.</summary>
    public string Id { get; } = id;

    /// <summary>The panel's tab and menu title.</summary>
    public string Title { get; set; } = title;

    /// <summary>The panel's icon on the tab, or none.</summary>
    public Kit.KitIcon? Icon { get; set; }

    /// <summary>The panel's element tree.</summary>
    public UiElement Content { get; } = content;

    /// <summary>Whether the group's viewport lets what lies beneath show through while
    /// this panel serves.</summary>
    public bool IsTransparent { get; set; }

    /// <summary>Whether the tab offers a close button.</summary>
    public bool CanClose { get; set; } = true;
}
