using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>One entry on the editor's picker: the item, its box, whether it draws round, and whether it is hidden, overlapped or empty.</summary>
public readonly record struct TouchEditorItem(TouchLayoutItem Item, UiRect Box, bool Round, bool Hidden, bool Overlapped, bool Empty = false);

/// <summary>One widget of the touch editor: what it is, where it sits, whether it can be used and whether it is on, with the value or control kind it carries.</summary>
public readonly record struct TouchEditorControl(TouchEditorWidget Widget, UiRect Box, bool Enabled = true, bool Active = false, float Value = 0f, TouchControlId Kind = TouchControlId.Stick)
{
    /// <summary>Whether this widget is one of the three option toggles.</summary>
    public bool IsPrompt => Widget is TouchEditorWidget.ShowSafeArea or TouchEditorWidget.SnapGridHint or TouchEditorWidget.HostedInput;
}
