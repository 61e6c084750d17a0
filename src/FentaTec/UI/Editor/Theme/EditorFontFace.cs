namespace FentaTec.UI.Editor.Theme;

/// <summary>The three faces the editor draws with.</summary>
public enum EditorFontFace
{
    /// <summary>
    /// Regular interface text, used for labels and menus.
    /// </summary>
    Interface,

    /// <summary>Interface Bold, for the <c>Camera</c> or <c>Frame</c> pill.</summary>
    InterfaceStrong,

    /// <summary>Variables, the row readout and the tree column headers.</summary>
    Mono,
}
