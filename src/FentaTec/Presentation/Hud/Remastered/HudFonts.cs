using FentaTec.UI.Text;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// The role fonts the contract asks for, built once from the UI bundle the bootstrap loads and
/// handed to every draw context. Held as layouts rather than as a catalogue so no element has
/// to look up "smallcaption.org" and the rest itself.
/// </summary>
public sealed record HudFonts(UiFont Label, UiFont Value, UiFont Name, UiFont Body);
