namespace FentaTec.Game.Igi2.Saves;

/// <summary>
/// One row of the save load menu (<c>Mission.cs</c><c>:1997-2032</c>): the slot a row
/// stands for, its display text, and whether that text still needs translating — the fixed
/// "Restart Mission" row does; the dated save rows do not (their date and time are already text).
/// </summary>
/// <param name="Slot">The slot this row stands for (<c>RestartMission</c> for the fixed row).</param>
/// <param name="Text">The display text (the dated save text, or the "Restart Mission" key).</param>
/// <param name="IsTranslated">Whether <paramref name="Text"/> is a key still to be translated.</param>
public readonly record struct Igi2SaveListing(int Slot, string Text, bool IsTranslated);
