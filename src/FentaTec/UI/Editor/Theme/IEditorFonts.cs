using FentaTec.UI.Text;

namespace FentaTec.UI.Editor.Theme;

/// <summary>
/// The face an editor font is drawn from. Every face is one embedded resource of the engine
/// (<c>FentaTec.UI.Resources.Faces</c>), so one host build draws the same chrome on every target.
/// </summary>
public enum EditorFontFace
{
    /// <summary>The humanist sans that draws every interface word: menus, tabs, and panel text.</summary>
    Interface,

    /// <summary>The heavier weight of the humanist sans, for headings and emphasised chrome.</summary>
    InterfaceStrong,

    /// <summary>The medium weight of the humanist sans, between regular and strong.</summary>
    InterfaceMedium,

    /// <summary>The monospaced face the code editor and console draw with.</summary>
    Mono,

    /// <summary>The neo-grotesque title face of the Nexus splash's FENTATEC wordmark.</summary>
    AppTitle,
}

/// <summary>
/// Supplies interface fonts to <see cref="EditorTheme"/>. The engine must not know how a host loads a face —
/// a desktop host reads an embedded resource, the web host asks its own asset cache — so the host hands the
/// theme one of these and the engine only ever asks for the handle a control should shape with.
/// </summary>
/// <remarks>
/// Every face is one embedded resource of the engine (<c>FentaTec.UI.Resources.Faces</c>), so the fonts are
/// byte-identical on every target: <c>FentaTec.UI.Graphics.Desktop.DesktopEditorFonts.Embedded</c> on .NET,
/// <c>FentaTec.UI.Graphics.Web.WebEditorFonts.Embedded</c> on WebAssembly. Text selection, caret placement, and
/// wrapping measure these same files with the same shaping, so the painted glyphs and the measurements agree
/// on every host rather than near enough where host and engine fonts differ. A host imports a face from a
/// platform only where an embedded one cannot serve; such a source must resolve a platform face equal to the
/// embedded one, or selection and wrap disagree with the painted glyphs.
/// </remarks>
public interface IEditorFonts
{
    /// <summary>Returns the font for the given face at the given size in pixels.</summary>
    UiFont Font(EditorFontFace face, float sizePx);

    /// <summary>
    /// The Material icon ligature font the chrome draws its glyphs with, or <see langword="null"/> where the
    /// host cannot load one. A control whose icon is <see langword="null"/> draws nothing but still reserves
    /// its space, so an absent font degrades to blank squares rather than broken layouts.
    /// </summary>
    UiFont? IconFont(float sizePx) => null;

    /// <summary>
    /// The ligature codepoint an icon is drawn at — the Material Symbols name the codepoint is keyed by — or
    /// <c>-1</c> where the host's font does not carry it.
    /// </summary>
    int IconCodepoint(string name) => -1;
}
