namespace FentaTec.UI.Text;

/// <summary>The clipboard text editing copies to and pastes from.</summary>
public interface IUiClipboard
{
    /// <summary>The clipboard's text; setting it replaces the clipboard's contents.</summary>
    string Text { get; set; }
}
