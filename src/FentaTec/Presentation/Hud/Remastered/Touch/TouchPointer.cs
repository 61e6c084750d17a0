using System.Numerics;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>
/// A pointer gesture over the touch affordances, in virtual screen pixels.
/// </summary>
/// <param name="At">Where it is now.</param>
/// <param name="Delta">How far it has come since the previous sample.</param>
/// <param name="Began">True on the frame it landed.</param>
public readonly record struct TouchPointer(UiVec2 At, UiVec2 Delta, bool Began);
