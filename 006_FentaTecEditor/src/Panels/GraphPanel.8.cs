using FentaTec.UI.Editor.Input;

namespace FentaTec.Editor.Panels;

internal sealed partial class GraphPanel : EditorElement
{
}
