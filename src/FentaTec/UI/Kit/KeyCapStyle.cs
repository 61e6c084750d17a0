using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit;

/// <summary>
/// Picks the look of a key cap by where it sits: header, footer or on an accent fill.
/// </summary>
public enum KeyCapStyle
{
    Header,
    Footer,
    OnAccent,
    /// <summary>Beside a tab strip in a screen's header; drawn with the header look.</summary>
    Compact,
    /// <summary>Inline with small running text, such as a HUD's key hints; drawn with the header look.</summary>
    Small
}
