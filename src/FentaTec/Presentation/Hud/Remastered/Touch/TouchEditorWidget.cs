namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The widgets of the touch layout editor</summary>
public enum TouchEditorWidget
{
    /// <summary>
    /// The prompt widgets answer the question asked when the editor closes with unsaved changes.
    /// </summary>
    Slot1,
    Slot2,
    Slot3,
    Undo,
    ResetAll,
    StickMode,
    Flip,
    Save,
    Exit,
    Size,
    Opacity,
    Show,
    ResetItem,
    PromptSave,
    PromptDiscard,
    PromptKeep,
    Add,
    PaletteItem,
}
